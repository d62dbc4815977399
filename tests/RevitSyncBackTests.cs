/*
 * Tests that edits sent back from the viewer are applied to a small host model: a level, a wall, a
 * desk, a light fixture, and camera and exit-sign types. SyncBack encodes each message in the
 * manager's binary layout and feeds it to the SyncBackManager singleton. It then lets the host
 * idle once so the raised external event runs the queued entries. Results are read from the
 * document, from the task dialogs the host prints to the console, and from the replies queued on
 * the communicator singleton. Some tests call Execute or TryPlaceInstance on an entry directly.
 * The constructor installs a fresh session and Dispose clears the shared state, so each test
 * starts with no entries and no replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Lighting;
using Autodesk.Revit.UI;
using Fuzor_Navisworks;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Fuzor.Tests
{
    /// <summary>
    /// The viewer's edits reach SyncBackManager as the link hands them over, and the host runs them
    /// through the sync-back external event. A session without a viewer: its replies are read from
    /// the link's queue and dropped afterwards.
    /// </summary>
    [Collection("Link")]
    public class RevitSyncBackTests : IDisposable
    {
        /// <summary>
        /// Private static session slot on FuzorTaskManager. The constructor sets it through
        /// reflection and Dispose sets it back to null.
        /// </summary>
        private static readonly FieldInfo Session = typeof(FuzorTaskManager).GetField("m_pTaskManager", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// The title feeds DocumentId, the hash every message carries so the manager can find this
        /// document.
        /// </summary>
        private readonly Document m_pDoc = new Document("Lobby.rvt", "Lobby.rvt");
        private readonly UIApplication m_pUIApp = new UIApplication(new RevitApplication());
        private readonly Wall m_pWall;
        private readonly FamilyInstance m_pDesk;
        private readonly FamilyInstance m_pLight;
        private readonly FamilySymbol m_pCamera;
        private readonly FamilySymbol m_pSign;

        /// <summary>
        /// The wall is a 30 x 0.67 x 10 box along X, so a placement at (15, 0, 7) lies on its y = 0
        /// face, halfway along and 7 up. That is the point the placement tests use.
        /// </summary>
        public RevitSyncBackTests()
        {
            Level level = m_pDoc.Add(new Level("Level 1", 0));
            m_pWall = m_pDoc.Add(new Wall(m_pDoc.Add(new WallType("Generic - 8in", WallKind.Basic))) { Level = level });
            m_pWall.Geometry.Add(Solid.Box(new XYZ(0, 0, 0), new XYZ(30, 0.67, 10), ElementId.InvalidElementId));
            m_pDesk = m_pDoc.Add(new FamilyInstance(Type("Desk", BuiltInCategory.OST_Furniture), Transform.Identity) { Level = level });
            FamilySymbol light = Type("Ceiling Light", BuiltInCategory.OST_LightingFixtures);
            // The fixture's type starts at 3000 K, 800 lm and a basic loss factor of 1. The light
            // tests compare retyped values with these and check that the original type keeps them.
            LightType.SetLight(light, new LightType(new CustomInitialColor(3000), new InitialFluxIntensity(800), new BasicLossFactor(1)));
            m_pLight = m_pDoc.Add(new FamilyInstance(light, new Transform { Origin = new XYZ(15, 10, 10) }) { Level = level });
            m_pCamera = Type("Security Camera", BuiltInCategory.OST_SecurityDevices);
            // These are the instance parameters a CCTV message fills in, so get_Parameter finds
            // them on a placed camera.
            m_pCamera.InstanceParameters.AddRange(new[] { "FOV Camera Tilt", "FOV Camera Rotation", "FOV Desired Focal Length", "Comments" });
            m_pSign = Type("Exit Sign", BuiltInCategory.OST_GenericModel);
            m_pUIApp.Application.OpenDocument(m_pDoc);
            Session.SetValue(null, new FuzorTaskManager());
            SyncBackManager.Get().m_pUIApp = m_pUIApp;
            // InvokeBacksync raises this event. Its handler runs only when SyncBack lets the host
            // idle.
            SyncBackManager.Get().m_pAutoBackSyncEvent = ExternalEvent.Create(new SyncBackEventHandler());
        }

        /// <summary>
        /// The manager and the communicator are singletons shared by every test in the collection.
        /// Entries, the UI application, the session and the queued replies are all cleared here so
        /// none leak into the next test.
        /// </summary>
        public void Dispose()
        {
            SyncBackManager.Get().m_Entries.Clear();
            SyncBackManager.Get().m_pUIApp = null;
            Session.SetValue(null, null);
            Fuzor_Civil3D.FuzorCommunicator.Instance.CancelPendingCommands();
            Fuzor_Civil3D.FuzorCommunicator.ResetInstance();
        }

        /// <summary>
        /// Makes a family in the given category with one symbol of the same name. The symbol gets a
        /// 1 x 0.2 x 0.5 box so it has geometry to place.
        /// </summary>
        private FamilySymbol Type(string name, BuiltInCategory category)
        {
            FamilySymbol symbol = m_pDoc.Add(new FamilySymbol(m_pDoc.Add(new Family(name, new Category(category, name))), name));
            symbol.Geometry.Add(Solid.Box(new XYZ(-0.5, 0, 0), new XYZ(0.5, 0.2, 0.5), ElementId.InvalidElementId));
            return symbol;
        }

        private uint DocumentId => ElementInfoTuple.GetHashCodeFromDocument(m_pDoc);

        /// <summary>
        /// Writes x, y and z, then a fourth 0.0 component. Every vector in a message takes four
        /// doubles.
        /// </summary>
        private static void Vector(BinaryWriter w, double x, double y, double z)
        {
            w.Write(x); w.Write(y); w.Write(z); w.Write(0.0);
        }

        /// <summary>
        /// Writes the UTF-8 byte count as an int32, then the bytes. BinaryWriter.Write(string)
        /// would use a 7-bit variable-length prefix instead. An empty string writes just a zero
        /// count.
        /// </summary>
        private static void Text(BinaryWriter w, string s)
        {
            w.Write(Encoding.UTF8.GetByteCount(s));
            w.Write(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// Hands the messages to the manager as the link does, then InvokeBacksync, and lets the host
        /// idle once, which runs the raised event. Returns what the host printed meanwhile.
        /// </summary>
        private string SyncBack(params Tuple<FuzorToRevit, Action<BinaryWriter>>[] messages)
        {
            // Every batch ends with an InvokeBacksync message, so the event is raised after all
            // entries are queued. For example, two messages make three Receive calls.
            foreach (Tuple<FuzorToRevit, Action<BinaryWriter>> m in messages.Concat(new[] { Message(FuzorToRevit.InvokeBacksync, w => { }) }))
            {
                MemoryStream payload = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(payload);
                // Each payload starts with the message kind as an int32, followed by the body the
                // caller writes.
                writer.Write((int)m.Item1);
                m.Item2(writer);
                SyncBackManager.Get().Receive(payload.ToArray());
            }
            // The host reports task dialogs as "host: TaskDialog ..." lines on the console. Output
            // is captured only while the event runs, and the finally block restores the console
            // even if idling throws.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                new UIControlledApplication(m_pUIApp).RaiseIdling();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static Tuple<FuzorToRevit, Action<BinaryWriter>> Message(FuzorToRevit kind, Action<BinaryWriter> body)
        {
            return Tuple.Create(kind, body);
        }

        /// <summary>
        /// LightData body: document hash, element id, then kelvin, lumens and loss as floats,
        /// followed by seven more floats all set to 1.
        /// </summary>
        private Tuple<FuzorToRevit, Action<BinaryWriter>> Light(uint elementId, float kelvin, float lumens, float loss)
        {
            return Message(FuzorToRevit.LightData, w =>
            {
                w.Write(DocumentId); w.Write(elementId); w.Write(kelvin); w.Write(lumens); w.Write(loss);
                for (int i = 0; i < 7; ++i)
                {
                    w.Write(1f);
                }
            });
        }

        /// <summary>
        /// Places the given symbol on the wall at (15, 0, 7). Both following vectors are (0, -1,
        /// 0), pointing away from the wall's y = 0 face. Then come the viewer's token, a false
        /// flag, two empty strings and another false flag.
        /// </summary>
        private Tuple<FuzorToRevit, Action<BinaryWriter>> Placement(int symbolId, ulong token)
        {
            return Message(FuzorToRevit.FamilyPlacementData, w =>
            {
                w.Write(symbolId); w.Write(DocumentId); w.Write((uint)m_pWall.Id.IntegerValue);
                Vector(w, 15, 0, 7); Vector(w, 0, -1, 0); Vector(w, 0, -1, 0);
                w.Write(token); w.Write(false); Text(w, ""); Text(w, ""); w.Write(false);
            });
        }

        /// <summary>
        /// The replies queued for the viewer.
        /// </summary>
        private static List<VelneTo.FuzorCommand> Replies()
        {
            // Reads the communicator's private pendingCommands list, which holds the replies that
            // would go to the viewer.
            return (List<VelneTo.FuzorCommand>)typeof(Fuzor_Civil3D.FuzorCommunicator).GetField("pendingCommands", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Fuzor_Civil3D.FuzorCommunicator.Instance);
        }

        private List<FamilyInstance> Instances(FamilySymbol symbol)
        {
            // Compares symbols by reference, so only instances of this exact symbol are returned.
            return new FilteredElementCollector(m_pDoc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(i => i.Symbol == symbol).ToList();
        }

        [Fact]
        public void DeletionRemovesTheElementAndReportsOneThatDoesNotExist()
        {
            // Counting first shows that exactly one element, the desk, was removed.
            int count = new FilteredElementCollector(m_pDoc).Count();
            string output = SyncBack(
                Message(FuzorToRevit.DeletionData, w => { w.Write(DocumentId); w.Write(9999u); }),
                Message(FuzorToRevit.DeletionData, w => { w.Write(DocumentId); w.Write((uint)m_pDesk.Id.IntegerValue); }));
            Assert.Null(m_pDoc.GetElement(m_pDesk.Id));
            Assert.Equal(count - 1, new FilteredElementCollector(m_pDoc).Count());
            Assert.Contains("host: TaskDialog \"Fuzor Sync Back\": Deleted In Fuzor: Cannot delete element 9999", output);
            Assert.Empty(Replies());
            // Running the event empties the manager's entry list.
            Assert.Empty(SyncBackManager.Get().m_Entries);
        }

        [Fact]
        public void CctvPlacementAddsACameraWithItsFieldOfView()
        {
            // CCTV body: a zero uint, the document hash, a zero ulong and the position (2, 18, 9).
            // Then three floats, which the asserts below show become focal length 0.013, tilt
            // -0.35 and rotation 0.785. Then the camera symbol id, a uint 3, and the comment text.
            string output = SyncBack(Message(FuzorToRevit.CctvData, w =>
            {
                w.Write(0u); w.Write(DocumentId); w.Write(0ul); Vector(w, 2, 18, 9);
                w.Write(0.013f); w.Write(-0.35f); w.Write(0.785f); w.Write(m_pCamera.Id.IntegerValue); w.Write(3u); Text(w, "Entrance camera");
            }));
            FamilyInstance camera = Instances(m_pCamera).Single();
            Assert.True(camera.GetTransform().Origin.IsAlmostEqualTo(new XYZ(2, 18, 9), 1e-9));
            // The camera symbol is activated when the camera is placed.
            Assert.True(m_pCamera.IsActive);
            Assert.Equal(-0.35, camera.get_Parameter("FOV Camera Tilt").AsDouble(), 6);
            Assert.Equal(0.785, camera.get_Parameter("FOV Camera Rotation").AsDouble(), 6);
            Assert.Equal(0.013, camera.get_Parameter("FOV Desired Focal Length").AsDouble(), 6);
            Assert.Equal("Entrance camera", camera.get_Parameter("Comments").AsString());
            Assert.DoesNotContain("TaskDialog", output);
            // The viewer drops its own camera, now that the model has one.
            Assert.Equal(new[] { "FuzorDeleteCCTVTask" }, Replies().Select(c => c.GetType().Name));
        }

        [Fact]
        public void LightAdjustmentRetypesTheLightToADuplicatedType()
        {
            FamilySymbol original = m_pLight.Symbol;
            // The entry for a missing light closes its transaction, so the next one can open its own.
            string output = SyncBack(Light(9999, 4000, 1500, 0.9f), Light((uint)m_pLight.Id.IntegerValue, 4000, 1500, 0.9f));
            Assert.Contains("host: TaskDialog \"Fuzor Sync Back\": Light Adjustment: Cannot Find Light In The File", output);
            Assert.Equal("Ceiling Light - Fuzor - 4000 K - 1500lm - 0.9", m_pLight.Symbol.Name);
            Assert.Same(original.Family, m_pLight.Symbol.Family);
            LightType retyped = LightType.GetLightType(m_pDoc, m_pLight.GetTypeId());
            Assert.Equal(4000, retyped.GetInitialColor().TemperatureValue, 3);
            Assert.Equal(1500, retyped.GetInitialIntensity().InitialIntensityValue, 3);
            Assert.Equal(0.9, ((BasicLossFactor)retyped.GetLossFactor()).LossFactor, 6);
            // The original type is left at 3000 K and 800 lm, so other fixtures of that type do
            // not change.
            LightType kept = LightType.GetLightType(m_pDoc, original.Id);
            Assert.Equal(3000, kept.GetInitialColor().TemperatureValue);
            Assert.Equal(800, kept.GetInitialIntensity().InitialIntensityValue);
            Assert.Empty(Replies());
        }

        [Fact]
        public void LightAdjustmentSetsEachAdvancedLossFactorAndReportsATypeItCannotSetUp()
        {
            FamilySymbol original = m_pLight.Symbol;
            // Counting symbols shows that the duplicated type is not kept after the host refuses
            // its loss factor.
            int types = new FilteredElementCollector(m_pDoc).OfClass(typeof(FamilySymbol)).Count();
            // The host refuses the loss factor once the type is duplicated: nothing is kept.
            Assert.Equal("Invalid Light Type, this lighting fixture does not have completed lighting information",
                new LightingSyncBackEntry { m_dwElementId = (uint)m_pLight.Id.IntegerValue, m_fColorTemperature = 3000, m_fIntensity = 800, m_fLossFactor = 1.5f }.Execute());
            Assert.Same(original, m_pLight.Symbol);
            Assert.Equal(types, new FilteredElementCollector(m_pDoc).OfClass(typeof(FamilySymbol)).Count());

            // Two adjustments that differ only in an advanced loss factor each get a type of their own.
            LightType.SetLight(original, new LightType(new CustomInitialColor(3000), new InitialFluxIntensity(800), new AdvancedLossFactor(1, 1, 1, 1, 1, 1, 1)));
            foreach (float ballast in new[] { 0.9f, 0.8f })
            {
                Assert.Null(new LightingSyncBackEntry { m_dwElementId = (uint)m_pLight.Id.IntegerValue, m_fColorTemperature = 3000, m_fIntensity = 800, m_fBallastLossFactor = ballast }.Execute());
                Assert.Equal(ballast, ((AdvancedLossFactor)LightType.GetLightTypeFromInstance(m_pDoc, m_pLight.Id).GetLossFactor()).BallastLossFactor, 6);
            }
        }

        [Fact]
        public void FamilyPlacementPutsTheInstanceOnTheWallAndAnnotatesOneItCannotPlace()
        {
            // Token 77 places the exit sign on the wall. Token 78 names symbol 9999, which the
            // document does not have, so it fails with the dialog checked below.
            string output = SyncBack(Placement(m_pSign.Id.IntegerValue, 77), Placement(9999, 78));
            FamilyInstance sign = Instances(m_pSign).Single();
            Assert.True(sign.GetTransform().Origin.IsAlmostEqualTo(new XYZ(15, 0, 7), 1e-9));
            // The sign's Y axis takes the message's facing (0, -1, 0).
            Assert.True(sign.GetTransform().BasisY.IsAlmostEqualTo(new XYZ(0, -1, 0), 1e-9));
            Assert.Same(m_pWall, sign.Host);
            Assert.Contains("host: TaskDialog \"Fuzor Sync Back\": Family Placement: Failed loading family - Placement appears from another linked file!", output);
            // The viewer's object 77 is now the new element and its mesh goes; object 78 gets a note.
            Assert.Equal(new[] { "FuzorBackSyncAssociatedWithOriginalFuzorGO 77", "FuzorMeshDeleteTask 0", "FuzorAnnotationTask 78" },
                Replies().Select(c => c.GetType().Name + " " + c.mObjectId));
            // The mesh-delete reply carries the viewer token 77 in its queue, not in its object
            // id.
            Assert.Equal(new ulong[] { 77 }, ((FuzorMeshDeleteTask)Replies()[1]).m_pDeletedMeshQueue);
        }

        [Fact]
        public void LightIntensitiesCompareInLumens()
        {
            FamilySymbol symbol = m_pLight.Symbol;
            // Illuminance at a distance in feet gives lux x (0.3048 d)^2 x pi; luminous intensity is
            // multiplied by pi; wattage and flux give their lumens.
            InitialIntensity[] intensities = { new InitialIlluminanceIntensity(10, 100), new InitialLuminousIntensity(100), new InitialWattageIntensity(80, 10), new InitialFluxIntensity(700) };
            // 10 ft is 3.048 m, so 100 lux at 10 ft gives 100 x 3.048^2 x pi, about 2918.6 lm. 100
            // cd gives 100 x pi, about 314.2 lm. 80 W at 10 lm/W gives 800 lm. The flux case is
            // 700 lm.
            double[] lumens = { 100 * Math.Pow(3.048, 2) * Math.PI, 100 * Math.PI, 800, 700 };
            for (int i = 0; i < intensities.Length; ++i)
            {
                LightType.SetLight(symbol, new LightType(new CustomInitialColor(3000), intensities[i], new BasicLossFactor(1)));
                foreach (double offset in new[] { 0.9, 2 })
                {
                    // The fixture is reset to the tested type before each run, because the
                    // previous offset may have retyped it.
                    m_pLight.ChangeTypeId(symbol.Id);
                    LightingSyncBackEntry entry = new LightingSyncBackEntry { m_dwElementId = (uint)m_pLight.Id.IntegerValue, m_fColorTemperature = 3000, m_fIntensity = (float)(lumens[i] + offset) };
                    Assert.Null(entry.Execute());
                    // Within a lumen the light is left as it is; past it, it is retyped.
                    Assert.Equal(offset > 1, m_pLight.Symbol != symbol);
                }
            }
            // The wattage type keeps its efficacy: the duplicate gets the watts that give the lumens.
            Assert.Equal(802, LightType.GetLightType(m_pDoc, symbol.Family.Symbols.Single(s => s.Name == "Ceiling Light - Fuzor - 3000 K - 802lm - 1").Id).GetInitialIntensity().InitialIntensityValue, 3);
        }

        [Fact]
        public void PlacementTurnsTheForwardAxisToTheFacing()
        {
            // The facings cover both X directions, -Y, and the diagonal (0.6, -0.8, 0). Each is
            // run unmirrored and mirrored.
            foreach (XYZ facing in new[] { new XYZ(1, 0, 0), new XYZ(-1, 0, 0), new XYZ(0, -1, 0), new XYZ(0.6, -0.8, 0) })
            {
                foreach (bool mirrored in new[] { false, true })
                {
                    FamilyInstance instance = m_pDoc.Create.NewFamilyInstance(XYZ.Zero, m_pSign, m_pWall, null, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    FamilyPlacementSyncBackEntry entry = new FamilyPlacementSyncBackEntry { m_dwRevitSymbolId = m_pSign.Id.IntegerValue, m_vObjPos = new XYZ(15, 0, 7), m_vObjFacing = facing, m_bIsMirrored = mirrored };
                    Assert.Null(entry.TryPlaceInstance(ref instance, false));
                    Assert.True(instance.GetTransform().Origin.IsAlmostEqualTo(new XYZ(15, 0, 7), 1e-9));
                    // A mirrored family faces against its Y axis.
                    Assert.True(instance.GetTransform().BasisY.IsAlmostEqualTo(mirrored ? -facing : facing, 1e-6), facing + " " + mirrored);
                    Assert.True(SyncBackCommand.CoordinationReview(instance, entry.m_vObjPos, facing, mirrored));
                }
            }
            // Without rotation only the position changes.
            FamilyInstance unturned = m_pDoc.Create.NewFamilyInstance(XYZ.Zero, m_pSign, m_pWall, null, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            // Passing true skips rotation: the facing (1, 0, 0) is ignored, BasisY stays (0, 1,
            // 0), and only the origin moves to (1, 2, 3).
            new FamilyPlacementSyncBackEntry { m_vObjPos = new XYZ(1, 2, 3), m_vObjFacing = new XYZ(1, 0, 0) }.TryPlaceInstance(ref unturned, true);
            Assert.True(unturned.GetTransform().BasisY.IsAlmostEqualTo(XYZ.BasisY, 1e-9));
            Assert.True(unturned.GetTransform().Origin.IsAlmostEqualTo(new XYZ(1, 2, 3), 1e-9));
        }

        [Fact]
        public void CoordinationReviewAllowsATenthOfAFootAndAHundredthOfARadian()
        {
            FamilyInstance instance = m_pDoc.Create.NewFamilyInstance(new XYZ(1, 1, 0), m_pSign, null, null, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            // turned(a) is BasisY rotated by a radians about Z; turned(0) is (0, 1, 0).
            Func<double, XYZ> turned = a => new XYZ(-Math.Sin(a), Math.Cos(a), 0);
            // The instance is at (1, 1, 0). An offset of 0.09 ft passes and 0.11 ft fails. A turn
            // of 0.009 rad passes and 0.011 rad fails. A mirrored instance expects its axis turned
            // by pi.
            Assert.True(SyncBackCommand.CoordinationReview(instance, new XYZ(1.09, 1, 0), null, false));
            Assert.False(SyncBackCommand.CoordinationReview(instance, new XYZ(1, 1.11, 0), null, false));
            Assert.True(SyncBackCommand.CoordinationReview(instance, new XYZ(1, 1, 0), turned(0.009), false));
            Assert.False(SyncBackCommand.CoordinationReview(instance, new XYZ(1, 1, 0), turned(0.011), false));
            Assert.True(SyncBackCommand.CoordinationReview(instance, new XYZ(1, 1, 0), turned(Math.PI), true));
            // A camera entry for one the model has already places none: the review fails, it does not throw.
            Assert.False(SyncBackCommand.CoordinationReview(null, new XYZ(1, 1, 0), null, false));
        }
    }
}
