using System;

namespace BelveTia
{
    /// <summary>
    /// Takes apart the reader's replies and builds the requests that need more than a fixed
    /// payload. Getter replies fill the static fields below, which VelviVel reads after its wait;
    /// tag reports and failures go to the callbacks that VelviVel.SetDelegate stores.
    /// </summary>
    class PR200Handler
    {
        public static bool selectFlag = false;
        public static string ReadTagMemEpc = null;

        public static uint getregion;
        public static uint gettxpower;
        public static uint getan1_txpower, getan2_txpower, getan3_txpower, getan4_txpower;
        public static uint getan5_txpower, getan6_txpower, getan7_txpower, getan8_txpower;
        public static uint getsession;
        public static uint getchannel;
        public static uint getdr, getm, gettrext, getsel, gettarget, getq;
        public static uint getanticollisionmode;
        public static uint getan1_time, getan2_time, getan3_time, getan4_time;
        public static uint getan5_time, getan6_time, getan7_time, getan8_time;
        public static uint getreadtime, getideltime, getsensetime, getrflevel, getfh, getlbt, getcw;
        public static uint getmodulation;

        public static VelviVel.CallBackReadTagData callbackreadtagdata;
        public static VelviVel.CallBackErrorCode callbackerrorcode;
        public static VelviVel.CallBackSuccessCode callbacksuccesscode;

        /// <summary>
        /// e.Data is one whole frame: BB, msg, cmd, 2-byte length, payload, 7E, CRC.
        /// </summary>
        public void RxRspEventReceived(object sender, byteEventArg e)
        {
            Tools frame = new Tools(e.Data);
            byte msg = frame.GetAt(1);
            byte cmd = frame.GetAt(2);
            Tools payload = new Tools(frame.GetByteArray(5, (frame.GetAt(3) << 8) + frame.GetAt(4)));

            if ((msg == PR200RcpConstHandler.RCP_MSG_NOTI) && (cmd == PR200RcpConstHandler.RCP_CMD_START_AUTO_READ_MULTI))
            {
                ParseInventoryNotification(payload);
                return;
            }
            if (msg != PR200RcpConstHandler.RCP_MSG_RSP)
            {
                return;
            }

            switch (cmd)
            {
                case PR200RcpConstHandler.RCP_CMD_GET_REGION:
                    getregion = payload.GetAt(0);
                    break;
                case PR200RcpConstHandler.RCP_CMD_GET_MODULE_TX_PWR:
                    // Tenths of a unit on the wire, whole units here.
                    gettxpower = Word(payload, 0) / 10u;
                    break;
                case PR200RcpConstHandler.RCP_CMD_GET_MULTI_PWR:
                    // Kept in tenths; VelviVel divides.
                    getan1_txpower = Word(payload, 0);
                    getan2_txpower = Word(payload, 2);
                    getan3_txpower = Word(payload, 4);
                    getan4_txpower = Word(payload, 6);
                    getan5_txpower = Word(payload, 8);
                    getan6_txpower = Word(payload, 10);
                    getan7_txpower = Word(payload, 12);
                    getan8_txpower = Word(payload, 14);
                    break;
                case PR200RcpConstHandler.RCP_CMD_GET_SESSION:
                    getsession = payload.GetAt(0);
                    break;
                case PR200RcpConstHandler.RCP_CMD_GET_CH:
                    getchannel = payload.GetAt(0);
                    break;
                case PR200RcpConstHandler.RCP_CMD_GET_C_QRY_PARM:
                    // One big-endian word: DR bit 15, M 14-13, TRext 12, Sel 11-10, Session 9-8,
                    // Target 7, Q 6-3.
                    uint query = Word(payload, 0);
                    getdr = (query >> 15) & 0x01;
                    getm = (query >> 13) & 0x03;
                    gettrext = (query >> 12) & 0x01;
                    getsel = (query >> 10) & 0x03;
                    getsession = (query >> 8) & 0x03;
                    gettarget = (query >> 7) & 0x01;
                    getq = (query >> 3) & 0x0F;
                    break;
                case PR200RcpConstHandler.RCP_CMD_GET_ANTICOL_MODE:
                    getanticollisionmode = payload.GetAt(0);
                    break;
                case PR200RcpConstHandler.RCP_CMD_GET_MULTI_READTIME:
                    getan1_time = Word(payload, 0);
                    getan2_time = Word(payload, 2);
                    getan3_time = Word(payload, 4);
                    getan4_time = Word(payload, 6);
                    getan5_time = Word(payload, 8);
                    getan6_time = Word(payload, 10);
                    getan7_time = Word(payload, 12);
                    getan8_time = Word(payload, 14);
                    break;
                case PR200RcpConstHandler.RCP_CMD_GET_FH_LBT:
                    getreadtime = Word(payload, 0);
                    getideltime = Word(payload, 2);
                    getsensetime = Word(payload, 4);
                    // Signed tenths of dBm on the wire, whole units here; SetIdelTime scales it
                    // back, and a negative level comes back as the same ushort.
                    getrflevel = (uint)((short)Word(payload, 6) / 10);
                    getfh = Word(payload, 8);
                    getlbt = Word(payload, 10);
                    getcw = Word(payload, 12);
                    break;
                case PR200RcpConstHandler.RCP_CMD_GET_MODULATION:
                    // The bytes SetModulation sent: byte 3 the encoding (FM0, M2, M4, M8), bytes 1-2
                    // the link frequency in kHz; ModulationMode lists six rates per encoding.
                    getmodulation = payload.GetAt(3) * 6u + (uint)Array.IndexOf(new ushort[] { 40, 80, 160, 250, 320, 640 }, Word(payload, 1));
                    break;
                case PR200RcpConstHandler.RCP_CMD_READ_C_DT:
                    VelviVel.InventoryResult result = new VelviVel.InventoryResult();
                    result.tagdata.epc = ReadTagMemEpc;
                    result.tagdata.data = payload.ToString();
                    if (callbackreadtagdata != null) callbackreadtagdata(result);
                    break;
                case PR200RcpConstHandler.RCP_RSP_FAILURE:
                    if (callbackerrorcode != null) callbackerrorcode(payload.GetAt(0));
                    break;
                default:
                    if (callbacksuccesscode != null) callbacksuccesscode(cmd);
                    break;
            }
        }

