// Host example for the Civil 3D add-in: does the host's part on the host stand-in and no more. It
// opens the drawing described by the file named on the command line, loads the add-in (its
// IExtensionApplication is initialized and its commands registered) before the ribbon exists, as at
// the host's start, builds the ribbon, and takes the steps named in order: "--click <button text>"
// clicks a button of the add-in's ribbon tab (its command handler queues a command string on the
// drawing), any other word is typed as a command; the host's command loop then runs what was
// queued. With no step it clicks "Launch Fuzor". The button's image and orientation are WPF types,
// which do not load under Mono, so the add-in cannot add its button here; the host then clicks the
// button the add-in's code describes (CreateButton in FuzorPluginFromToolbox.cs).
//
// Usage: Civil3DHost.exe <drawing file> [--click "<button text>" | <command>] ...
//
// Drawing file format (plain text, one statement a line, '#' starts a comment, "..." quotes a field):
//   units <Meters|Feet|USSurveyFeet|Millimeters|...>   the drawing's units (INSUNITS)
//   layer <name> <r> <g> <b>                           a layer and its colour
//   block <name> ... end                               the entities between make up a block
//   insert <block> x y z                               a reference to the block, placed at (x, y, z)
// Entities, each on the layer named first, its colour ByLayer:
//   solid <layer>                                      a 3D solid; the "face" lines below give its faces
//   wall <layer>                                       an architectural wall of one body; "face" lines
//   face x y z  x y z  x y z [x y z ...]               a planar face of the last solid or wall
//   3dface <layer> x y z  x y z  x y z  x y z          a 3DFACE (a triangle repeats its third corner)
//   line <layer> x y z  x y z
//   polyline <layer> <open|closed> x y z  x y z ...
//   polyface <layer>                                   a polyface mesh; below, "vertex x y z" and
//   vertex x y z                                       "facerec i j k l" (1-based vertex indices, 0 for
//   facerec i j k l                                    none, negative for an invisible edge)
//   tin <layer> <name>                                 a TIN surface; below, "tri x y z  x y z  x y z"
//   tri x y z  x y z  x y z
//   light <layer> x y z <intensity>                    a point light (intensity in candela)
//   color r g b                                        the last entity's own colour
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Windows;
using AcColor = Autodesk.AutoCAD.Colors.Color;

