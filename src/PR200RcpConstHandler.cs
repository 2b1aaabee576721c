/*
 * Holds the byte values of the reader's framing protocol: the start and end marks of every frame,
 * the message types carried in the second frame byte, the command codes carried in the third,
 * test-mode codes and a byte-backed enum of information kinds. PR200RcpProtocolHandler builds
 * outgoing frames from PREAMBLE and ENDMARK, finds incoming frames by them and routes received
 * frames by the message-type values. These are const fields, so their values are copied into each
 * place that uses them at compile time, and changing one needs a rebuild of every project that
 * reads it.
 */
namespace BelveTia
{
    class PR200RcpConstHandler
    {
        /// <summary>
        /// First byte of every frame. SioDataReceived discards received bytes ahead of the first
        /// 0xBB, so the frame search always starts from this value.
        /// </summary>
        public const byte PREAMBLE = 0xBB;
        /// <summary>
        /// Closes the frame: it sits right after the payload, at index payloadLen + 5, and only the
        /// two CRC bytes follow it. A frame without it there is thrown away together with the rest
        /// of the receive buffer.
        /// </summary>
        public const byte ENDMARK = 0x7E;

        /// <summary>
        /// Same value as RCP_MSG_CMD and RCP_CMD_INVALID. C# rejects two case labels of equal value
        /// in one switch, so a switch over these names can use only one of them.
        /// </summary>
        public const byte HEADER_CMD = 0x00;

        /// <summary>
        /// Message type of a host-to-reader command. ParseRxData forwards nothing for this type, so
        /// a received frame of this type ends after SioDataReceived has already flagged it as
        /// received.
        /// </summary>
        public const byte RCP_MSG_CMD = 0x00;
        /// <summary>
        /// Types 0x01 to 0x04 are the ones ParseRxData forwards through RxRspParsed; any other
        /// value in the second byte is dropped.
        /// </summary>
        public const byte RCP_MSG_RSP = 0x01;

        public const byte RCP_MSG_NOTI = 0x02;
        public const byte RCP_MSG_TEST = 0x03;
        public const byte RCP_MSG_CAP = 0x04;

        /// <summary>
        /// Command codes go in the third frame byte, after the message type. This zero code shares
        /// its value with RCP_MSG_CMD but sits in a different byte of the frame.
        /// </summary>
        public const byte RCP_CMD_INVALID = 0x00;

        public const byte RCP_CMD_CTL_RD_PWR = 0x01;
        public const byte RCP_CMD_CTL_RD_CON = 0x02;

        public const byte RCP_CMD_GET_RD_INF = 0x03;
        public const byte RCP_CMD_GET_SIG_ST = 0x04;
        public const byte RCP_CMD_SET_SIG_ST = 0x05;
        public const byte RCP_CMD_GET_REGION = 0x06;
        public const byte RCP_CMD_SET_REGION = 0x07;
        public const byte RCP_CMD_CTL_RESET = 0x08;

        public const byte RCP_CMD_GET_C_SEL_PARM = 0x0B;
        public const byte RCP_CMD_SET_C_SEL_PARM = 0x0C;
        public const byte RCP_CMD_GET_C_QRY_PARM = 0x0D;
        public const byte RCP_CMD_SET_C_QRY_PARM = 0x0E;
        public const byte RCP_CMD_GET_AT_RD_PARM = 0x0F;
        public const byte RCP_CMD_SET_AT_RD_PARM = 0x10;

        public const byte RCP_CMD_GET_CH = 0x11;
        public const byte RCP_CMD_SET_CH = 0x12;
        public const byte RCP_CMD_GET_FH_LBT = 0x13;
        public const byte RCP_CMD_SET_FH_LBT = 0x14;

        public const byte RCP_CMD_GET_MODULE_TX_PWR = 0x15;
        public const byte RCP_CMD_SET_MODULE_TX_PWR = 0x16;

        public const byte RCP_CMD_SET_CW = 0x17;

