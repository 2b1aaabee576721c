/*
 * Frames commands for the reader, sends them through Sio and rebuilds replies from the chunks Sio
 * raises. SendBytePktNoMsg appends a CRC, sends, then spins for up to three seconds until
 * SioDataReceived sets m_bRcpReceivedPacket; SioDataReceived runs on the thread that raises Sio's
 * event. The public flags and the version string are the state the two sides share.
 * SioDataReceived buffers chunks, cuts out whole frames, checks CRC and version bytes, and passes
 * response-type frames to RxRspParsed, whose listener is the PR200Handler subscribed in the
 * constructor.
 */
using System;
using System.Text;
using System.Timers;
using System.Net.Sockets;

namespace BelveTia
{
    class PR200RcpProtocolHandler
    {
        /// <summary>
        /// Built on first read of Instance and set back to null by Close, so the next Instance read
        /// makes a new handler that subscribes to Sio again.
        /// </summary>
        private static PR200RcpProtocolHandler m_oInstance = null;

        /// <summary>
        /// Receive buffer kept across chunks, because one frame can arrive split over several
        /// DataReceived events.
        /// </summary>
        private Tools m_oByteRxPkt = new Tools();

        public bool m_bRcpReceivedPacket = false;
        public bool m_bRcpReceivedPacketCrcError = false;
        /// <summary>
        /// Only ever set to true here, when a frame with a good CRC has 0x00 as its first payload
        /// byte.
        /// </summary>
        public bool m_bRcpReceivedUpdateFirmwareCrcError = false;
        public string m_strRcpReceivedVersion = string.Empty;

        byte[] dump_data = new byte[16];

        /// <summary>
        /// Started by SendBytePkt and stopped by a complete frame or by its own Elapsed after 3000
        /// ms; it touches no flag.
        /// </summary>
        private System.Timers.Timer RxCheckTimer = new System.Timers.Timer();

        private PR200Handler pr200 = new PR200Handler();

        public event EventHandler<byteEventArg> RxRspParsed;

        private PR200RcpProtocolHandler()
        {
            Sio.Instance.DataReceived += new EventHandler<byteEventArg>(SioDataReceived);

            RxRspParsed += new EventHandler<byteEventArg>(pr200.RxRspEventReceived);

            RxCheckTimer.Interval = 3000;
            RxCheckTimer.Elapsed += new ElapsedEventHandler(RxCheckTimer_Elapsed);
        }

        public static PR200RcpProtocolHandler Instance
        {
            get
            {
                if (m_oInstance == null)
                {
                    m_oInstance = new PR200RcpProtocolHandler();
                }
                return m_oInstance;
            }
        }
        public bool Open(string address)
        {
            return Sio.Instance.Open(address);
        }

        public void Close()
        {
            Sio.Instance.DataReceived -= new EventHandler<byteEventArg>(SioDataReceived);
            RxCheckTimer.Elapsed -= new ElapsedEventHandler(RxCheckTimer_Elapsed);

            RxRspParsed -= new EventHandler<byteEventArg>(pr200.RxRspEventReceived);
            // With the singleton and Con_TCP cleared, the next Instance read builds a handler that
            // subscribes again, and Sio's next Open picks the serial transport.
            m_oInstance = null;
            SioTCP.Con_TCP = false;
            Sio.Instance.Close();
        }

        public bool IsOpened()
        {
            return Sio.Instance.IsOpened();
        }

        /// <summary>
        /// Frame layout before the CRC is 0xBB, nMsg, nCmd, a 16-bit argument length, the
        /// arguments, then 0x7E. For example, three argument bytes give a length of 3 and a
        /// nine-byte frame; SioDataReceived reads the length back from bytes 3 and 4, high byte
        /// first.
        /// </summary>
        public byte[] BuildCmdPacketByte(byte nMsg, byte nCmd, byte[] ArgByte)
        {
            Tools oByteRcpPacket = new Tools();
            UInt16 nArgLen;
            if (ArgByte != null)
                nArgLen = (ushort)ArgByte.Length;
            else
                nArgLen = 0;

            oByteRcpPacket.Append(PR200RcpConstHandler.PREAMBLE);
            oByteRcpPacket.Append(nMsg);
            oByteRcpPacket.Append(nCmd);
            oByteRcpPacket.Append(nArgLen);
            oByteRcpPacket.Append(ArgByte);
            oByteRcpPacket.Append(PR200RcpConstHandler.ENDMARK);

            return oByteRcpPacket.GetByteArray();
        }

