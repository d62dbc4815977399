// Stand-in for the host's API (Autodesk.Navisworks.Api.Plugins): plug-in base classes, their attributes
// and the records Application.Plugins keeps. A record creates its plug-in (public or not) on first load.
using System;
using Autodesk.Navisworks.Api;

namespace Autodesk.Navisworks.Api.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId)
        {
            Name = name;
            DeveloperId = developerId;
        }

        public string Name { get; private set; }
        public string DeveloperId { get; private set; }
        public string ToolTip { get; set; }
        public string DisplayName { get; set; }
    }

    public enum AddInLocation
    {
        None,
        AddIn
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddInPluginAttribute : Attribute
    {
        public AddInPluginAttribute(AddInLocation location)
        {
            Location = location;
        }

        public AddInLocation Location { get; private set; }
        public string LargeIcon { get; set; }
    }

    public abstract class Plugin
    {
    }

    public class CommandState
    {
        public CommandState(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

        public bool IsEnabled { get; private set; }
    }

    public abstract class AddInPlugin : Plugin
    {
        public abstract int Execute(params string[] parameters);

        public virtual CommandState CanExecute()
        {
            return new CommandState(true);
        }
    }

    /// <summary>
    /// x and y are view coordinates; the stand-in's view takes them as model X and Y.
    /// </summary>
    public abstract class ToolPlugin : Plugin
    {
        public virtual bool MouseMove(View view, KeyModifiers modifiers, int x, int y, double timeOffset)
        {
            return false;
        }

        public virtual bool MouseDown(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset)
        {
            return false;
        }

        public virtual void Render(View view, Graphics graphics)
        {
        }
    }

    public class PluginRecord
    {
        private readonly Type m_Type;

        internal PluginRecord(Type type, PluginAttribute attribute)
        {
            m_Type = type;
            Name = attribute.Name;
            DeveloperId = attribute.DeveloperId;
            DisplayName = attribute.DisplayName;
        }

        public string Id
        {
            get { return Name + "." + DeveloperId; }
        }

        public string Name { get; private set; }
        public string DeveloperId { get; private set; }
        public string DisplayName { get; private set; }
        public Plugin LoadedPlugin { get; private set; }

        public bool IsLoaded
        {
            get { return LoadedPlugin != null; }
        }

        public Plugin LoadPlugin()
        {
            if (LoadedPlugin == null)
            {
                LoadedPlugin = (Plugin)Activator.CreateInstance(m_Type, true);
            }
            return LoadedPlugin;
        }
    }

    public class AddInPluginRecord : PluginRecord
    {
        internal AddInPluginRecord(Type type, PluginAttribute attribute) : base(type, attribute)
        {
        }
    }

    public class ToolPluginRecord : PluginRecord
    {
        internal ToolPluginRecord(Type type, PluginAttribute attribute) : base(type, attribute)
        {
        }
    }
}
