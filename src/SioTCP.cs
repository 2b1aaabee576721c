/*
 * Carries the byte stream over TCP for Sio. Open splits a host:port address, pings the host,
 * connects and starts a thread that reads up to 256 bytes at a time and raises DataReceived for
 * each read, so one frame may be split over several events. Sio reads the static Con_TCP flag to
 * choose TCP over serial. bConnected both reports the state and keeps the receive loop running.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace BelveTia
{
    class SioTCP : ISio, IDisposable
    {
        private object Tcp_LockObject = new object();
        private NetworkStream Tcp_NetworkStream;
        private TcpClient Tcp_Client = null;
        private string Tcp_Address = "";
        private int Tcp_Port = 5000;
        public bool bConnected = false;
        public static bool Con_TCP = false;
        private Thread m_threadReceive;
        public event EventHandler<byteEventArg> DataReceived;

        public bool IsOpened()
        {
            return bConnected;
        }
        public bool Open(string address)
        {
            if (bConnected == true) return true;
            
            // A missing ":port" or a port that is not a number returns false.
            string[] hostAndPort = address.Split(':');
            if ((hostAndPort.Length < 2) || (int.TryParse(hostAndPort[1], out Tcp_Port) == false)) return false;
            // For an address such as host:5000 this keeps host and port 5000; a failed TryParse
            // still overwrites Tcp_Port with 0.
            Tcp_Address = hostAndPort[0];
            Console.WriteLine(Tcp_Address + " " + Tcp_Port);

            lock (Tcp_LockObject)
            {
                if (Tcp_NetworkStream != null) Tcp_NetworkStream.Close();
                if (Tcp_Client != null) Tcp_Client.Close();
                Tcp_Client = new TcpClient();
            }
            // When the ping does not succeed, Connect is skipped and the Connected check below
            // returns false.
            if (Tcp_Searching())
            {
                try
                {
                    Tcp_Client.Connect(Tcp_Address, Tcp_Port);
                    Tcp_NetworkStream = Tcp_Client.GetStream();
                }
                catch (Exception ex)
                {
                    try
                    {
                        Dispose();
                    }
                    catch { }
                    Console.WriteLine("Error: TcpPortOpen() - " + ex.ToString());
                }
            }
            if (!Tcp_Client.Connected)
            {
                Console.WriteLine("连接服务器失败");
                return false;
            }
            else
            {
                Console.WriteLine("连接服务器成功");
                bConnected = true;
            }
            // Close clears m_threadReceive, so each Open after it builds a new Thread; a Thread
            // object can be started only once.
            if (m_threadReceive == null)
        {
                m_threadReceive = new Thread(new ThreadStart(Thread_TCP_Receive));
            }
            m_threadReceive.Start();
            return true;
        }

        public bool Send(byte[] byData)
        {
            try
            {
                // Before Open the stream is null; the NullReferenceException lands in the catch,
                // so Send returns false and Sio.Send then calls Close.
                Tcp_NetworkStream.Write(byData,0,byData.Length);
            }
            catch
            {
                return false;
            }
            return true;
        }
        public void Close()
        {
            // Needs an opened connection, because both fields are dereferenced without a null
            // check.
            Tcp_NetworkStream.Close();
            Tcp_Client.Close();
            Tcp_NetworkStream = null;
            Tcp_Client = null;
            // Nulling the field does not stop the thread. The receive loop ends because bConnected
            // turns false and the closed stream makes its pending Read return or throw.
            m_threadReceive = null; // 关闭后台任务
            bConnected = false;
        }

        public void Flush()
        {
            Tcp_NetworkStream.Flush();
        }
        public void SioDataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
        }

        public void Dispose()
        {
            // Closes the socket but leaves bConnected and the fields as they are.
            if (Tcp_NetworkStream != null) Tcp_NetworkStream.Close();
            if (Tcp_Client != null) Tcp_Client.Close();
        }

        /*
         * ping服务器，查看是否网络联通
         */
    public bool Tcp_Searching()
    {
        Ping ping = new Ping();
            try
            {
                // Any reply but Success, such as a timeout from a host that does not answer ping,
                // makes Open give up without trying Connect.
                if (ping.Send(Tcp_Address).Status == IPStatus.Success)
                {
                    return true;
                }
            }
            catch (PingException)
            {
                // The ping could not be made (an unknown host name, or no ping here): Connect decides.
                return true;
            }
            return false;
        }

        /*
         * 持续接受数据线程
         */
        public void Thread_TCP_Receive()
        {
            UInt16 receiveCount = 0;
            while (bConnected)
            {
                byte[] byData = new byte[256];

                try
                {
                    receiveCount = (UInt16)(Tcp_NetworkStream.Read(byData, 0, 256));
                    if (receiveCount == 0)
                    {
                        // The reader closed the connection. The fields stay, so a Close on another
                        // thread at the same time finds them.
                        bConnected = false;
                        Dispose();
                        break;
                    }
                    byte[] received = new byte[receiveCount];
                    System.Array.Copy(byData, received, receiveCount);
                    DataReceived(this, new byteEventArg(received));
                }
                catch
                {
                    // A read that throws is ignored, and the loop goes round again while
                    // bConnected stays true.
                    receiveCount = 0;
                }
            }
        }
    }
}