        /// <summary>
        /// Writes no length field: ArgByte follows the command byte directly, so any length the
        /// reader expects must already be inside ArgByte.
        /// </summary>
        public byte[] BuildCmdPacketByteByUpdate(byte nMsg, byte nCmd, byte[] ArgByte)
        {
            Tools oByteRcpPacket = new Tools();
            oByteRcpPacket.Append(PR200RcpConstHandler.PREAMBLE);
            oByteRcpPacket.Append(nMsg);
            oByteRcpPacket.Append(nCmd);
            oByteRcpPacket.Append(ArgByte);
            oByteRcpPacket.Append(PR200RcpConstHandler.ENDMARK);
            return oByteRcpPacket.GetByteArray();
        }

        public byte[] BuildCmdPacketBytesByUpdate(byte nMsg, byte[] nCmd, byte[] ArgByte)
        {
            Tools oByteRcpPacket = new Tools();
            oByteRcpPacket.Append(PR200RcpConstHandler.PREAMBLE);
            oByteRcpPacket.Append(nMsg);
            oByteRcpPacket.Append(nCmd);
            oByteRcpPacket.Append(ArgByte);
            oByteRcpPacket.Append(PR200RcpConstHandler.ENDMARK);
            return oByteRcpPacket.GetByteArray();
        }


        public bool SendBytePkt(byte[] pkt)
        {
            RxCheckTimer.Start();

            if (!SendBytePktNoMsg(pkt))
            {
                return false;
            }
            return true;
        }

        private bool SendBytePktNoMsg(byte[] pkt)
        {
            Tools oRfidSendData = new Tools();

            // Deadline is 3000 ms from this call; the loop below polls without sleeping until it
            // passes.
            int start = Environment.TickCount;
            int runningTime = start + 3000;

            oRfidSendData.Append(pkt);
            oRfidSendData.Append(Tools.Cal_CRC16(pkt));

            // Both flags are cleared before sending, so only a frame arriving after this point
            // ends the wait. Any complete frame ends it, including a notification that is not the
            // reply.
            m_bRcpReceivedPacket = false;
            m_bRcpReceivedPacketCrcError = false;

            Sio.Instance.Send(oRfidSendData.GetByteArray());

            while (start < runningTime)
            {
                if (m_bRcpReceivedPacket)
                {
                    break;
                }
                start = Environment.TickCount;
            }

            // Fails on a timeout or when the frame that arrived had a bad CRC; a good frame
            // returns true whatever its contents.
            if (m_bRcpReceivedPacket == false)
            {
                Console.WriteLine("write error");
                return false;
            }
            else if (m_bRcpReceivedPacketCrcError == true)
            {
                return false;
            }
            return true;
        }

