using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using ConnectState = Fuzor_Navisworks.ConnectState;

namespace Fuzor_Civil3D
{
    /// <summary>
    /// The LaunchFuzor command, which the ribbon's "Launch Fuzor" button sends: it exports the
    /// active drawing to the viewer.
    /// </summary>
    public partial class FuzorPlugin
    {
        /// <summary>
        /// Starts the viewer when no process "fuzor" runs, connects, and sends a mesh with its
        /// materials for each entity of model space (the entities of block references too, placed by
        /// the references' transforms), then the lights, and closes the link. The drawing is only
        /// read.
        /// </summary>
        [CommandMethod("LaunchFuzor")]
        public void LaunchFuzor()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            FuzorCommunicator comm = FuzorCommunicator.Instance;
            if (doc == null || comm.mConnectState != ConnectState.NotConnected)
            {
                return;
            }

            try
            {
                if (!IsFuzorRunning())
                {
                    StartFuzor();
                }
            }
            catch (NoFuzorLaunchException)
            {
                System.Windows.Forms.MessageBox.Show("Could not find Fuzor installation!");
                return;
            }

            // A viewer that was just started may not listen yet: retry once a second, 30 times.
            comm.ConnectToFuzor();
            int nRetryCount = 0;
            while (comm.mConnectState != ConnectState.Connected)
            {
                comm.Update(true);
                DoEvents();
                if (comm.mConnectState != ConnectState.ConnectFailed)
                {
                    Thread.Sleep(16);
                }
                else if (++nRetryCount > 30)
                {
                    System.Windows.Forms.MessageBox.Show("Failed to connect to Fuzor!\n" + comm.mLastMessage);
                    comm.Close(false, null);
                    return;
                }
                else
                {
                    Thread.Sleep(1000);
                    comm.ConnectToFuzor();
                }
            }

            FuzorModelCommand.Reset();
            BIMParameter.sStringHashes.Clear();
            mDocumentId = FuzorMath.UTF8StringHash32(doc.Name);
            FuzorMath.SetUnit(FuzorMath.ToUnits(doc.Database.Insunits));

            // The nodes read their entities while their commands are built, so the transaction stays
            // open until then.
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                LightManager lights = new LightManager();
                foreach (GeometryNode node in CollectNodes(doc, tr, lights))
                {
                    node.Build();
                    new FuzorModelCommand(node, this, true).Send();
                    comm.Update(false);
                }
                lights.SendData();
                tr.Commit();
            }

            while (comm.HasPendingCommands() && comm.mConnectState == ConnectState.Connected)
            {
                Thread.Sleep(16);
                comm.Update(true);
                DoEvents();
            }
            comm.Close(true, null);
        }

        /// <summary>
        /// Fills mLayerTableLookup from the drawing's layers and returns a node for each entity of
        /// model space that gives geometry; lights go to lights.
        /// </summary>
        internal static List<GeometryNode> CollectNodes(Document doc, Transaction tr, LightManager lights)
        {
            Database db = doc.Database;
            mLayerTableLookup.Clear();
            foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
            {
                LayerTableRecord layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                FuzorLayerInfo info = new FuzorLayerInfo();
                info.mLayerName = layer.Name;
                info.SetLayerColor(layer.Color.ColorValue);
                mLayerTableLookup[id] = info;
            }

            BlockTable blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            List<GeometryNode> nodes = new List<GeometryNode>();
            AddNodes((BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead), Matrix3d.Identity, doc, tr, lights, nodes);
            return nodes;
        }

        /// <summary>
        /// One node for each entity of the block, which sends transform as its offset; a block
        /// reference adds the nodes of its block, its transform applied first. A civil surface takes
        /// no transform.
        /// </summary>
        private static void AddNodes(BlockTableRecord block, Matrix3d transform, Document doc, Transaction tr, LightManager lights, List<GeometryNode> nodes)
        {
            foreach (ObjectId id in block)
            {
                Entity entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                GeometryNode node = null;
                if (entity is BlockReference)
                {
                    BlockReference reference = (BlockReference)entity;
                    AddNodes((BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead), reference.BlockTransform.PreMultiplyBy(transform), doc, tr, lights, nodes);
                }
                else if (entity is Light)
                {
                    lights.AddEntry((Light)entity, transform);
                }
                else if (entity is Autodesk.Civil.DatabaseServices.Surface)
                {
                    CivSurfaceGeometryNode surfaceNode = new CivSurfaceGeometryNode();
                    surfaceNode.AddSurface((Autodesk.Civil.DatabaseServices.Surface)entity);
                    node = surfaceNode;
                }
                else if (entity is Autodesk.Aec.DatabaseServices.Entity)
                {
                    AECBaseGeometryNode aecNode = new AECBaseGeometryNode();
                    aecNode.AddGeometry((Autodesk.Aec.DatabaseServices.Entity)entity, transform);
                    node = aecNode.m_Fragments.Count > 0 ? aecNode : null;
                }
                else if (entity is PolyFaceMesh)
                {
                    PolyFaceGeometryNode meshNode = new PolyFaceGeometryNode();
                    meshNode.AddPolyFaceMesh((PolyFaceMesh)entity, transform);
                    node = meshNode;
                }
                else
                {
                    BaseAutocadGeometryNode entityNode = NewEntityNode(entity);
                    if (entityNode != null)
                    {
                        entityNode.AddGeometry(entity, transform);
                        node = entityNode;
                    }
                }

                if (node != null)
                {
                    node.m_ObjectId = id;
                    node.mActiveDoc = doc;
                    nodes.Add(node);
                }
            }
        }

        /// <summary>
        /// The node for an AutoCAD entity by its type, else a generic one when a Brep can be made of
        /// it; null for an entity with no faces (such as text).
        /// </summary>
        private static BaseAutocadGeometryNode NewEntityNode(Entity entity)
        {
            if (entity is Solid3d)
            {
                return new Solid3dGeometryNode();
            }
            if (entity is Autodesk.AutoCAD.DatabaseServices.Surface)
            {
                return new SurfaceGeometry();
            }
            if (entity is Face)
            {
                return new FaceEntity();
            }
            if (entity is Line)
            {
                return new FzLineEntity();
            }
            if (entity is Polyline)
            {
                return new PolyLineEntity();
            }
            try
            {
                using (new Brep(entity))
                {
                }
                return new GenericBrepEntity();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool IsFuzorRunning()
        {
            return Process.GetProcessesByName("fuzor").Length > 0;
        }

        /// <summary>
        /// Starts Fuzor.exe from the InstallLocation of the first viewer product key that starts it;
        /// throws NoFuzorLaunchException when none does.
        /// </summary>
        private static void StartFuzor()
        {
            foreach (string key in Fuzor_Navisworks.FuzorLaunchForm.fuzorRegistryEntries)
            {
                try
                {
                    if (Process.Start((string)Registry.GetValue(key, "InstallLocation", "") + "Fuzor.exe") != null)
                    {
                        return;
                    }
                }
                catch (System.Exception)
                {
                }
            }
            throw new NoFuzorLaunchException();
        }
    }
}
