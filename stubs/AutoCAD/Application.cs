// Stand-in for the host's application API (Autodesk.AutoCAD.Runtime, .ApplicationServices, the
// ribbon in Autodesk.Windows): the open documents, system variables and the ribbon. A host example
// makes a document active, loads an add-in (its IExtensionApplication is initialized and its
// [CommandMethod]s become commands), sets system variables, creates the ribbon, and runs the command
// strings that the active document queues. The ribbon button keeps its WPF-typed values in fields of other types, as
// WPF does not load under Mono and a class with a WPF-typed field does not load at all.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; private set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        private static readonly Dictionary<string, MethodInfo> s_Commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Type, object> s_CommandObjects = new Dictionary<Type, object>();

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>
        /// Stand-in: loads an add-in as the host does: each IExtensionApplication of the assembly is
        /// created and initialized, and each method marked [CommandMethod] becomes a command. Types
        /// and methods that do not load here (they name WPF types) are passed over.
        /// </summary>
        public static void LoadAddIn(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            foreach (Type type in types)
            {
                if (typeof(Autodesk.AutoCAD.Runtime.IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    ((Autodesk.AutoCAD.Runtime.IExtensionApplication)Activator.CreateInstance(type)).Initialize();
                }
                foreach (MethodInfo method in type.GetMethods())
                {
                    try
                    {
                        Autodesk.AutoCAD.Runtime.CommandMethodAttribute command = method.GetCustomAttribute<Autodesk.AutoCAD.Runtime.CommandMethodAttribute>();
                        if (command != null)
                        {
                            s_Commands[command.GlobalName] = method;
                        }
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Stand-in: the command loop. Runs the commands that the active document queued, in order (a
        /// space or a line end ends a command name, as Enter does), and returns what it ran: the name,
        /// or "Unknown command "NAME"". An instance command runs on one object of its class, made at
        /// its first use.
        /// </summary>
        public static List<string> RunPendingCommands()
        {
            List<string> ran = new List<string>();
            Queue<string> pending = DocumentManager.MdiActiveDocument.PendingCommands;
            while (pending.Count > 0)
            {
                foreach (string name in pending.Dequeue().Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    MethodInfo method;
                    if (!s_Commands.TryGetValue(name, out method))
                    {
                        ran.Add("Unknown command \"" + name + "\"");
                        continue;
                    }
                    object target = null;
                    if (!method.IsStatic && !s_CommandObjects.TryGetValue(method.DeclaringType, out target))
                    {
                        target = Activator.CreateInstance(method.DeclaringType);
                        s_CommandObjects[method.DeclaringType] = target;
                    }
                    ran.Add(name);
                    method.Invoke(target, null);
                }
            }
            return ran;
        }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    /// <summary>
    /// Stand-in: a named drawing; SendStringToExecute queues the string in PendingCommands, which the
    /// host runs once control is back in its command loop.
    /// </summary>
    public class Document
    {
        public Document(string name, Database database)
        {
            Name = name;
            Database = database;
        }

        public string Name { get; private set; }
        public Database Database { get; private set; }
        public Queue<string> PendingCommands { get; } = new Queue<string>();

        public TransactionManager TransactionManager
        {
            get { return Database.TransactionManager; }
        }

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            PendingCommands.Enqueue(command);
        }
    }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    namespace Core
    {
        public static class Application
        {
            public static event SystemVariableChangedEventHandler SystemVariableChanged;

            /// <summary>
            /// Stand-in: raises SystemVariableChanged for the variable.
            /// </summary>
            public static void SetSystemVariable(string name, object value)
            {
                SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
            }
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Only here so that the namespace exists for the plug-in's using directives.
    /// </summary>
    public class Editor
    {
    }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    /// <summary>
    /// Only here so that the namespace exists for the plug-in's using directives.
    /// </summary>
    public class PlotFactory
    {
    }
}

namespace Autodesk.AutoCAD.Customization
{
    /// <summary>
    /// The customization file's button (not the ribbon control's).
    /// </summary>
    public class RibbonButton
    {
    }
}

namespace Autodesk.Windows
{
    public class RibbonItemEventArgs : EventArgs
    {
    }

    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; private set; }

        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;

        /// <summary>
        /// Stand-in: the host builds its ribbon and raises ItemInitialized.
        /// </summary>
        public static void CreateRibbon()
        {
            Ribbon = new RibbonControl();
            ItemInitialized?.Invoke(Ribbon, new RibbonItemEventArgs());
        }
    }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();

        public RibbonTab FindTab(string id)
        {
            foreach (RibbonTab tab in Tabs)
            {
                if (tab.Id == id)
                {
                    return tab;
                }
            }
            return null;
        }
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public bool IsActive { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    public enum RibbonItemSize
    {
        Standard,
        Large
    }

    public class RibbonItem
    {
        public string Text { get; set; }
        public string Id { get; set; }
        public bool ShowImage { get; set; }
        public bool ShowText { get; set; }
        public RibbonItemSize Size { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        private object m_LargeImage;
        private int m_Orientation;

        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }

        public System.Windows.Media.ImageSource LargeImage
        {
            get { return (System.Windows.Media.ImageSource)m_LargeImage; }
            set { m_LargeImage = value; }
        }

        public System.Windows.Controls.Orientation Orientation
        {
            get { return (System.Windows.Controls.Orientation)m_Orientation; }
            set { m_Orientation = (int)value; }
        }
    }
}
