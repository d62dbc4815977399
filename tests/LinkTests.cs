/*
 * Runs the plug-in's link to the viewer against a local TCP listener and checks the bytes that
 * arrive. Each frame is a 4-byte length that counts itself, followed by a payload. The payload
 * starts with an envelope made of a length-prefixed UTF-8 header, a zero int, and a 64-bit object
 * id. Connect resets the FuzorCommunicator singleton and polls Update until it is connected. Tests
 * then queue commands, pump until ViewerSocket has collected enough frames, and finish with Close,
 * which the socket observes as the peer closing. The sync tests run the Navisworks plug-in in
 * batch mode and decode the SELECTIONTREE and mesh frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using Fuzor_Civil3D;
using Fuzor_Navisworks;
using VelneTo;
using Xunit;

namespace Fuzor.Tests
{
    [Collection("Link")]
    public class LinkTests
    {
        [Fact]
        public void CommandsReachTheSocketAsSelfCountingFramesWithTheirEnvelope()
        {
            using (ViewerSocket viewer = new ViewerSocket())
            {
                FuzorCommunicator link = Connect();
                new TestCommand("PING", 0, w => { }).Send();
                // This object id comes back in the envelope exactly as given, since the test sets
                // it directly.
                new TestCommand("BODY", 0x0102030405060708UL, w =>
                {
                    // With the count written, each fixed-size array is written as its element
                    // count (2), then the element size in bytes (32, four doubles), then the
                    // elements.
                    TestCommand.WriteArray(new List<Vector> { new Vector(1, 2, 3, 1), new Vector(4, 5, 6, 0) }, w, true);
                    TestCommand.WriteArray(new uint[] { 7, 9 }, w, true);
                    TestCommand.WriteArray(new List<Vector>(), w, true);
                    // Variable size: the count is written but no element size.
                    TestCommand.WriteArray(new uint[] { 5 }, w, true, false);
                    // A null string is written as length 0 with no bytes.
                    FuzorCommand.SerializeString(null, Encoding.UTF8, w);
                    FuzorCommand.SerializeString("\u00C5", Encoding.UTF8, w);
                    // The same character in UTF-16 is 2 bytes, as opposed to the 2 UTF-8 bytes
                    // above it, and each is preceded by its length.
                    FuzorCommand.SerializeString("\u00C5", Encoding.Unicode, w);
                    new Matrix(1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16).SerializeTo(w);
                }).Send();
                // Polls until both frames have been received.
                Pump(() => viewer.Count == 2);

                // Str8 "PING", version, object id and no body: 20 bytes, read as prefix - 4 (the
                // prefix counts itself); a prefix of 20 would leave 16 and misalign the next frame.
                Assert.Equal(20, viewer.Frame(0).Length);
                Envelope(viewer.Frame(0), "PING", 0);
                BinaryReader r = Envelope(viewer.Frame(1), "BODY", 0x0102030405060708UL);
                // Two elements of 32 bytes each.
                Assert.Equal(new[] { 2, 32 }, new[] { r.ReadInt32(), r.ReadInt32() });
                Assert.Equal(new double[] { 1, 2, 3, 1, 4, 5, 6, 0 }, Enumerable.Range(0, 8).Select(i => r.ReadDouble()));
                Assert.Equal(new[] { 2, 4, 7, 9 }, Enumerable.Range(0, 4).Select(i => r.ReadInt32()));
                // The empty list still writes a count of 0 and a size of 0.
                Assert.Equal(new[] { 0, 0 }, new[] { r.ReadInt32(), r.ReadInt32() });
                // Variable size: the count only.
                Assert.Equal(new[] { 1, 5 }, new[] { r.ReadInt32(), r.ReadInt32() });
                Assert.Equal(0, r.ReadInt32());
                Assert.Equal(new byte[] { 0xC3, 0x85 }, r.ReadBytes(r.ReadInt32()));
                Assert.Equal(new byte[] { 0xC5, 0x00 }, r.ReadBytes(r.ReadInt32()));
                Assert.Equal(Enumerable.Range(1, 16).Select(i => (double)i), Enumerable.Range(0, 16).Select(i => r.ReadDouble()));
                // The reader is at the end of the payload, so nothing was written beyond what was
                // asserted.
                Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
                Disconnect(link, viewer);
            }
        }

        [Fact]
        public void PendingCommandsGoInQueueOrderAndFaultedOrCanceledOnesAreDropped()
        {
            using (ViewerSocket viewer = new ViewerSocket())
            {
                FuzorCommunicator link = Connect();
                TaskCompletionSource<bool> running = new TaskCompletionSource<bool>();
                // A task that has already faulted means the command is dropped without being sent.
                new TestCommand("FAULTED", 0, w => { }) { mAsyncTask = Task.FromException(new InvalidOperationException()) }.Send();
                new TestCommand("A", 0, w => { }).Send();
                new TestCommand("CANCELED", 0, w => { }) { mAsyncTask = Task.FromCanceled(new CancellationToken(true)) }.Send();
                // The command is held until this task completes, and everything queued after it
                // waits as well.
                new TestCommand("RUNNING", 0, w => { }) { mAsyncTask = running.Task }.Send();
                new TestCommand("B", 0, w => { }).Send();

                // B is ready but waits behind the running command.
                Pump(() => viewer.Count == 1);
                Stopwatch watch = Stopwatch.StartNew();
                // Keeps pumping for 300 ms to show that B is really held back and not just slow.
                Pump(() => watch.ElapsedMilliseconds > 300);
                Assert.Equal(1, viewer.Count);
                Assert.True(link.HasPendingCommands());

                // Finishing the task releases RUNNING and then B, in the order they were queued.
                running.SetResult(true);
                Pump(() => viewer.Count == 3);
                Assert.False(link.HasPendingCommands());
                Assert.Equal(new[] { "A", "RUNNING", "B" }, Enumerable.Range(0, 3).Select(i => Header(viewer.Frame(i))));
                Disconnect(link, viewer);
            }
        }

        [Fact]
        public void CloseSendsACommandWhoseTaskFinishesWhileItWaits()
        {
            using (ViewerSocket viewer = new ViewerSocket())
            {
                FuzorCommunicator link = Connect();
                // No frame is queued while the task runs: Close must not send an empty batch, whose
                // zero-byte send would read as a closed link and drop the command.
                new TestCommand("LATE", 0, w => { }) { mAsyncTask = Task.Delay(300) }.Send();
                // Close(true) is called while the 300 ms delay is still running; the single LATE
                // frame shows it waited and then sent the command.
                Disconnect(link, viewer);
                Assert.Equal(new[] { "LATE" }, Enumerable.Range(0, viewer.Count).Select(i => Header(viewer.Frame(i))));
            }
        }

        [Fact]
        public void AnEmptyMessageFromTheViewerIsDeliveredAndTheLinkStays()
        {
            using (ViewerSocket viewer = new ViewerSocket())
            {
                FuzorCommunicator link = Connect();
                List<byte[]> received = new List<byte[]>();
                Action<byte[]> handler = FuzorCommunicator.ReceiveHandler;
                FuzorCommunicator.ReceiveHandler = received.Add;
                try
                {
                    // A frame whose prefix is 4 (no body), then one with a body of one byte.
                    viewer.Write(new byte[] { 4, 0, 0, 0, 5, 0, 0, 0, 7 });
                    // The wait also ends if the link drops, so a disconnect fails at the next
                    // assert and not as a timeout.
                    Pump(() => received.Count == 2 || link.mConnectState != ConnectState.Connected);
                    Assert.Equal(ConnectState.Connected, link.mConnectState);
                    // The first frame arrives as an empty array and the second as one byte.
                    Assert.Equal(new[] { 0, 1 }, received.Select(p => p.Length));
                }
                finally
                {
                    // ReceiveHandler is static, so the previous handler is put back even if an
                    // assert fails.
                    FuzorCommunicator.ReceiveHandler = handler;
                }
                Disconnect(link, viewer);
            }
        }

        [Fact]
        public void SelectionTreeAndMeshesCarryTheSameDocumentScopedObjectIds()
        {
            TestModel.Site();
            List<byte[]> frames = Sync();

            // Tree ids in pre-order: root 0, Site.nwc 1, Level 1 2, Column A 3, Column B 4, Floor 5.
            ulong document = (ulong)Fuzor_Navisworks.FuzorMath.UTF8StringHash32("Site.nwc") << 32;
            ulong a = document | 3, b = document | 4, f = document | 5;
            // Each ")" closes the most recently opened node. The root, model and level entries
            // have id 0, while the three leaves carry full ids.
            Assert.Equal(new[] { "0 ", "0 Site.nwc", "0 Level 1", a + " Column A", ")", b + " Column B", ")", f + " Floor", ")", ")", ")", ")" },
                TreeEntries(frames, document));

            List<byte[]> models = frames.Where(p => Header(p) == "SHADOWCACHEMESH" || Header(p) == "FUZORINSTANCE").ToList();
            // Column B's box is already in A's mesh, so B goes out as an instance and only two
            // meshes are sent.
            Assert.Equal(new[] { "SHADOWCACHEMESH", "FUZORINSTANCE", "SHADOWCACHEMESH" }, models.Select(Header));
            ulong symbolA = Envelope(models[0], "SHADOWCACHEMESH", a).ReadUInt64();
            ulong symbolB = Envelope(models[1], "FUZORINSTANCE", b).ReadUInt64();
            ulong symbolF = Envelope(models[2], "SHADOWCACHEMESH", f).ReadUInt64();
            // Column B shares Column A's box, so it is sent as an instance of A's symbol.
            Assert.Equal(symbolA, symbolB);
            Assert.NotEqual(symbolA, symbolF);
            // The symbol id carries the same document hash in its high 32 bits.
            Assert.Equal(document, symbolA & 0xFFFFFFFF00000000);
        }

        [Fact]
        public void SplitPartsComeAfterTheirPathNodes()
        {
            // Level 1/Cluster/Sub holds two small items: Cluster is sent as one part, named after
            // its larger item (Bolt 2, id 10), after the path node Sub (kind 1), which the part's ')'
            // closes with it.
            ModelItem sub = TestModel.Site().Models[0].RootItem.Children.First()
                .AddChild(new ModelItem("Cluster", "LcOaNode", "Group")).AddChild(new ModelItem("Sub", "LcOaNode", "Group"));
            TestModel.Item(sub, "Bolt 1", Small(0.05), 3, "Steel", 0.5, 0.5, 0.5);
            TestModel.Item(sub, "Bolt 2", Small(0.06), 3.02, "Steel", 0.5, 0.5, 0.5);
            List<byte[]> frames = Sync();

            ulong document = (ulong)Fuzor_Navisworks.FuzorMath.UTF8StringHash32("Site.nwc") << 32;
            // Sub's entry starts with marker 1 and has id 0. Bolt 2's entry, with id 10, appears
            // in place of the two bolts, and the final ")" markers close the open nodes.
            Assert.Equal(new[] { "0 ", "0 Site.nwc", "0 Level 1", (document | 3) + " Column A", ")", (document | 4) + " Column B", ")", (document | 5) + " Floor", ")",
                "0 Cluster", "1 0 Sub", (document | 10) + " Bolt 2", ")", ")", ")", ")", ")" }, TreeEntries(frames, document));
            // The last mesh sent is the cluster's, tagged with Bolt 2's id.
            Envelope(frames.Last(p => Header(p) == "SHADOWCACHEMESH"), "SHADOWCACHEMESH", document | 10);
        }

        /// <summary>
        /// Runs a batch sync of the main document against a ViewerSocket and returns its frames.
        /// </summary>
        private static List<byte[]> Sync()
        {
            // A process named "fuzor" must run for the plug-in to connect; this one listens elsewhere.
            Environment.SetEnvironmentVariable("VIEWER_PORT", "0");
            // The port variable is set only while ViewerProcess is being constructed and is
            // cleared even if construction throws.
            ViewerProcess otherViewer;
            try
            {
                otherViewer = new ViewerProcess();
            }
            finally
            {
                Environment.SetEnvironmentVariable("VIEWER_PORT", null);
            }
            List<byte[]> frames;
            using (otherViewer)
            using (ViewerSocket viewer = new ViewerSocket())
            {
                FuzorCommunicator.ResetInstance();
                // Batch mode runs the whole sync and then closes the link, which is what
                // WaitForClose waits for.
                new Fuzor_Navisworks.FuzorPlugin { m_bIsBatchSync = true }.Execute();
                // Lets the host's idle work run so that queued sends go out.
                ViewerProcess.PumpIdle();
                viewer.WaitForClose();
                frames = Enumerable.Range(0, viewer.Count).Select(viewer.Frame).ToList();
            }
            // The killed viewer's "fuzor" child dies with it; later tests expect none running.
            Stopwatch watch = Stopwatch.StartNew();
            // Waits up to 10 s for every process named "fuzor" to exit, then returns whether or
            // not they have.
            while (Process.GetProcessesByName("fuzor").Length > 0 && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(50);
            }
            return frames;
        }

        /// <summary>
        /// The SELECTIONTREE entries: "id name" for a node, ")" for a close marker.
        /// </summary>
        private static List<string> TreeEntries(List<byte[]> frames, ulong document)
        {
            BinaryReader tree = Envelope(frames.Single(p => Header(p) == "SELECTIONTREE"), "SELECTIONTREE", 0);
            // The body starts with the 32-bit document hash and then the entry count.
            Assert.Equal(document >> 32, tree.ReadUInt32());
            List<string> entries = new List<string>();
            for (int n = tree.ReadInt32(); n > 0; n--)
            {
                byte marker = tree.ReadByte();
                // A ')' byte is a close marker with nothing after it. Any other marker is followed
                // by a 64-bit id and a UTF-8 name, and marker 1 also adds "1 " in front of the
                // entry.
                entries.Add(marker != ')' ? (marker == 1 ? "1 " : "") + tree.ReadUInt64() + " " + Str(tree, Encoding.UTF8) : ")");
            }
            return entries;
        }

        private static PrimitiveGeometry Small(double size)
        {
            PrimitiveGeometry g = new PrimitiveGeometry();
            // A single triangle whose size sets how small the item is.
            g.AddTriangle(new PrimitiveVertex(0, 0, 0), new PrimitiveVertex(size, 0, 0), new PrimitiveVertex(0, size, size));
            return g;
        }

        private static FuzorCommunicator Connect()
        {
            // Dropping the singleton gives each test a fresh link with no queued commands left
            // from an earlier test.
            FuzorCommunicator.ResetInstance();
            FuzorCommunicator link = FuzorCommunicator.Instance;
            link.ConnectToFuzor();
            Pump(() => link.mConnectState == ConnectState.Connected);
            return link;
        }

        private static void Disconnect(FuzorCommunicator link, ViewerSocket viewer)
        {
            // Close(true) gives the listener a clean end of stream, and WaitForClose then checks
            // that only whole frames arrived.
            link.Close(true);
            viewer.WaitForClose();
            FuzorCommunicator.ResetInstance();
        }

        private static void Pump(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                // The wait gives up after 20 s with a TimeoutException.
                if (watch.ElapsedMilliseconds > 20000)
                {
                    throw new TimeoutException();
                }
                // Update drives the sending and receiving, so nothing moves unless this loop calls
                // it.
                FuzorCommunicator.Instance.Update(true);
                Thread.Sleep(5);
            }
        }

        private static string Header(byte[] payload)
        {
            // Reads only the header string at the start of the payload.
            return Str(new BinaryReader(new MemoryStream(payload)), Encoding.UTF8);
        }

        /// <summary>
        /// Reads and checks the envelope; the reader is left at the body.
        /// </summary>
        private static BinaryReader Envelope(byte[] payload, string header, ulong objectId)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(payload));
            Assert.Equal(header, Str(r, Encoding.UTF8));
            // The envelope's int after the header is always 0 for these frames.
            Assert.Equal(0, r.ReadInt32());
            Assert.Equal(objectId, r.ReadUInt64());
            return r;
        }

        private static string Str(BinaryReader r, Encoding encoding)
        {
            // A 32-bit byte count followed by that many bytes, decoded with the given encoding.
            return encoding.GetString(r.ReadBytes(r.ReadInt32()));
        }
    }

    /// <summary>
    /// A message with a given header, object id and body.
    /// </summary>
    class TestCommand : FuzorCommand
    {
        private readonly Action<BinaryWriter> mBody;

        /// <summary>
        /// The second argument to the base constructor is 0, which matches the zero int that
        /// Envelope checks.
        /// </summary>
        public TestCommand(string header, ulong objectId, Action<BinaryWriter> body) : base(header, 0)
        {
            mObjectId = objectId;
            mBody = body;
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
            // The body is whatever the test's delegate writes, placed after the envelope.
            mBody(writer);
        }

        public static void WriteArray<T>(IEnumerable<T> items, BinaryWriter writer, bool writeCount, bool fixedSize = true)
        {
            // Exposes the protected SerializeArray to the tests.
            SerializeArray(items, writer, writeCount, fixedSize);
        }
    }

    /// <summary>
    /// Listens on 127.0.0.1:8010 as the viewer does, accepts one connection and collects its frames.
    /// </summary>
    sealed class ViewerSocket : IDisposable
    {
        /// <summary>
        /// The plug-in connects to this fixed loopback port, so only one socket can listen at a
        /// time, and the "Link" collection runs these tests one after another.
        /// </summary>
        private readonly TcpListener mListener = new TcpListener(IPAddress.Loopback, 8010);
        private readonly List<byte[]> mFrames = new List<byte[]>();
        private readonly Thread mReader;
        private TcpClient mClient;
        private Exception mError;

        public ViewerSocket()
        {
            // ReuseAddress lets the next test bind port 8010 again right after the previous socket
            // has closed.
            mListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            mListener.Start();
            // A background thread, so a reader still blocked in Accept does not keep the test
            // process alive.
            mReader = new Thread(Read) { IsBackground = true };
            mReader.Start();
        }

        public int Count
        {
            get { lock (mFrames) { return mFrames.Count; } }
        }

        public byte[] Frame(int index)
        {
            lock (mFrames)
            {
                return mFrames[index];
            }
        }

        /// <summary>
        /// Sends bytes to the plug-in once it has connected.
        /// </summary>
        public void Write(byte[] bytes)
        {
            // mClient is set by the reader thread once Accept returns; the wait gives up after 20
            // s.
            SpinWait.SpinUntil(() => mClient != null, 20000);
            mClient.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Waits until the peer has closed the link after whole frames.
        /// </summary>
        public void WaitForClose()
        {
            // The reader thread ends only when the stream closes or an error occurs, so a
            // successful Join means the peer has closed.
            Assert.True(mReader.Join(20000), "the link was not closed");
            Assert.Null(mError);
        }

        private void Read()
        {
            try
            {
                ReadFrames();
            }
            catch (Exception e)
            {
                // The exception is stored and reported by WaitForClose, since an exception on this
                // thread would not reach the test.
                mError = e;
            }
        }

        private void ReadFrames()
        {
            mClient = mListener.AcceptTcpClient();
            NetworkStream stream = mClient.GetStream();
            byte[] prefix = new byte[4];
            while (ReadFull(stream, prefix))
            {
                int length = BitConverter.ToInt32(prefix, 0);
                // The prefix counts its own 4 bytes, so a prefix of 4 gives an empty payload.
                byte[] payload = new byte[length - 4];
                if (!ReadFull(stream, payload))
                {
                    // End of stream in the middle of a payload is an error, whereas end of stream
                    // between frames ends the loop normally.
                    throw new EndOfStreamException("frame cut short");
                }
                lock (mFrames)
                {
                    mFrames.Add(payload);
                }
            }
        }

        private static bool ReadFull(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                // A read of zero bytes means the peer closed the stream.
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        public void Dispose()
        {
            // Stopping the listener and closing the client end the reader thread if it is still
            // blocked in Accept or Read.
            mListener.Stop();
            if (mClient != null)
            {
                mClient.Close();
            }
        }
    }
}
