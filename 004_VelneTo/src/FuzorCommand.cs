using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace VelneTo
{
    /// <summary>
    /// One message to the viewer. Send() queues it on the communicator, which calls SendImmediate()
    /// once mAsyncTask is null or finished. The payload is: header name (int32 byte count + UTF-8),
    /// int32 version, uint64 mObjectId, then the body written by SerializeTo.
    /// </summary>
    public abstract class FuzorCommand
    {
        /// <summary>
        /// Message name the viewer dispatches on. Derived classes may change it before the payload
        /// is built.
        /// </summary>
        protected string mHeaderName;
        private readonly int mVersion;

        /// <summary>
        /// Cleared by a command that has nothing to send; Send() then does nothing.
        /// </summary>
        public bool mValid = true;

        /// <summary>
        /// Set by the communicator when it drops the command; background work checks it to stop early.
        /// </summary>
        public volatile bool mCanceled;

        /// <summary>
        /// Background work that must finish before the command is sent; null when there is none.
        /// </summary>
        public Task mAsyncTask;

        public virtual ulong mObjectId { get; protected set; }

        protected FuzorCommand(string headerName, int version)
        {
            mHeaderName = headerName;
            mVersion = version;
        }

        /// <summary>
        /// Writes the body of the message.
        /// </summary>
        protected abstract void SerializeTo(BinaryWriter writer);

        /// <summary>
        /// Queues the command for sending in queue order. A command with mValid cleared produced
        /// nothing to send and is dropped (FuzorModelCommand: "Nothing is registered or sent for an
        /// object that produced no geometry").
        /// </summary>
        public void Send()
        {
            if (!mValid)
            {
                return;
            }

            Fuzor_Civil3D.FuzorCommunicator.Instance.QueueCommand(this);
        }

        /// <summary>
        /// Builds the payload now and hands it to the communicator, which frames it.
        /// </summary>
        public void SendImmediate()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    SerializeString(mHeaderName, Encoding.UTF8, writer);
                    writer.Write(mVersion);
                    writer.Write(mObjectId);
                    SerializeTo(writer);
                    writer.Flush();

                    Fuzor_Civil3D.FuzorCommunicator.Instance.SendCommand(stream.ToArray());
                }
            }
        }

        /// <summary>
        /// int32 byte count of the encoded string (0 for null), then the bytes.
        /// </summary>
        public static void SerializeString(string s, Encoding encoding, BinaryWriter writer)
        {
            if (s == null)
            {
                writer.Write(0);
                return;
            }

            byte[] bytes = encoding.GetBytes(s);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// If writeCount, int32 element count; if fixedSize, int32 byte size of one element (0 for an
        /// empty array); then every element. uint is written as 4 bytes; any other element type by its
        /// own public SerializeTo(BinaryWriter).
        /// </summary>
        protected static void SerializeArray<T>(IEnumerable<T> items, BinaryWriter writer, bool writeCount, bool fixedSize = true)
        {
            ICollection<T> collection = items as ICollection<T>;
            if (collection == null)
            {
                collection = new List<T>(items);
            }

            ElementWriter<T> write = ElementWriters<T>.Write;

            if (writeCount)
            {
                writer.Write(collection.Count);
            }

            if (fixedSize)
            {
                // The element size is measured by writing the first element once on the side.
                int size = 0;
                foreach (T item in collection)
                {
                    T element = item;
                    using (MemoryStream sizeStream = new MemoryStream())
                    using (BinaryWriter sizeWriter = new BinaryWriter(sizeStream))
                    {
                        write(ref element, sizeWriter);
                        sizeWriter.Flush();
                        size = (int)sizeStream.Length;
                    }
                    break;
                }
                writer.Write(size);
            }

            foreach (T item in collection)
            {
                T element = item;
                write(ref element, writer);
            }
        }

        private delegate void ElementWriter<T>(ref T element, BinaryWriter writer);

        /// <summary>
        /// The writer of one element of type T, looked up once per type. For a struct it is an
        /// open-instance delegate to T.SerializeTo, so a million vertices cost a million direct calls.
        /// </summary>
        private static class ElementWriters<T>
        {
            public static readonly ElementWriter<T> Write = Create();

            private static void WriteUInt(ref uint element, BinaryWriter writer)
            {
                writer.Write(element);
            }

            private static ElementWriter<T> Create()
            {
                if (typeof(T) == typeof(uint))
                {
                    return (ElementWriter<T>)(object)new ElementWriter<uint>(WriteUInt);
                }

                MethodInfo method = typeof(T).GetMethod("SerializeTo", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(BinaryWriter) }, null);
                if (method == null)
                {
                    throw new InvalidOperationException("No SerializeTo(BinaryWriter) on " + typeof(T).FullName);
                }

                if (typeof(T).IsValueType)
                {
                    // An instance method of a struct takes its receiver by reference.
                    return (ElementWriter<T>)Delegate.CreateDelegate(typeof(ElementWriter<T>), method);
                }

                // Classes and interfaces: the receiver is passed by value.
                Action<T, BinaryWriter> call = (Action<T, BinaryWriter>)Delegate.CreateDelegate(typeof(Action<T, BinaryWriter>), method);
                return (ref T element, BinaryWriter writer) => call(element, writer);
            }
        }
    }
}
