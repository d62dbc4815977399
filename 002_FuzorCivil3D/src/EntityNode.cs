/*
 * Ties one drawing entity to the document it belongs to, so later steps can reach the entity
 * through its ObjectId in that document.
 */
using System;
using System.Security.Cryptography;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using uint32 = System.UInt32;
using int32 = System.Int32;
using uint16 = System.UInt16;

namespace Fuzor_Civil3D
{
    public class EntityNode
    {
        public Document mActiveDoc;
        public ObjectId m_ObjectId;
    }
}
