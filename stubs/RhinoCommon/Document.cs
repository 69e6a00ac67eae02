// Stand-in for Rhino's document and its objects (Rhino, Rhino.DocObjects): a document holds
// objects, each object keeps its sub-object selection and, while grips are on, its grips.
// Sub-object selection raises the document's selection events; grip selection raises none.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; }
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;

        RhinoDoc() { Objects = new ObjectTable(this); }

        public ObjectTable Objects { get; }
        public ViewTable Views { get; } = new ViewTable();

        /// <summary>A new empty document, which becomes the active one.</summary>
        public static RhinoDoc Create(string modelTemplateFileName) => ActiveDoc = new RhinoDoc();

        /// <summary>
        /// The event arguments carry nothing here, while Rhino's RhinoObjectSelectionEventArgs give
        /// the document, the objects and whether they were selected.
        /// </summary>
        internal void RaiseSelection(bool selected) =>
            (selected ? SelectObjects : DeselectObjects)?.Invoke(this, new RhinoObjectSelectionEventArgs());

        internal void RaiseDeselectAll() => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs());
    }
}

namespace Rhino.Collections
{
    public class ObjectTable
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _objects = new();
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public Guid Add(GeometryBase geometry)
        {
            var ro = new RhinoObject(_doc, geometry);
            _objects.Add(ro);
            return ro.Id;
        }

        public RhinoObject FindId(Guid id) => _objects.Find(o => o.Id == id);
        /// <summary>
        /// The settings are ignored, so every object comes back, while Rhino returns only the
        /// objects that match them.
        /// </summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => _objects.ToArray();

        /// <summary>Deselects every sub-object and grip of every object.</summary>
        public int UnselectAll()
        {
            int count = 0;
            foreach (var ro in _objects) count += ro.ClearSelection();
            _doc.RaiseDeselectAll();
            return count;
        }
    }
}

namespace Rhino.Display
{
    public class ViewTable
    {
        /// <summary>
        /// Does nothing in this stub, while Rhino's Redraw redraws the document's views.
        /// </summary>
        public void Redraw() { }
    }
}

namespace Rhino.DocObjects
{
    public class ObjectEnumeratorSettings
    {
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
    }

    public class RhinoObject
    {
        static uint _nextSerial = 1;
        readonly RhinoDoc _doc;
        readonly List<ComponentIndex> _selected = new();
        GripObject[] _grips;

        internal RhinoObject(RhinoDoc doc, GeometryBase geometry)
        {
            _doc = doc;
            Geometry = geometry;
            RuntimeSerialNumber = _nextSerial++;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        public uint RuntimeSerialNumber { get; }
        public ComponentIndex[] GetSelectedSubObjects() => _selected.ToArray();
        public GripObject[] GetGrips() => _grips == null ? null : (GripObject[])_grips.Clone();
        public bool GripsSelected => _grips != null && Array.Exists(_grips, g => g.IsSelected(false) > 0);

        /// <summary>Turning grips on makes one grip per control point, in control-point order.</summary>
        public bool GripsOn
        {
            get => _grips != null;
            set
            {
                if (value == GripsOn) return;
                if (!value) { _grips = null; return; }
                var pts = GripLocations();
                _grips = new GripObject[pts.Count];
                for (int i = 0; i < pts.Count; i++) _grips[i] = new GripObject(i, pts[i]);
            }
        }

        List<Point3d> GripLocations()
        {
            var pts = new List<Point3d>();
            Surface srf = Geometry is Brep b && b.Faces.Count == 1 ? b.Faces[0].UnderlyingSurface() : Geometry as Surface;
            if (srf != null)
            {
                var ns = srf.ToNurbsSurface();
                for (int u = 0; u < ns.Points.CountU; u++)
                    for (int v = 0; v < ns.Points.CountV; v++) pts.Add(ns.Points.GetControlPoint(u, v).Location);
            }
            else if (Geometry is NurbsCurve c) pts.AddRange(c.Points);
            else if (Geometry is Mesh m) for (int i = 0; i < m.Vertices.Count; i++) pts.Add(new Point3d(m.Vertices[i]));
            else if (Geometry is SubD s)
                foreach (var v in EnumerateVertices(s)) if (!v.IsDeleted) pts.Add(v.ControlNetPoint);
            return pts;
        }

        /// <summary>Selects or deselects one component: mesh ones by index, SubD ones by element Id.
        /// Returns 2 when it ends selected, 0 otherwise (also for a component the geometry lacks).</summary>
        public int SelectSubObject(ComponentIndex componentIndex, bool select, bool syncHighlight, bool persistentSelect)
        {
            if (!HasComponent(componentIndex)) return 0;
            bool was = _selected.Contains(componentIndex);
            if (select && !was) _selected.Add(componentIndex);
            if (!select && was) _selected.Remove(componentIndex);
            if (select != was) _doc.RaiseSelection(select);
            // syncHighlight and persistentSelect are ignored, and a selection made here gives 2,
            // while Rhino gives 1 for a selection that is not persistent.
            return select ? 2 : 0;
        }

        bool HasComponent(ComponentIndex ci)
        {
            int i = ci.Index;
            if (Geometry is Mesh m)
                return ci.ComponentIndexType switch
                {
                    ComponentIndexType.MeshVertex => i >= 0 && i < m.Vertices.Count,
                    ComponentIndexType.MeshTopologyVertex => i >= 0 && i < m.TopologyVertices.Count,
                    ComponentIndexType.MeshTopologyEdge => i >= 0 && i < m.TopologyEdges.Count,
                    ComponentIndexType.MeshFace => i >= 0 && i < m.Faces.Count,
                    _ => false,
                };
            if (Geometry is SubD s)
                return ci.ComponentIndexType switch
                {
                    ComponentIndexType.SubdVertex => EnumerateVertices(s).Any(v => v.Id == (uint)i),
                    ComponentIndexType.SubdEdge => s.Edges.Any(e => e.Id == (uint)i),
                    ComponentIndexType.SubdFace => s.Faces.Any(f => f.Id == (uint)i),
                    _ => false,
                };
            return false;
        }

        static IEnumerable<SubDVertex> EnumerateVertices(SubD s)
        {
            for (var v = s.Vertices.First; v != null; v = v.Next) yield return v;
        }

        internal int ClearSelection()
        {
            int count = _selected.Count;
            _selected.Clear();
            if (_grips != null) foreach (var g in _grips) if (g.IsSelected(false) > 0) { g.Select(false); count++; }
            return count;
        }
    }

    public class GripObject
    {
        bool _selected;
        internal GripObject(int index, Point3d location) { Index = index; CurrentLocation = location; }
        public int Index { get; }
        public Point3d CurrentLocation { get; }
        /// <summary>0 when not selected, 1 when selected.</summary>
        public int IsSelected(bool checkSubObjects) => _selected ? 1 : 0;

        public int Select(bool on)
        {
            _selected = on;
            return IsSelected(false);
        }
    }
}
