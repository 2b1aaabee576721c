/*
 * Exposes a command API for a tag reader that uses EPC Gen2 terms such as memory banks, Select,
 * Lock, Kill, Session and Q. Most methods check their arguments, pack a payload with Tools.Append,
 * and hand it with a command code to PR200RcpProtocolHandler.Instance, which builds and sends the
 * packet over the link that ConnectWithVCP or ConnectWithTCP opened. They return 0 when the send
 * succeeds and 1 otherwise. Getters send a request, sleep 50 ms and then copy static fields of
 * PR200Handler that the reply handling fills in. Because those fields, the selectFlag and the
 * callbacks are static, every VelviVel instance shares them. Network settings go instead through
 * SioUDP objects on port 50001.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using static BelveTia.PR200RcpConstHandler;

namespace BelveTia
{
    public class VelviVel
    {
        /// <summary>
        /// Used for starting inventory, clearing the select mask and building the query payload;
        /// the state those calls and the getters rely on sits in PR200Handler statics, not in this
        /// instance.
        /// </summary>
        PR200Handler pr200 = new PR200Handler();
        /// <summary>
        /// Only used here for the IsNumeric checks on port strings.
        /// </summary>
        Tools tools = new Tools();

        #region API function

        /// <summary>
        /// Returns 0 only when the shared protocol handler reports that Open succeeded, and 1 for a
        /// rejected name or a failed open; this method leaves SioTCP.Con_TCP as it is.
        /// </summary>
        public uint ConnectWithVCP(string comPort)
        {
            // Accepts port names such as "COM3"; a name shorter than four characters and without
            // "COM" returns 1.
            if ((comPort.Contains("COM") == false) && ((comPort.Length < 4) || (tools.IsNumeric(comPort.Substring(4)) == false)))
            {
                return 1;
            }

            // The port name goes to Open unchanged; ConnectWithTCP calls the same Open with an
            // "address:port" string instead.
            if(PR200RcpProtocolHandler.Instance.Open(comPort) == false)
            {
                return 1;
            }

            return 0;
        }

        public uint ConnectWithTCP(string ipAddress, string tcpPort)
        {
            string ipPort = ipAddress + ":" + tcpPort;
            IPAddress tmp_ip;
            string[] strIpPort = ipPort.Split(':');

            // The address must parse as an IPAddress and the port must pass Tools.IsNumeric;
            // otherwise nothing is opened and 1 is returned.
            if ((IPAddress.TryParse(strIpPort[0], out tmp_ip) == false) || (tools.IsNumeric(strIpPort[1]) == false))
            {
                return 1;
            }

            // The TCP flag is set before Open and stays set even when Open then fails.
            SioTCP.Con_TCP = true;
            // Open receives the combined "address:port" string, not the two parts.
            if (PR200RcpProtocolHandler.Instance.Open(ipPort) == false)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// The result of Close is not checked, so this always returns 0.
        /// </summary>
        public uint DisConnect()
        {
            PR200RcpProtocolHandler.Instance.Close();

            return 0;
        }

        /// <summary>
        /// All twelve arguments go to PR200Handler.AutoMulRead in the same order, and its result is
        /// returned unchanged.
        /// </summary>
        public uint StartInventory(bool rssiEn, byte mtnu, byte mtime, ushort rc, bool an1, bool an2, bool an3, bool an4, bool an5, bool an6, bool an7, bool an8)
        {
            return pr200.AutoMulRead(rssiEn, mtnu, mtime, rc, an1, an2, an3, an4, an5, an6, an7, an8);
        }

        public uint StopInventory()
        {
            // Sends the stop command with no payload; if the send fails, the method returns before
            // touching the select state.
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_STOP_AUTO_READ_EX, null)) == false)
            {
                return 1;
            }

            // selectFlag is set only by a successful SetSelectMask, so a filter left from that
            // call is cleared when inventory stops.
            if (PR200Handler.selectFlag == true)
            {
                pr200.SetClearSelectMask();
            }
            // Reached only after a successful stop send; the flag is reset whether or not a mask
            // was cleared.
            PR200Handler.selectFlag = false;
            return 0;
        }

        /// <summary>
        /// The reply comes back asynchronously through the callbacks; a return of 0 only means the
        /// reader answered the request. epcData picks the target tag and must hold 2 to 65 bytes,
        /// and lengthWord may be at most 32 words.
        /// </summary>
        public uint ReadMemory(Types.MemBankType memBank, UInt32 startAddressWord, UInt32 lengthWord, UInt32 accessPassword, byte[] epcData)
        {
            if ((startAddressWord < 0) || (lengthWord < 0))
            {
                return 1;
            }

            // Integer division sets the EPC limits: 1 byte gives 0 and is rejected, 65 bytes gives
            // 32 and passes, 66 gives 33 and is rejected. A lengthWord of 0 is not rejected.
            if ((lengthWord > 32) || (epcData.Length / 2 <= 0) || (epcData.Length / 2 > 32))
            {
                return 1;
            }

            ushort EPCByteLength;
            ushort sAddr;
            ushort len;
            byte[] data;
            byte membankId;
            string pass = "";

            // The EPC length fits a ushort after the check, but the start address is cut to 16
            // bits, so 65536 is sent as 0 and 65537 as 1.
            EPCByteLength = (ushort)epcData.Length;
            sAddr = (ushort)startAddressWord;
            len = (ushort)lengthWord;
            membankId = (byte)memBank;
            // The password becomes lowercase hex without leading zeros, so 0x1A2B gives "1a2b" and
            // 0 gives "0".
            pass = accessPassword.ToString("x");
            // Left-pads with zeros to eight hex digits, so "1a2b" becomes "00001a2b"; a value of
            // 0x10000000 or above already has eight digits and skips this.
            if (pass.Length != 8)
            {
                string zeroStr = "";
                for (UInt32 i = 0; i < (8 - pass.Length); i++)
                    zeroStr += "0";
                pass = zeroStr + pass;
            }
            data = Tools.ArgStringHexToByte(pass);
            // Payload order: password bytes, EPC byte count, EPC bytes, bank byte, start word
            // address, word count.
            Tools PR200Tools = new Tools();
            PR200Tools.Append(data);
            PR200Tools.Append(EPCByteLength);
            // Always true here, because the earlier check requires at least 2 EPC bytes.
            if (EPCByteLength > 0)
            {
                PR200Tools.Append(epcData); // EPC
            }
            PR200Tools.Append(membankId);
            PR200Tools.Append(sAddr);
            PR200Tools.Append(len);

            // Resetting to null first lets += start a fresh string; {0x30, 0x0A} gives "300A" in
            // uppercase two-digit hex.
            PR200Handler.ReadTagMemEpc = null;
            for (int i = 0; i < epcData.Length; i++)
            {
                PR200Handler.ReadTagMemEpc += epcData[i].ToString("X02");
            }

            // A return of 1 means only that the send failed; whether the tag answered is reported
            // later through the callbacks.
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_READ_C_DT, PR200Tools.GetByteArray())) == false)
            {
                return 1;
            }

            return 0;
        }

        public uint WriteMemory(Types.MemBankType memBank, UInt32 startAddressWord, UInt32 accessPassword, byte[] writeData, byte[] epcData)
        {
            // Rejects an empty EPC or empty data, and an EPC or data array of 66 bytes or more,
            // since Length / 2 must stay at most 32.
            if ((startAddressWord < 0) || (epcData.Length == 0) || (writeData.Length / 2 > 32) || (writeData.Length == 0) || (epcData.Length / 2 > 32))
            {
                return 1;
            }
            Tools PR200Tools = new Tools();
            byte[] pass;
            byte membankId;
            string passTmp = "";
            ushort uEpcByteLen, sAddr;
            // The word count is the byte count divided by two, rounded down: 4 bytes give 2 words
            // and 5 bytes also give 2.
            ushort uDataWordsLen = (ushort)(writeData.Length / 2);

            // Same padding as in ReadMemory: 0xABC becomes "abc" and then "00000abc" before
            // conversion.
            passTmp = accessPassword.ToString("x");
            if (passTmp.Length != 8)
            {
                string zeroStr = "";
                for (UInt32 i = 0; i < (8 - passTmp.Length); i++)
                    zeroStr += "0";
                passTmp = zeroStr + passTmp;
            }
            pass = Tools.ArgStringHexToByte(passTmp);

            uEpcByteLen = (ushort)epcData.Length;
            sAddr = (ushort)startAddressWord;
            membankId = (byte)memBank;

            // Same layout as a read, with the data word count and then all writeData bytes after
            // the start address.
            PR200Tools.Append(pass);
            PR200Tools.Append(uEpcByteLen);
            // Always true here, because an empty EPC was already rejected.
            if (uEpcByteLen > 0)
            {
                PR200Tools.Append(epcData); // EPC
            }
            PR200Tools.Append(membankId);
            PR200Tools.Append(sAddr);
            PR200Tools.Append(uDataWordsLen);
            PR200Tools.Append(writeData);

            // Same uppercase hex EPC string that ReadMemory stores, set before the send.
            PR200Handler.ReadTagMemEpc = null;
            for (int i = 0; i < epcData.Length; i++)
            {
                PR200Handler.ReadTagMemEpc += epcData[i].ToString("X02");
            }

            // Returns 0 once the packet is sent; the write result comes later through the
            // callbacks.
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_WRIT_C_DT, PR200Tools.GetByteArray())) == false)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Sends a Select filter (command 0x0C) that limits which tags later operations reach.
        /// selectMask must be 1 to 31 bytes: the mask length goes to the reader in bits, in one byte.
        /// </summary>
        public uint SetSelectMask(Types.MemBankType memBank, Types.TargetType target, Types.ActionType action, UInt32 startAddressWord, byte[] selectMask)
        {
            if ((startAddressWord < 0) || (selectMask.Length == 0) || (selectMask.Length / 2 > 15))
            {
                return 1;
            }
            // Odd byte counts round down here too: 3 mask bytes give 1 word, so the length sent is
            // 16 bits while all 3 bytes are appended.
            ushort uMaskWordLen = (ushort)(selectMask.Length / 2);
            Tools PR200Tools = new Tools();
            byte[] selMask = new byte[7];
            // Packs three fields into one byte by addition: target shifted left 5, action shifted
            // left 3, bank in the low bits. Target 1, action 2 and bank 3 give 32 + 16 + 3 = 51
            // (0x33).
            selMask[0] = (byte)(((UInt32)target << 5) + ((UInt32)action << 3) + ((UInt32)memBank));
            // Word addresses become bit pointers (×16), big-endian in bytes 1-4. Word 2 gives 32;
            // word 16 gives 256, that is 00 00 01 00.
            UInt32 bitPointer = startAddressWord * 16;
            selMask[1] = (byte)(bitPointer >> 24); selMask[2] = (byte)(bitPointer >> 16); selMask[3] = (byte)(bitPointer >> 8);
            // The low byte of the bit pointer completes the 4-byte big-endian field.
            selMask[4] = (byte)(bitPointer);
            // Mask length is also in bits: 4 bytes = 2 words = 32 bits. The 15-word maximum gives
            // 240.
            selMask[5] = (byte)(uMaskWordLen * 16);
            // The seventh header byte is always sent as 0.
            selMask[6] = 0;
            PR200Tools.Append(selMask);
            // Always true after the empty check, so the raw mask bytes always follow the 7-byte
            // header.
            if (selectMask.Length > 0)
            {
                PR200Tools.Append(selectMask);
            }

            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_SET_C_SEL_PARM, PR200Tools.GetByteArray())) == false)
            {
                return 1;
            }

            // Set only after a successful send, so StopInventory clears the filter only when one
            // was actually sent.
            PR200Handler.selectFlag = true;
            return 0;
        }

        public uint LockMemory(TagMask tagMask, TagAction tagAction, UInt32 accessPassword, byte[] epcData)
        {
            // Same EPC limit as the other tag operations: 2 to 65 bytes.
            if ((epcData.Length / 2 <= 0) || (epcData.Length / 2 > 32))
            {
                return 1;
            }

            Tools PR200Tools = new Tools();
            byte[] pass;
            ushort uEpcByteLen;
            byte[] maskAndAction;

            string passTmp = "";
            string actionTmp = "";
            UInt32 actionValue = 0;
 
            #region Action parameter
            // Builds a 20-bit word. The TagAction flags take bits 0-9 in pairs: user 0-1, TID 2-3,
            // EPC 4-5, access password 6-7, kill password 8-9. The TagMask flags take the same
            // pairs in bits 10-19. The else branches OR in 0 and change nothing.
            if (tagAction.userMemoryBit1 == true)
                actionValue |= 1;
            else
                actionValue |= 0;

            if (tagAction.userMemoryBit2 == true)
                actionValue |= 2;
            else
                actionValue |= 0;

            if (tagAction.tidMemoryBit1 == true)
                actionValue |= 4;
            else
                actionValue |= 0;

            if (tagAction.tidMemoryBit2 == true)
                actionValue |= 8;
            else
                actionValue |= 0;

            if (tagAction.epcMemoryBit1 == true)
                actionValue |= 16;
            else
                actionValue |= 0;

            if (tagAction.epcMemoryBit2 == true)
                actionValue |= 32;
            else
                actionValue |= 0;

            if (tagAction.accessMemoryBit1 == true)
                actionValue |= 64;
            else
                actionValue |= 0;

            if (tagAction.accessMemoryBit2 == true)
                actionValue |= 128;
            else
                actionValue |= 0;

            if (tagAction.killPwdMemoryBit1 == true)
                actionValue |= 256;
            else
                actionValue |= 0;

            if (tagAction.killPwdMemoryBit2 == true)
                actionValue |= 512;
            else
                actionValue |= 0;

            if (tagMask.userMemoryBit1 == true)
                actionValue |= 1024;
            else
                actionValue |= 0;

            if (tagMask.userMemoryBit2 == true)
                actionValue |= 2048;
            else
                actionValue |= 0;

            if (tagMask.tidMemoryBit1 == true)
                actionValue |= 4096;
            else
                actionValue |= 0;

            if (tagMask.tidMemoryBit2 == true)
                actionValue |= 8192;
            else
                actionValue |= 0;

            if (tagMask.epcMemoryBit1 == true)
                actionValue |= 16384;
            else
                actionValue |= 0;

            if (tagMask.epcMemoryBit2 == true)
                actionValue |= 32768;
            else
                actionValue |= 0;

            if (tagMask.accessMemoryBit1 == true)
                actionValue |= 65536;
            else
                actionValue |= 0;

            if (tagMask.accessMemoryBit2 == true)
                actionValue |= 131072;
            else
                actionValue |= 0;

            if (tagMask.killPwdMemoryBit1 == true)
                actionValue |= 262144;
            else
                actionValue |= 0;

            if (tagMask.killPwdMemoryBit2 == true)
                actionValue |= 524288;
            else
                actionValue |= 0;

            #endregion

            // The EPC byte count is sent as a ushort ahead of the EPC bytes.
            uEpcByteLen = (ushort)epcData.Length;
            passTmp = accessPassword.ToString("x");
            // A mask with only epcMemoryBit1 and an action with only epcMemoryBit1 give 16384 + 16
            // = 16400, written as "4010".
            actionTmp = actionValue.ToString("x");

            if (passTmp.Length != 8)
            {
                string zeroStr = "";
                for (UInt32 i = 0; i < (8 - passTmp.Length); i++)
                    zeroStr += "0";
                passTmp = zeroStr + passTmp;
            }
            // Padded to six digits so the 20-bit value always converts to 3 bytes: "4010" becomes
            // "004010", giving 00 40 10, and the largest value 0xFFFFF becomes "0fffff".
            if (actionTmp.Length != 6)
            {
                string zeroStr = "";
                for (UInt32 i = 0; i < (6 - actionTmp.Length); i++)
                    zeroStr += "0";
                actionTmp = zeroStr + actionTmp;
            }

            pass = Tools.ArgStringHexToByte(passTmp);
            maskAndAction = Tools.ArgStringHexToByte(actionTmp);

            // Payload order: access password, EPC byte count, EPC bytes, the 3 mask/action bytes;
            // unlike read and write, ReadTagMemEpc is not set here.
            PR200Tools.Append(pass);
            PR200Tools.Append(uEpcByteLen);
            PR200Tools.Append(epcData);
            PR200Tools.Append(maskAndAction);

            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_LOCK_C, PR200Tools.GetByteArray())) == false)
            {
                return 1;
            }


            return 0;
        }

        public uint Kill(UInt32 killPassword, byte[] epcData)
        {
            // The EPC must be 2 to 65 bytes, as in the read, write and lock methods.
            if ((epcData.Length / 2 <= 0) || (epcData.Length / 2 > 32))
            {
                return 1;
            }
            Tools PR200Tools = new Tools();
            ushort EPCByteLen = (ushort)epcData.Length;
            string killTmp = "";
            // The kill password gets the same eight-digit hex padding as the access passwords
            // elsewhere.
            killTmp = killPassword.ToString("x");

            if (killTmp.Length != 8)
            {
                string zeroStr = "";
                for (UInt32 i = 0; i < (8 - killTmp.Length); i++)
                    zeroStr += "0";
                killTmp = zeroStr + killTmp;
            }

            byte[] killPwd = Tools.ArgStringHexToByte(killTmp);
            // A null conversion result stops the call with 1 before anything is sent.
            if (killPwd == null)
            {
                return 1;
            }

            // Payload order: kill password bytes, EPC byte count, EPC bytes.
            PR200Tools.Append(killPwd);
            PR200Tools.Append(EPCByteLen);
            PR200Tools.Append(epcData); // EPC

            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_KILL_RECOM_C, PR200Tools.GetByteArray())) == false)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// The region value is cast to one byte and sent without any range check.
        /// </summary>
        public uint SetRegion(Types.RegionType region)
        {
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_SET_REGION, new byte[] { (byte)region })) == false)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Zeroing getregion before the request means a reply that has not been handled within the
        /// 50 ms wait reads back as region 0, and the method still returns 0.
        /// </summary>
        public uint GetRegion(ref Types.RegionType region)
        {
            PR200Handler.getregion = 0;
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_GET_REGION, null)) == false)
            {
                return 1;
            }
            // A fixed wait rather than a wait for a specific reply; the value read afterwards is
            // whatever the reply handling has stored by then.
            Thread.Sleep(50);

            region = (Types.RegionType)PR200Handler.getregion;

            return 0;
        }

        /// <summary>
        /// The power must be at least 13 in every region. The upper limit depends on the region
        /// read back: 25 for China2, 23 for Japan, and 27 for US, US narrow, Europe and Brazil.
        /// Other regions get no upper check.
        /// </summary>
        public uint SetTxPower(UInt32 txPower)
        {
            if (txPower < 13)
            {
                return 1;
            }

            Types.RegionType region = (Types.RegionType)0;
            // The result of GetRegion is ignored; if its send fails, the region stays 0 and only
            // the lower bound applies.
            GetRegion(ref region);

            if ((region == Types.RegionType.REGION_CHINA2) && (txPower > 25))
            {
                return 1;
            }
            else if ((region == Types.RegionType.REGION_JAPAN) && (txPower > 23))
            {
                return 1;
            }
            else if ((region == Types.RegionType.REGION_US || region == Types.RegionType.REGION_US_NARROW || region == Types.RegionType.REGION_EUROPE || region == Types.RegionType.REGION_BRAZIL) && (txPower > 27))
            {
                return 1;
            }

            Tools PR200Tools = new Tools();
            // Sent in tenths: 20 becomes 200 and 27 becomes 270, as a ushort.
            PR200Tools.Append((ushort)((float)txPower * 10));

            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_SET_MODULE_TX_PWR, PR200Tools.GetByteArray())) == false)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Copies gettxpower unchanged; the per-antenna getter divides its values by 10, but this
        /// one does not. getter is not reset before the request, so a late reply leaves the
        /// previous value.
        /// </summary>
        public uint GetTxPower(ref UInt32 power)
        {
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_GET_MODULE_TX_PWR, null)) == false)
            {
                return 1;
            }
            Thread.Sleep(50);

            power = PR200Handler.gettxpower;

            return 0;
        }

        /// <summary>
        /// Every antenna must be at least 13, and each is checked against the same per-region
        /// maximum as the single-value overload; one bad value rejects the whole call.
        /// </summary>
        public uint SetTxPower(UInt32 txPower_an1, UInt32 txPower_an2, UInt32 txPower_an3, UInt32 txPower_an4, UInt32 txPower_an5, UInt32 txPower_an6, UInt32 txPower_an7, UInt32 txPower_an8)
        {
            if (txPower_an1 < 13 || txPower_an2 < 13 || txPower_an3 < 13 || txPower_an4 < 13 || txPower_an5 < 13 || txPower_an6 < 13 || txPower_an7 < 13 || txPower_an8 < 13)
            {
                return 1;
            }

            Types.RegionType region = (Types.RegionType)0;
            // As in the single-value overload, the region read is used even if GetRegion failed.
            GetRegion(ref region);

            if (region == Types.RegionType.REGION_CHINA2)
            {
                if ((txPower_an1 > 25) || (txPower_an2 > 25) || (txPower_an1 > 25) || (txPower_an3 > 25) || (txPower_an4 > 25) || (txPower_an5 > 25) || (txPower_an6 > 25) || (txPower_an7 > 25) || (txPower_an8 > 25))
                {
                    return 1;
                }
            }
            if (region == Types.RegionType.REGION_JAPAN)
            {
                if ((txPower_an1 > 23) || (txPower_an2 > 23) || (txPower_an1 > 23) || (txPower_an3 > 23) || (txPower_an4 > 23) || (txPower_an5 > 23) || (txPower_an6 > 23) || (txPower_an7 > 23) || (txPower_an8 > 23))
                {
                    return 1;
                }
            }
            if (region == Types.RegionType.REGION_US || region == Types.RegionType.REGION_US_NARROW || region == Types.RegionType.REGION_EUROPE || region == Types.RegionType.REGION_BRAZIL)
            {
                if ((txPower_an1 > 27) || (txPower_an2 > 27) || (txPower_an1 > 27) || (txPower_an3 > 27) || (txPower_an4 > 27) || (txPower_an5 > 27) || (txPower_an6 > 27) || (txPower_an7 > 27) || (txPower_an8 > 27))
                {
                    return 1;
                }
            }

            // Eight values in tenths, in antenna order 1 to 8; 13 on every antenna sends 130 eight
            // times.
            Tools PR200Tools = new Tools();
            PR200Tools.Append((ushort)((float)txPower_an1 * 10));
            PR200Tools.Append((ushort)((float)txPower_an2 * 10));
            PR200Tools.Append((ushort)((float)txPower_an3 * 10));
            PR200Tools.Append((ushort)((float)txPower_an4 * 10));
            PR200Tools.Append((ushort)((float)txPower_an5 * 10));
            PR200Tools.Append((ushort)((float)txPower_an6 * 10));
            PR200Tools.Append((ushort)((float)txPower_an7 * 10));
            PR200Tools.Append((ushort)((float)txPower_an8 * 10));

            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_SET_MULTI_PWR, PR200Tools.GetByteArray())) == false)
            {
                return 1;
            }

            return 0;
        }
        public uint GetTxPower(ref UInt32 power_an1, ref UInt32 power_an2, ref UInt32 power_an3, ref UInt32 power_an4
            , ref UInt32 power_an5, ref UInt32 power_an6, ref UInt32 power_an7, ref UInt32 power_an8)
        {
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_GET_MULTI_PWR, null)) == false)
            {
                return 1;
            }
            Thread.Sleep(50);

            // Integer division truncates the stored tenths: 255 gives 25 and 130 gives 13.
            power_an1 = PR200Handler.getan1_txpower/10;
            power_an2 = PR200Handler.getan2_txpower / 10;
            power_an3 = PR200Handler.getan3_txpower / 10;
            power_an4 = PR200Handler.getan4_txpower / 10;
            power_an5 = PR200Handler.getan5_txpower / 10;
            power_an6 = PR200Handler.getan6_txpower / 10;
            power_an7 = PR200Handler.getan7_txpower / 10;
            power_an8 = PR200Handler.getan8_txpower / 10;
            return 0;
        }

        public uint SetSession(Types.SessionType session)
        {
            // The session is sent as a single byte with no range check.
            byte[] uSession = new byte[1];
            uSession[0] = (byte)session;

            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_SET_SESSION, uSession)) == false)
            {
                return 1;
            }
            return 0;
        }

        public uint GetSession(ref Types.SessionType session)
        {
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_GET_SESSION, null)) == false)
            {
                return 1;
            }
            Thread.Sleep(50);

            // GetQuery also reads getsession, so both methods report whatever the last handled
            // reply stored in that shared field.
            session = (Types.SessionType)PR200Handler.getsession;

            return 0;
        }

        public uint SetChannel(UInt32 channel)
        {
            byte[] cmdData = new byte[2];
            Types.RegionType region = (Types.RegionType)0;
            // The region must already be set on the reader, because the allowed channels below
            // depend on it, and the region read is used even if GetRegion fails.
            GetRegion(ref region);

            List<UInt32> brazilChannels = new List<UInt32>()
             { 2, 5, 7, 8, 9, 12, 13, 14, 15, 17, 18, 19, 22, 23, 24, 25, 27, 30,
               31, 32, 34, 36, 38, 39, 40, 42, 43, 45, 60, 61, 63, 68, 70, 71, 72, 74, 77,
               78, 81, 83, 84, 85, 86, 88, 89, 90, 93, 96, 97, 99, 100, 101, 102, 103, 104, 105, 106, 107, 108, 109, 110, 112, 113
             };
            //Must set frequency region prior to set channel number.
            if (region == Types.RegionType.REGION_CHINA2)
            {
                // China2 accepts channels 1 to 20 inclusive.
                if (channel > 20 || channel < 1)
                {
                    return 1;
                }
            }
            else if (region == Types.RegionType.REGION_JAPAN)
            {
                // Japan accepts only 24 to 36.
                if (channel > 36 || channel < 24)
                {
                    return 1;
                }
            }
            else if (region == Types.RegionType.REGION_US || region == Types.RegionType.REGION_US_NARROW)
            {
                // Both US regions accept 1 to 50.
                if (channel > 50 || channel < 1)
                {
                    return 1;
                }
            }
            else if (region == Types.RegionType.REGION_EUROPE)
            {
                // Europe accepts exactly four channels: 4, 7, 10 and 13.
                if (channel != 4 && channel != 7 && channel != 10 && channel != 13)
                {
                    return 1;
                }
            }
            else if (region == Types.RegionType.REGION_BRAZIL)
            {
                // Brazil checks membership in the fixed list above, so channel 11 is rejected
                // while 12 is accepted.
                if (!brazilChannels.Contains(channel))
                {
                    return 1;
                }
            }

            // The channel is cut to one byte. For regions with no check above, 300 would be sent
            // as 44.
            cmdData[0] = (byte)channel;
            // The second payload byte is always sent as 0.
            cmdData[1] = 0;

            if (cmdData[1] < 10)
            {
                cmdData[1] *= 10;
            }

            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_SET_CH, cmdData)) == false)
            {
                return 1;
            }
            return 0;
        }

        public uint GetChannel(ref UInt32 channel)
        {
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_GET_CH, null)) == false)
            {
                return 1;
            }
            Thread.Sleep(50);

            // Copies getchannel after the fixed wait, with no reset before the request.
            channel = PR200Handler.getchannel;

            return 0;
        }

        public uint SetQuery(Types.DRType dr, Types.MType m, Types.TRextType trext, Types.SelType sel, Types.SessionType session, Types.TargetABType target, Types.QType q)
        {
            // The seven Query fields are packed by PR200Handler.BuildQryRcpPacket, and that result
            // is the whole payload.
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_SET_C_QRY_PARM, pr200.BuildQryRcpPacket(dr, m, trext, sel, session, target, q))) == false)
            {
                return 1;
            }
            return 0;
        }

        public uint GetQuery(ref Types.DRType dr, ref Types.MType m, ref Types.TRextType trext, ref Types.SelType sel, ref Types.SessionType session, ref Types.TargetABType target, ref Types.QType q)
        {
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_GET_C_QRY_PARM, null)) == false)
            {
                return 1;
            }
            Thread.Sleep(50);

            // Each field is cast from its PR200Handler static after the 50 ms wait; any field not
            // yet updated keeps its earlier value.
            dr = (Types.DRType)PR200Handler.getdr;
            m = (Types.MType)PR200Handler.getm;
            trext = (Types.TRextType)PR200Handler.gettrext;
            sel = (Types.SelType)PR200Handler.getsel;
            session = (Types.SessionType)PR200Handler.getsession;
            target = (Types.TargetABType)PR200Handler.gettarget;
            q = (Types.QType)PR200Handler.getq;

            return 0;
        }

        public uint SetAntiCollisionMode(Types.AntiCollisionMode anticollisionmode)
        {
            // Only the first byte varies with the mode; the other three are fixed at 4, 7 and 2
            // for every mode.
            byte[] data = new byte[4];
            data[0] = (byte)anticollisionmode;
            data[1] = 4;
            data[2] = 7;
            data[3] = 2;
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_SET_ANTICOL_MODE, data)) == false)
            {
                return 1;
            }
            return 0;
        }

        public uint GetAntiCollisionMode(ref Types.AntiCollisionMode anticollisionmode)
        {
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_GET_ANTICOL_MODE, null)) == false)
            {
                return 1;
            }
            Thread.Sleep(50);
            // Cast from the stored value after the fixed wait, with no reset before the request.
            anticollisionmode = (Types.AntiCollisionMode)PR200Handler.getanticollisionmode;
            return 0;
        }

        public uint SetReadTime(UInt32 time_an1, UInt32 time_an2, UInt32 time_an3, UInt32 time_an4, UInt32 time_an5, UInt32 time_an6, UInt32 time_an7, UInt32 time_an8)
        {
            Tools PR200Tools = new Tools();

            // Each antenna value must lie between 10 and 40000 (0x0A to 0x9C40) inclusive, so each
            // fits the ushort it is sent as. The first value out of range returns 1 before
            // anything is sent.
            if (time_an1 < 0x0A || time_an1 > 0x9C40)
            {
                return 1;
            }
            if (time_an2 < 0x0A || time_an2 > 0x9C40)
            {
                return 1;
            }
            if (time_an3 < 0x0A || time_an3 > 0x9C40)
            {
                return 1;
            }
            if (time_an4 < 0x0A || time_an4 > 0x9C40)
            {
                return 1;
            }
            if (time_an5 < 0x0A || time_an5 > 0x9C40)
            {
                return 1;
            }
            if (time_an6 < 0x0A || time_an6 > 0x9C40)
            {
                return 1;
            }
            if (time_an7 < 0x0A || time_an7 > 0x9C40)
            {
                return 1;
            }
            if (time_an8 < 0x0A || time_an8 > 0x9C40)
            {
                return 1;
            }

            // Eight ushorts in antenna order 1 to 8.
            PR200Tools.Append((ushort)time_an1);
            PR200Tools.Append((ushort)time_an2);
            PR200Tools.Append((ushort)time_an3);
            PR200Tools.Append((ushort)time_an4);
            PR200Tools.Append((ushort)time_an5);
            PR200Tools.Append((ushort)time_an6);
            PR200Tools.Append((ushort)time_an7);
            PR200Tools.Append((ushort)time_an8);

            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_SET_MULTI_READTIME, PR200Tools.GetByteArray())) == false)
            {
                return 1;
            }
            return 0;
        }

        public uint GetReadTime(ref UInt32 time_an1, ref UInt32 time_an2, ref UInt32 time_an3, ref UInt32 time_an4, ref UInt32 time_an5, ref UInt32 time_an6, ref UInt32 time_an7, ref UInt32 time_an8)
        {
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_GET_MULTI_READTIME, null)) == false)
            {
                return 1;
            }
            Thread.Sleep(50);

            // Copied unchanged, with no scaling, after the 50 ms wait.
            time_an1 = PR200Handler.getan1_time;
            time_an2 = PR200Handler.getan2_time;
            time_an3 = PR200Handler.getan3_time;
            time_an4 = PR200Handler.getan4_time;
            time_an5 = PR200Handler.getan5_time;
            time_an6 = PR200Handler.getan6_time;
            time_an7 = PR200Handler.getan7_time;
            time_an8 = PR200Handler.getan8_time;

            return 0;
        }

        /// <summary>
        /// Holds one inventory record as strings; SetDelegate's readTagData callback receives
        /// values of this type.
        /// </summary>
        public struct InventoryResult
        {
            public string rssi;
            public string channel;
            public string phase;
            public string antenna;
            public TagData tagdata;
        }

        /// <summary>
        /// The tag's PC, EPC, TID and data fields as strings, nested in InventoryResult.
        /// </summary>
        public struct TagData
        {
            public string pc;
            public string epc;
            public string tid;
            public string data;
        }

        /// <summary>
        /// Mirrors the string fields exchanged with SioUDP; the getters fill it from positions 0 to
        /// 6 of Getinformation's result, and the setters also use position 8 for the password.
        /// </summary>
        public struct DeviceInformation
        {
            public string macAddress;
            public string version;
            public string status;
            public string ipAddress;
            public string subnetMask;
            public string gateWay;
            public string dns;
            public string dhcp;
            public string password;
        }
        public void GetDeviceInformation(ref DeviceInformation deviceInformation)
        {
            // A new UDP helper on port 50001 is made for each call. The returned array must hold
            // at least 7 entries, or indexing throws.
            SioUDP udp = new SioUDP(50001);
            string[] retStr = udp.Getinformation();
            deviceInformation.macAddress = retStr[0];
            deviceInformation.version = retStr[1];
            deviceInformation.status = retStr[2];
            deviceInformation.ipAddress = retStr[3];
            // Position 4 is the gateway and 5 the subnet mask, in that order.
            deviceInformation.gateWay = retStr[4];
            deviceInformation.subnetMask = retStr[5];
            // dhcp and password are not written, so the caller's ref struct keeps its earlier
            // values in those two fields.
            deviceInformation.dns = retStr[6];
        }

        public void GetDeviceIPInformation(ref List<string> ipList)
        {
            SioUDP udp = new SioUDP(50001);
            // Replaces the caller's list reference with the one SioUDP returns rather than adding
            // to the existing list.
            ipList = udp.GetDeviceIPList();
        }

        public bool SetStaticIP(string ip, string subnet, string gateway, string dnsServer)
        {
            IPAddress tmpIP;

            // All four strings must parse as IP addresses; the first failure returns false before
            // any UDP traffic.
            if (IPAddress.TryParse(ip, out tmpIP) == false)
            {
                return false;
            }

            if (IPAddress.TryParse(subnet, out tmpIP) == false)
            {
                return false;
            }

            if (IPAddress.TryParse(gateway, out tmpIP) == false)
            {
                return false;
            }

            if (IPAddress.TryParse(dnsServer, out tmpIP) == false)
            {
                return false;
            }
          
            SioUDP udp = new SioUDP(50001);
            DeviceInformation deviceInformation;
            // The current settings are read first so that the MAC address, version, status and
            // password (position 8) are sent back unchanged. That needs at least 9 entries, and
            // position 7 is not used.
            string[] retStr = udp.Getinformation();
            deviceInformation.macAddress = retStr[0];
            deviceInformation.version = retStr[1];
            deviceInformation.status = retStr[2];
            deviceInformation.ipAddress = ip;
            deviceInformation.gateWay = gateway;
            deviceInformation.subnetMask = subnet;
            deviceInformation.dns = dnsServer;
            // "0" is the DHCP value sent with a static address; SetDHCP sends "1".
            deviceInformation.dhcp = "0";
            deviceInformation.password = retStr[8];

            // A second SioUDP on the same port sends the new settings; the result of
            // setRemoteDevice decides the returned bool.
            SioUDP udp1 = new SioUDP(50001);

            if (udp1.setRemoteDevice(deviceInformation))
            {
                Console.WriteLine("set success");
                return true;
            }
            else
            {
                Console.WriteLine("set error");
                return false;
            }
        }

        /// <summary>
        /// Sends back the device's current addresses unchanged, with only the DHCP field set to
        /// "1".
        /// </summary>
        public bool SetDHCP()
        {
            SioUDP udp = new SioUDP(50001);
            DeviceInformation deviceInformation;
            string[] retStr = udp.Getinformation();
            deviceInformation.macAddress = retStr[0];
            deviceInformation.version = retStr[1];
            deviceInformation.status = retStr[2];
            deviceInformation.ipAddress = retStr[3];
            deviceInformation.gateWay = retStr[4];
            deviceInformation.subnetMask = retStr[5];
            deviceInformation.dns = retStr[6];
            deviceInformation.dhcp = "1";
            deviceInformation.password = retStr[8];
            SioUDP udp1 = new SioUDP(50001);
            if (udp1.setRemoteDevice(deviceInformation))
            {
                Console.WriteLine("set success");
                return true;
            }
            else
            {
                Console.WriteLine("set error");
                return false;
            }
        }

        #endregion

        #region Callback

        public delegate void CallBackReadTagData(InventoryResult tagCallBackData);
        public delegate void CallBackErrorCode(uint error);
        public delegate void CallBackSuccessCode(uint success);

        /// <summary>
        /// The three delegates are stored in PR200Handler static fields, so the last call from any
        /// instance replaces them for all instances.
        /// </summary>
        public void SetDelegate(CallBackReadTagData readTagData, CallBackErrorCode errorCode, CallBackSuccessCode successCode)
        {
            PR200Handler.callbackreadtagdata = readTagData;
            PR200Handler.callbackerrorcode = errorCode;
            PR200Handler.callbacksuccesscode = successCode;
        }

        #endregion

        /// <summary>
        /// Each flag sets one bit in bits 10 to 19 of the value LockMemory builds.
        /// </summary>
        public struct TagMask
        {
            public bool userMemoryBit1;
            public bool userMemoryBit2;
            public bool tidMemoryBit1;
            public bool tidMemoryBit2;
            public bool epcMemoryBit1;
            public bool epcMemoryBit2;
            public bool accessMemoryBit1;
            public bool accessMemoryBit2;
            public bool killPwdMemoryBit1;
            public bool killPwdMemoryBit2;
        }

        /// <summary>
        /// Each flag sets one bit in bits 0 to 9 of that value, in the same order as TagMask.
        /// </summary>
        public struct TagAction
        {
            public bool userMemoryBit1;
            public bool userMemoryBit2;
            public bool tidMemoryBit1;
            public bool tidMemoryBit2;
            public bool epcMemoryBit1;
            public bool epcMemoryBit2;
            public bool accessMemoryBit1;
            public bool accessMemoryBit2;
            public bool killPwdMemoryBit1;
            public bool killPwdMemoryBit2;
        }

        /// <summary>
        /// Builds the same record as SetDHCP, with DHCP "1" and the current addresses, but sends it
        /// through resetRemoteDevice.
        /// </summary>
        public bool ResetEthernetDevice()
        {
            
            SioUDP udp = new SioUDP(50001);
            DeviceInformation deviceInformation;
            string[] retStr = udp.Getinformation();
            deviceInformation.macAddress = retStr[0];
            deviceInformation.version = retStr[1];
            deviceInformation.status = retStr[2];
            deviceInformation.ipAddress = retStr[3];
            deviceInformation.gateWay = retStr[4];
            deviceInformation.subnetMask = retStr[5];
            deviceInformation.dns = retStr[6];
            deviceInformation.dhcp = "1";
            deviceInformation.password = retStr[8];
            
            SioUDP udp1 = new SioUDP(50001);
            if (udp1.resetRemoteDevice(deviceInformation))
            {
                Console.WriteLine("set success");
                // On success the call blocks for 3 seconds before returning true; a failure
                // returns false at once.
                Thread.Sleep(3000);
                return true;
            }
            else
            {
                Console.WriteLine("set error");
                return false; 
            }
        }

        public uint SetModulation(Types.ModulationMode modulationMode)
        {
            byte[] cmdData = new byte[5];
            // The first byte is always 0xFF. Bytes 1 and 2 hold the frequency in kHz, big-endian:
            // 320 is 0x0140, giving 1 and 64, and 640 is 0x0280, giving 2 and 128. Byte 3 is 0 for
            // FM0, 1 for M2, 2 for M4 and 3 for M8. Byte 4 is 0 for the 40 and 80 kHz modes and 1
            // for the others.
            cmdData[0] = 0xFF;

            switch (modulationMode)
            {
                case Types.ModulationMode.FM0_160kHz:
                    cmdData[1] = 0;
                    cmdData[2] = 160;
                    cmdData[3] = 0;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.FM0_250kHz: 
                    cmdData[1] = 0;
                    cmdData[2] = 250;
                    cmdData[3] = 0;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.FM0_320kHz:
                    cmdData[1] = 1;
                    cmdData[2] = 64;
                    cmdData[3] = 0;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.FM0_40kHz:
                    cmdData[1] = 0;
                    cmdData[2] = 40;
                    cmdData[3] = 0;
                    cmdData[4] = 0;
                    break;
                case Types.ModulationMode.FM0_640kHz:
                    cmdData[1] = 2;
                    cmdData[2] = 128;
                    cmdData[3] = 0;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.FM0_80kHz:
                    cmdData[1] = 0;
                    cmdData[2] = 80;
                    cmdData[3] = 0;
                    cmdData[4] = 0;
                    break;

                case Types.ModulationMode.M2_160kHz:
                    cmdData[1] = 0;
                    cmdData[2] = 160;
                    cmdData[3] = 1;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.M2_250kHz:
                    cmdData[1] = 0;
                    cmdData[2] = 250;
                    cmdData[3] = 1;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.M2_320kHz:
                    cmdData[1] = 1;
                    cmdData[2] = 64;
                    cmdData[3] = 1;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.M2_40kHz:
                    cmdData[1] = 0;
                    cmdData[2] = 40;
                    cmdData[3] = 1;
                    cmdData[4] = 0;
                    break;
                case Types.ModulationMode.M2_640kHz:
                    cmdData[1] = 2;
                    cmdData[2] = 128;
                    cmdData[3] = 1;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.M2_80kHz:
                    cmdData[1] = 0;
                    cmdData[2] = 80;
                    cmdData[3] = 1;
                    cmdData[4] = 0;
                    break;

                case Types.ModulationMode.M4_160kHz:
                    cmdData[1] = 0;
                    cmdData[2] = 160;
                    cmdData[3] = 2;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.M4_250kHz:
                    cmdData[1] = 0;
                    cmdData[2] = 250;
                    cmdData[3] = 2;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.M4_320kHz:
                    cmdData[1] = 1;
                    cmdData[2] = 64;
                    cmdData[3] = 2;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.M4_40kHz:
                    cmdData[1] = 0;
                    cmdData[2] = 40;
                    cmdData[3] = 2;
                    cmdData[4] = 0;
                    break;
                case Types.ModulationMode.M4_640kHz:
                    cmdData[1] = 2;
                    cmdData[2] = 128;
                    cmdData[3] = 2;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.M4_80kHz:
                    cmdData[1] = 0;
                    cmdData[2] = 80;
                    cmdData[3] = 2;
                    cmdData[4] = 0;
                    break;

                case Types.ModulationMode.M8_160kHz:
                    cmdData[1] = 0;
                    cmdData[2] = 160;
                    cmdData[3] = 3;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.M8_250kHz:
                    cmdData[1] = 0;
                    cmdData[2] = 250;
                    cmdData[3] = 3;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.M8_320kHz:
                    cmdData[1] = 1;
                    cmdData[2] = 64;
                    cmdData[3] = 3;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.M8_40kHz:
                    cmdData[1] = 0;
                    cmdData[2] = 40;
                    cmdData[3] = 3;
                    cmdData[4] = 0;
                    break;
                case Types.ModulationMode.M8_640kHz:
                    cmdData[1] = 2;
                    cmdData[2] = 128;
                    cmdData[3] = 3;
                    cmdData[4] = 1;
                    break;
                case Types.ModulationMode.M8_80kHz:
                    cmdData[1] = 0;
                    cmdData[2] = 80;
                    cmdData[3] = 3;
                    cmdData[4] = 0;
                    break;

                // Sends the same bytes as M2_160kHz.
                case Types.ModulationMode.High_Speed:
                    cmdData[1] = 0;
                    cmdData[2] = 160;
                    cmdData[3] = 1;
                    cmdData[4] = 1;
                    break;
                // Sends the same bytes as M8_160kHz; any mode not listed here leaves bytes 1 to 4
                // at 0.
                case Types.ModulationMode.High_Sensitivity:
                    cmdData[1] = 0;
                    cmdData[2] = 160;
                    cmdData[3] = 3;
                    cmdData[4] = 1;
                    break;
            }

            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_SET_MODULATION, cmdData)) == false)
            {
                return 1;
            }
            return 0;
        }

        public uint GetModulation(ref Types.ModulationMode modulationMode)
        {
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_GET_MODULATION, null)) == false)
            {
                return 1;
            }
            Thread.Sleep(50);

            // Cast from the stored value after the fixed 50 ms wait.
            modulationMode = (Types.ModulationMode)PR200Handler.getmodulation;

            return 0;
        }

        public uint SetIdelTime(uint idelTime)
        {
            uint uread_an1 = 0;
            uint uread_an2 = 0;
            uint uread_an3 = 0;
            uint uread_an4 = 0;
            uint uread_an5 = 0;
            uint uread_an6 = 0;
            uint uread_an7 = 0;
            uint uread_an8 = 0;

            // The current per-antenna read times are saved first, so they can be sent again at the
            // end of the method.
            if (GetReadTime(ref uread_an1, ref uread_an2, ref uread_an3, ref uread_an4, ref uread_an5, ref uread_an6, ref uread_an7, ref uread_an8) == 1)
            {
                return 1;
            }

            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_GET_FH_LBT, null)) == false)
            {
                return 1;
            }
            // After this wait, the FH/LBT values stored from the reply are used to build the set
            // command.
            Thread.Sleep(50);

            // Rebuilds the full FH/LBT payload from the values just read, with only the idle time
            // replaced. The stored RF level is multiplied by 10, so 7 would be sent as 70.
            Tools PR200Tools = new Tools();
            PR200Tools.Append((ushort)PR200Handler.getreadtime);
            PR200Tools.Append((ushort)idelTime);
            PR200Tools.Append((ushort)PR200Handler.getsensetime);
            PR200Tools.Append((ushort)(PR200Handler.getrflevel * 10));
            PR200Tools.Append((ushort)PR200Handler.getfh);
            PR200Tools.Append((ushort)PR200Handler.getlbt);
            PR200Tools.Append((ushort)PR200Handler.getcw);
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_SET_FH_LBT, PR200Tools.GetByteArray())) == false)
            {
                return 1;
            }

            // A second fixed wait separates the FH/LBT set from the read-time set.
            Thread.Sleep(50);

            // Sends the saved read times again, so they end as they were. If a saved value is
            // outside 10 to 40000, such as 0, this returns 1 even though FH/LBT has already been
            // sent.
            if (SetReadTime(uread_an1, uread_an2, uread_an3, uread_an4, uread_an5, uread_an6, uread_an7, uread_an8) == 1)
            {
                return 1;
            }
            return 0;
        }

        public uint GetIdelTime(ref UInt32 idelTime)
        {
            // Uses the same FH/LBT request as SetIdelTime and reads only the idle time from the
            // stored reply.
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_CMD_GET_FH_LBT, null)) == false)
            {
                return 1;
            }
            Thread.Sleep(50);

            idelTime = PR200Handler.getideltime;

            return 0;
        }

        public void GetSdkVersion (ref string sdkVersion)
        {
            // A fixed string set in code, not read from the device.
            sdkVersion = "2.0.0";
        }
        public bool UpdateRegistry()
        {
            // A single payload byte of 1; the returned bool reflects only whether the packet was
            // sent.
            byte[] data = { 0x01 };
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(RCP_MSG_CMD, RCP_UPDATE_FLASH, data)) != true)
            {
                return false;
            }
            return true;
        }

        public bool UpdateLoadHex()
        {
            byte[] txData = new byte[2];
            txData[0] = 0x00;
            txData[1] = 0x00;

            // Uses the update packet builder with two zero bytes as data.
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketByteByUpdate(RCP_MSG_CMD, RCP_CMD_SET_DOWNLOAD, txData)) != true)
            {
                return false;
            }
            // The flag is read right after the send with no wait, and true is returned only when
            // it is set.
            if (PR200RcpProtocolHandler.Instance.m_bRcpReceivedUpdateFirmwareCrcError == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool UpdateFirmware(string msg)
        {
            // msg is read as hex pairs, and an odd last character is dropped. With 10 pairs, pairs
            // 1 and 2 become the record length, pairs 4 to 7 become data (10 - 6 = 4 bytes), and
            // pairs 0, 3, 8 and 9 are not sent.
            int nMsglen = msg.Length / 2;
            String[] str16Array = new String[nMsglen];

            for (int i = 0; i < nMsglen; i++)
            {
                str16Array[i] = msg.Substring(2 * i, 2);
            }

            // Fewer than 6 pairs makes this negative, and the array creation below then throws.
            int totallen = str16Array.Length - 6;

            byte[] recordLength = new byte[2];
            byte[] recordData = new byte[totallen];

            // Convert.ToByte with base 16 accepts the "0x" prefix, so "0x1F" gives 31.
            recordLength[0] = Convert.ToByte("0x" + str16Array[1], 16);
            recordLength[1] = Convert.ToByte("0x" + str16Array[2], 16);

            for (int i = 0; i < totallen; i++)
            {
                recordData[i] = Convert.ToByte("0x" + str16Array[4 + i], 16);
            }

            // Sent through the update builder with code 0x57, the two length bytes and the data
            // bytes.
            if (PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketBytesByUpdate(0x57, recordLength, recordData)) != true)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requests the version through the update channel (address 0x0300, data 0x01 0x01) and
        /// returns whatever the handler holds in m_strRcpReceivedVersion at that moment, with no
        /// wait.
        /// </summary>
        public string GetFWVersion()
        {
            byte[] address = new byte[2];
            byte[] txData = new byte[2];

            address[0] = 0x03;
            address[1] = 0x00;

            txData[0] = 0x01;
            txData[1] = 0x01;

            // The send result is ignored, so the version string is returned even if nothing was
            // sent.
            PR200RcpProtocolHandler.Instance.SendBytePkt(PR200RcpProtocolHandler.Instance.BuildCmdPacketBytesByUpdate(0x00, address, txData));

            return PR200RcpProtocolHandler.Instance.m_strRcpReceivedVersion;
        }
    }
}
