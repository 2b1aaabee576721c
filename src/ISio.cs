using System;
using System.IO.Ports;

namespace BelveTia
{
    /// <summary>
    /// A transport to the reader, serial (SioVCP) or TCP (SioTCP). Received bytes are raised
    /// through DataReceived in the chunks they arrive in.
    /// </summary>
    interface ISio : IDisposable
    {
        event EventHandler<byteEventArg> DataReceived;

        bool IsOpened();
        bool Open(string address);
        bool Send(byte[] byData);
        void Close();
        void Flush();
        void SioDataReceived(object sender, SerialDataReceivedEventArgs e);
    }
}
