/*
 * Checks each VelviVel job end to end against a StandIn started over TCP with the two tags Epc1
 * and Epc2. xUnit builds a new instance per test, so each test gets its own process and
 * connection. Tag, error and success callbacks fill concurrent queues; jobs that report through
 * them are awaited with Wait.Until, while getters return their values directly. Return code 0
 * marks success and 1 failure.
 */
using System.Collections.Concurrent;
using Xunit;

namespace BelveTia.Tests
{
    /// <summary>
    /// One test a job of VelviVel, connected over TCP to the reader stand-in with two tags.
    /// </summary>
    public class ReaderJobTests : IDisposable
    {
        /// <summary>
        /// Each EPC is 12 bytes in hex; tests pass them to tag jobs through Convert.FromHexString
        /// and compare them with the hex the library reports.
        /// </summary>
        const string Epc1 = "300833B2DDD9014000000001", Epc2 = "E20000001111222233334444";
        readonly StandIn standIn = StandIn.Tcp(Epc1, Epc2);
        readonly VelviVel reader = new VelviVel();
        readonly ConcurrentQueue<VelviVel.InventoryResult> tags = new ConcurrentQueue<VelviVel.InventoryResult>();
        readonly ConcurrentQueue<uint> errors = new ConcurrentQueue<uint>();
        readonly ConcurrentQueue<uint> successes = new ConcurrentQueue<uint>();

        public ReaderJobTests()
        {
            // Every test starts connected, which is why the VCP test disconnects before it opens
            // the serial port.
            Assert.Equal(0u, reader.ConnectWithTCP("127.0.0.1", standIn.Port.ToString()));
            reader.SetDelegate(tags.Enqueue, errors.Enqueue, successes.Enqueue);
        }

        public void Dispose()
        {
            reader.DisConnect();
            standIn.Dispose();
        }

        /// <summary>
        /// Runs an inventory on antennas 1 and 2 and returns the EPCs seen, each once.
        /// </summary>
        string[] Inventory()
        {
            tags.Clear();
            Assert.Equal(0u, reader.StartInventory(true, 0, 0, 0, true, true, false, false, false, false, false, false));
            // Tags are reported only while the inventory runs, so 400 ms gives both tags time to
            // be seen.
            Thread.Sleep(400);
            Assert.Equal(0u, reader.StopInventory());
            Thread.Sleep(200);
            // Distinct and OrderBy make the result independent of how often and in what order each
            // tag was reported, so it can be compared with a sorted array.
            return tags.Select(t => t.tagdata.epc).Distinct().OrderBy(e => e).ToArray();
        }

        [Fact]
        public void ConnectDisconnectAndConnectAgain()
        {
            var region = Types.RegionType.REGION_JAPAN;
            Assert.Equal(0u, reader.GetRegion(ref region));
            Assert.Equal(Types.RegionType.REGION_US, region);
            Assert.Equal(0u, reader.DisConnect());

            Assert.Equal(0u, reader.ConnectWithTCP("127.0.0.1", standIn.Port.ToString()));
            Assert.Equal(0u, reader.SetRegion(Types.RegionType.REGION_EUROPE));
            Assert.Equal(0u, reader.GetRegion(ref region));
            Assert.Equal(Types.RegionType.REGION_EUROPE, region);
            reader.DisConnect();

            // Three connects that must fail: a port just freed by FreePort, a port string with a
            // plus sign, and an address with an octet of 300.
            Assert.Equal(1u, reader.ConnectWithTCP("127.0.0.1", StandIn.FreePort().ToString()));
            Assert.Equal(1u, reader.ConnectWithTCP("127.0.0.1", "+" + standIn.Port));
            Assert.Equal(1u, reader.ConnectWithTCP("127.0.0.300", standIn.Port.ToString()));
        }

