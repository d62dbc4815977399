// Host example for the Revit add-in: does the host's part on the host stand-in and no more. It
// opens the project described by the file named on the command line, runs the add-in's OnStartup,
// clicks the launch button, lets the host idle for a second and shuts the add-in down.
//
// Usage: RevitHost.exe <project file>
//
// Project file (plain text, one statement a line, '#' starts a comment, "..." quotes a field,
// lengths in feet). The first document is the project; the others are linked by 'link'.
//   document <title>                                  starts a document
//   location <east-west> <north-south> <elevation> <angle>
//   level <name> <elevation>
//   phase <name>
//   phasefilter <name> p0 .. p6                       presentation (0 hide, 1 by category, 2 overridden)
//                                                     of the statuses None, Past, Existing, Demolished,
//                                                     New, Future, Temporary
//   material <name> <r> <g> <b> [<texture file> <width> <height>]   texture size in feet
//   walltype <name>
//   wall <wall type> <material> x0 y0 z0 x1 y1 z1      a wall on the last level: a box
//   family <name> <category> <material> x0 y0 z0 x1 y1 z1   a family with one type of that name
//   instance <type> x y z [<rotation in degrees>]
//   element <category> <name> <material> x0 y0 z0 x1 y1 z1  another element with a box
//   param <name> <text|integer|length|area|volume|number> <value> [<group>]  on the last element or type
//   hidden                                            the last element is hidden in every 3D view
//   pointcloud <name> x0 y0 z0 x1 y1 z1 <n>          a scan: n x n x n points filling the box, coloured by height
//   grid <name> x0 y0 x1 y1
//   view3d <name> <eye x y z> <forward x y z> [phase <name>] [filter <name>] [sectionbox x0 y0 z0 x1 y1 z1]
//   link <document title> x y z                       places a linked document
// A category is a name of the host's (Walls, Furniture, ...) or the host's number.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: RevitHost.exe <project file>");
                return 2;
            }
            UIApplication uiApp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
            Document project = Load(args[0]);
            uiApp.Application.OpenDocument(project);
            Console.WriteLine("host: opened " + project.Title + " (" + uiApp.Application.Documents.Size + " documents)");

            UIControlledApplication startup = new UIControlledApplication(uiApp);
            IExternalApplication addIn = (IExternalApplication)Activator.CreateInstance(
                Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fuzor.dll")).GetType("Fuzor.FuzorApplication", true));
            addIn.OnStartup(startup);
            foreach (RibbonPanel panel in startup.Panels)
            {
                Console.WriteLine("host: ribbon panel \"" + panel.Name + "\": " + string.Join(", ", panel.Items.Select(i => "\"" + i.ItemText + "\"")));
            }

            PushButton launch = LaunchButton(startup);
            Console.WriteLine("host: clicking \"" + launch.ItemText + "\"");
            Console.WriteLine("host: " + launch.Click(uiApp));
            for (int i = 0; i < 100; ++i)
            {
                startup.RaiseIdling();
                Thread.Sleep(10);
            }
            addIn.OnShutdown(startup);
            Console.WriteLine("host: done");
            return 0;
        }

        /// <summary>
        /// The add-in's first launch button: the button itself, or the first of its pull-down.
        /// </summary>
        public static PushButton LaunchButton(UIControlledApplication startup)
        {
            foreach (RibbonItem item in startup.Panels.SelectMany(p => p.Items))
            {
                if (item.Name.StartsWith("FuzorLaunch"))
                {
                    return item is PulldownButton ? ((PulldownButton)item).Items[0] : (PushButton)item;
                }
            }
            throw new InvalidOperationException("the add-in made no launch button");
        }

        /// <summary>
        /// Reads a project file; returns the project with its links' documents reachable through them.
        /// </summary>
        public static Document Load(string path)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Dictionary<string, Document> documents = new Dictionary<string, Document>();
            List<Action> links = new List<Action>();
            List<Element> hidden = new List<Element>();
            Document doc = null, project = null;
            Level level = null;
            Element last = null;
            Func<string, double> num = s => double.Parse(s, CultureInfo.InvariantCulture);
            Func<string[], int, XYZ> xyz = (f, i) => new XYZ(num(f[i]), num(f[i + 1]), num(f[i + 2]));
            Func<string, Element> byName = n => ByName<Element>(doc, n);

            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                string[] f = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
                switch (f[0])
                {
                    case "document":
                        doc = new Document(f[1], Path.Combine(folder, f[1]));
                        documents[f[1]] = doc;
                        project = project ?? doc;
                        break;
                    case "location":
                        doc.ActiveProjectLocation = doc.Add(new ProjectLocation(new ProjectPosition(num(f[1]), num(f[2]), num(f[3]), num(f[4]))));
                        break;
                    case "level":
                        level = doc.Add(new Level(f[1], num(f[2])));
                        break;
                    case "phase":
                        doc.Add(new Phase(f[1]));
                        break;
                    case "phasefilter":
                        doc.Add(new PhaseFilter(f[1], f.Skip(2).Select(s => (PhaseStatusPresentation)int.Parse(s)).ToArray()));
                        break;
                    case "material":
                        last = doc.Add(new Material(f[1], new Color(byte.Parse(f[2]), byte.Parse(f[3]), byte.Parse(f[4]))));
                        if (f.Length > 5)
                        {
                            ((Material)last).AppearanceAssetId = doc.Add(new AppearanceAssetElement(Appearance(f[1], Path.Combine(folder, f[5]), num(f[6]), num(f[7])))).Id;
                        }
                        break;
                    case "walltype":
                        last = doc.Add(new WallType(f[1], WallKind.Basic));
                        break;
                    case "wall":
                        last = doc.Add(new Wall(ByName<WallType>(doc, f[1])) { Level = level });
                        last.Geometry.Add(Solid.Box(xyz(f, 3), xyz(f, 6), ByName<Material>(doc, f[2]).Id));
                        break;
                    case "family":
                        Family family = doc.Add(new Family(f[1], MakeCategory(f[2])));
                        last = doc.Add(new FamilySymbol(family, f[1]));
                        last.Geometry.Add(Solid.Box(xyz(f, 4), xyz(f, 7), ByName<Material>(doc, f[3]).Id));
                        break;
                    case "instance":
                        double angle = f.Length > 5 ? num(f[5]) * Math.PI / 180 : 0;
                        Transform placement = new Transform { BasisX = new XYZ(Math.Cos(angle), Math.Sin(angle), 0), BasisY = new XYZ(-Math.Sin(angle), Math.Cos(angle), 0), Origin = xyz(f, 2) };
                        last = doc.Add(new FamilyInstance(ByName<FamilySymbol>(doc, f[1]), placement) { Level = level });
                        break;
                    case "element":
                        last = doc.Add(new Element(f[2], MakeCategory(f[1])) { Level = level });
                        last.Geometry.Add(Solid.Box(xyz(f, 4), xyz(f, 7), ByName<Material>(doc, f[3]).Id));
                        break;
                    case "param":
                        last.AddParameter(MakeParameter(f));
                        break;
                    case "hidden":
                        hidden.Add(last);
                        break;
                    case "pointcloud":
                        int n = int.Parse(f[8]);
                        XYZ low = xyz(f, 2), high = xyz(f, 5);
                        List<Autodesk.Revit.DB.PointClouds.CloudPoint> points = new List<Autodesk.Revit.DB.PointClouds.CloudPoint>();
                        for (int i = 0; i < n * n * n; ++i)
                        {
                            XYZ t = new XYZ(i % n, i / n % n, i / n / n) / Math.Max(n - 1, 1);
                            points.Add(new Autodesk.Revit.DB.PointClouds.CloudPoint((float)(low.X + t.X * (high.X - low.X)), (float)(low.Y + t.Y * (high.Y - low.Y)), (float)(low.Z + t.Z * (high.Z - low.Z)), (int)(t.Z * 255) << 8));
                        }
                        last = doc.Add(new PointCloudInstance(f[1], points, true, Transform.Identity));
                        break;
                    case "grid":
                        doc.Add(new Grid(f[1], Line.CreateBound(new XYZ(num(f[2]), num(f[3]), 0), new XYZ(num(f[4]), num(f[5]), 0))));
                        break;
                    case "view3d":
                        View3D view = new View3D(f[1], new ViewOrientation3D(xyz(f, 2), XYZ.BasisZ, xyz(f, 5)));
                        for (int i = 8; i < f.Length; i += 2)
                        {
                            if (f[i] == "phase")
                            {
                                view.AddParameter(new Parameter("Phase", StorageType.ElementId, byName(f[i + 1]).Id, BuiltInParameter.VIEW_PHASE));
                            }
                            else if (f[i] == "filter")
                            {
                                view.AddParameter(new Parameter("Phase Filter", StorageType.ElementId, byName(f[i + 1]).Id, BuiltInParameter.VIEW_PHASE_FILTER));
                            }
                            else if (f[i] == "sectionbox")
                            {
                                view.SectionBox = new BoundingBoxXYZ { Min = xyz(f, i + 1), Max = xyz(f, i + 4) };
                                i += 5;
                            }
                        }
                        doc.Add(view);
                        doc.ActiveView = doc.ActiveView ?? view;
                        break;
                    case "link":
                        Document host = doc;
                        string[] fields = f;
                        links.Add(() => host.Add(new RevitLinkInstance(documents[fields[1]], new Transform { Origin = xyz(fields, 2) })));
                        break;
                    default:
                        throw new FormatException("unknown statement: " + line);
                }
            }
            links.ForEach(a => a());
            foreach (Element element in hidden)
            {
                foreach (View3D view in new FilteredElementCollector(element.Document).OfClass(typeof(View3D)))
                {
                    view.HiddenElements.Add(element.Id);
                }
            }
            return project;
        }

        private static T ByName<T>(Document doc, string name) where T : Element
        {
            T element = new FilteredElementCollector(doc).OfType<T>().FirstOrDefault(e => e.Name == name);
            if (element == null)
            {
                throw new FormatException("no element named " + name);
            }
            return element;
        }

        private static Category MakeCategory(string name)
        {
            int number;
            BuiltInCategory id = int.TryParse(name, out number) ? (BuiltInCategory)number : (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), "OST_" + name);
            return new Category(id, name);
        }

        private static Parameter MakeParameter(string[] f)
        {
            double value;
            double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            Parameter parameter;
            switch (f[2])
            {
                case "text": parameter = new Parameter(f[1], StorageType.String, f[3]); break;
                case "integer": parameter = new Parameter(f[1], StorageType.Integer, int.Parse(f[3])); break;
                default: parameter = new Parameter(f[1], StorageType.Double, value); break;
            }
            parameter.Definition.ParameterType = f[2] == "length" ? ParameterType.Length : f[2] == "area" ? ParameterType.Area : f[2] == "volume" ? ParameterType.Volume : parameter.Definition.ParameterType;
            if (f.Length > 4)
            {
                parameter.Definition.ParameterGroup = (BuiltInParameterGroup)Enum.Parse(typeof(BuiltInParameterGroup), f[4]);
            }
            return parameter;
        }

        /// <summary>
        /// A generic appearance whose diffuse colour is a bitmap of the given real-world size.
        /// </summary>
        private static Asset Appearance(string name, string texture, double width, double height)
        {
            AssetProperty diffuse = new AssetProperty("generic_diffuse", AssetPropertyType.APT_DoubleArray4d);
            diffuse.Connected.Add(new Asset("UnifiedBitmapSchema", AssetType.Appearance, new AssetProperty[]
            {
                new AssetPropertyString("unifiedbitmap_Bitmap", texture),
                new AssetPropertyDouble("texture_RealWorldScaleX", width),
                new AssetPropertyDouble("texture_RealWorldScaleY", height),
            }));
            return new Asset(name, AssetType.Appearance, new AssetProperty[] { new AssetPropertyString("UIName", name), diffuse });
        }
    }
}
