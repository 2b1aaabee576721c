/*
 * EventArgs subclass that carries one string, fixed at construction and exposed read-only through
 * Data.
 */
using System;

namespace BelveTia
{
    class StringEventArg : EventArgs
    {
        private readonly string m_oData;

        public StringEventArg(string str)
        {
            m_oData = str;
        }

        public string Data
        {
            get { return m_oData; }
        }
 
    }
}
