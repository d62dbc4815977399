// Stand-in for the viewer that the plug-ins launch as Fuzor.exe. It listens on 127.0.0.1:8010 (the
// environment variable VIEWER_PORT may give another port, for tests), accepts one connection, reads
// the length-prefixed frames, decodes the envelope and the parts of each body that tests look at,
// and prints one line per message. It writes to the socket only when given a file of edits (see
// SendEdits): it sends them back once, after the first STOPBUSY. When the plug-in closes the
// connection it prints a closing line, writes the session's lines to the path of the last
// SAVECLOSE (if one came) and exits with code 0. Under Mono it runs itself as a child process of a
// copy of the runtime named "fuzor", because the plug-ins look for a process of that name.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Viewer
{
    internal static class Program
    {
        // Lines of the session, written to the SAVECLOSE path when the connection ends.
        private static List<string> mLines = new List<string>();
        private static string mSavePath = null;
        // The edits to send back (--edits <file> or the environment variable VIEWER_EDITS), and the
        // id of the first document the plug-in described, which the edits name.
        private static string mEditsPath = Environment.GetEnvironmentVariable("VIEWER_EDITS");
        private static uint? mDocumentId = null;
        // BIM parameter strings of the session by their hash.
        private static Dictionary<uint, string> mStrings = new Dictionary<uint, string>();

        [DllImport("libc")]
        private static extern int prctl(int option, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5);

        private static int Main(string[] args)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Mono names its own process after the entry assembly, so the runtime's name is
                // read from argv[0].
                if (Path.GetFileName(File.ReadAllText("/proc/self/cmdline").Split('\0')[0]) != "fuzor")
                {
                    return RunAsFuzor(args);
                }
                // Dies with the waiting parent (PR_SET_PDEATHSIG, SIGKILL), so killing the started
                // process by its id leaves no listener behind.
                prctl(1, (IntPtr)9, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }

            int edits = Array.IndexOf(args, "--edits");
            if (edits >= 0 && edits + 1 < args.Length)
            {
                mEditsPath = args[edits + 1];
            }
            int port = 8010;
            string portText = Environment.GetEnvironmentVariable("VIEWER_PORT");
            if (!string.IsNullOrEmpty(portText))
            {
                port = int.Parse(portText);
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Print("viewer: listening on 127.0.0.1:" + port + " args=[" + string.Join(" ", args) + "]", false);

            int messages = 0;
            using (TcpClient client = listener.AcceptTcpClient())
            {
                listener.Stop();
                Print("viewer: connected", false);

                NetworkStream stream = client.GetStream();
                byte[] lengthBytes = new byte[4];
                // The length prefix counts its own 4 bytes.
                while (ReadFull(stream, lengthBytes, 4))
                {
                    int length = BitConverter.ToInt32(lengthBytes, 0) - 4;
                    byte[] payload = new byte[length];
                    if (!ReadFull(stream, payload, length))
                    {
                        Print("viewer: frame cut short (" + length + " bytes expected)", true);
                        break;
                    }
                    if (Decode(payload) == "STOPBUSY" && !string.IsNullOrEmpty(mEditsPath))
                    {
                        SendEdits(stream, mEditsPath);
                        mEditsPath = null;
                    }
                    ++messages;
                }
            }

            Print("viewer: connection closed after " + messages + " messages", true);
            if (mSavePath != null)
            {
                WriteSession(mSavePath);
            }
            return 0;
        }

        // Under Mono a process is named after the runtime binary (mono-sgen), and the process that
        // started it keeps that name for it even after an exec; the plug-ins look for a process
        // named "fuzor". So the runtime is copied beside this exe as "fuzor" and runs this exe as a
        // child process; this one waits for it and passes on its exit code.
        private static int RunAsFuzor(string[] args)
        {
            string exe = Assembly.GetEntryAssembly().Location;
            string runtime = Path.Combine(Path.GetDirectoryName(exe), "fuzor");
            if (!File.Exists(runtime))
            {
                File.Copy("/proc/self/exe", runtime);
            }
            ProcessStartInfo info = new ProcessStartInfo(runtime, "\"" + exe + "\" " + string.Join(" ", args));
            info.UseShellExecute = false;
            using (Process viewer = Process.Start(info))
            {
                viewer.WaitForExit();
                return viewer.ExitCode;
            }
        }

        private static void Print(string line, bool record)
        {
            Console.WriteLine(line);
            Console.Out.Flush();
            if (record)
            {
                mLines.Add(line);
            }
        }

        // Reads exactly count bytes; false when the connection ends first.
        private static bool ReadFull(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        // Envelope: Str8 header name, int32 version, uint64 object id, then the body. Returns the header.
        private static string Decode(byte[] payload)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(payload));
            string header = ReadString(reader, Encoding.UTF8);
            reader.ReadInt32();
            ulong objectId = reader.ReadUInt64();

            string line = header + " id=" + objectId;
            try
            {
                line += DecodeBody(header, reader);
            }
            catch (Exception ex)
            {
                line += " (cannot decode body: " + ex.Message + ")";
            }
            Print(line, true);
            return header;
        }

        private static string DecodeBody(string header, BinaryReader reader)
        {
            switch (header)
            {
                case "SHADOWCACHEMESH":
                case "RIPPMESHIDX32":
                {
                    reader.ReadUInt64();            // geometry symbol id
                    reader.ReadUInt32();            // family symbol id
                    Skip(reader, 128);              // matrix
                    Skip(reader, reader.ReadInt32() * 4L); // material ids
                    int vertices = SkipArray(reader);
                    SkipArray(reader);              // aux UV 1
                    SkipArray(reader);              // aux UV 2
                    SkipArray(reader);              // tangents
                    SkipArray(reader);              // vertex colors
                    Skip(reader, 2);                // two bools
                    int indices = SkipArray(reader);
                    SkipArray(reader);              // material ids per triangle
                    SkipArray(reader);              // corner attributes
                    SkipArray(reader);              // composite indices
                    SkipArray(reader);              // OBB
                    SkipArray(reader);              // material AABBs
                    int parameters = reader.ReadInt32(); // BIM parameters: count only, elements vary in size
                    string layer = null;
                    for (int i = 0; i < parameters; ++i)
                    {
                        // Name, value (each a string the first time in the session, else its hash),
                        // group, composite ids, unit flag.
                        string name = ReadHashedString(reader);
                        string value = ReadHashedString(reader);
                        ReadString(reader, Encoding.Unicode);
                        Skip(reader, reader.ReadInt32() * 4L + 1);
                        if (name == "Layer")
                        {
                            layer = value;
                        }
                    }
                    return " vertices=" + vertices + " triangles=" + (indices / 3) + " params=" + parameters + (layer != null ? " layer=\"" + layer + "\"" : "");
                }
                case "FUZORINSTANCE":
                {
                    ulong symbol = reader.ReadUInt64();
                    Skip(reader, 128 + 32 + 32 + 2); // matrix, two vectors, two bools
                    int parameters = reader.ReadInt32();
                    return " symbol=" + symbol + " params=" + parameters;
                }
                case "FZPTCLOUDRO":
                {
                    reader.ReadUInt64();            // geometry symbol id
                    reader.ReadUInt32();            // family symbol id
                    Skip(reader, 128);              // matrix
                    reader.ReadUInt32();            // block id
                    Skip(reader, reader.ReadInt32() * 4L); // material ids
                    return " vertices=" + SkipArray(reader);
                }
                case "FUZORQR":
                {
                    float x = reader.ReadSingle();
                    float y = reader.ReadSingle();
                    float z = reader.ReadSingle();
                    Skip(reader, 4 + 16 + 16);      // w, up, right
                    string label = ReadString(reader, Encoding.Unicode);
                    return string.Format(CultureInfo.InvariantCulture, " position=({0}, {1}, {2}) label=\"{3}\"", x, y, z, label);
                }
                case "FuzorMaterial":
                {
                    reader.ReadUInt32();            // document id
                    uint material = reader.ReadUInt32();
                    string name = ReadString(reader, Encoding.UTF8);
                    Skip(reader, 16 + 12);          // colour, three floats
                    ReadString(reader, Encoding.UTF8);      // thumbnail
                    string texture = ReadString(reader, Encoding.UTF8);
                    return " material=" + material + " name=\"" + name + "\"" + (texture.Length > 0 ? " texture=\"" + Path.GetFileName(texture.Replace('\\', '/')) + "\"" : "");
                }
                // The Revit plug-in's messages: one line each with its counts.
                case "DOCUMENTINFO":
                {
                    int count = reader.ReadInt32();
                    List<string> names = new List<string>();
                    for (int i = 0; i < count; ++i)
                    {
                        uint document = reader.ReadUInt32();
                        mDocumentId = mDocumentId ?? document;
                        Skip(reader, 8);            // parent and link instance ids
                        string title = ReadString(reader, Encoding.UTF8);
                        ReadString(reader, Encoding.UTF8);  // path
                        Skip(reader, 8 + 1 + 16 + 128);     // time, location, transform
                        bool link = reader.ReadBoolean();
                        bool sync = reader.ReadBoolean();
                        reader.ReadBoolean();
                        ReadString(reader, Encoding.UTF8);  // sync view
                        names.Add("\"" + title + "\"" + (link ? "(link" + (sync ? ")" : ", off)") : ""));
                    }
                    return " documents=" + string.Join(",", names);
                }
                case "PARAMETERS":
                    return " count=" + reader.ReadInt32();
                case "DOCUMENTCLOSE":
                case "MESHDELETE":
                {
                    // Document ids (uint32) or object ids (uint64).
                    int count = reader.ReadInt32();
                    List<string> ids = new List<string>();
                    for (int i = 0; i < count; ++i)
                    {
                        ids.Add(header == "MESHDELETE" ? reader.ReadUInt64().ToString() : reader.ReadUInt32().ToString());
                    }
                    return " count=" + count + " ids=" + string.Join(",", ids);
                }
                case "DOCUMENTCLEAN":
                    return " document=" + reader.ReadUInt32();
                case "GRIDLINES":
                case "SAVEDVIEWS3D":
                {
                    int count = reader.ReadInt32();
                    List<string> names = new List<string>();
                    for (int i = 0; i < count; ++i)
                    {
                        if (header == "GRIDLINES")
                        {
                            reader.ReadUInt32();
                            names.Add("\"" + ReadString(reader, Encoding.UTF8) + "\"");
                            Skip(reader, 64);
                        }
                        else
                        {
                            ReadString(reader, Encoding.UTF8);
                            names.Add("\"" + ReadString(reader, Encoding.UTF8) + "\"");
                            Skip(reader, 64);
                            Skip(reader, reader.ReadBoolean() ? 64 + 128 : 0);
                        }
                    }
                    return " names=" + string.Join(",", names);
                }
                case "PHASES":
                {
                    int phases = reader.ReadInt32();
                    for (int i = 0; i < phases; ++i)
                    {
                        ReadString(reader, Encoding.UTF8);
                    }
                    int filters = reader.ReadInt32();
                    for (int i = 0; i < filters; ++i)
                    {
                        ReadString(reader, Encoding.UTF8);
                        Skip(reader, reader.ReadInt32() * 4L);
                    }
                    return " phases=" + phases + " filters=" + filters + " filter=\"" + ReadString(reader, Encoding.UTF8) + "\" phase=\"" + ReadString(reader, Encoding.UTF8) + "\"";
                }
                case "SELECTIONTREE":
                {
                    reader.ReadUInt32();            // document id
                    int entries = reader.ReadInt32();
                    int nodes = 0;
                    for (int i = 0; i < entries; ++i)
                    {
                        // 0 = a node, 1 = a path node (object id, name); ')' closes the last open node.
                        if (reader.ReadByte() != ')')
                        {
                            reader.ReadUInt64();
                            ReadString(reader, Encoding.UTF8);
                            ++nodes;
                        }
                    }
                    return " nodes=" + nodes;
                }
                case "DOCUMENTOPEN":
                {
                    int count = reader.ReadInt32();
                    List<string> names = new List<string>();
                    for (int i = 0; i < count; ++i)
                    {
                        names.Add("\"" + ReadString(reader, Encoding.UTF8) + "\"");
                        Skip(reader, 128);          // document matrix
                    }
                    return " documents=" + string.Join(",", names);
                }
                case "LIGHTDATA":
                {
                    // The Civil 3D plug-in's lights (SendLightCommand.cs): int32 count, then each
                    // light's fields; printed: the count and each light's position and web file.
                    int count = reader.ReadInt32();
                    List<string> lights = new List<string>();
                    for (int i = 0; i < count; ++i)
                    {
                        Skip(reader, 10 * 4 + 3 + 8); // intensity, colour, losses, filter, fixture id
                        int sources = reader.ReadInt32();
                        reader.ReadInt32();
                        List<string> at = new List<string>();
                        for (int k = 0; k < sources; ++k)
                        {
                            at.Add(string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()));
                            reader.ReadDouble();
                        }
                        SkipArray(reader);          // pole positions
                        Skip(reader, 32 + 32);      // distribution, shape
                        ReadString(reader, Encoding.UTF8);  // web file data
                        string file = ReadString(reader, Encoding.UTF8);
                        Skip(reader, 1 + 4);        // deleted, category
                        lights.Add(string.Join(" ", at) + (file.Length > 0 ? " \"" + file + "\"" : ""));
                    }
                    return " lights=" + count + " at=" + string.Join(",", lights);
                }
                case "SAVECLOSE":
                    mSavePath = ReadString(reader, Encoding.UTF8);
                    return " path=\"" + mSavePath + "\"";
                case "STARTSYNC":
                    return " count=" + reader.ReadInt32();
                case "SAVEREADY":
                    return " final=" + (reader.ReadBoolean() ? "true" : "false");
                // The Revit plug-in's replies to the edits sent back.
                case "DELETECCTV":
                    return " camera=" + reader.ReadUInt32();
                case "BACKSYNCASSOCIATE":
                    return " element=" + reader.ReadUInt32();
                case "ANNOTATION":
                    return " title=\"" + ReadString(reader, Encoding.UTF8) + "\" text=\"" + ReadString(reader, Encoding.UTF8) + "\"";
                default:
                    return "";
            }
        }

        // Sends the edits of the file (one a line, '#' starts a comment, "..." quotes a field, lengths
        // in feet, ids as the plug-in sent them), each in its own frame, then InvokeBacksync:
        //   delete <element id>
        //   cctv <family type id> <x> <y> <z> <focal length> <pitch> <pan> <camera index> <name> [<camera type>]
        //   light <element id> <colour temperature K> <intensity lm> <loss factor>
        //   place <family type id> <host element id> <x> <y> <z> <facing x y z> <host normal x y z> <token>
        // A payload is int32 kind (the plug-in's FuzorToRevit value) and the body its sync-back
        // manager reads (001_Fuzor/src/Managers.cs); the document is the first one described.
        private static void SendEdits(Stream stream, string path)
        {
            uint document = mDocumentId ?? 0;
            List<string[]> edits = new List<string[]>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string[] f = Fields.Split(raw);
                if (f.Length > 0)
                {
                    edits.Add(f);
                }
            }
            edits.Add(new[] { "InvokeBacksync" });
            foreach (string[] f in edits)
            {
                MemoryStream payload = new MemoryStream();
                BinaryWriter w = new BinaryWriter(payload);
                Func<int, double> num = i => double.Parse(f[i], CultureInfo.InvariantCulture);
                Action<int> vector = i => { w.Write(num(i)); w.Write(num(i + 1)); w.Write(num(i + 2)); w.Write(0.0); };
                switch (f[0])
                {
                    case "delete":
                        w.Write(10);                // DeletionData
                        w.Write(document);
                        w.Write(uint.Parse(f[1]));
                        break;
                    case "cctv":
                        w.Write(8);                 // CctvData
                        w.Write(f.Length > 10 ? uint.Parse(f[10]) : 0u);
                        w.Write(document);
                        w.Write(0ul);               // a new camera
                        vector(2);
                        w.Write((float)num(5));
                        w.Write((float)num(6));
                        w.Write((float)num(7));
                        w.Write(int.Parse(f[1]));
                        w.Write(uint.Parse(f[8]));
                        WriteString(w, f[9]);
                        break;
                    case "light":
                        w.Write(6);                 // LightData
                        w.Write(document);
                        w.Write(uint.Parse(f[1]));
                        w.Write((float)num(2));
                        w.Write((float)num(3));
                        w.Write((float)num(4));
                        for (int i = 0; i < 7; ++i)
                        {
                            w.Write(1f);            // the advanced loss factors
                        }
                        break;
                    case "place":
                        w.Write(5);                 // FamilyPlacementData
                        w.Write(int.Parse(f[1]));
                        w.Write(document);
                        w.Write(uint.Parse(f[2]));
                        vector(3);
                        vector(6);
                        vector(9);
                        w.Write(ulong.Parse(f[12]));
                        w.Write(false);             // the type is the plug-in's
                        WriteString(w, "");
                        WriteString(w, "");
                        w.Write(false);
                        break;
                    case "InvokeBacksync":
                        w.Write(13);                // InvokeBacksync
                        break;
                    default:
                        throw new FormatException("unknown edit: " + string.Join(" ", f));
                }
                byte[] bytes = payload.ToArray();
                stream.Write(BitConverter.GetBytes(bytes.Length + 4), 0, 4);
                stream.Write(bytes, 0, bytes.Length);
                Print("viewer: sent " + string.Join(" ", f) + (f[0] == "InvokeBacksync" ? "" : " (document " + document + ")"), false);
            }
        }

        private static void WriteString(BinaryWriter writer, string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        // Int32 byte count, then the bytes.
        private static string ReadString(BinaryReader reader, Encoding encoding)
        {
            int count = reader.ReadInt32();
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
            {
                throw new EndOfStreamException();
            }
            return encoding.GetString(bytes);
        }

        // A BIM parameter string: bool known, uint32 hash, then (when not known) the UTF-16 string,
        // which the session's later parameters give by its hash alone.
        private static string ReadHashedString(BinaryReader reader)
        {
            bool known = reader.ReadBoolean();
            uint hash = reader.ReadUInt32();
            if (!known)
            {
                mStrings[hash] = ReadString(reader, Encoding.Unicode);
            }
            string value;
            return mStrings.TryGetValue(hash, out value) ? value : "#" + hash;
        }

        // A fixed-size array: int32 count, int32 element size, then the elements. Returns the count.
        private static int SkipArray(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            int size = reader.ReadInt32();
            Skip(reader, (long)count * size);
            return count;
        }

        private static void Skip(BinaryReader reader, long bytes)
        {
            if (reader.BaseStream.Position + bytes > reader.BaseStream.Length)
            {
                throw new EndOfStreamException();
            }
            reader.BaseStream.Position += bytes;
        }

        // Writes the session's lines to the SAVECLOSE path. A Windows-style path that does not exist
        // as given is tried with '/' in place of '\'.
        private static void WriteSession(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(Path.GetDirectoryName(path)))
            {
                path = path.Replace('\\', '/');
            }
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllLines(path, mLines);
            Print("viewer: wrote " + path, false);
        }
    }
}
