// Stand-in for the host's civil and architectural object APIs (Autodesk.Civil.DatabaseServices,
// Autodesk.Aec.*): TIN surfaces made of triangles, walls, slabs and railings made of bodies (planar
// faces), layout curves, and the named styles these objects refer to. A host example fills them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public abstract class Surface : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public ObjectId StyleId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Stand-in: filled triangle by triangle; hidden triangles (outside the boundary) are left out of
    /// GetTriangles(false).
    /// </summary>
    public class TinSurface : Surface
    {
        private readonly List<TinSurfaceTriangle> m_Triangles = new List<TinSurfaceTriangle>();

        public void AddTriangle(Point3d a, Point3d b, Point3d c, bool hidden)
        {
            m_Triangles.Add(new TinSurfaceTriangle(a, b, c, hidden));
        }

        public IEnumerable<TinSurfaceTriangle> GetTriangles(bool includeHiddenTriangles)
        {
            return m_Triangles.Where(t => includeHiddenTriangles || !t.m_bHidden).ToList();
        }

        protected internal override IEnumerable<Point3d> Points
        {
            get { return m_Triangles.SelectMany(t => new[] { t.Vertex1.Location, t.Vertex2.Location, t.Vertex3.Location }); }
        }
    }

    public class TinSurfaceTriangle
    {
        internal readonly bool m_bHidden;

        internal TinSurfaceTriangle(Point3d a, Point3d b, Point3d c, bool hidden)
        {
            Vertex1 = new TinSurfaceVertex(a);
            Vertex2 = new TinSurfaceVertex(b);
            Vertex3 = new TinSurfaceVertex(c);
            m_bHidden = hidden;
        }

        public TinSurfaceVertex Vertex1 { get; private set; }
        public TinSurfaceVertex Vertex2 { get; private set; }
        public TinSurfaceVertex Vertex3 { get; private set; }
    }

    public class TinSurfaceVertex
    {
        internal TinSurfaceVertex(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; private set; }
    }
}

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class StyleBase : DBObject
    {
        public string Name { get; set; }
    }
}

namespace Autodesk.Aec.Modeler
{
    /// <summary>
    /// Stand-in: a body is its planar faces, each a list of corners in order.
    /// </summary>
    public class Body
    {
        public List<Point3d[]> Faces { get; } = new List<Point3d[]>();
    }

    public class BodyCollection : IEnumerable
    {
        private readonly List<Body> m_Bodies = new List<Body>();

        public void Add(Body body)
        {
            m_Bodies.Add(body);
        }

        public IEnumerator GetEnumerator()
        {
            return m_Bodies.GetEnumerator();
        }
    }
}

namespace Autodesk.Aec.Geometry
{
    /// <summary>
    /// Only here so that the namespace exists for the plug-in's using directives.
    /// </summary>
    public class Profile
    {
    }
}

namespace Autodesk.Aec.DatabaseServices
{
    public class Entity : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public ObjectId StyleId { get; set; }
    }

    /// <summary>
    /// A named record, such as an object's style.
    /// </summary>
    public class DictionaryRecord : DBObject
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Stand-in: a layout curve along the given points.
    /// </summary>
    public class LayoutTool : Entity
    {
        private readonly Point3dCollection m_Path;

        public LayoutTool(Point3dCollection path)
        {
            m_Path = path;
        }

        public Curve3d GetGeCurve()
        {
            return new PolylineCurve3d(m_Path);
        }

        protected internal override IEnumerable<Point3d> Points
        {
            get { return m_Path; }
        }
    }
}

namespace Autodesk.Aec.Arch.DatabaseServices
{
    using Autodesk.Aec.Modeler;

    /// <summary>
    /// Stand-in: the bodies of an object are given in its own coordinates.
    /// </summary>
    public abstract class BodiedEntity : Autodesk.Aec.DatabaseServices.Entity
    {
        public List<Body> Bodies { get; } = new List<Body>();