        [Fact]
        public void ConnectWithVcpThroughThePseudoTerminal()
        {
            reader.DisConnect();
            string port = "/tmp/rfid/COM" + standIn.Port;
            Directory.CreateDirectory("/tmp/rfid");
            // socat links a pseudo-terminal at the port path to the StandIn's TCP port, so
            // ConnectWithVCP reaches the same reader over a serial device.
            using var socat = StandIn.Start("socat", $"pty,link={port},raw,echo=0 tcp:127.0.0.1:{standIn.Port}");
            try
            {
                // socat creates the link asynchronously, so the test waits for the file before
                // connecting.
                Wait.Until(() => File.Exists(port));
                Assert.Equal(1u, reader.ConnectWithVCP(""));
                Assert.Equal(0u, reader.ConnectWithVCP(port));
                var region = Types.RegionType.REGION_US;
                Assert.Equal(0u, reader.SetRegion(Types.RegionType.REGION_JAPAN));
                Assert.Equal(0u, reader.GetRegion(ref region));
                Assert.Equal(Types.RegionType.REGION_JAPAN, region);

                // The reader goes away during a read and comes back on the same port.
                socat.Kill();
                socat.WaitForExit();
                // With the link deleted the reader is gone, so the read that follows must return
                // 1.
                File.Delete(port);
                Assert.Equal(1u, reader.ReadMemory(Types.MemBankType.TID, 0, 1, 0, Convert.FromHexString(Epc1)));
                using var again = StandIn.Start("socat", $"pty,link={port},raw,echo=0 tcp:127.0.0.1:{standIn.Port}");
                Wait.Until(() => File.Exists(port));
                // Connecting on the same path after socat restarts, and a getter working
                // afterwards, show that the failed read left the library able to reconnect.
                Assert.Equal(0u, reader.ConnectWithVCP(port));
                Assert.Equal(0u, reader.GetRegion(ref region));
                again.Kill();
            }
            finally
            {
                reader.DisConnect();
                // The kill in finally also covers an assertion that fails before the planned kill;
                // the using declaration then disposes the process object.
                socat.Kill();
            }
        }

        [Fact]
        public void InventoryReportsTheTagsUntilStopped()
        {
            Assert.Equal(new[] { Epc1, Epc2 }, Inventory());
            // int.Parse throws on a null rssi, so every result must also carry an rssi.
            Assert.All(tags, t => Assert.True(int.Parse(t.rssi) < 0 && (t.antenna == "1" || t.antenna == "2")));
            int seen = tags.Count;
            // After StopInventory the count must stay unchanged for 300 ms.
            Thread.Sleep(300);
            Assert.Equal(seen, tags.Count);
        }

        [Fact]
        public void SelectMaskLetsOnlyTheMatchingTagThroughUntilStop()
        {
            // With SL set on Epc2, only that tag passes the next inventory; the second Inventory
            // sees both tags again after the stop.
            Assert.Equal(0u, reader.SetSelectMask(Types.MemBankType.EPC, Types.TargetType.SL, Types.ActionType.A0, 2, Convert.FromHexString(Epc2)));
            Assert.Equal(new[] { Epc2 }, Inventory());
            Assert.Equal(new[] { Epc1, Epc2 }, Inventory());

            // 16 words (256 bits) do not fit the mask's one length byte.
            Assert.Equal(1u, reader.SetSelectMask(Types.MemBankType.USER, Types.TargetType.SL, Types.ActionType.A0, 0, new byte[32]));
        }

        [Fact]
        public void WrittenWordsAreReadBack()
        {
            // The four bytes are two words written from word address 1, so reading three words
            // from address 0 gives 0000, 1234 and ABCD, with the first word left unwritten.
            Assert.Equal(0u, reader.WriteMemory(Types.MemBankType.USER, 1, 0, new byte[] { 0x12, 0x34, 0xAB, 0xCD }, Convert.FromHexString(Epc1)));
            Assert.Equal(0u, reader.ReadMemory(Types.MemBankType.USER, 0, 3, 0, Convert.FromHexString(Epc1)));
            // ReadMemory returns 0 once the command is accepted; the data arrives as a tag
            // notification, hence the wait.
            Wait.Until(() => tags.Count == 1);
            tags.TryPeek(out var read);
            Assert.Equal((Epc1, "00001234ABCD"), (read.tagdata.epc, read.tagdata.data));

            // An EPC that matches neither tag makes the read fail through the error callback with
            // 0x09, while the call itself still returns 0.
            Assert.Equal(0u, reader.ReadMemory(Types.MemBankType.USER, 0, 1, 0, new byte[] { 0xAB, 0xCD }));
            Wait.Until(() => errors.Contains(0x09u));
        }

