/*
 * Discovers and configures networked devices over UDP broadcast on one port. Each operation builds
 * a command block of two-letter tags separated by CRLF, broadcasts it, then listens for about one
 * second for replies. Replies are keyed by the six bytes at offsets 2–7, read as the sender's MAC,
 * and a reply with all six set to 0xff is ignored. Searching parses every reply into a
 * RemoteDevice, while setting and resetting wait for a reply from one target MAC. Each of the
 * three request methods closes the shared UdpClient before it returns a result, and Getinformation
 * and GetDeviceIPList each run a fresh search.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;   // UdpClient
using System.Net;           // IPEndPoint
using static BelveTia.VelviVel;//RFID

namespace BelveTia
{
    class SioUDP
    {
        /// <summary>
        /// Used both as the local bind port and as the destination port of broadcasts, so replies
        /// are received on this same port number.
        /// </summary>
        int m_port;                 // Port
        UdpClient udpClient;        // UDPソケット
        /// <summary>
        /// Starts as the local bind address; each Receive overwrites it with the sender of the
        /// latest datagram, which SearchRemoteMac logs.
        /// </summary>
        IPEndPoint endPoint;
        /// <summary>
        /// Holds the result of the latest search run by Getinformation or GetDeviceIPList.
        /// </summary>
        RemoteDevice[] remoteDeviceList;
        /// <summary>
        /// Serves as the send timeout, the receive timeout and the length of every listening
        /// window.
        /// </summary>
        readonly int TIMEOUT = 1000;//timeout in milliseconds
        //Constructor specify prot
        public SioUDP(int port)
        {
       
            // Binding to IPAddress.Any accepts datagrams sent to this port on any local interface.
            endPoint = new IPEndPoint(IPAddress.Any, port);
            udpClient = new UdpClient(endPoint);
            m_port = port;
    
        }

        //Send boardcast send
        public void Send(byte[] data)
        {
            try
            {
                // Targets the limited broadcast address on m_port, so every device on the local
                // segment listening there gets the command.
                IPEndPoint broadcastEndPoint = new IPEndPoint(IPAddress.Broadcast, m_port);

                udpClient.Client.SendTimeout = this.TIMEOUT;
                //sending
                udpClient.Send(data, data.Length, broadcastEndPoint);
            }
            catch (Exception e)
            {
                // Send failures are only logged; the caller gets no result, and the listening loop
                // that follows still runs for its full window.
                Console.WriteLine(e.Message);
            }
        }


        //Processing set network settings
        public bool setRemoteDevice(DeviceInformation device)
        {
            // Request layout: MA with the target's address bytes, PW with its password, then
            // either a static address block or a DHCP mode line.
            Tools tl = new Tools();
            tl.Append("MA");
            tl.Append(Tools.ArgStringHexToByte(device.macAddress));
            tl.Append("\r\n");
            tl.Append("PW");
            tl.Append(device.password);
            tl.Append("\r\n");
            // With dhcp "0" it sends IM0 plus the fixed IP, mask, gateway and DNS, followed by SV
            // and RT tags; any other value is sent as IM plus that value, with no address fields.
            if (device.dhcp == "0")
            {
                tl.Append("IM0");
                tl.Append("\r\n");
                tl.Append("LI");
                tl.Append(device.ipAddress);
                tl.Append("\r\n");
                tl.Append("SM");
                tl.Append(device.subnetMask);
                tl.Append("\r\n");
                tl.Append("GW");
                tl.Append(device.gateWay);
                tl.Append("\r\n");
                tl.Append("DS");
                tl.Append(device.dns);
                tl.Append("\r\n");
                tl.Append("SV");
                tl.Append("\r\n");
                tl.Append("RT");
                tl.Append("\r\n");
            }
            else
            {
                tl.Append("IM");
                tl.Append(device.dhcp);
                tl.Append("\r\n");

            }
            Console.WriteLine(tl.ToString());
            Send(tl.GetByteArray());


            // A blocking Receive throws after this timeout, and the catch below lets the loop
            // recheck the deadline, so the method returns within about two timeouts.
            udpClient.Client.ReceiveTimeout = this.TIMEOUT;

            
            int nowtime = System.Environment.TickCount;
            int endtime = nowtime + this.TIMEOUT;
            byte[] rcvBytes = null;

            while (nowtime < endtime)
            {
                try
                {
                    rcvBytes = udpClient.Receive(ref endPoint);
                    // Skips replies whose MAC field is all 0xff, the same pattern SearchRemoteMac
                    // puts in its own MA field.
                    if(rcvBytes[2] != 0xff || rcvBytes[3] != 0xff || rcvBytes[4] != 0xff || rcvBytes[5] != 0xff || rcvBytes[6] != 0xff || rcvBytes[7] != 0xff)
                    {
                        tl.Clear();
                        tl.Append(rcvBytes[2]);
                        tl.Append(rcvBytes[3]);
                        tl.Append(rcvBytes[4]);
                        tl.Append(rcvBytes[5]);
                        tl.Append(rcvBytes[6]);
                        tl.Append(rcvBytes[7]);

                        // The MAC must be in the same string form that SearchRemoteMac stores in
                        // RemoteDevice.macAddress, since both come from Tools.ToString over bytes
                        // 2–7.
                        if (device.macAddress == tl.ToString())
                        {
                            tl.Clear();
                            // Payload starts at offset 10, past the two-byte tag, six MAC bytes
                            // and the CRLF, matching the request layout.
                            for (int i = 10; i < rcvBytes.Length; i++)
                            {
                                tl.Append(rcvBytes[i]);
                            }

                            //if ok response
                            if(Encoding.ASCII.GetString(tl.GetByteArray()).Contains("IM") == false)
                            {
                                // Reached only when the target's payload has no IM text; a reply
                                // that still contains IM is ignored and listening continues until
                                // the deadline.
                                udpClient.Close();
                                return true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Receive timeouts and datagrams shorter than eight bytes surface here as
                    // exceptions; they are logged and the loop keeps going until the deadline.
                    Console.WriteLine(e.Message);
                }
                nowtime = System.Environment.TickCount;
            }
            // False means no reply from the target passed the IM check within the window.
            udpClient.Close();
            return false;
         
        }

        //search for Ip address
        public RemoteDevice[] SearchRemoteMac()
        {
            // Discovery request: MA with all six bytes 0xff, a blank password, then bare query
            // tags with no values.
            Tools tl = new Tools();
            tl.Append("MA");
            tl.Append((byte)0xff);
            tl.Append((byte)0xff);
            tl.Append((byte)0xff);
            tl.Append((byte)0xff);
            tl.Append((byte)0xff);
            tl.Append((byte)0xff);
            tl.Append("\r\n");
            tl.Append("PW");
            tl.Append(" ");
            tl.Append("\r\n");
            tl.Append("MC");
            tl.Append("\r\n");
            tl.Append("VR");
            tl.Append("\r\n");
            tl.Append("ST");
            tl.Append("\r\n");
            tl.Append("IM");
            tl.Append("\r\n");
            tl.Append("LI");
            tl.Append("\r\n");
            tl.Append("SM");
            tl.Append("\r\n");
            tl.Append("GW");
            tl.Append("\r\n");
            tl.Append("DS");
            tl.Append("\r\n");
            Send(tl.GetByteArray());


            udpClient.Client.ReceiveTimeout = this.TIMEOUT;

            //before time 
            int nowtime = System.Environment.TickCount;
            int endtime = nowtime + this.TIMEOUT;
            byte[] rcvBytes = null;

            List<RemoteDevice> remoteDevices = new List<RemoteDevice>();

            //get data until endtime
            while (nowtime < endtime)
            {
                try
                {
                    // Collects every datagram that arrives within the window, from any device.
                    rcvBytes = udpClient.Receive(ref endPoint);
                    if (rcvBytes[2] != 0xff || rcvBytes[3] != 0xff || rcvBytes[4] != 0xff || rcvBytes[5] != 0xff || rcvBytes[6] != 0xff || rcvBytes[7] != 0xff)
                    {
                        tl.Clear();
                        tl.Append(rcvBytes[2]);
                        tl.Append(rcvBytes[3]);
                        tl.Append(rcvBytes[4]);
                        tl.Append(rcvBytes[5]);
                        tl.Append(rcvBytes[6]);
                        tl.Append(rcvBytes[7]);
                        // The MAC string built from bytes 2–7 becomes the key of the new entry.
                        RemoteDevice device = new RemoteDevice(tl.ToString());

                        tl.Clear();
                        for (int i = 10; i < rcvBytes.Length; i++)
                        {
                            tl.Append(rcvBytes[i]);
                        }
                        string[] recArray = Encoding.ASCII.GetString(tl.GetByteArray()).Replace("\r", "").Split('\n');
                        Console.WriteLine("From " + endPoint.Address.ToString() + ":" + endPoint.Port.ToString());

                        //Store  each value
                        for (int i = 0; i < recArray.Length; i++)
                        {
                            Console.WriteLine(recArray[i]);
                            // Empty and one-character lines, such as the trailing one after the
                            // last LF, are skipped.
                            if (recArray[i].Length >= 2)
                            {
                                switch (recArray[i].Substring(0, 2))
                                {
                                    // Replace strips every occurrence of the tag in the line, not
                                    // only the leading one. MC lines and unknown tags fall to
                                    // default and are dropped.
                                    case "PW": device.password = recArray[i].Replace("PW", ""); break;
                                    case "VR": device.version = recArray[i].Replace("VR", ""); break;
                                    case "ST": device.status = recArray[i].Replace("ST", ""); break;
                                    case "IM": device.dhcp = recArray[i].Replace("IM", ""); break;
                                    case "LI": device.ipAddress = recArray[i].Replace("LI", ""); break;
                                    case "SM": device.subnetMask = recArray[i].Replace("SM", ""); break;
                                    case "GW": device.gateWay = recArray[i].Replace("GW", ""); break;
                                    case "DS": device.dns = recArray[i].Replace("DS", ""); break;
                                    default: break;
                                }
                            }
                        }
                        // One entry per datagram, so a device that answers twice appears twice in
                        // the result.
                        remoteDevices.Add(device);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                nowtime = System.Environment.TickCount;
            }
            udpClient.Close();
            // Empty when no device replied within the window.
            return remoteDevices.ToArray();
        }

        //obtain Remote Mac configured properly 
        public string[] Getinformation()
        {
            // Each call runs a full search with its one-second wait.
            remoteDeviceList = SearchRemoteMac();
            // Fixed slot order: MAC, version, status, IP, gateway, mask, DNS, DHCP mode, password;
            // note gateway comes before mask.
            string[] information = new string[9] {"", "", "", "", "", "", "", "", "" };
            if(remoteDeviceList != null)
            {
                for (int i = 0; i < remoteDeviceList.Length; i++)
                {
                    // Each pass overwrites all nine slots, so the array holds the last device
                    // found, or nine empty strings if none replied.
                    information[0] = remoteDeviceList[i].macAddress;
                    information[1] = remoteDeviceList[i].version;
                    information[2] = remoteDeviceList[i].status;
                    information[3] = remoteDeviceList[i].ipAddress;
                    information[4] = remoteDeviceList[i].gateWay;
                    information[5] = remoteDeviceList[i].subnetMask;
                    information[6] = remoteDeviceList[i].dns;
                    information[7] = remoteDeviceList[i].dhcp;
                    information[8] = remoteDeviceList[i].password;
                }
            }

            return information;

        }


        /// <summary>
        /// Returns one IP per reply, in arrival order; an entry is null when that reply had no LI
        /// line.
        /// </summary>
        public List<string> GetDeviceIPList()
        {
            remoteDeviceList = SearchRemoteMac();
            List<string> ipList = new List<string>();
            if (remoteDeviceList != null)
            {
                for (int i = 0; i < remoteDeviceList.Length; i++)
                {
                    ipList.Add(remoteDeviceList[i].ipAddress);
                }
            }

            return ipList;

        }


        /// <summary>
        /// Reset request carries only MA, PW and RT; success is a reply from the target whose
        /// payload lacks RT, judged the same way as in setRemoteDevice.
        /// </summary>
        public bool resetRemoteDevice(DeviceInformation device)
        {
            Tools tl = new Tools();
            tl.Append("MA");
            tl.Append(Tools.ArgStringHexToByte(device.macAddress));
            tl.Append("\r\n");
            tl.Append("PW");
            tl.Append(device.password);
            tl.Append("\r\n");
            tl.Append("RT");
            tl.Append("\r\n");
            Console.WriteLine(tl.ToString());
            Send(tl.GetByteArray());


            //recv ACK
            udpClient.Client.ReceiveTimeout = this.TIMEOUT;

            //時間を計測
            int nowtime = System.Environment.TickCount;
            int endtime = nowtime + this.TIMEOUT;
            byte[] rcvBytes = null;

            //終了時間までデータを取得する
            while (nowtime < endtime)
            {
                try
                {
                    rcvBytes = udpClient.Receive(ref endPoint);
                    if (rcvBytes[2] != 0xff || rcvBytes[3] != 0xff || rcvBytes[4] != 0xff || rcvBytes[5] != 0xff || rcvBytes[6] != 0xff || rcvBytes[7] != 0xff)
                    {
                        tl.Clear();
                        tl.Append(rcvBytes[2]);
                        tl.Append(rcvBytes[3]);
                        tl.Append(rcvBytes[4]);
                        tl.Append(rcvBytes[5]);
                        tl.Append(rcvBytes[6]);
                        tl.Append(rcvBytes[7]);

                        if (device.macAddress == tl.ToString())
                        {
                            tl.Clear();
                            for (int i = 10; i < rcvBytes.Length; i++)
                            {
                                tl.Append(rcvBytes[i]);
                            }

                            //responce正常
                            if (Encoding.ASCII.GetString(tl.GetByteArray()).Contains("RT") == false)
                            {
                                udpClient.Close();
                                return true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                nowtime = System.Environment.TickCount;
            }
            udpClient.Close();
            return false;

        }

    

        /// <summary>
        /// Pairs an endpoint with a client in one object.
        /// </summary>
        internal class UdpState
        {
            public IPEndPoint e;
            public UdpClient u;

            public UdpState(IPEndPoint endPoint, UdpClient udpClient)
            {
                e = endPoint;
                u = udpClient;
            }
        }

        /// <summary>
        /// Fields other than macAddress stay null until a matching tag line in the reply sets them.
        /// </summary>
        public class RemoteDevice
        {
            public string macAddress;
            public string password;
            public string version;
            public string status;
            public string dhcp;
            public string ipAddress;
            public string subnetMask;
            public string gateWay;
            public string dns;
            public RemoteDevice(string mac)
            {
                macAddress = mac;
            }
            
        }
    }
}
