using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Navisworks.Api;
using VelneTo;

namespace Fuzor_Navisworks
{
    // The messages of a sync besides the model and material ones. Each body is what SerializeTo
    // writes after the envelope (header name, version 0, object id 0 unless stated); strings are
    // int32 byte count + UTF-8.

    /// <summary>
    /// "VERSION": int32 protocol version.
    /// </summary>
    class VersionCommand : FuzorCommand
    {
        public const int c_dwProtocolVersion = 1;

        public VersionCommand() : base("VERSION", 0)
        {
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
            writer.Write(c_dwProtocolVersion);
        }
    }

    /// <summary>
    /// "PREPROCESSING": the plug-in is gathering the document; empty body.
    /// </summary>
    class PreprocessingCommand : FuzorCommand
    {
        public PreprocessingCommand() : base("PREPROCESSING", 0)
        {
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
        }
    }

    /// <summary>
    /// One document of a DocumentOpenCommand: its name and its axes + offset matrix in document units.
    /// </summary>
    class FuzorDocumentData
    {
        public string m_sFileName;
        public Matrix m_DocMatrix;

        public FuzorDocumentData(string fileName, Matrix docMatrix)
        {
            m_sFileName = fileName;
            m_DocMatrix = docMatrix;
        }
    }

    /// <summary>
    /// "DOCUMENTOPEN": int32 n, then n x (string fileName, Matrix docMatrix).
    /// </summary>
    class DocumentOpenCommand : FuzorCommand
    {
        private List<FuzorDocumentData> m_Documents = new List<FuzorDocumentData>();

        public DocumentOpenCommand() : base("DOCUMENTOPEN", 0)
        {
        }

        public void AddDocument(FuzorDocumentData document)
        {
            m_Documents.Add(document);
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
            writer.Write(m_Documents.Count);
            foreach (FuzorDocumentData document in m_Documents)
            {
                SerializeString(document.m_sFileName, Encoding.UTF8, writer);
                document.m_DocMatrix.SerializeTo(writer);
            }
        }
    }

    /// <summary>
    /// "BOOKMARK": Vector, the world offset in document units that every model matrix subtracts.
    /// </summary>
    class BookmarkCommand : FuzorCommand
    {
        private Vector m_vOffset;

        public BookmarkCommand(Vector offset) : base("BOOKMARK", 0)
        {
            m_vOffset = offset;
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
            m_vOffset.SerializeTo(writer);
        }
    }

    /// <summary>
    /// "NORTHANGLE": float64 angle.
    /// </summary>
    class NorthAngleCommand : FuzorCommand
    {
        private double m_dfAngle;

        public NorthAngleCommand(double angle) : base("NORTHANGLE", 0)
        {
            m_dfAngle = angle;
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
            writer.Write(m_dfAngle);
        }
    }

    /// <summary>
    /// One perspective saved viewpoint. Position is in document units minus the bookmark offset, as
    /// the model matrices are; direction and up are unit vectors of the camera's -Z and +Y axes;
    /// the field of view is the viewpoint's vertical one, in radians.
    /// </summary>
    class FuzorSavedView
    {
        public string m_sName;
        public string m_sGuid;
        public Vector m_vPosition;
        public Vector m_vDirection;
        public Vector m_vUp;
        public double m_dfFieldOfView;

        public FuzorSavedView(SavedViewpoint savedViewpoint)
        {
            Viewpoint viewpoint = savedViewpoint.Viewpoint;

            m_sName = savedViewpoint.DisplayName;
            m_sGuid = savedViewpoint.Guid.ToString();

            Point3D position = viewpoint.Position;
            m_vPosition = new Vector(position.X - FuzorPlugin.mBookmarkOffset.x,
                                     position.Y - FuzorPlugin.mBookmarkOffset.y,
                                     position.Z - FuzorPlugin.mBookmarkOffset.z, 1.0);

            Rotation3D rotation = viewpoint.Rotation;
            m_vDirection = Rotate(rotation, new Vector(0, 0, -1, 0));
            m_vUp = Rotate(rotation, new Vector(0, 1, 0, 0));

            m_dfFieldOfView = viewpoint.HeightField;
        }

        /// <summary>
        /// v turned by the unit quaternion (A, B, C, D): v + 2D(q x v) + q x 2(q x v), q = (A, B, C).
        /// </summary>
        private static Vector Rotate(Rotation3D rotation, Vector v)
        {
            Vector q = new Vector(rotation.A, rotation.B, rotation.C, 0);
            Vector t = Vector.Scale(Vector.Cross(q, v), 2.0);
            return Vector.Add(Vector.Add(v, Vector.Scale(t, rotation.D)), Vector.Cross(q, t));
        }
    }

    /// <summary>
    /// "SAVEDVIEWS": int32 n, then n x (string name, string guid, Vector position, Vector direction,
    /// Vector up, float64 field of view).
    /// </summary>
    class FuzorSavedViewCommand : FuzorCommand
    {
        public List<FuzorSavedView> m_SavedViews = new List<FuzorSavedView>();

        public FuzorSavedViewCommand() : base("SAVEDVIEWS", 0)
        {
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
            writer.Write(m_SavedViews.Count);
            foreach (FuzorSavedView savedView in m_SavedViews)
            {
                SerializeString(savedView.m_sName, Encoding.UTF8, writer);
                SerializeString(savedView.m_sGuid, Encoding.UTF8, writer);
                savedView.m_vPosition.SerializeTo(writer);
                savedView.m_vDirection.SerializeTo(writer);
                savedView.m_vUp.SerializeTo(writer);
                writer.Write(savedView.m_dfFieldOfView);
            }
        }
    }