        protected internal override IEnumerable<Point3d> Points
        {
            get { return Bodies.SelectMany(b => b.Faces.SelectMany(f => f)); }
        }
    }

    public class Wall : BodiedEntity
    {
        public void GetComponentBodies(ref BodyCollection bodies, bool a, bool b, bool c, bool d, bool e, bool f, bool g)
        {
            foreach (Body body in Bodies)
            {
                bodies.Add(body);
            }
        }
    }

    public class Slab : BodiedEntity
    {
        public BodyCollection GetComponentBodies(bool a, bool b, bool c, bool d)
        {
            BodyCollection bodies = new BodyCollection();
            foreach (Body body in Bodies)
            {
                bodies.Add(body);
            }
            return bodies;
        }
    }

    /// <summary>
    /// A body placed by its own coordinate system (Ecs) in the railing's.
    /// </summary>
    public class Baluster
    {
        public Baluster(Body body, Matrix3d ecs)
        {
            Body = body;
            Ecs = ecs;
        }

        public Body Body { get; private set; }
        public Matrix3d Ecs { get; private set; }
    }

    public class RailingPost : Baluster
    {
        public RailingPost(Body body, Matrix3d ecs) : base(body, ecs)
        {
        }
    }

    /// <summary>
    /// A rail: its segments' bodies in the railing's coordinates.
    /// </summary>
    public class RailingComponent
    {
        private readonly Body[] m_Segments;

        public RailingComponent(params Body[] segments)
        {
            m_Segments = segments;
        }

        public int SegmentsCount
        {
            get { return m_Segments.Length; }
        }

        public Body BodySegment(int index)
        {
            return m_Segments[index];
        }
    }

    /// <summary>
    /// Stand-in: the host example fills the lists.
    /// </summary>
    public class Railing : Autodesk.Aec.DatabaseServices.Entity
    {
        public List<Baluster> Balusters { get; } = new List<Baluster>();
        public List<RailingPost> Posts { get; } = new List<RailingPost>();
        public List<RailingPost> SubPosts { get; } = new List<RailingPost>();
        public List<RailingPost> MainPosts { get; } = new List<RailingPost>();
        public List<RailingComponent> LowerRails { get; } = new List<RailingComponent>();
        public List<RailingComponent> Guardrails { get; } = new List<RailingComponent>();
        public List<RailingComponent> Handrails { get; } = new List<RailingComponent>();

        public int BalusterCount { get { return Balusters.Count; } }
        public int PostCount { get { return Posts.Count; } }
        public int SubPostCount { get { return SubPosts.Count; } }
        public int MainPostCount { get { return MainPosts.Count; } }
        public int LowerRailCount { get { return LowerRails.Count; } }
        public int GuardrailCount { get { return Guardrails.Count; } }
        public int HandrailCount { get { return Handrails.Count; } }

        public Baluster BalusterAt(int index) { return Balusters[index]; }
        public RailingPost PostAt(int index) { return Posts[index]; }
        public RailingPost SubPostAt(int index) { return SubPosts[index]; }
        public RailingPost MainPostAt(int index) { return MainPosts[index]; }
        public RailingComponent LowerRailAt(int index) { return LowerRails[index]; }
        public RailingComponent GuardrailAt(int index) { return Guardrails[index]; }
        public RailingComponent HandrailAt(int index) { return Handrails[index]; }

        protected internal override IEnumerable<Point3d> Points
        {
            get
            {
                IEnumerable<Baluster> placed = Balusters.Concat(Posts).Concat(SubPosts).Concat(MainPosts);
                IEnumerable<Body> rails = LowerRails.Concat(Guardrails).Concat(Handrails).SelectMany(r => Enumerable.Range(0, r.SegmentsCount).Select(r.BodySegment));
                return placed.SelectMany(p => p.Body.Faces.SelectMany(f => f).Select(q => q.TransformBy(p.Ecs)))
                    .Concat(rails.SelectMany(b => b.Faces.SelectMany(f => f)));
            }
        }
    }
}
