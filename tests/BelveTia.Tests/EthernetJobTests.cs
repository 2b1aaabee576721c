/*
 * Drives the Ethernet jobs of VelviVel against a StandIn from StandIn.Udp, which first asserts
 * that this process runs in the rfid-host namespace and then starts the reader process inside
 * rfid-reader. Each test gets its own StandIn, and Dispose kills it. The tests read device
 * information and addresses, set a static address and read it back, then switch to DHCP and reset.
 */
using Xunit;

namespace BelveTia.Tests
{
    /// <summary>
    /// The Ethernet module's jobs over UDP broadcast, against the stand-in in the rfid-reader
    /// namespace; these tests run inside rfid-host (README).
    /// </summary>
    public class EthernetJobTests : IDisposable
    {
        readonly StandIn standIn = StandIn.Udp();
        readonly VelviVel reader = new VelviVel();

        public void Dispose()
        {
            standIn.Dispose();
        }

        [Fact]
        public void DeviceInformationAndAddressesAreFound()
        {
            var info = new VelviVel.DeviceInformation();
            reader.GetDeviceInformation(ref info);
            Assert.Equal(("0011223344AA", "1.0.0", "192.168.1.100", "255.255.255.0", "192.168.1.1"),
                (info.macAddress, info.version, info.ipAddress, info.subnetMask, info.gateWay));

            List<string> ips = null;
            reader.GetDeviceIPInformation(ref ips);
            Assert.Equal(new[] { "192.168.1.100" }, ips);
        }

        [Fact]
        public void StaticAddressesDhcpAndResetAreSent()
        {
            // An octet of 300 is out of range, so SetStaticIP must return false for it; the valid
            // call that follows is the one read back.
            Assert.False(reader.SetStaticIP("192.0.2.300", "255.255.0.0", "192.0.2.1", "192.0.2.53"));
            Assert.True(reader.SetStaticIP("192.0.2.10", "255.255.0.0", "192.0.2.1", "192.0.2.53"));
            var info = new VelviVel.DeviceInformation();
            reader.GetDeviceInformation(ref info);
            Assert.Equal(("192.0.2.10", "255.255.0.0", "192.0.2.1", "192.0.2.53"), (info.ipAddress, info.subnetMask, info.gateWay, info.dns));

            Assert.True(reader.SetDHCP());
            Assert.True(reader.ResetEthernetDevice());
        }
    }
}
