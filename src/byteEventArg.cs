using System;

namespace BelveTia
{
    /// <summary>
    /// Keeps the given array itself; Data returns that same array, not a copy.
    /// </summary>
    class byteEventArg : EventArgs
    {
        private readonly byte[] m_oData;

        public byteEventArg(byte[] data)
        {
            m_oData = data;
        }

        public byte[] Data
        {
            get { return m_oData; }
        }

    }
}
