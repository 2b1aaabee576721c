/*
 * Keeps one transport for the whole program, either a serial SioVCP or a SioTCP chosen by the
 * static SioTCP.Con_TCP flag, and republishes its received chunks through its own DataReceived
 * event. Open must succeed before Send or Flush, and a failed Send closes the transport.
 */
using System;

namespace BelveTia
{
    class Sio : IDisposable
    {
        private ISio mSio;

        private static Sio m_oInstance = null;
        public static Sio Instance
        {
            get
            {
                if (m_oInstance == null)
                {
                    m_oInstance = new Sio();
                }
                return m_oInstance;
            }
        }

        public event EventHandler<byteEventArg> DataReceived;

        public bool IsOpened()
        {
            if (mSio == null)
            {
                return false;
            }
            else
            {
                return mSio.IsOpened();
            }
        }

        public bool Open(string address)
        {
            // An open transport is kept as it is, even if Con_TCP now asks for the other kind.
            if ((mSio != null) && mSio.IsOpened())
            {
                return true;
            }

            bool opened;
            if (SioTCP.Con_TCP == false)
            {
                //连接COM口

                if (mSio != null) mSio.Dispose();
                mSio = new SioVCP();
                // Con_TCP stays false, so a serial port closed later is opened again as serial.
                opened = mSio.Open(address);
            }
            else
            {
                //连接TCP
                mSio = new SioTCP();
                opened = SioTCP.Con_TCP = mSio.Open(address);

            }
            if (opened == true)
            {
                // Each chunk goes to whoever subscribes to Sio's event when it arrives.
                mSio.DataReceived += TransportDataReceived;
            }
            return opened;
        }

        private void TransportDataReceived(object sender, byteEventArg e)
        {
            if (DataReceived != null) DataReceived(sender, e);
        }
        public bool Send(byte[] byData)
        {
            // Before Open, mSio is null, so the send counts as failed and also leads to Close.
            bool state = (mSio != null) && mSio.Send(byData);

            if (!state)
            {
                Close();
            }

            return state;
        }
        public bool Send(string strData)
        {
            // Copies the string's UTF-16 code units as raw bytes, two per char; on a little-endian
            // machine "AB" becomes 41 00 42 00.
            byte[] data = new byte[(strData.Length * sizeof(char))];
            Buffer.BlockCopy(strData.ToCharArray(), 0, data, 0, data.Length);
            return Send(data);
        }

        public void Close()
        {
            // The handler is removed only while the transport still reports open.
            if ((mSio != null) && mSio.IsOpened())
            {
                mSio.Close();
                mSio.DataReceived -= TransportDataReceived;
            }
        }
        public void Flush()
        {
            // mSio is null until Open runs, so Flush needs Open first.
            mSio.Flush();
        }

        public void Dispose()
        {
            if (mSio != null)
            {
                mSio.Dispose();
            }
            Close();
            GC.SuppressFinalize(this);
        }
    }
}