        public const byte RCP_CMD_GET_MULTI_PWR = 0x18;
        public const byte RCP_CMD_SET_MULTI_PWR = 0x19;
        public const byte RCP_CMD_SET_ANT = 0x1B;
        public const byte RCP_CMD_GET_MULTI_READTIME = 0x1E;
        public const byte RCP_CMD_SET_MULTI_READTIME = 0x1F;

        public const byte RCP_CMD_READ_C_UII = 0x22;
        public const byte RCP_CMD_READ_C_UII_RSSI = 0x23;
        public const byte RCP_CMD_READ_C_UII_DT = 0x24;
        public const byte RCP_CMD_READ_C_UII_TID = 0x25;
        public const byte RCP_CMD_READ_C_EX = 0x26;
        public const byte RCP_CMD_READ_C_DT = 0x29;
        public const byte RCP_CMD_READ_C_DT_EX = 0x2A;

        public const byte RCP_CMD_READ_MAGNUS_S_SENSOR = 0x2B;

        public const byte RCP_CMD_GET_SESSION = 0x2E;
        public const byte RCP_CMD_SET_SESSION = 0x2F;

        public const byte RCP_CMD_GET_HOPPING_TBL = 0x30;
        public const byte RCP_CMD_SET_HOPPING_TBL = 0x31;
        public const byte RCP_CMD_GET_MODULATION = 0x32;
        public const byte RCP_CMD_SET_MODULATION = 0x33;
        
        public const byte RCP_CMD_GET_ANTICOL_MODE = 0x34;
        public const byte RCP_CMD_SET_ANTICOL_MODE = 0x35;

        /// <summary>
        /// Out of numeric order: 0x27 and 0x28 lie between RCP_CMD_READ_C_EX (0x26) and
        /// RCP_CMD_READ_C_DT (0x29), so a scan of this list by value must not assume the order
        /// shown.
        /// </summary>
        public const byte RCP_CMD_STRT_AUTO_READ = 0x27;
        public const byte RCP_CMD_STOP_AUTO_READ = 0x28;
        public const byte RCP_CMD_STRT_AUTO_READ_EX = 0x36;
        public const byte RCP_CMD_STOP_AUTO_READ_EX = 0x37;
        public const byte RCP_CMD_STRT_AUTO_READ_RSSI = 0x38;
        public const byte RCP_CMD_STOP_AUTO_READ_RSSI = 0x39;
        public const byte RCP_CMD_START_AUTO_READ_MULTI = 0x3A;
        public const byte RCP_CMD_START_AUTO_READ_RFM = 0x3B;
        public const byte RCP_CMD_START_AUTO_READ_EM = 0x3C;

        public const byte RCP_CMD_WRIT_C_DT = 0x46;
        public const byte RCP_CMD_BLOCKWRITE_C_DT = 0x47;
        public const byte RCP_CMD_BLOCKERASE_C_DT = 0x48;

        public const byte RCP_CMD_EM_TRANSPORT = 0x4D;
        public const byte RCP_CMD_EM_BROADCASTSYNC = 0x4E;
        public const byte RCP_CMD_EM_GETSENSORDATA = 0x4F;
        public const byte RCP_CMD_EM_SENDSPI = 0x50;
        public const byte RCP_CMD_EM_RESETALARMS = 0x51;

        public const byte RCP_CMD_NXP_READPROTECT = 0x52;
        public const byte RCP_CMD_NXP_RESET_READPROTECT = 0x53;
        public const byte RCP_CMD_NXP_CHANGE_EAS = 0x54;
        public const byte RCP_CMD_NXP_EAS_ALARM = 0x55;
        public const byte RCP_CMD_NXP_CALIBRATE = 0x56;

