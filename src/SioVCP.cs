using System;
using System.IO.Ports;

namespace BelveTia
{
    /// <summary>
    /// Serial transport: the given port name at 115200 baud, 8 data bits, no parity, one stop
    /// bit. Received bytes are raised from the serial port's event thread.
    /// </summary>
    class SioVCP : ISio
    {
        private SerialPort m_oSerialPort = null;
        public event EventHandler<byteEventArg> DataReceived;

        public bool IsOpened()
        {
            return (m_oSerialPort != null) && m_oSerialPort.IsOpen;
        }

        public bool Open(string address)
        {
            // A second Open while the port is open returns true and keeps the current port, so the
            // address passed to that call is ignored.
            if (IsOpened()) return true;

            m_oSerialPort = new SerialPort(address, 115200, Parity.None, 8, StopBits.One);
            // The handler is attached before Open so that bytes arriving as soon as the port opens
            // are not missed.
            m_oSerialPort.DataReceived += new SerialDataReceivedEventHandler(SioDataReceived);
            try
            {
                m_oSerialPort.Open();
            }
            catch (Exception ex)
            {
                // After a failed Open the port object stays set, but IsOpened still reports false
                // because IsOpen is false.
                Console.WriteLine("Error: SerialPortOpen() - " + ex.Message);
                return false;
            }
            return true;
        }

        public bool Send(byte[] byData)
        {
            try
            {
                // Any failure returns false, including a call made before Open, because the catch
                // takes every exception.
                m_oSerialPort.Write(byData, 0, byData.Length);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public void Close()
        {
            if (m_oSerialPort != null)
            {
                // A new delegate for the same method and target compares equal, so this removes
                // the handler added in Open.
                m_oSerialPort.DataReceived -= new SerialDataReceivedEventHandler(SioDataReceived);
                m_oSerialPort.Close();
            }
        }

        public void Flush()
        {
            // Call only after Open: the port is used here without a null check or a catch.
            m_oSerialPort.BaseStream.Flush();
        }

        /// <summary>
        /// Reads whatever has arrived and hands it on as one chunk.
        /// </summary>
        public void SioDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // BytesToRead can be 0 when the event fires; an empty chunk is then raised.
                byte[] byData = new byte[m_oSerialPort.BytesToRead];
                int nRead = m_oSerialPort.Read(byData, 0, byData.Length);
                // Read may return fewer bytes than asked for, so the array is trimmed and
                // subscribers see only the bytes actually read.
                if (nRead < byData.Length) Array.Resize(ref byData, nRead);
                // Subscribers run on the serial event thread, and anything they throw is logged
                // below rather than passed on.
                if (DataReceived != null) DataReceived(this, new byteEventArg(byData));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: SioDataReceived() - " + ex.Message);
            }
        }

        public void Dispose()
        {
            if (m_oSerialPort != null)
            {
                m_oSerialPort.Dispose();
            }
        }
    }
}
