// Host example for the Navisworks plug-in: does the host's part on the host stand-in and no more.
// It opens the model file named on the command line, loads the add-in's [Plugin] classes, lists
// the add-in commands as the Add-Ins tab would, then takes the steps named in order: a command runs
// (Idle is raised while a handler is attached); "--click x y" moves the mouse to view point (x, y),
// redraws and clicks there, sent to the active tool plug-in. The stand-in's view picks by a
// straight-down ray at model point (x, y) (View.PickItemFromPoint), so a click hits top faces.
//
// Usage: NavisworksHost.exe <model file> ["<command display name>" | --click <x> <y>] ...
//
// Model file format (plain text, one statement a line, '#' starts a comment, "..." quotes a field):
//   units <Meters|Feet|Millimeters|...>          document units
//   geometry <name>                               starts a geometry; the lines below add to it:
//   tri x y z  x y z  x y z                       a triangle
//   line x y z  x y z                             a line
//   point x y z                                   a point
//   model <file name>                             a model; its root item is depth 0
//   item <depth> <display name> <class name> [<class display name>]
//   frag <geometry> [tx ty tz]                    a fragment of the last item, moved by (tx, ty, tz)
//   prop <category> <category display> <name> <display> <string|int|bool|double|length|area|volume|angle> <value>
//   guid <guid>                                   the last item's instance GUID
//   color r g b [transparency]                    the last item's geometry colour (0..1 each) and transparency (0..1, default 0)
//   hidden                                        the last item is hidden
// Items on a line below another item with a greater depth are its children.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace NavisworksHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: NavisworksHost.exe <model file> [\"<command>\" | --click <x> <y>] ...");
                return 2;
            }
            Application.ModelLoader = Load;
            Application.Automation.OpenFile(args[0]);
            Console.WriteLine("host: opened " + args[0] + " (" + Application.MainDocument.Models.Count + " models)");

            string addIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fuzor.dll");
            Application.Plugins.RegisterPlugins(Assembly.LoadFrom(addIn));
            Dictionary<string, AddInPlugin> commands = new Dictionary<string, AddInPlugin>();
            foreach (Type type in Assembly.LoadFrom(addIn).GetTypes())
            {
                PluginAttribute attribute = (PluginAttribute)Attribute.GetCustomAttribute(type, typeof(PluginAttribute));
                if (attribute != null && typeof(AddInPlugin).IsAssignableFrom(type))
                {
                    AddInPlugin plugin = (AddInPlugin)Application.Plugins.FindPlugin(attribute.Name + "." + attribute.DeveloperId).LoadPlugin();
                    Console.WriteLine("host: Add-Ins tab: \"" + (attribute.DisplayName ?? attribute.Name) + "\"");
                    commands[attribute.DisplayName ?? attribute.Name] = plugin;
                }
            }
            for (int i = 1; i < args.Length; ++i)
            {
                if (args[i] == "--click")
                {
                    Click(int.Parse(args[i + 1]), int.Parse(args[i + 2]));
                    i += 2;
                    continue;
                }
                AddInPlugin command;
                if (!commands.TryGetValue(args[i], out command))
                {
                    Console.WriteLine("host: no command \"" + args[i] + "\"");
                    continue;
                }
                bool enabled = command.CanExecute().IsEnabled;
                Console.WriteLine("host: running \"" + args[i] + "\"" + (enabled ? "" : " (disabled)"));
                if (enabled)
                {
                    command.Execute();
                }
                while (Application.RaiseIdle())
                {
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(1);
                }
            }
            Application.Gui.RaiseClosed();
            Console.WriteLine("host: done");
            return 0;
        }

        /// <summary>
        /// A mouse move, a redraw and a left click at view point (x, y), sent to the active tool
        /// plug-in; prints what is under the cursor and the models the click appended, with their
        /// user tabs, as the host's status bar and Properties window would show them.
        /// </summary>
        private static void Click(int x, int y)
        {
            Document document = Application.ActiveDocument;
            ToolPlugin tool = document.Tool.CustomToolPlugin;
            PickItemResult pick = document.ActiveView.PickItemFromPoint(x, y);
            Console.WriteLine("host: click at (" + x + ", " + y + ") on " + (pick == null ? "nothing"
                : "\"" + pick.ModelItem.DisplayName + "\" at " + string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", pick.Point.X, pick.Point.Y, pick.Point.Z))
                + (tool == null ? " (no tool plug-in active)" : ""));
            if (tool == null)
            {
                return;
            }
            int modelCount = document.Models.Count;
            tool.MouseMove(document.ActiveView, KeyModifiers.None, x, y, 0);
            tool.Render(document.ActiveView, new Graphics());
            tool.MouseDown(document.ActiveView, KeyModifiers.None, 1, x, y, 0);
            for (int i = modelCount; i < document.Models.Count; ++i)
            {
                ModelItem root = document.Models[i].RootItem;
                Console.WriteLine("host: appended " + document.Models[i].FileName + string.Concat(root.PropertyCategories
                    .Where(c => c.Name == "LcOaPropOverrideCat")
                    .Select(c => "; tab \"" + c.DisplayName + "\": " + string.Join(", ", c.Properties.Select(p => p.DisplayName + " = " + Text(p.Value))))));
            }
            if (modelCount == document.Models.Count)
            {
                Console.WriteLine("host: nothing appended");
            }
        }

        private static string Text(VariantData value)
        {
            return value.IsDisplayString ? value.ToDisplayString() : value.IsInt32 ? value.ToInt32().ToString(CultureInfo.InvariantCulture)
                : value.ToAnyDouble().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a model file in the format above into models.
        /// </summary>
        internal static IEnumerable<Model> Load(string fileName)
        {
            List<Model> models = new List<Model>();
            Dictionary<string, PrimitiveGeometry> geometries = new Dictionary<string, PrimitiveGeometry>();
            PrimitiveGeometry geometry = null;
            List<ModelItem> path = new List<ModelItem>();
            ModelItem item = null;
            foreach (string line in File.ReadAllLines(fileName))
            {
                string[] f = Fields.Split(line);
                if (f.Length == 0)
                {
                    continue;
                }
                switch (f[0])
                {
                    case "units":
                        if (Application.MainDocument == null)
                        {
                            Application.SetMainDocument(new Document());
                        }
                        Application.MainDocument.Units = (Units)Enum.Parse(typeof(Units), f[1]);
                        break;
                    case "geometry":
                        geometry = new PrimitiveGeometry();
                        geometries[f[1]] = geometry;
                        break;
                    case "tri":
                        geometry.AddTriangle(Vertex(f, 1), Vertex(f, 4), Vertex(f, 7));
                        break;
                    case "line":
                        geometry.AddLine(Vertex(f, 1), Vertex(f, 4));
                        break;
                    case "point":
                        geometry.AddPoint(Vertex(f, 1));
                        break;
                    case "model":
                        item = new ModelItem(f[1], "LcOaPartition", "File");
                        models.Add(new Model(f[1], item));
                        path.Clear();
                        path.Add(item);
                        break;
                    case "item":
                        int depth = int.Parse(f[1]);
                        path.RemoveRange(depth, path.Count - depth);
                        item = path[depth - 1].AddChild(new ModelItem(f[2], f[3], f.Length > 4 ? f[4] : f[3]));
                        path.Add(item);
                        break;
                    case "frag":
                        double[] localToWorld = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
                        for (int i = 0; i < 3 && f.Length > 2 + i; ++i)
                        {
                            localToWorld[12 + i] = Number(f[2 + i]);
                        }
                        item.AddFragment(geometries[f[1]], localToWorld);
                        break;
                    case "prop":
                        PropertyCategory category = item.PropertyCategories.FirstOrDefault(c => c.Name == f[1]);
                        if (category == null)
                        {
                            category = new PropertyCategory(f[1], f[2]);
                            item.PropertyCategories.Add(category);
                        }
                        category.Properties.Add(new DataProperty(f[3], f[4], Value(f[5], f[6])));
                        break;
                    case "guid":
                        item.InstanceGuid = new Guid(f[1]);
                        break;
                    case "color":
                        item.GeometryColor = new Color(Number(f[1]), Number(f[2]), Number(f[3]));
                        item.GeometryTransparency = f.Length > 4 ? Number(f[4]) : 0;
                        break;
                    case "hidden":
                        item.IsHidden = true;
                        break;
                    default:
                        throw new InvalidDataException(fileName + ": unknown statement '" + f[0] + "'");
                }
            }
            return models;
        }

        private static VariantData Value(string type, string text)
        {
            switch (type)
            {
                case "string": return VariantData.FromDisplayString(text);
                case "int": return VariantData.FromInt32(int.Parse(text, CultureInfo.InvariantCulture));
                case "bool": return VariantData.FromBoolean(bool.Parse(text));
                case "double": return VariantData.FromDouble(Number(text));
                case "length": return VariantData.FromDoubleLength(Number(text));
                case "area": return VariantData.FromDoubleArea(Number(text));
                case "volume": return VariantData.FromDoubleVolume(Number(text));
                case "angle": return VariantData.FromDoubleAngle(Number(text));
            }
            throw new InvalidDataException("unknown property type '" + type + "'");
        }

        private static PrimitiveVertex Vertex(string[] f, int start)
        {
            return new PrimitiveVertex(Number(f[start]), Number(f[start + 1]), Number(f[start + 2]));
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