        public const byte RCP_CMD_KILL_RECOM_C = 0x65;
        public const byte RCP_CMD_SET_GAIN_CTRL = 0x66;
        public const byte RCP_CMD_GET_GAIN_CTRL = 0x67;
        public const byte RCP_CMD_LOCK_C = 0x82;
        public const byte RCP_CMD_PERMALOCK_C = 0x83;
        public const byte RCP_CMD_SET_DOWNLOAD = 0xB1;
        /// <summary>
        /// Same value, 0xB3, as RCP_CMD_ISP_DUMP below, so both names send the identical command
        /// byte.
        /// </summary>
        public const byte RCP_CMD_SET_DUMP = 0xB3;
        public const byte RCP_CMD_SET_MODEM92_REG = 0x8D;
        public const byte RCP_CMD_GET_MODEM92_REG = 0x8E;
        public const byte RCP_CMD_GET_LAST_RST = 0xA1;
        public const byte RCP_CMD_STRT_TEST_MOD = 0xA2;
        public const byte RCP_CMD_STOP_TEST_MOD = 0xA3;
        public const byte RCP_CMD_STRT_RX_TEST = 0xA4;
        public const byte RCP_CMD_STOP_RX_TEST = 0xA5;
        public const byte RCP_CMD_SET_MODEM_REG = 0xA6;
        public const byte RCP_CMD_SET_RF_REG = 0xA7;
        public const byte RCP_CMD_GET_MODEM_REG = 0xA8;
        public const byte RCP_CMD_GET_RF_REG = 0xA9;
        public const byte RCP_CMD_SET_BEEP_ONOFF = 0xAB;
        public const byte RCP_CMD_ISP_DUMP = 0xB3;
        public const byte RCP_CMD_SET_ANT_PATH = 0xB4;
        public const byte RCP_CMD_SET_LEAK_CAL_MODE = 0xB5;
        public const byte RCP_CMD_GET_IAP_VER = 0xB6;
        public const byte RCP_GET_TEMPERATURE = 0xB7;
        public const byte RCP_CMD_SET_TX_OFFSET = 0xB8;
        public const byte RCP_CMD_GET_TX_OFFSET = 0xB9;
        public const byte RCP_CMD_SET_MOD_DEPTH = 0xBC;
        public const byte RCP_CMD_SET_MODULE_TABLE = 0xBD;
        public const byte RCP_CMD_SET_DELI = 0xBE;
        public const byte RCP_CMD_SET_MOD_BLF = 0xBF;
        public const byte RCP_CMD_GET_RX_GAIN = 0xC0;
        public const byte RCP_CMD_SET_RX_GAIN = 0xC1;
        public const byte RCP_CMD_GET_TX_PWR = 0xC2;
        public const byte RCP_CMD_SET_TX_PWR = 0xC3;
        public const byte RCP_CMD_GET_RSSI = 0xC5;
        public const byte RCP_CMD_SCAN_RSSI = 0xC6;
        public const byte RCP_CMD_SET_INDUCTOR = 0xC4;
        public const byte RCP_CMD_SET_SAW_FILTER = 0xC8;
        public const byte RCP_CMD_SET_DTC = 0xC9;
        public const byte RCP_CMD_GET_DTC_RESULT = 0xCA;
        public const byte RCP_CMD_GET_DTC = 0xCB;
        public const byte RCP_CMD_GET_SUPPORT_REGION = 0xCC;
        public const byte RCP_CMD_SET_SUPPORT_REGION = 0xCD;
        public const byte RCP_SET_INT_PARAM = 0xD0;
        public const byte RCP_UPDATE_FLASH = 0xD2;
        public const byte RCP_ERASE_FLASH = 0xD3;
        public const byte RCP_GET_REGISTRY_ITEM = 0xD4;
        public const byte RCP_SET_REGISTRY_ITEM = 0xD5;
        /// <summary>
        /// 0xD8 is also RCP_CMD_GET_MODULE_PWR_TBL, 0xDA is also RCP_CMD_GET_FB_PARAM, and 0xDD
        /// (RCP_GET_ADC) is also RCP_CMD_CALC_DTC. A frame carrying one of these bytes cannot tell
        /// the paired names apart.
        /// </summary>
        public const byte RCP_GET_MSG_BUF_CNT = 0xD8;
        public const byte RCP_SET_LT = 0xDA;

