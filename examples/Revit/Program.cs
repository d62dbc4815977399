// Host example for the Revit add-in: does the host's part on the host stand-in and no more. It
// opens the project described by the file named on the command line, runs the add-in's OnStartup,
// does what the user does in the steps given (with none: clicks the launch button), letting the
// host idle for a second after each, and shuts the add-in down. Given an
// edits file, it has the stand-in viewer send those edits back after the sync (VIEWER_EDITS; see
// stubs/Viewer/Program.cs) and prints the project's model after the session.
//
// Usage: RevitHost.exe <project file> [<edits file>] [--educational] [step ...]
// Steps:
//   launch                     clicks "Launch Fuzor"
//   links                      clicks "Link Files" (its dialog is answered by the user)
//   qr [x y z ...]             clicks "QR Marker" and, asked for the markers' places, clicks the
//                              points given, then ends the placement (with no point: cancels it)
//   move <id> dx dy dz         moves the element with that id
//   delete <id>                deletes the element with that id
//   close                      closes the project
// --educational runs the add-in as its educational edition, which has g_bIsEducational set.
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
//   light <colour temperature K> <flux lm> <loss factor>      the last type's photometry
//   instanceparam <name> ..                           parameters each new instance of the last type gets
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
                Console.WriteLine("usage: RevitHost.exe <project file> [<edits file>] [--educational] [step ...]");
                return 2;
            }
            // The second argument is an edits file when it names a file; steps follow.
            string edits = args.Length > 1 && File.Exists(args[1]) ? args[1] : null;
            if (edits != null)
            {
                Environment.SetEnvironmentVariable("VIEWER_EDITS", Path.GetFullPath(args[1]));
            }
            UIApplication uiApp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
            Document project = Load(args[0]);
            uiApp.Application.OpenDocument(project);
            Console.WriteLine("host: opened " + project.Title + " (" + uiApp.Application.Documents.Size + " documents)");

            UIControlledApplication startup = new UIControlledApplication(uiApp);
            Assembly fuzor = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fuzor.dll"));
            IExternalApplication addIn = (IExternalApplication)Activator.CreateInstance(fuzor.GetType("Fuzor.FuzorApplication", true));
            addIn.OnStartup(startup);
            foreach (RibbonPanel panel in startup.Panels)
            {
                Console.WriteLine("host: ribbon panel \"" + panel.Name + "\": " + string.Join(", ", panel.Items.Select(i => "\"" + i.ItemText + "\"")));
            }

            List<string> steps = args.Skip(edits != null ? 2 : 1).ToList();
            if (steps.Remove("--educational"))
            {
                fuzor.GetType("Module1", true).GetField("g_bIsEducational", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            }
            if (steps.Count == 0)
            {
                steps.Add("launch");
            }
            for (int s = 0; s < steps.Count; ++s)
            {
                Func<int, double> num = i => double.Parse(steps[s + i], CultureInfo.InvariantCulture);
                switch (steps[s])
                {
                    case "launch":
                        Click(uiApp, LaunchButton(startup));
                        break;
                    case "links":
                        Click(uiApp, Button(startup, "FuzorLinkFiles"));
                        break;
                    case "qr":
                        for (; s + 3 < steps.Count && double.TryParse(steps[s + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double x); s += 3)
                        {
                            UIDocument.PlacementPoints.Enqueue(new XYZ(x, num(2), num(3)));
                        }
                        Click(uiApp, Button(startup, "FuzorQR"));
                        List<FamilyInstance> markers = new FilteredElementCollector(project).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(e => e.Name == "FuzorQR").ToList();
                        Console.WriteLine("host: " + markers.Count + " FuzorQR instances");
                        foreach (FamilyInstance marker in markers)
                        {
                            Console.WriteLine("host: FuzorQR " + marker.Id + " at " + Text(marker.GetTransform().Origin) + ": QR Label = \"" + marker.get_Parameter("QR Label").AsString() + "\"");
                        }
                        break;
                    case "move":
                        Element moved = project.GetElement(new ElementId(int.Parse(steps[++s])));
                        XYZ offset = new XYZ(num(1), num(2), num(3));
                        s += 3;
                        ElementTransformUtils.MoveElement(project, moved.Id, offset);
                        Console.WriteLine("host: moved " + moved.Id + " \"" + moved.Name + "\" by " + Text(offset));
                        uiApp.Application.RaiseDocumentChanged(new Autodesk.Revit.DB.Events.DocumentChangedEventArgs(project, new List<ElementId>(), new List<ElementId>(), new List<ElementId> { moved.Id }));
                        break;
                    case "delete":
                        Element deleted = project.GetElement(new ElementId(int.Parse(steps[++s])));
                        project.Delete(deleted.Id);
                        Console.WriteLine("host: deleted " + deleted.Id + " \"" + deleted.Name + "\"");
                        uiApp.Application.RaiseDocumentChanged(new Autodesk.Revit.DB.Events.DocumentChangedEventArgs(project, new List<ElementId>(), new List<ElementId> { deleted.Id }, new List<ElementId>()));
                        break;
                    case "close":
                        Console.WriteLine("host: closing " + project.Title + ": " + (uiApp.Application.CloseDocument(project) ? "closed" : "refused"));
                        break;
                    default:
                        Console.WriteLine("host: unknown step " + steps[s]);
                        return 2;
                }
                for (int i = 0; i < 100; ++i)
                {
                    startup.RaiseIdling();
                    Thread.Sleep(10);
                }
            }
            addIn.OnShutdown(startup);
            if (edits != null)
            {
                PrintModel(project);
            }
            Console.WriteLine("host: done");
            return 0;
        }

        private static void Click(UIApplication uiApp, PushButton button)
        {
            Console.WriteLine("host: clicking \"" + button.ItemText + "\"");
            Console.WriteLine("host: " + button.Click(uiApp));
        }

        private static PushButton Button(UIControlledApplication startup, string name)
        {
            return (PushButton)startup.Panels.SelectMany(p => p.Items).First(i => i.Name == name);
        }

        private static string Text(XYZ p)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", p.X, p.Y, p.Z);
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
                string[] f = Fields.Split(raw);
                if (f.Length == 0)
                {
                    continue;
                }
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
                    case "light":
                        Autodesk.Revit.DB.Lighting.LightType.SetLight((FamilySymbol)last, new Autodesk.Revit.DB.Lighting.LightType(
                            new Autodesk.Revit.DB.Lighting.CustomInitialColor(num(f[1])), new Autodesk.Revit.DB.Lighting.InitialFluxIntensity(num(f[2])), new Autodesk.Revit.DB.Lighting.BasicLossFactor(num(f[3]))));
                        break;
                    case "instanceparam":
                        ((FamilySymbol)last).InstanceParameters.AddRange(f.Skip(1));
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
                        throw new FormatException("unknown statement: " + raw);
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

        /// <summary>
        /// One line per element of the project that is not a type, family or view: id, class and name;
        /// for a family instance its position, forward axis and parameters, and a light's photometry.
        /// </summary>
        private static void PrintModel(Document project)
        {
            Console.WriteLine("host: the model of " + project.Title + " after the session:");
            foreach (Element e in new FilteredElementCollector(project).WherePasses(new ElementIsElementTypeFilter(true)))
            {
                if (e.Category == null || e is View || e is Family)
                {
                    continue;
                }
                string line = "host:   " + e.Id + " " + e.GetType().Name + " \"" + e.Name + "\"";
                FamilyInstance instance = e as FamilyInstance;
                if (instance != null)
                {
                    Transform t = instance.GetTransform();
                    line += string.Format(CultureInfo.InvariantCulture, " at ({0:0.##}, {1:0.##}, {2:0.##}) facing ({3:0.##}, {4:0.##}, {5:0.##})",
                        t.Origin.X, t.Origin.Y, t.Origin.Z, t.BasisY.X + 0, t.BasisY.Y + 0, t.BasisY.Z + 0);
                    foreach (Parameter p in instance.Parameters)
                    {
                        line += " \"" + p.Definition.Name + "\"=" + (p.AsString() != null ? "\"" + p.AsString() + "\"" : p.AsDouble().ToString("0.###", CultureInfo.InvariantCulture));
                    }
                    if (e.Category.Id.IntegerValue == (int)BuiltInCategory.OST_LightingFixtures)
                    {
                        Autodesk.Revit.DB.Lighting.LightType light = Autodesk.Revit.DB.Lighting.LightType.GetLightType(project, instance.GetTypeId());
                        line += string.Format(CultureInfo.InvariantCulture, " light {0:0.#} K {1:0.#} lm loss {2:0.###}", light.GetInitialColor().TemperatureValue,
                            light.GetInitialIntensity().InitialIntensityValue, ((Autodesk.Revit.DB.Lighting.BasicLossFactor)light.GetLossFactor()).LossFactor);
                    }
                }
                Console.WriteLine(line);
            }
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