        [Fact]
        public void ALockedBankRefusesWrites()
        {
            var userWriteLock = new VelviVel.TagMask { userMemoryBit2 = true };
            var lockIt = new VelviVel.TagAction { userMemoryBit2 = true };
            Assert.Equal(0u, reader.LockMemory(userWriteLock, lockIt, 0, Convert.FromHexString(Epc2)));
            // The lock reports completion as success 0x82; the write is tried only after it, and
            // its refusal arrives as error 0x0A.
            Wait.Until(() => successes.Contains(0x82u));
            Assert.Equal(0u, reader.WriteMemory(Types.MemBankType.USER, 0, 0, new byte[] { 1, 2 }, Convert.FromHexString(Epc2)));
            Wait.Until(() => errors.Contains(0x0Au));
        }

        [Fact]
        public void AKilledTagIsNoLongerSeen()
        {
            // Gen2 keeps the kill password in words 0 and 1 of the reserved bank, so this write
            // sets it to 0x00001234, the value that Kill then passes.
            Assert.Equal(0u, reader.WriteMemory(Types.MemBankType.RESERVED, 0, 0, new byte[] { 0, 0, 0x12, 0x34 }, Convert.FromHexString(Epc2)));
            Assert.Equal(0u, reader.Kill(0x1234, Convert.FromHexString(Epc2)));
            Assert.Equal(new[] { Epc1 }, Inventory());
        }

        [Fact]
        public void RegionIsSetAndRead()
        {
            var region = Types.RegionType.REGION_US;
            Assert.Equal(0u, reader.SetRegion(Types.RegionType.REGION_CHINA2));
            Assert.Equal(0u, reader.GetRegion(ref region));
            Assert.Equal(Types.RegionType.REGION_CHINA2, region);
        }

        [Fact]
        public void PowerIsSetAndReadWithinTheRegionsCap()
        {
            uint power = 0;
            Assert.Equal(0u, reader.SetRegion(Types.RegionType.REGION_JAPAN));
            // In REGION_JAPAN, 26 is over the cap and returns 1, while 23 is accepted and read
            // back.
            Assert.Equal(1u, reader.SetTxPower(26));
            Assert.Equal(0u, reader.SetTxPower(23));
            Assert.Equal(0u, reader.GetTxPower(ref power));
            Assert.Equal(23u, power);
        }

        [Fact]
        public void PowerPerAntennaIsSetAndRead()
        {
            uint[] p = new uint[8];
            Assert.Equal(0u, reader.SetTxPower(13, 14, 15, 16, 17, 18, 19, 27));
            Assert.Equal(0u, reader.GetTxPower(ref p[0], ref p[1], ref p[2], ref p[3], ref p[4], ref p[5], ref p[6], ref p[7]));
            Assert.Equal(new uint[] { 13, 14, 15, 16, 17, 18, 19, 27 }, p);
        }

        [Fact]
        public void SessionIsSetAndRead()
        {
            var session = Types.SessionType.S0;
            Assert.Equal(0u, reader.SetSession(Types.SessionType.S2));
            Assert.Equal(0u, reader.GetSession(ref session));
            Assert.Equal(Types.SessionType.S2, session);
        }

        [Fact]
        public void ChannelIsSetAndReadWhereTheRegionAllowsIt()
        {
            uint channel = 0;
            Assert.Equal(0u, reader.SetRegion(Types.RegionType.REGION_EUROPE));
            // The region is set first because the allowed channels depend on it: under
            // REGION_EUROPE, 5 must be refused and 10 accepted.
            Assert.Equal(1u, reader.SetChannel(5));
            Assert.Equal(0u, reader.SetChannel(10));
            Assert.Equal(0u, reader.GetChannel(ref channel));
            Assert.Equal(10u, channel);
        }