        private void SioDataReceived(object sender, byteEventArg e)
        {
            if (e.Data.Length == 0) return;
            m_oByteRxPkt.Append(e.Data);
            int index = 0;

            for (index = 0; index < m_oByteRxPkt.Length; ++index)
            {
                if (m_oByteRxPkt.GetAt(index) == PR200RcpConstHandler.PREAMBLE)
                {
                    break;
                }
            }

            if (index != 0)
            {
                Tools buffer = new Tools();
                buffer.Append(m_oByteRxPkt.GetByteArray(index, (m_oByteRxPkt.Length - index)));
                m_oByteRxPkt.Clear();
                m_oByteRxPkt.Append(buffer.GetByteArray());
            }

            // A frame is 5 header bytes, payloadLen payload bytes, the end mark and 2 CRC bytes.
            // With payloadLen 2, ten bytes are needed, the end mark is at index 7 and the CRC at 8
            // and 9.
            while (m_oByteRxPkt.Length >= 8)
            {
                int payloadLen = (m_oByteRxPkt.GetAt(3) << 8) + m_oByteRxPkt.GetAt(4);
                if (m_oByteRxPkt.Length < (payloadLen + 8))
                {
                    break;
                }

                if (m_oByteRxPkt.GetAt(payloadLen + 5) == PR200RcpConstHandler.ENDMARK)
                {
                    RxCheckTimer.Stop();


                    Tools oRxRsp = new Tools(m_oByteRxPkt.GetByteArray(0, payloadLen + 8));

                    // The check treats a result of 0 from Cal_CRC16 over the whole frame, CRC
                    // bytes included, as intact.
                    if (Tools.Cal_CRC16(oRxRsp.GetByteArray()) != 0)
                    {
                        m_bRcpReceivedPacketCrcError = true;
                    }
                    else
                    {
                        m_bRcpReceivedPacketCrcError = false;

                        if (oRxRsp.GetByteArray()[5] == 0x00)
                        {
                            m_bRcpReceivedUpdateFirmwareCrcError = true;
                        }
                        // Only the low length byte is read, so a length of 0x0118 counts as 0x18.
                        // Above 20 bytes the payload is taken as version text; for example, 24
                        // bytes at indexes 5 to 28 become a 24-character string.
                        int SWlen = oRxRsp.GetByteArray()[4];
                        if (SWlen > 0x14)
                        {
                            byte[] versionBytes = new byte[SWlen];
                            for (int i = 0; i < (SWlen); i++)
                            {
                                versionBytes[i] = oRxRsp.GetByteArray()[5 + i];
                            }
                            m_strRcpReceivedVersion = ConvertAscII2String(versionBytes);
                        }
                    }
                    // Set only now, so that SendBytePktNoMsg sees the CRC flag and the version of
                    // this frame.
                    m_bRcpReceivedPacket = true;
                    // A false result drops every buffered byte and stops. Otherwise the bytes
                    // after this frame move to the buffer's front and the loop looks for the next
                    // frame.
                    if (Instance.ParseRxData(oRxRsp) == false)
                    {
                        m_oByteRxPkt.Clear();
                        break;
                    }

                    oRxRsp.Clear();
                    if ((m_oByteRxPkt.Length - (payloadLen + 8)) > 0)
                    {
                        oRxRsp.Append(m_oByteRxPkt.GetByteArray((payloadLen + 8), (m_oByteRxPkt.Length - (payloadLen + 8))));
                    }

                    m_oByteRxPkt.Clear();
                    m_oByteRxPkt.Append(oRxRsp.GetByteArray());
                }
                else
                {
                    // No end mark where the length says it should be, so the whole buffer,
                    // including any later frames, is discarded and the loop ends.
                    m_oByteRxPkt.Clear();
                }
            }
        }

        private void RxCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            RxCheckTimer.Stop();
        }



        public bool ParseRxData(Tools packet)
        {
            switch (packet.GetAt(1))
            {
                case PR200RcpConstHandler.RCP_MSG_CMD:
                    break;
                case PR200RcpConstHandler.RCP_MSG_RSP:
                case PR200RcpConstHandler.RCP_MSG_NOTI:
                case PR200RcpConstHandler.RCP_MSG_TEST:
                case PR200RcpConstHandler.RCP_MSG_CAP:
                    ParseMsgRspType(packet);
                    break;
                default:
                    break;
            }

            return true;
        }



        public void ParseMsgRspType(Tools packet)
        {
            byte[] frame = packet.GetByteArray();
            if (this.RxRspParsed != null)
            {
                // Task.Run runs the handlers on a pool thread, so frames may reach listeners out
                // of order, and a handler that throws does not stop the next frame.
                System.Threading.Tasks.Task.Run(() => RxRspParsed?.Invoke(this, new byteEventArg(frame)));
            }
        }

        public string ConvertAscII2String(byte[] RxdBuf)
        {
            string _returnstr = String.Empty;
            // Each pass decodes the whole buffer again and keeps character i; ASCIIEncoding turns
            // bytes above 0x7F into '?'.
            for (int i = 0; i < RxdBuf.Length; i++)
            {
                char[] c = new ASCIIEncoding().GetChars(RxdBuf);
                _returnstr += c[i].ToString();
            }
            return _returnstr;
        }
    }
}