namespace Civil3DHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Civil3DHost.exe <drawing file> [--click \"<button text>\" | <command>] ...");
                return 2;
            }
            Document doc = Open(args[0]);
            Application.DocumentManager.MdiActiveDocument = doc;
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                int layers = ((LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead)).Cast<ObjectId>().Count();
                int entities = ModelSpace(doc, tr).Cast<ObjectId>().Count();
                Console.WriteLine("host: opened " + doc.Name + " (" + entities + " entities in model space, " + layers + " layers)");
            }

            Application.LoadAddIn(Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fuzor.dll")));
            ComponentManager.CreateRibbon();
            foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
            {
                foreach (RibbonPanel panel in tab.Panels)
                {
                    Console.WriteLine("host: ribbon tab \"" + tab.Title + "\", panel \"" + panel.Source.Title + "\": "
                        + (panel.Source.Items.Count > 0 ? string.Join(", ", panel.Source.Items.Select(i => "\"" + i.Text + "\"")) : "no buttons (their images are WPF)"));
                }
            }

            List<string> steps = args.Skip(1).ToList();
            if (steps.Count == 0)
            {
                steps.AddRange(new[] { "--click", "Launch Fuzor" });
            }
            for (int i = 0; i < steps.Count; ++i)
            {
                if (steps[i] == "--click")
                {
                    RibbonButton button = Button(steps[++i]);
                    Console.WriteLine("host: clicking \"" + button.Text + "\"");
                    button.CommandHandler.Execute(button);
                }
                else
                {
                    Console.WriteLine("host: typing " + steps[i]);
                    doc.PendingCommands.Enqueue(steps[i] + " ");
                }
                foreach (string command in Application.RunPendingCommands())
                {
                    Console.WriteLine("host: command " + command);
                }
            }
            Console.WriteLine("host: done");
            return 0;
        }

        /// <summary>
        /// The button of the add-in's ribbon tab with that text. When the add-in could not add it (its
        /// image is WPF), the "Launch Fuzor" button as the add-in's code describes it.
        /// </summary>
        public static RibbonButton Button(string text)
        {
            RibbonTab tab = ComponentManager.Ribbon == null ? null : ComponentManager.Ribbon.FindTab("Fuzor Plugin");
            RibbonButton button = tab == null ? null : tab.Panels.SelectMany(p => p.Source.Items).OfType<RibbonButton>().FirstOrDefault(b => b.Text == text);
            if (button == null && text == "Launch Fuzor")
            {
                button = new RibbonButton { Text = text, Id = text, CommandParameter = "LaunchFuzor", CommandHandler = new Fuzor_Civil3D.AdskCommandHandler() };
            }
            if (button == null)
            {
                throw new InvalidOperationException("no button \"" + text + "\"");
            }
            return button;
        }

        private static BlockTableRecord ModelSpace(Document doc, Transaction tr)
        {
            BlockTable blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
            return (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        }

        /// <summary>
        /// Reads a drawing file into a new document named after the file.
        /// </summary>
        public static Document Open(string path)
        {
            Database db = new Database();
            Document doc = new Document(Path.GetFileNameWithoutExtension(path) + ".dwg", db);
            Func<string, double> num = s => double.Parse(s, CultureInfo.InvariantCulture);
            Func<string[], int, Point3d> xyz = (f, i) => new Point3d(num(f[i]), num(f[i + 1]), num(f[i + 2]));
            Func<string[], int, Point3d[]> points = (f, i) => Enumerable.Range(0, (f.Length - i) / 3).Select(k => xyz(f, i + k * 3)).ToArray();

            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                BlockTable blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                BlockTableRecord space = modelSpace;
                Entity last = null;
                Func<string, ObjectId> layer = n => layers[n];
                Func<Entity, string, Entity> add = (e, n) =>
                {
                    e.LayerId = layer(n);
                    space.AppendEntity(e);
                    return e;
                };

                foreach (string raw in File.ReadAllLines(path))
                {
                    string[] f = Fields.Split(raw);
                    if (f.Length == 0)
                    {
                        continue;
                    }
                    switch (f[0])
                    {
                        case "units":
                            db.Insunits = (UnitsValue)Enum.Parse(typeof(UnitsValue), f[1]);
                            break;
                        case "layer":
                            layers.Add(new LayerTableRecord { Name = f[1], Color = AcColor.FromRgb(byte.Parse(f[2]), byte.Parse(f[3]), byte.Parse(f[4])) });
                            break;
                        case "block":
                            space = new BlockTableRecord(f[1]);
                            blocks.Add(space);
                            break;
                        case "end":
                            space = modelSpace;
                            break;
                        case "insert":
                            space.AppendEntity(new BlockReference(xyz(f, 2), blocks[f[1]]));
                            last = null;
                            break;
                        case "solid":
                            last = add(new Solid3d(), f[1]);
                            break;
                        case "wall":
                            Autodesk.Aec.Arch.DatabaseServices.Wall wall = new Autodesk.Aec.Arch.DatabaseServices.Wall();
                            wall.Bodies.Add(new Autodesk.Aec.Modeler.Body());
                            last = add(wall, f[1]);
                            break;
                        case "face":
                            if (last is Autodesk.Aec.Arch.DatabaseServices.Wall)
                            {
                                ((Autodesk.Aec.Arch.DatabaseServices.Wall)last).Bodies[0].Faces.Add(points(f, 1));
                            }
                            else
                            {
                                last.AddFace(points(f, 1));
                            }
                            break;
                        case "3dface":
                            last = add(new Face(xyz(f, 2), xyz(f, 5), xyz(f, 8), xyz(f, 11)), f[1]);
                            break;
                        case "line":
                            last = add(new Line(xyz(f, 2), xyz(f, 5)), f[1]);
                            break;
                        case "polyline":
                            Polyline polyline = new Polyline { Closed = f[2] == "closed" };
                            foreach (Point3d p in points(f, 3))
                            {
                                polyline.AddVertex(p);
                            }
                            last = add(polyline, f[1]);
                            break;
                        case "polyface":
                            last = add(new PolyFaceMesh(), f[1]);
                            break;
                        case "vertex":
                            ((PolyFaceMesh)last).AppendVertex(new PolyFaceMeshVertex(xyz(f, 1)));
                            break;
                        case "facerec":
                            ((PolyFaceMesh)last).AppendFaceRecord(new FaceRecord(short.Parse(f[1]), short.Parse(f[2]), short.Parse(f[3]), short.Parse(f[4])));
                            break;
                        case "tin":
                            last = add(new Autodesk.Civil.DatabaseServices.TinSurface { Name = f[2], DisplayName = f[2] }, f[1]);
                            break;
                        case "tri":
                            ((Autodesk.Civil.DatabaseServices.TinSurface)last).AddTriangle(xyz(f, 1), xyz(f, 4), xyz(f, 7), false);
                            break;
                        case "light":
                            last = add(new Light { Position = xyz(f, 2), PhysicalIntensity = num(f[5]) }, f[1]);
                            break;
                        case "color":
                            last.Color = AcColor.FromRgb(byte.Parse(f[1]), byte.Parse(f[2]), byte.Parse(f[3]));
                            break;
                        default:
                            throw new InvalidDataException(path + ": unknown statement \"" + f[0] + "\"");
                    }
                }
                tr.Commit();
            }
            return doc;
        }
    }
}