        [Fact]
        public void QueryIsSetAndRead()
        {
            var dr = Types.DRType.DR_8; var m = Types.MType.M1; var trext = Types.TRextType.NoPilot; var sel = Types.SelType.ALL;
            var session = Types.SessionType.S0; var target = Types.TargetABType.A; var q = Types.QType.Q0;
            // Every field differs from the start values above, so a getter that left any argument
            // untouched fails the tuple compare.
            Assert.Equal(0u, reader.SetQuery(Types.DRType.DR_64_3, Types.MType.M8, Types.TRextType.Pilot, Types.SelType.NOT_SL, Types.SessionType.S1, Types.TargetABType.B, Types.QType.Q15));
            Assert.Equal(0u, reader.GetQuery(ref dr, ref m, ref trext, ref sel, ref session, ref target, ref q));
            Assert.Equal((Types.DRType.DR_64_3, Types.MType.M8, Types.TRextType.Pilot, Types.SelType.NOT_SL, Types.SessionType.S1, Types.TargetABType.B, Types.QType.Q15),
                (dr, m, trext, sel, session, target, q));
        }

        [Fact]
        public void AntiCollisionModeIsSetAndRead()
        {
            var mode = Types.AntiCollisionMode.DYNAMIC_Q;
            Assert.Equal(0u, reader.SetAntiCollisionMode(Types.AntiCollisionMode.FIXED_Q));
            Assert.Equal(0u, reader.GetAntiCollisionMode(ref mode));
            Assert.Equal(Types.AntiCollisionMode.FIXED_Q, mode);
        }

        uint[] ReadTimes()
        {
            uint[] t = new uint[8];
            Assert.Equal(0u, reader.GetReadTime(ref t[0], ref t[1], ref t[2], ref t[3], ref t[4], ref t[5], ref t[6], ref t[7]));
            return t;
        }

        [Fact]
        public void ReadTimesAreSetAndReadWithinRange()
        {
            // The last value of 9 is out of range, so the whole call returns 1; 40000 in the same
            // slot is accepted.
            Assert.Equal(1u, reader.SetReadTime(10, 20, 30, 40, 50, 60, 70, 9));
            Assert.Equal(0u, reader.SetReadTime(10, 20, 30, 40, 50, 60, 70, 40000));
            Assert.Equal(new uint[] { 10, 20, 30, 40, 50, 60, 70, 40000 }, ReadTimes());
        }

        [Fact]
        public void IdleTimeIsSetAndReadAndTheReadTimesSurvive()
        {
            uint idle = 0;
            Assert.Equal(0u, reader.SetReadTime(100, 200, 300, 400, 500, 600, 700, 800));
            // The idle time is set after the read times, and the read times are then read back
            // unchanged, showing that SetIdelTime leaves them alone.
            Assert.Equal(0u, reader.SetIdelTime(250));
            Assert.Equal(0u, reader.GetIdelTime(ref idle));
            Assert.Equal(250u, idle);
            Assert.Equal(new uint[] { 100, 200, 300, 400, 500, 600, 700, 800 }, ReadTimes());
        }

        [Fact]
        public void ModulationIsSetAndGivenBack()
        {
            var mode = Types.ModulationMode.FM0_40kHz;
            // Two modes are set in turn, so each read must give the latest set rather than a
            // leftover.
            foreach (var set in new[] { Types.ModulationMode.M4_320kHz, Types.ModulationMode.FM0_640kHz })
            {
                Assert.Equal(0u, reader.SetModulation(set));
                Assert.Equal(0u, reader.GetModulation(ref mode));
                Assert.Equal(set, mode);
            }
        }

        [Fact]
        public void SdkVersionIsGiven()
        {
            string version = null;
            reader.GetSdkVersion(ref version);
            Assert.Equal("2.0.0", version);
        }

        [Fact]
        public void FirmwareUpdateCallsAreAnswered()
        {
            Assert.True(reader.UpdateRegistry());
            Assert.True(reader.UpdateLoadHex());
            // The image is passed as a hex string; the test only checks that the call returns
            // true.
            Assert.True(reader.UpdateFirmware("10010000214601360121470136007EFE09D2190140"));
            Assert.Equal("Reader stand-in firmware 1.0.0", reader.GetFWVersion());
        }
    }
}
