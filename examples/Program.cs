// The SDK's short example. "tcp HOST PORT" or "serial PORT": connect, set the region and the
// power, run an inventory for two seconds printing each tag, read the first tag's TID and
// disconnect. "device": print the reader's Ethernet settings.
using BelveTia;

var reader = new VelviVel();
if (args.Length == 1 && args[0] == "device")
{
    var info = new VelviVel.DeviceInformation();
    reader.GetDeviceInformation(ref info);
    Console.WriteLine($"MAC {info.macAddress}, version {info.version}, status {info.status}, IP {info.ipAddress}, subnet {info.subnetMask}, gateway {info.gateWay}, DNS {info.dns}");
    return 0;
}

uint connected;
if (args.Length == 3 && args[0] == "tcp") connected = reader.ConnectWithTCP(args[1], args[2]);
else if (args.Length == 2 && args[0] == "serial") connected = reader.ConnectWithVCP(args[1]);
else
{
    Console.Error.WriteLine("usage: Example tcp HOST PORT | serial PORT | device");
    return 2;
}
if (connected != 0)
{
    Console.Error.WriteLine("could not connect");
    return 1;
}

string firstEpc = null;
reader.SetDelegate(
    result =>
    {
        if (result.tagdata.data != null)
        {
            Console.WriteLine($"TID of {result.tagdata.epc}: {result.tagdata.data}");
            return;
        }
        Console.WriteLine($"antenna {result.antenna}: EPC {result.tagdata.epc}, RSSI {result.rssi} dBm");
        firstEpc ??= result.tagdata.epc;
    },
    error => Console.WriteLine($"reader error 0x{error:X2}"),
    success => { });

reader.SetRegion(Types.RegionType.REGION_EUROPE);
reader.SetTxPower(25);
reader.StartInventory(true, 0, 0, 0, true, false, false, false, false, false, false, false);
Thread.Sleep(2000);
reader.StopInventory();
Thread.Sleep(200);
if (firstEpc != null)
{
    reader.ReadMemory(Types.MemBankType.TID, 0, 6, 0, Convert.FromHexString(firstEpc));
    Thread.Sleep(200);
}
reader.DisConnect();
return 0;