        public const byte RCP_CMD_GET_MODULE_PWR_TBL = 0xD8;
        public const byte RCP_GET_ADC = 0xDD;
        public const byte RCP_CMD_SET_MODULE_PWR_TBL = 0xD9;
        public const byte RCP_CMD_GET_FB_PARAM = 0xDA;
        public const byte RCP_CMD_SET_FB_PARAM = 0xDB;
        public const byte RCP_CMD_SET_PART_NUMBER = 0xDC;
        public const byte RCP_CMD_CALC_DTC = 0xDD;

        public const byte CUST_RCP_CMD_SET_READERMODE = 0xE1;
        public const byte RCP_CMD_ATTENUATOR_CTRL = 0xE2;
        public const byte RCP_CMD_UART_BAUDRATE_CTRL = 0xE3;
        public const byte RCP_CMD_SET_OPT_FH_TABLE = 0xE4;
        public const byte RCP_CMD_GET_FH_MODE = 0xE5;
        public const byte RCP_CMD_SET_FH_MODE = 0xE6;
        public const byte RCP_CMD_GET_FH_MODE_REF_LEVEL = 0xE7;
        public const byte RCP_CMD_SET_FH_MODE_REF_LEVEL = 0xE8;

        public const byte RCP_CMD_START_READ_FAST_LEKAGE_CANCELLATION = 0xEC;
        public const byte RCP_RSP_REQUESTFAST_LEKAGE_CANCELLATION = 0xED;
        public const byte RCP_CMD_GET_LEAK_CAL_MODE = 0xEE;
        public const byte RCP_RSP_BOOTLOADER_ALARM = 0xEF;

        /// <summary>
        /// NACK and failure share 0xFF, so a 0xFF command byte in a received frame reads as either
        /// name.
        /// </summary>
        public const byte RCP_CMD_NACK = 0xFF;
        public const byte RCP_RSP_FAILURE = 0xFF;

        /// <summary>
        /// Test codes reuse values 0x01 to 0x05 that also name commands and message types. Nothing
        /// in the value tells which set a byte belongs to; only its place and context do.
        /// </summary>
        public const byte RCP_TEST_MODEM_RX = 0x01;
        public const byte RCP_TEST_SEL_REP = 0x02;
        public const byte RCP_TEST_MODEM_SEL_REP_E = 0x03;
        public const byte RCP_TEST_QRY_REP = 0x04;
        public const byte RCP_TEST_QRYREP_REP = 0x05;

        public const byte RCP_TEST_EPC_SEL = 0X20;
        public const byte RCP_TEST_EPC_SELQRY = 0X21;

        public const byte RCP_TEST_EPC_QRYACK = 0X22;
        public const byte RCP_TEST_EPC_QRYQRYREP = 0X23;

        public const byte RCP_TEST_PKT_CAPTURE = 0X10;
        public const byte RCP_TEST_PKT_CAP_ACK = 0X11;
        public const byte RCP_TEST_PKT_CAP_UII = 0X12;

        /// <summary>
        /// Byte-backed, so each member converts to exactly one byte with a cast; for example,
        /// (byte)InfoType.RDR_CHIP_VER gives 0xA1.
        /// </summary>
        public enum InfoType : byte
        {
            RDR_MODEL = 0,
            RDR_SN = 1,
            RDR_MANFACT = 2,
            RDR_FREQ = 3,
            RDR_TAG_TYPE = 4,

            /// <summary>
            /// Values jump from 4 to 0xA0. Numbers 5 to 0x9F name no member, though a cast from
            /// byte still yields an InfoType holding such a value.
            /// </summary>
            RDR_FW_TIME = 0xA0,
            RDR_CHIP_VER = 0xA1,
        }
    }
}