    /// <summary>
    /// "SECTIONBOX": Matrix; rows 0-2 are the half-extent axes, row 3 the box centre.
    /// </summary>
    class SectionBoxCommand : FuzorCommand
    {
        private Matrix m_Transform;

        public SectionBoxCommand(Matrix transform) : base("SECTIONBOX", 0)
        {
            m_Transform = transform;
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
            m_Transform.SerializeTo(writer);
        }
    }

    /// <summary>
    /// "STARTSYNC": int32 number of geometry messages to come.
    /// </summary>
    class StartSyncCommand : FuzorCommand
    {
        private int m_dwCount;

        public StartSyncCommand(int count) : base("STARTSYNC", 0)
        {
            m_dwCount = count;
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
            writer.Write(m_dwCount);
        }
    }

    /// <summary>
    /// "STOPSYNC": empty body.
    /// </summary>
    class StopSyncCommand : FuzorCommand
    {
        public StopSyncCommand() : base("STOPSYNC", 0)
        {
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
        }
    }

    /// <summary>
    /// "SAVEREADY": bool, false after the geometry and true just before the link closes.
    /// </summary>
    class SaveReadyCommand : FuzorCommand
    {
        private bool m_bFinal;

        public SaveReadyCommand(bool final) : base("SAVEREADY", 0)
        {
            m_bFinal = final;
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
            writer.Write(m_bFinal);
        }
    }

    /// <summary>
    /// "SAVECLOSE": string path of the cache file the viewer writes before it closes (batch sync).
    /// </summary>
    class SaveCloseCommand : FuzorCommand
    {
        private string m_sCachePath;

        public SaveCloseCommand(string cachePath) : base("SAVECLOSE", 0)
        {
            m_sCachePath = cachePath;
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
            SerializeString(m_sCachePath, Encoding.UTF8, writer);
        }
    }

    /// <summary>
    /// "POINTCLOUDSTART": envelope object id = the cloud's object id; body uint64 symbol id.
    /// </summary>
    class PointCloudStartCommand : FuzorCommand
    {
        private ulong m_qwSymbolId;

        public PointCloudStartCommand(ulong objectId, ulong symbolId) : base("POINTCLOUDSTART", 0)
        {
            mObjectId = objectId;
            m_qwSymbolId = symbolId;
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
            writer.Write(m_qwSymbolId);
        }
    }

    /// <summary>
    /// "POINTCLOUDEND": same shape as POINTCLOUDSTART.
    /// </summary>
    class PointCloudEndCommand : FuzorCommand
    {
        private ulong m_qwSymbolId;

        public PointCloudEndCommand(ulong objectId, ulong symbolId) : base("POINTCLOUDEND", 0)
        {
            mObjectId = objectId;
            m_qwSymbolId = symbolId;
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
            writer.Write(m_qwSymbolId);
        }
    }

    /// <summary>
    /// Name and object id of one selection tree entry.
    /// </summary>
    class FuzorSelectionTreeNode
    {
        public string m_sDisplayName;
        public ulong m_qwObjectId;
        public int m_dwNodeKind;

        /// <summary>
        /// An in-between path node of a split (the caller passes 1): the ')' that closes the split
        /// entry after it closes it too.
        /// </summary>
        public FuzorSelectionTreeNode(DocumentNode node, int nodeKind)
        {
            m_sDisplayName = node.DisplayName;
            m_qwObjectId = node.m_qwFuzorObjectId;
            m_dwNodeKind = nodeKind;
        }

        /// <summary>
        /// A node, or with splitOverride one split part of it, named and numbered by the split.
        /// </summary>
        public FuzorSelectionTreeNode(DocumentNode node, SubListSelTree splitOverride)
        {
            if (splitOverride != null)
            {
                m_sDisplayName = splitOverride.SubListDisplayName;
                m_qwObjectId = splitOverride.m_qwFuzorObjectId;
            }
            else
            {
                m_sDisplayName = node.DisplayName;
                m_qwObjectId = node.m_qwFuzorObjectId;
            }
        }
    }

    /// <summary>
    /// One entry of the pre-order selection tree list: a node (m_cMarker '\0'), or ')' with no node,
    /// which closes the last open node.
    /// </summary>
    class FuzorSelectionSerializeNode
    {
        public FuzorSelectionTreeNode m_Node;
        public char m_cMarker;
    }

    /// <summary>
    /// "SELECTIONTREE": uint32 document id; int32 n; n x (uint8 marker: 0 = a node, 1 = an in-between
    /// path node of a split part, each followed by uint64 object id and string name; ')' = closes the
    /// last open node, and the path nodes opened just before it).
    /// </summary>
    class FuzorSelectionTreeCommand : FuzorCommand
    {
        private List<FuzorSelectionSerializeNode> m_List;
        private uint m_dwDocumentId;

        public FuzorSelectionTreeCommand(List<FuzorSelectionSerializeNode> list, uint documentId) : base("SELECTIONTREE", 0)
        {
            m_List = list;
            m_dwDocumentId = documentId;
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
            writer.Write(m_dwDocumentId);
            writer.Write(m_List.Count);
            foreach (FuzorSelectionSerializeNode entry in m_List)
            {
                if (entry.m_cMarker == '\0')
                {
                    writer.Write((byte)entry.m_Node.m_dwNodeKind);
                    writer.Write(entry.m_Node.m_qwObjectId);
                    SerializeString(entry.m_Node.m_sDisplayName, Encoding.UTF8, writer);
                }
                else
                {
                    writer.Write((byte)entry.m_cMarker);
                }
            }
        }
    }
}
