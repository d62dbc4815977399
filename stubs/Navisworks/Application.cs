// Stand-in for the host's API (Autodesk.Navisworks.Api.Application and its parts). A host example sets
// the main document, a file loader and the plug-ins, and drives the host by raising Idle and Gui.Closed.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Navisworks.Api.Plugins;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        private static bool s_bRaisingIdle = false;
        private static readonly Stack<Progress> s_Progress = new Stack<Progress>();

        static Application()
        {
            Gui = new ApplicationGui();
            Plugins = new ApplicationPlugins();
            Automation = new ApplicationAutomation();
        }

        public static Document MainDocument { get; private set; }

        public static Document ActiveDocument
        {
            get { return MainDocument; }
        }

        public static ApplicationGui Gui { get; private set; }
        public static ApplicationPlugins Plugins { get; private set; }
        public static ApplicationAutomation Automation { get; private set; }

        public static event EventHandler<EventArgs> Idle;

        /// <summary>
        /// Stand-in: reads a file into models, for Automation.OpenFile and Document.TryAppendFile.
        /// </summary>
        public static Func<string, IEnumerable<Model>> ModelLoader { get; set; }

        /// <summary>
        /// Stand-in: makes the document the main (and active) one.
        /// </summary>
        public static void SetMainDocument(Document document)
        {
            MainDocument = document;
        }

        /// <summary>
        /// Stand-in: raises Idle once if a handler is attached and Idle is not already being raised;
        /// returns whether it was raised.
        /// </summary>
        public static bool RaiseIdle()
        {
            EventHandler<EventArgs> handler = Idle;
            if (handler == null || s_bRaisingIdle)
            {
                return false;
            }
            s_bRaisingIdle = true;
            try
            {
                handler(null, EventArgs.Empty);
            }
            finally
            {
                s_bRaisingIdle = false;
            }
            return true;
        }

        public static Progress BeginProgress(string title)
        {
            Progress progress = new Progress(title);
            s_Progress.Push(progress);
            return progress;
        }

        public static void EndProgress()
        {
            if (s_Progress.Count > 0)
            {
                s_Progress.Pop();
            }
        }
    }

    public class ApplicationGui
    {
        public event EventHandler Closed;

        /// <summary>
        /// Owner for message boxes; null when the host example has no window.
        /// </summary>
        public IWin32Window MainWindow { get; set; }

        /// <summary>
        /// Stand-in: raises Closed, as when the host's window closes.
        /// </summary>
        public void RaiseClosed()
        {
            EventHandler handler = Closed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    public class ApplicationAutomation
    {
        /// <summary>
        /// Replaces the main document's models with the ones Application.ModelLoader reads from the
        /// file (making a main document if there is none).
        /// </summary>
        public void OpenFile(string fileName)
        {
            IEnumerable<Model> models = Application.ModelLoader(fileName);
            if (Application.MainDocument == null)
            {
                Application.SetMainDocument(new Document());
            }
            Application.MainDocument.Models.Clear();
            foreach (Model model in models)
            {
                Application.MainDocument.Models.Add(model);
            }
        }
    }

    public class ApplicationPlugins
    {
        private readonly Dictionary<string, PluginRecord> m_Records = new Dictionary<string, PluginRecord>();

        /// <summary>
        /// Null if no plug-in has the id (PluginAttribute name + "." + developer id).
        /// </summary>
        public PluginRecord FindPlugin(string id)
        {
            PluginRecord record;
            m_Records.TryGetValue(id, out record);
            return record;
        }

        /// <summary>
        /// Stand-in: registers every class of the assembly that has a PluginAttribute, internal
        /// ones included.
        /// </summary>
        public void RegisterPlugins(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                PluginAttribute attribute = (PluginAttribute)Attribute.GetCustomAttribute(type, typeof(PluginAttribute));
                if (attribute == null || type.IsAbstract || !typeof(Plugin).IsAssignableFrom(type))
                {
                    continue;
                }
                PluginRecord record;
                if (typeof(ToolPlugin).IsAssignableFrom(type))
                {
                    record = new ToolPluginRecord(type, attribute);
                }
                else if (typeof(AddInPlugin).IsAssignableFrom(type))
                {
                    record = new AddInPluginRecord(type, attribute);
                }
                else
                {
                    record = new PluginRecord(type, attribute);
                }
                m_Records[record.Id] = record;
            }
        }
    }

    /// <summary>
    /// A progress bar; the host example can Cancel it like a user would.
    /// </summary>
    public class Progress
    {
        internal Progress(string title)
        {
            Title = title;
        }

        public string Title { get; private set; }
        public double Fraction { get; private set; }
        public bool IsCanceled { get; private set; }

        public bool BeginSubOperation(double fraction, string message)
        {
            return !IsCanceled;
        }

        public void EndSubOperation()
        {
        }

        public bool Update(double fraction)
        {
            Fraction = fraction;
            return !IsCanceled;
        }

        public void Cancel()
        {
            IsCanceled = true;
        }
    }
}
