using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Autodesk.Navisworks.Api;

namespace Fuzor.Tests
{
    /// <summary>
    /// Runs the stand-in viewer as the plug-in's peer on 127.0.0.1:8010 and collects what it prints.
    /// </summary>
    sealed class ViewerProcess : IDisposable
    {
        public static readonly string Folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "stubs", "Viewer", "bin", Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'))), "net48")) + "/";

        private readonly Process mProcess;
        private readonly List<string> mLines = new List<string>();
        private readonly ManualResetEvent mListening = new ManualResetEvent(false);

        public ViewerProcess()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Folder + "Fuzor.exe\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            mProcess = Process.Start(info);
            mProcess.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null)
                {
                    return;
                }
                lock (mLines)
                {
                    mLines.Add(e.Data);
                }
                if (e.Data.StartsWith("viewer: listening"))
                {
                    mListening.Set();
                }
            };
            mProcess.BeginOutputReadLine();
            if (!mListening.WaitOne(60000))
            {
                throw new TimeoutException("the viewer did not start listening");
            }
        }

        /// <summary>
        /// Waits for the viewer to exit (it does when the plug-in closes the link) and returns its lines.
        /// </summary>
        public List<string> WaitForExit()
        {
            if (!mProcess.WaitForExit(60000))
            {
                throw new TimeoutException("the viewer did not exit");
            }
            mProcess.WaitForExit();
            lock (mLines)
            {
                return new List<string>(mLines);
            }
        }

        /// <summary>
        /// Ends the viewer mid-session, as a user closing it would, and returns its lines: its
        /// process named "fuzor", the child of the one started here, which then exits as well.
        /// </summary>
        public List<string> End()
        {
            foreach (Process viewer in Process.GetProcessesByName("fuzor"))
            {
                if (File.ReadAllText("/proc/" + viewer.Id + "/stat").Split(' ')[3] == mProcess.Id.ToString())
                {
                    viewer.Kill();
                }
            }
            return WaitForExit();
        }

        public void Dispose()
        {
            if (!mProcess.HasExited)
            {
                mProcess.Kill();
            }
        }

        /// <summary>
        /// Raises the host's Idle while a handler is attached, as the host does between messages.
        /// </summary>
        public static void PumpIdle()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A failed link shows a modal message box inside Idle, which would hang the run: end it instead.
            using (new Timer(_ =>
            {
                Console.Error.WriteLine("a test is stuck in the plug-in's Idle handler (a message box?): ending the test run");
                Environment.Exit(3);
            }, null, 300000, Timeout.Infinite))
            {
                while (Application.RaiseIdle())
                {
                    System.Windows.Forms.Application.DoEvents();
                    if (watch.ElapsedMilliseconds > 120000)
                    {
                        throw new TimeoutException("Idle handler still attached");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Listens on one loopback port and hands each connection on to another, where a viewer listens,
    /// as soon as that one accepts; both directions are copied until a side closes.
    /// </summary>
    sealed class PortForward : IDisposable
    {
        private readonly TcpListener mListener;

        public PortForward(int from, int to)
        {
            mListener = new TcpListener(IPAddress.Loopback, from);
            mListener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = mListener.AcceptTcpClient();
                        TcpClient viewer = null;
                        for (Stopwatch watch = Stopwatch.StartNew(); viewer == null; Thread.Sleep(50))
                        {
                            try
                            {
                                viewer = new TcpClient("127.0.0.1", to);
                            }
                            catch (SocketException) when (watch.ElapsedMilliseconds < 60000)
                            {
                            }
                        }
                        Copy(client, viewer);
                        Copy(viewer, client);
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
        }

        private static void Copy(TcpClient from, TcpClient to)
        {
            new Thread(() =>
            {
                try
                {
                    from.GetStream().CopyTo(to.GetStream());
                    to.Client.Shutdown(SocketShutdown.Send);
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            mListener.Stop();
        }
    }
}
