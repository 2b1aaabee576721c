/*
 * Plays the reader itself. A TcpListener on a free loopback port accepts the connection that
 * ConnectWithTCP opens, and each test reads request bytes from that stream and writes reply frames
 * built by Frame. Expected requests are built by the same Frame, so each request is compared byte
 * for byte with the handler's own framing plus CRC. Tag notifications and success codes come back
 * through SetDelegate into concurrent queues, and Wait.Until polls them because they arrive on
 * pool threads.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace BelveTia.Tests
{
    /// <summary>
    /// The frame rules that every job rests on, with a reader played by the test: it reads the
    /// library's requests and writes reply bytes as a reader would send them.
    /// </summary>
    public class ProtocolTests : IDisposable
    {
        readonly VelviVel reader = new VelviVel();
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly NetworkStream stream;
        readonly ConcurrentQueue<VelviVel.InventoryResult> tags = new ConcurrentQueue<VelviVel.InventoryResult>();
        readonly ConcurrentQueue<uint> successes = new ConcurrentQueue<uint>();

        public ProtocolTests()
        {
            listener.Start();
            // The listener is already started, so the connect completes and AcceptTcpClient below
            // takes the same socket.
            Assert.Equal(0u, reader.ConnectWithTCP("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port.ToString()));
            stream = listener.AcceptTcpClient().GetStream();
            stream.ReadTimeout = 5000;
            reader.SetDelegate(tags.Enqueue, null, successes.Enqueue);
        }

        public void Dispose()
        {
            reader.DisConnect();
            listener.Stop();
        }

        /// <summary>
        /// A whole frame as the library frames a request: BuildCmdPacketByte, then the CRC that
        /// SendBytePkt appends.
        /// </summary>
        static byte[] Frame(byte msg, byte cmd, params byte[] payload)
        {
            Tools frame = new Tools(PR200RcpProtocolHandler.Instance.BuildCmdPacketByte(msg, cmd, payload));
            frame.Append(Tools.Cal_CRC16(frame.GetByteArray()));
            return frame.GetByteArray();
        }

        byte[] ReadRequest()
        {
            byte[] buffer = new byte[256];
            // Take trims the buffer to the count actually read; each test expects a whole request
            // to arrive in one Read.
            return buffer.Take(stream.Read(buffer, 0, buffer.Length)).ToArray();
        }

        [Fact]
        public void RepliesAreTakenApartWhateverTheChunks()
        {
            // Leading garbage, a failure (no error callback set) and a success in one chunk.
            stream.Write(new byte[] { 0x00, 0x7E, 0x42 }.Concat(Frame(1, 0xFF, 0x09, 0x29)).Concat(Frame(1, 0x07, 0)).ToArray());
            // Success code 0x07 shows that the parser skipped the three leading bytes and the
            // failure frame and still found the last frame.
            Wait.Until(() => successes.Contains(0x07u));

            // A getter's reply split over two chunks.
            var region = Task.Run(() =>
            {
                Types.RegionType value = 0;
                Assert.Equal(0u, reader.GetRegion(ref value));
                return value;
            });
            // A getter sends no payload, so its request must equal a bare frame of msg 0 and cmd
            // 0x06.
            Assert.Equal(Frame(0, 0x06), ReadRequest());
            byte[] reply = Frame(1, 0x06, 0x41);
            stream.Write(reply, 0, 4);
            // The pause makes the first four bytes arrive as a chunk of their own before the rest
            // is written.
            Thread.Sleep(100);
            stream.Write(reply, 4, reply.Length - 4);
            Assert.Equal(Types.RegionType.REGION_JAPAN, region.Result);

            // A reply with no payload is a whole frame of 8 bytes.
            var set = Task.Run(() => reader.SetRegion(Types.RegionType.REGION_US));
            ReadRequest();
            stream.Write(Frame(1, 0x07));
            Assert.True(set.Wait(1000));
            Assert.Equal(0u, set.Result);
        }

        [Fact]
        public void ChunksReachLateSubscribersAndAConnectionTheReaderClosesIsOpenedAgain()
        {
            var chunks = new ConcurrentQueue<byte[]>();
            EventHandler<byteEventArg> late = (sender, e) => chunks.Enqueue(e.Data);
            Sio.Instance.DataReceived += late;
            stream.Write(Frame(1, 0x07, 0));
            Wait.Until(() => !chunks.IsEmpty);
            Sio.Instance.DataReceived -= late;

            stream.Close();
            // Closing the test's end must make the handler report itself closed; only then is a
            // fresh connect tried, and Pending shows that its connection is queued at the
            // listener.
            Wait.Until(() => !PR200RcpProtocolHandler.Instance.IsOpened());
            Assert.Equal(0u, reader.ConnectWithTCP("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port.ToString()));
            Assert.True(listener.Pending());
        }

        [Fact]
        public void AReplyWithABadCrcFailsTheCommandAndTheNextIsTaken()
        {
            var set = Task.Run(() => reader.SetRegion(Types.RegionType.REGION_US));
            Assert.Equal(Frame(0, 0x07, 0x21), ReadRequest());
            byte[] bad = Frame(1, 0x07, 0);
            // Flipping the last byte corrupts the CRC, and SetRegion must return 1 for it; the
            // second call shows the next good reply is still taken.
            bad[bad.Length - 1] ^= 0xFF;
            stream.Write(bad);
            Assert.Equal(1u, set.Result);

            set = Task.Run(() => reader.SetRegion(Types.RegionType.REGION_US));
            ReadRequest();
            stream.Write(Frame(1, 0x07, 0));
            Assert.Equal(0u, set.Result);
        }

        [Fact]
        public void QueryIsPackedAndReadBackBitForBit()
        {
            var set = Task.Run(() => reader.SetQuery(Types.DRType.DR_64_3, Types.MType.M4, Types.TRextType.Pilot, Types.SelType.SL, Types.SessionType.S2, Types.TargetABType.B, Types.QType.Q9));
            byte[] request = ReadRequest();
            // DR 1, M 2, TRext 1, Sel 3, Session 2, Target 1, Q 9 in the Gen2 Query order.
            Assert.Equal(Frame(0, 0x0E, 0xDE, 0xC8), request);
            stream.Write(Frame(1, 0x0E, 0));
            Assert.Equal(0u, set.Result);

            var dr = Types.DRType.DR_8; var m = Types.MType.M1; var trext = Types.TRextType.NoPilot; var sel = Types.SelType.ALL;
            var session = Types.SessionType.S0; var target = Types.TargetABType.A; var q = Types.QType.Q0;
            var get = Task.Run(() => reader.GetQuery(ref dr, ref m, ref trext, ref sel, ref session, ref target, ref q));
            ReadRequest();
            // The reply uses cmd 0x0D where the set used 0x0E, and it carries the same two bytes,
            // so unpacking must invert the packing field for field.
            stream.Write(Frame(1, 0x0D, 0xDE, 0xC8));
            Assert.Equal(0u, get.Result);
            Assert.Equal((Types.DRType.DR_64_3, Types.MType.M4, Types.TRextType.Pilot, Types.SelType.SL, Types.SessionType.S2, Types.TargetABType.B, Types.QType.Q9),
                (dr, m, trext, sel, session, target, q));
        }

        [Fact]
        public void TagNotificationsCarryTheirFieldsWithAndWithoutRssi()
        {
            byte[] epc = { 0x30, 0x08, 0x33, 0xB2 };
            // Antenna 2, PC 0x1000 (two EPC words), EPC, then rssi -60, channel 7, phase 99.
            stream.Write(Frame(2, 0x3A, new byte[] { 2, 0x10, 0x00 }.Concat(epc).Concat(new byte[] { 0xC4, 7, 99 }).ToArray()));
            // Waiting for each count means the first notification is parsed before the second is
            // written, so the queue keeps their order.
            Wait.Until(() => tags.Count == 1);
            // The same tag without the three trailing bytes: antenna, PC and EPC must still parse,
            // and rssi must stay null.
            stream.Write(Frame(2, 0x3A, new byte[] { 5, 0x10, 0x00 }.Concat(epc).ToArray()));
            Wait.Until(() => tags.Count == 2);

            var results = tags.ToArray();
            Assert.Equal(("2", "1000", "300833B2", "-60", "7", "99"),
                (results[0].antenna, results[0].tagdata.pc, results[0].tagdata.epc, results[0].rssi, results[0].channel, results[0].phase));
            Assert.Equal(("5", "300833B2", null), (results[1].antenna, results[1].tagdata.epc, results[1].rssi));
        }
    }
}
