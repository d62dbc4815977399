/*
 * Moves framed byte messages between the add-in and a Fuzor viewer over a loopback TCP socket, or
 * into a GZip stream when one is set instead. Callers queue FuzorCommand objects and raw payloads.
 * Update, called repeatedly from the host thread, forwards commands in queue order once their
 * async work has finished, starts at most one socket receive or send at a time, and passes
 * finished inbound frames to ReceiveHandler. The async callbacks run on other threads and reach
 * Update only through the volatile receive and send states, the connection state and the two
 * lock-guarded queues. Each frame is a 4-byte Int32 length that counts itself, followed by the
 * payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using Autodesk.Navisworks.Api;
using Fuzor_Navisworks;
using VelneTo;
using System.Diagnostics;

namespace Fuzor_Civil3D
{
    class FuzorCommunicator
    {
        /// <summary>
        /// Created lazily by Instance; ResetInstance drops it, so the next access builds a fresh
        /// communicator with empty queues.
        /// </summary>
        private static FuzorCommunicator instance;
        /// <summary>
        /// Thread id taken from the first Update call; QueueCommand pumps Update and the message
        /// loop only when it runs on this thread.
        /// </summary>
        private int mainThreadId;
        private bool haveMainThreadId;

        public static FuzorCommunicator Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new FuzorCommunicator();
                }
                return instance;
            }
        }

        public static void ResetInstance()
        {
            instance = null;
        }

        /// <summary>
        /// Commands waiting on their async task before they are sent; guarded by
        /// pendingCommandsLock and drained in order by CheckPendingCommands.
        /// </summary>
        List<FuzorCommand> pendingCommands = new List<FuzorCommand>();
        /// <summary>
        /// Limits Update to about one pass per 16 ms unless the call is forced.
        /// </summary>
        Stopwatch lastUpdateWatch = new Stopwatch();
        static readonly object pendingCommandsLock = new object();

        private FuzorCommunicator()
        {
            mSocket = null;
            mConnectState = ConnectState.NotConnected;
            mReceiveState = ReceiveState.None;
            mLastMessage = "";
        }

        /// <summary>
        /// State for one inbound frame: the 4-byte length header is filled first, then the body
        /// buffer grows until mDataSize bytes have arrived.
        /// </summary>
        private class ReceivePacket
        {
            public ReceivePacket(Socket socket)
            {
                mSocket = socket;
                mHeaderRead = 0;
                mHeader = new byte[4];
            }
            /// <summary>
            /// A body starts with at most 64 KiB, so a large declared size does not allocate its
            /// whole buffer up front.
            /// </summary>
            private const int InitialDataCapacity = 64 * 1024;

            /// <summary>
            /// Resets the read count and sizes the first buffer to min(size, 64 KiB). A 10,000-byte
            /// body gets exactly 10,000 bytes; a 1 MiB body starts at 65,536.
            /// </summary>
            public void AllocData(int size)
            {
                mDataRead = 0;
                mDataSize = size;
                mData = new byte[Math.Min(size, InitialDataCapacity)];
            }
            /// <summary>
            /// Grows only when the buffer is full and still shorter than the body. It doubles,
            /// capped at mDataSize, and keeps the bytes read so far. For a 200,000-byte body the
            /// sizes are 65,536, then 131,072, then 200,000.
            /// </summary>
            public void EnsureCapacity()
            {
                if (mDataRead == mData.Length && mData.Length < mDataSize)
                {
                    byte[] grown = new byte[(int)Math.Min(mDataSize, (long)mData.Length * 2)];
                    Buffer.BlockCopy(mData, 0, grown, 0, mDataRead);
                    mData = grown;
                }
            }
            public int mDataSize { get; private set; }
            public Socket mSocket { get; private set; }
            public int mHeaderRead { get; set; }
            public byte[] mHeader { get; private set; }
            public int mDataRead { get; set; }
            public byte[] mData { get; private set; }
        }

        /// <summary>
        /// One outbound buffer, plus how much of it has been handed to the socket so far.
        /// </summary>
        private class SendingPacket
        {
            public SendingPacket(Socket socket, byte[] data, bool appendHeader = true)
            {
                mSocket = socket;
                mDataSent = 0;
                if (appendHeader)
                {
                    using (MemoryStream dataStream = new MemoryStream())
                    using (BinaryWriter dataWriter = new BinaryWriter(dataStream))
                    {
                        // The length written first also counts the 4 header bytes. A 10-byte
                        // payload becomes a 14-byte frame that starts with 14, and
                        // ReceiveHeaderCallback subtracts the same 4.
                        dataWriter.Write(data.Length + sizeof(Int32));
                        dataWriter.Write(data);
                        mData = dataStream.ToArray();
                    }
                }
                else
                {
                    // Used for batches of packets that are already framed, which must not be
                    // framed a second time.
                    mData = data;
                }
            }
            public Socket mSocket { get; private set; }
            public int mDataSent { get; set; }
            public byte[] mData { get; private set; }
        }

        /// <summary>
        /// Returns false without queuing unless the state is Connected and a socket or writer
        /// exists. Because &amp;&amp; binds before ||, either condition failing on its own rejects
        /// the call.
        /// </summary>
        public bool SendCommand(byte[] data)
        {
            // Only queues the data with a SendingPacket here and leaves it to Update to handle the writing
            // of the socket when it can be sure the socket is ready for writing.
            if (mSocket == null && mWriter == null || mConnectState != ConnectState.Connected)
            {
                return false;
            }
            // The send queue is shared with Update and Close, so enqueuing takes the same lock
            // they do.
            lock (mPendingSendingPacketsMutex)
            {
                SendingPacket packet = new SendingPacket(mSocket, data);
                mPendingSendingPackets.Enqueue(packet);
            }
            return true;
        }

        /// <summary>
        /// Blocks while more than 32 commands are waiting. After the first check it sleeps 16 ms
        /// per round, and on the Update thread it also runs Update(true) and the WinForms message
        /// loop itself, so the backlog can drain while it waits.
        /// </summary>
        public void QueueCommand(FuzorCommand command)
        {
            int pendingCount;
            bool first = true;
            do
            {
                lock (pendingCommandsLock)
                {
                    pendingCount = pendingCommands.Count;
                }
                if (!first)
                {
                    Thread.Sleep(16);
                    // A caller on any other thread only sleeps and relies on the main thread's
                    // Update to make room.
                    if (haveMainThreadId && Thread.CurrentThread.ManagedThreadId == mainThreadId)
                    {
                        Update(true);
                        System.Windows.Forms.Application.DoEvents();
                    }
                }
                first = false;
            } while (pendingCount > 32);
            lock (pendingCommandsLock)
            {
                pendingCommands.Add(command);
            }
        }

        public bool HasPendingCommands()
        {
            lock (pendingCommandsLock)
            {
                return pendingCommands.Count > 0;
            }
        }

        /// <summary>
        /// Marks each waiting command mCanceled and empties the list; commands already sent are not
        /// touched.
        /// </summary>
        public void CancelPendingCommands()
        {
            lock (pendingCommandsLock)
            {
                foreach (FuzorCommand command in pendingCommands)
                {
                    command.mCanceled = true;
                }
                pendingCommands.Clear();
            }
        }

        /// <summary>
        /// Works on a copy so that SendImmediate runs outside the lock. Commands go out strictly in
        /// queue order: finished or taskless ones are sent, canceled or faulted ones are dropped
        /// unsent, and the first task still running stops the scan, so nothing behind it overtakes
        /// it.
        /// </summary>
        private void CheckPendingCommands()
        {
            List<FuzorCommand> pendingCommandsSnapshot;
            lock (pendingCommandsLock)
            {
                pendingCommandsSnapshot = new List<FuzorCommand>(pendingCommands);
            }
            if (pendingCommandsSnapshot.Count == 0)
            {
                return;
            }
            HashSet<FuzorCommand> removePendingCommands = new HashSet<FuzorCommand>();
            foreach (FuzorCommand command in pendingCommandsSnapshot)
            {
                if (command.mAsyncTask == null || command.mAsyncTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                {
                    command.SendImmediate();
                    removePendingCommands.Add(command);
                }
                else if (command.mAsyncTask.IsCanceled || command.mAsyncTask.IsFaulted)
                {
                    removePendingCommands.Add(command);
                }
                else
                {
                    break;
                }
            }
            // Removal is by identity against the copy, so commands queued during the scan stay in
            // the list.
            if (removePendingCommands.Count > 0)
            {
                lock (pendingCommandsLock)
                {
                    pendingCommands.RemoveAll(item => removePendingCommands.Contains(item));
                }
            }
        }

        /// <summary>
        /// Must be called repeatedly from the host's thread; the thread of the first call becomes
        /// the main thread for QueueCommand.
        /// </summary>
        public void Update(bool force)
        {
            if (!haveMainThreadId)
            {
                mainThreadId = Thread.CurrentThread.ManagedThreadId;
                haveMainThreadId = true;
            }
            // Without force, calls less than 16 ms apart return early; the first call only starts
            // the watch and then carries on. For example, calls at 0, 5 and 20 ms run, skip, and
            // run.
            if (!lastUpdateWatch.IsRunning)
            {
                lastUpdateWatch.Start();
            }
            else if (lastUpdateWatch.ElapsedMilliseconds > 16)
            {
                lastUpdateWatch.Reset();
                lastUpdateWatch.Start();
            }
            else if (!force)
            {
                return;
            }
            switch (mConnectState)
            {
                case ConnectState.Connecting:
                    // Duration keeps the difference positive. After 60 s without a result from
                    // ConnectedCallback, the attempt is given up.
                    TimeSpan differenceTime = DateTime.Now.Subtract(mConnectTime).Duration();
                    if (differenceTime.TotalSeconds > 60)
                    {
                        mConnectState = ConnectState.ConnectFailed;
                        mLastMessage = "Connection timed out.";
                    }
                    break;
                case ConnectState.Connected:
                    // In socket mode a dropped link is noticed here; in writer mode this check is
                    // skipped.
                    if (mWriter == null && !mSocket.Connected)
                    {
                        mConnectState = ConnectState.Disconnected;
                        mLastMessage = "Fuzor exited.";
                    }
                    else
                    {
                        CheckPendingCommands();
                        if (mSocket != null)
                        {
                            // Only one operation runs on the socket at a time: a new receive or
                            // send starts only after the callbacks have returned both states to
                            // None.
                            if (mReceiveState == ReceiveState.None && mSendingState == SendingState.None)
                            {
                                // Poll with 0 does not block. Pending inbound data is served
                                // before any send, so sends wait while the peer keeps sending.
                                if (mSocket.Poll(0, SelectMode.SelectRead))
                                {
                                    try
                                    {
                                        ReceivePacket packet = new ReceivePacket(mSocket);
                                        mReceiveState = ReceiveState.WaitingForHeader;
                                        // Receives the 4-byte length first; ReceiveHeaderCallback
                                        // continues the chain on a pool thread.
                                        mSocket.BeginReceive(packet.mHeader, 0, 4, SocketFlags.None, new AsyncCallback(ReceiveHeaderCallback), packet);
                                    }
                                    catch (Exception e)
                                    {
                                        mConnectState = ConnectState.Disconnected;
                                        mLastMessage = e.ToString();
                                        return;
                                    }
                                }
                                else if (mSocket.Poll(0, SelectMode.SelectWrite))
                                {
                                    lock (mPendingSendingPacketsMutex)
                                    {
                                        if (mPendingSendingPackets.Count > 0)
                                        {
                                            using (MemoryStream dataStream = new MemoryStream())
                                            using (BinaryWriter dataWriter = new BinaryWriter(dataStream))
                                            {
                                                // Several frames are merged into one send. The size
                                                // check runs before each dequeue, so a batch stops
                                                // once it passes 10 MiB and can end slightly above
                                                // it.
                                                while (mPendingSendingPackets.Count > 0 && dataStream.Length < 10 * 1024 * 1024)
                                                {
                                                    var packet = mPendingSendingPackets.Dequeue();
                                                    dataWriter.Write(packet.mData);
                                                }
                                                SendingPacket sendingPacket = new SendingPacket(mSocket, dataStream.ToArray(), false);
                                                try
                                                {
                                                    mSendingState = SendingState.WaitingForSend;
                                                    // The state is set before BeginSend. If it were set
                                                    // after, a send that completes at once would have
                                                    // its None overwritten, and no further I/O would
                                                    // start.
                                                    mSocket.BeginSend(sendingPacket.mData, 0, sendingPacket.mData.Length, SocketFlags.None, new AsyncCallback(SendCallback), sendingPacket);
                                                }
                                                catch (Exception e)
                                                {
                                                    mConnectState = ConnectState.Disconnected;
                                                    mLastMessage = e.ToString();
                                                    return;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // Completed inbound packets go to ReceiveHandler each tick, or are
                            // discarded without one, so this queue does not grow.
                            lock (mPendingReceivePacketsMutex)
                            {
                                // ReceiveHandler runs on this thread while the receive-queue lock
                                // is held.
                                while (mPendingReceivePackets.Count > 0)
                                {
                                    ReceiveHandler?.Invoke(mPendingReceivePackets.Dequeue().mData);
                                }
                            }
                        }
                        else if (mWriter != null && mSendingState == SendingState.None)
                        {
                            lock (mPendingSendingPacketsMutex)
                            {
                                if (mPendingSendingPackets.Count > 0)
                                {
                                    using (MemoryStream dataStream = new MemoryStream())
                                    using (BinaryWriter dataWriter = new BinaryWriter(dataStream))
                                    {
                                        while (mPendingSendingPackets.Count > 0 && dataStream.Length < 10 * 1024 * 1024)
                                        {
                                            var packet = mPendingSendingPackets.Dequeue();
                                            dataWriter.Write(packet.mData);
                                        }
                                        SendingPacket sendingPacket = new SendingPacket(mSocket, dataStream.ToArray(), false);
                                        try
                                        {
                                            mSendingState = SendingState.WaitingForSend;
                                            // SendCallback recognizes this path because mSocket is
                                            // null, and only ends the write.
                                            mWriter.BeginWrite(sendingPacket.mData, 0, sendingPacket.mData.Length, new AsyncCallback(SendCallback), sendingPacket);
                                        }
                                        catch (Exception e)
                                        {
                                            mConnectState = ConnectState.Disconnected;
                                            mLastMessage = e.ToString();
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    break;
                case ConnectState.ConnectFailed:
                case ConnectState.Disconnected:
                default:
                    break;
            }
        }

        /// <summary>
        /// Opens a new keep-alive TCP socket to port 8010 on the loopback address; Update reports
        /// ConnectFailed if ConnectedCallback has not fired within 60 s.
        /// </summary>
        public void ConnectToFuzor()
        {
            mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            mSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            try
            {
                // The timeout is measured from here. The state is set first, so a fast callback's
                // Connected or ConnectFailed is not overwritten.
                mConnectTime = DateTime.Now;
                mConnectState = ConnectState.Connecting;
                mSocket.BeginConnect(IPAddress.Loopback, 8010, new AsyncCallback(ConnectedCallback), mSocket);
            }
            catch (Exception e)
            {
                mLastMessage = e.ToString();
                mConnectState = ConnectState.ConnectFailed;
            }
        }

        /// <summary>
        /// Blocks the caller, pumping FuzorPlugin.DoEvents, until waiting commands and queued
        /// packets are sent or progress is canceled. It then shuts everything down and returns to
        /// NotConnected; with finishSends false, queued packets are dropped.
        /// </summary>
        public void Close(bool finishSends, Progress progress = null)
        {
            lock (mPendingSendingPacketsMutex)
            {
                var count = mPendingSendingPackets.Count;
            }
            if (mSocket != null && finishSends)
            {
                try
                {
                    // Each round promotes ready commands, waits out any in-flight I/O, sends one
                    // batch of up to about 10 MiB, and stops once no commands and no packets
                    // remain.
                    while (true)
                    {
                        CheckPendingCommands();
                        int pendingCount = 0;
                        lock (pendingCommandsLock)
                        {
                            pendingCount = pendingCommands.Count;
                        }
                        while (mReceiveState != ReceiveState.None || mSendingState != SendingState.None)
                        {
                            Thread.Sleep(1);
                            FuzorPlugin.DoEvents();
                        }
                        FuzorPlugin.DoEvents();
                        // Cancel drops the unsent packets; commands still waiting are left in
                        // pendingCommands.
                        if (progress != null && progress.IsCanceled)
                        {
                            lock (mPendingSendingPacketsMutex)
                            {
                                mPendingSendingPackets.Clear();
                            }
                            break;
                        }
                        lock (mPendingSendingPacketsMutex)
                        {
                            using (MemoryStream dataStream = new MemoryStream())
                            using (BinaryWriter dataWriter = new BinaryWriter(dataStream))
                            {
                                // Same 10 MiB batching as Update. A batch may be empty when only
                                // commands are still pending; it is not sent, as SendCallback takes
                                // a send of 0 bytes for a closed link.
                                while (mPendingSendingPackets.Count > 0 && dataStream.Length < 10 * 1024 * 1024)
                                {
                                    var packet = mPendingSendingPackets.Dequeue();
                                    dataWriter.Write(packet.mData);
                                }
                                SendingPacket sendingPacket = new SendingPacket(mSocket, dataStream.ToArray(), false);
                                if (sendingPacket.mData.Length > 0)
                                {
                                    mSendingState = SendingState.WaitingForSend;
                                    mSocket.BeginSend(sendingPacket.mData, 0, sendingPacket.mData.Length, SocketFlags.None, new AsyncCallback(SendCallback), sendingPacket);
                                }
                            }
                            if (pendingCount == 0 && mPendingSendingPackets.Count == 0)
                            {
                                break;
                            }
                        }
                        // Commands are still waiting on their tasks, so they get time before the
                        // next round.
                        if (pendingCount > 0)
                        {
                            System.Threading.Thread.Sleep(16);
                        }
                    }
                }
                catch (Exception)
                {
                    // Any send error ends the drain and discards whatever is left.
                    lock (mPendingSendingPacketsMutex)
                    {
                        mPendingSendingPackets.Clear();
                    }
                }
            }
            else if (mWriter != null && finishSends)
            {
                try
                {
                    // Same drain loop for writer mode, except that each round writes a batch even
                    // when it is empty.
                    while (true)
                    {
                        CheckPendingCommands();
                        int pendingCount = 0;
                        lock (pendingCommandsLock)
                        {
                            pendingCount = pendingCommands.Count;
                        }
                        while (mSendingState != SendingState.None)
                        {
                            Thread.Sleep(1);
                            FuzorPlugin.DoEvents();
                        }
                        FuzorPlugin.DoEvents();
                        if (progress != null && progress.IsCanceled)
                        {
                            lock (mPendingSendingPacketsMutex)
                            {
                                mPendingSendingPackets.Clear();
                            }
                            break;
                        }
                        lock (mPendingSendingPacketsMutex)
                        {
                            using (MemoryStream dataStream = new MemoryStream())
                            using (BinaryWriter dataWriter = new BinaryWriter(dataStream))
                            {
                                while (mPendingSendingPackets.Count > 0 && dataStream.Length < 10 * 1024 * 1024)
                                {
                                    var packet = mPendingSendingPackets.Dequeue();
                                    dataWriter.Write(packet.mData);
                                }
                                SendingPacket sendingPacket = new SendingPacket(mSocket, dataStream.ToArray(), false);
                                mSendingState = SendingState.WaitingForSend;
                                mWriter.BeginWrite(sendingPacket.mData, 0, sendingPacket.mData.Length, new AsyncCallback(SendCallback), sendingPacket);
                            }
                            if (pendingCount == 0 && mPendingSendingPackets.Count == 0)
                            {
                                break;
                            }
                        }
                        if (pendingCount > 0)
                        {
                            System.Threading.Thread.Sleep(16);
                        }
                    }
                }
                catch (Exception)
                {
                    lock (mPendingSendingPacketsMutex)
                    {
                        mPendingSendingPackets.Clear();
                    }
                }
            }
            else
            {
                lock (mPendingSendingPacketsMutex)
                {
                    mPendingSendingPackets.Clear();
                }
            }
            lock (mPendingReceivePacketsMutex)
            {
                // Received frames not yet passed to ReceiveHandler are discarded.
                mPendingReceivePackets.Clear();
            }
            // Waits for any callback still running, so the socket and streams are not released
            // underneath it.
            while (mReceiveState != ReceiveState.None || mSendingState != SendingState.None)
            {
                Thread.Sleep(1);
                FuzorPlugin.DoEvents();
            }
            if (mSocket != null)
            {
                if (mSocket.Connected)
                {
                    // Disconnect(false) closes the link and marks the socket as not reusable
                    // before Close and Dispose.
                    mSocket.Disconnect(false);
                }
                mSocket.Close();
                mSocket.Dispose();
                mSocket = null;
            }
            if (mWriter != null)
            {
                // The writer is disposed before the file stream, so it can finish writing into
                // that stream.
                mWriter.Dispose();
                mWriter = null;
            }
            if (mFileStream != null)
            {
                mFileStream.Dispose();
                mFileStream = null;
            }
            // Only the connect and receive states are reset here; the send state is already None
            // after the wait above.
            mConnectState = ConnectState.NotConnected;
            mReceiveState = ReceiveState.None;
            mLastMessage = "";
        }

        /// <summary>
        /// Runs on a pool thread when BeginConnect finishes, and only this sets Connected, which
        /// Update needs before it does any I/O. If EndConnect succeeds but the socket is not
        /// connected, the state stays Connecting until the 60 s timeout.
        /// </summary>
        void ConnectedCallback(IAsyncResult ar)
        {
            try
            {
                Socket socket = (Socket)ar.AsyncState;
                socket.EndConnect(ar);
                if (socket.Connected)
                {
                    mConnectState = ConnectState.Connected;
                }
            }
            catch (Exception e)
            {
                mLastMessage = e.ToString();
                mConnectState = ConnectState.ConnectFailed;
            }
        }

        void ReceiveHeaderCallback(IAsyncResult ar)
        {
            try
            {
                ReceivePacket packet = (ReceivePacket)ar.AsyncState;
                // A read may return fewer than 4 bytes, so the header is completed over several
                // receives starting at offset mHeaderRead.
                int received = packet.mSocket.EndReceive(ar);
                // A read of 0 bytes means the peer closed the connection.
                if (received == 0)
                {
                    mReceiveState = ReceiveState.None;
                    mLastMessage = "Fuzor Closed.";
                    mConnectState = ConnectState.Disconnected;
                }
                else
                {
                    packet.mHeaderRead += received;
                    if (packet.mHeaderRead == 4)
                    {
                        // The length counts the header itself: 104 gives a 100-byte body, 4 gives
                        // an empty one, and anything below 4 ends the connection.
                        Int32 dataSize = BitConverter.ToInt32(packet.mHeader, 0) - sizeof(Int32);
                        if (dataSize < 0)
                        {
                            mReceiveState = ReceiveState.None;
                            mLastMessage = "Invalid packet size received.";
                            mConnectState = ConnectState.Disconnected;
                            return;
                        }
                        mReceiveState = ReceiveState.WaitingForData;
                        packet.AllocData(dataSize);
                        // An empty body is complete now: a read of 0 bytes would end with 0, which
                        // ReceiveDataCallback takes for the peer closing.
                        if (dataSize == 0)
                        {
                            lock (mPendingReceivePacketsMutex)
                            {
                                mPendingReceivePackets.Enqueue(packet);
                                mReceiveState = ReceiveState.None;
                            }
                            return;
                        }
                        // The first read asks for no more than the initial buffer, which is at
                        // most 64 KiB.
                        packet.mSocket.BeginReceive(packet.mData, 0, packet.mData.Length, SocketFlags.None, new AsyncCallback(ReceiveDataCallback), packet);
                    }
                    else
                    {
                        packet.mSocket.BeginReceive(packet.mHeader, packet.mHeaderRead, 4 - packet.mHeaderRead, SocketFlags.None, new AsyncCallback(ReceiveHeaderCallback), packet);
                    }
                }
            }
            catch (Exception e)
            {
                mReceiveState = ReceiveState.None;
                mLastMessage = e.ToString();
                mConnectState = ConnectState.Disconnected;
            }
        }

        void ReceiveDataCallback(IAsyncResult ar)
        {
            try
            {
                ReceivePacket packet = (ReceivePacket)ar.AsyncState;
                int received = packet.mSocket.EndReceive(ar);
                if (received == 0)
                {
                    mReceiveState = ReceiveState.None;
                    mLastMessage = "Fuzor Closed.";
                    mConnectState = ConnectState.Disconnected;
                }
                else
                {
                    packet.mDataRead += received;
                    // No read ever asks for more than the rest of the body, because the buffer is
                    // never larger than mDataSize, so bytes of the next frame are not consumed
                    // here.
                    if (packet.mDataRead >= packet.mDataSize)
                    {
                        lock (mPendingReceivePacketsMutex)
                        {
                            // The packet is queued before the state returns to None, so by the
                            // time Update can start the next receive, the finished frame is
                            // already in the queue.
                            mPendingReceivePackets.Enqueue(packet);
                            mReceiveState = ReceiveState.None;
                        }
                    }
                    else
                    {
                        // Grows the buffer if it is full, then asks only for the space left in it.
                        packet.EnsureCapacity();
                        packet.mSocket.BeginReceive(packet.mData, packet.mDataRead, packet.mData.Length - packet.mDataRead, SocketFlags.None, new AsyncCallback(ReceiveDataCallback), packet);
                    }
                }
            }
            catch (Exception e)
            {
                mReceiveState = ReceiveState.None;
                mLastMessage = e.ToString();
                mConnectState = ConnectState.Disconnected;
            }
        }

        /// <summary>
        /// Shared by both modes. With a socket it finishes partial sends by resending the remainder
        /// from mDataSent; with no socket it ends the GZip write. Any error marks the connection
        /// Disconnected.
        /// </summary>
        void SendCallback(IAsyncResult ar)
        {
            try
            {
                if (mSocket != null)
                {
                    SendingPacket packet = (SendingPacket)ar.AsyncState;
                    int sent = mSocket.EndSend(ar);
                    // A send of 0 bytes is taken to mean that Fuzor closed the connection.
                    if (sent == 0)
                    {
                        mSendingState = SendingState.None;
                        mLastMessage = "Fuzor was closed.";
                        mConnectState = ConnectState.Disconnected;
                    }
                    else
                    {
                        packet.mDataSent += sent;
                        if (packet.mDataSent >= packet.mData.Length)
                        {
                            mSendingState = SendingState.None;
                        }
                        else
                        {
                            packet.mSocket.BeginSend(packet.mData, packet.mDataSent, packet.mData.Length - packet.mDataSent, SocketFlags.None, new AsyncCallback(SendCallback), packet);
                        }
                    }
                }
                else if (ar.IsCompleted)
                {
                    mWriter.EndWrite(ar);
                    mSendingState = SendingState.None;
                }
            }
            catch (Exception e)
            {
                mSendingState = SendingState.None;
                mLastMessage = e.ToString();
                mConnectState = ConnectState.Disconnected;
            }
        }

        /// <summary>
        /// None means no receive is in flight; Update starts a new receive only from None.
        /// </summary>
        private enum ReceiveState
        {
            None,
            WaitingForHeader,
            WaitingForData
        }

        private enum SendingState
        {
            None,
            WaitingForSend
        }

        /// <summary>
        /// Written from callback threads as well as from the caller's thread.
        /// </summary>
        public ConnectState mConnectState { get; private set; }
        public string mLastMessage { get; private set; }
        /// <summary>
        /// Takes the payload of each frame the viewer sends; null (frames dropped) unless the Revit
        /// add-in sets it.
        /// </summary>
        public static Action<byte[]> ReceiveHandler;

        /// <summary>
        /// Socket mode uses mSocket; writer mode uses mWriter over mFileStream. Close disposes
        /// whichever of them is set.
        /// </summary>
        Socket mSocket;
        FileStream mFileStream;
        GZipStream mWriter;
        DateTime mConnectTime;
        /// <summary>
        /// Volatile because callback threads reset these to None while Update and the wait loops in
        /// Close read them.
        /// </summary>
        volatile ReceiveState mReceiveState;
        volatile SendingState mSendingState;

        /// <summary>
        /// Used only as lock targets; lock takes the object's monitor, not the OS mutex.
        /// </summary>
        Mutex mPendingReceivePacketsMutex = new Mutex();
        /// <summary>
        /// Completed inbound frames, added by the receive callbacks and drained by Update.
        /// </summary>
        Queue<ReceivePacket> mPendingReceivePackets = new Queue<ReceivePacket>();

        Mutex mPendingSendingPacketsMutex = new Mutex();
        /// <summary>
        /// Framed outbound packets from SendCommand, merged into batches by Update and Close.
        /// </summary>
        Queue<SendingPacket> mPendingSendingPackets = new Queue<SendingPacket>();

        public string saveFileName = "";
    };
}