        /// <summary>
        /// Payload: antenna, PC (2 bytes), EPC of (PC >> 11) * 2 bytes, then rssi (signed),
        /// channel and phase when the inventory was started with rssi on.
        /// </summary>
        private void ParseInventoryNotification(Tools payload)
        {
            int pc = Word(payload, 1);
            int epcLen = (pc >> 11) * 2;
            VelviVel.InventoryResult result = new VelviVel.InventoryResult();
            result.antenna = payload.GetAt(0).ToString();
            result.tagdata.pc = pc.ToString("X4");
            result.tagdata.epc = new Tools(payload.GetByteArray(3, epcLen)).ToString();
            if (payload.Length >= epcLen + 6)
            {
                result.rssi = ((sbyte)payload.GetAt(epcLen + 3)).ToString();
                result.channel = payload.GetAt(epcLen + 4).ToString();
                result.phase = payload.GetAt(epcLen + 5).ToString();
            }
            if (callbackreadtagdata != null) callbackreadtagdata(result);
        }

        private static ushort Word(Tools data, int index)
        {
            return (ushort)((data.GetAt(index) << 8) + data.GetAt(index + 1));
        }

        /// <summary>
        /// Starts a multi-antenna inventory (command 0x3A). Payload: rssi on (1/0), the most tags,
        /// the most seconds, the repeat count, and the antenna mask with antenna 1 in bit 0.
        /// </summary>
        public uint AutoMulRead(bool rssiEn, byte mtnu, byte mtime, ushort rc, bool an1, bool an2, bool an3, bool an4, bool an5, bool an6, bool an7, bool an8)
        {
            bool[] antennas = { an1, an2, an3, an4, an5, an6, an7, an8 };
            byte antennaMask = 0;
            for (int i = 0; i < antennas.Length; i++)
            {
                if (antennas[i]) antennaMask |= (byte)(1 << i);
            }

            Tools PR200Tools = new Tools();
            PR200Tools.Append((byte)(rssiEn ? 1 : 0));
            PR200Tools.Append(mtnu);
            PR200Tools.Append(mtime);
            PR200Tools.Append(rc);
            PR200Tools.Append(antennaMask);

            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(PR200RcpConstHandler.RCP_MSG_CMD, PR200RcpConstHandler.RCP_CMD_START_AUTO_READ_MULTI, PR200Tools.GetByteArray())) == false)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// A select (command 0x0C) whose header is all 0 and whose mask is empty lifts the filter.
        /// </summary>
        public void SetClearSelectMask()
        {
            PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(PR200RcpConstHandler.RCP_MSG_CMD, PR200RcpConstHandler.RCP_CMD_SET_C_SEL_PARM, new byte[7]));
        }

        /// <summary>
        /// The two query bytes of command 0x0E, the same word that the 0x0D reply carries.
        /// </summary>
        public byte[] BuildQryRcpPacket(Types.DRType dr, Types.MType m, Types.TRextType trext, Types.SelType sel, Types.SessionType session, Types.TargetABType target, Types.QType q)
        {
            int query = ((int)dr << 15) | ((int)m << 13) | ((int)trext << 12) | ((int)sel << 10) | ((int)session << 8) | ((int)target << 7) | ((int)q << 3);
            return new byte[] { (byte)(query >> 8), (byte)query };
        }
    }
}
