using System.Collections.Generic;

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Selectinator.Selection;

/// <summary>
/// Detection and capture of the seed selection: while grips are on and selected, the controls
/// belong to grip editing; otherwise a live sub-object selection is used.
/// </summary>
public static class SelectionCapture
{
    /// <summary>What (if anything) the controls will be seeded from. Cheap - no geometry reads.</summary>
    public static SelectionKind Detect(RhinoDoc doc)
    {
        // A null document means nothing can be seeded.
        if (doc == null)
        {
            return SelectionKind.None;
        }

        Gather(doc, out List<RhinoObject> gripObjects, out List<RhinoObject> subObjects);

        bool anyGripSelected = false;
        bool nurbs = true;
        bool subD = true;
        bool curve = true;
        foreach (RhinoObject ro in gripObjects)
        {
            // Only owners with a selected grip vote. Each flag starts true and is cleared by any
            // owner that does not match.
            if (ro.GripsSelected)
            {
                anyGripSelected = true;
                // This is a shape check only, with no conversion; a single-face brep counts as
                // NURBS here.
                if (!IsNurbsSurface(ro))
                {
                    nurbs = false;
                }

                if (!(ro.Geometry is SubD))
                {
                    subD = false;
                }

                if (!(ro.Geometry is Curve))
                {
                    curve = false;
                }
            }
        }

        if (anyGripSelected)
        {
            // The order is fixed, so nurbs wins if several flags stay true.
            return nurbs ? SelectionKind.NurbsControlPoints
                : subD ? SelectionKind.SubDControlPoints
                : curve ? SelectionKind.CurveControlPoints
                : SelectionKind.ControlPoints;  // other owners or owner mixes: point-set growth only
        }

        foreach (RhinoObject ro in subObjects)
        {
            ComponentIndex[] sel = ro.GetSelectedSubObjects();
            if (sel == null || sel.Length == 0)
            {
                continue;
            }

            // Only the first component decides the kind; a mixed selection is classified by that
            // entry alone.
            switch (sel[0].ComponentIndexType)
            {
                case ComponentIndexType.MeshVertex:
                case ComponentIndexType.MeshTopologyVertex:
                case ComponentIndexType.SubdVertex:
                    return SelectionKind.Vertices;
                case ComponentIndexType.MeshTopologyEdge:
                case ComponentIndexType.SubdEdge:
                    return SelectionKind.Edges;
                case ComponentIndexType.MeshFace:
                case ComponentIndexType.SubdFace:
                    return SelectionKind.Faces;
                default:
                    break;  // other component kinds: no growth
            }
        }
        return SelectionKind.None;
    }

    /// <summary>
    /// The current selection as a growth source, or null when it has none (or the mode doesn't
    /// apply: U/V/UV over objects without a live surface of their own).
    /// </summary>
    public static GrowthSelection Capture(RhinoDoc doc, GrowthMode mode, bool forceCreaseGate = false)
    {
        if (doc == null)
        {
            return null;
        }

        Gather(doc, out List<RhinoObject> gripObjects, out List<RhinoObject> subObjects);

        bool anyGripSelected = false;
        foreach (RhinoObject ro in gripObjects)
        {
            if (ro.GripsSelected)
            {
                anyGripSelected = true;
                break;
            }
        }

        // Grip editing takes precedence: while any grip is selected, sub-object selections are
        // ignored.
        if (anyGripSelected)// all grip owners together
        {
            GripGrowthSelection sel = GripGrowthSelection.TryCreate(gripObjects, mode, forceCreaseGate);
            return sel != null && sel.IsValid ? sel : null;
        }

        SubObjectGrowthSelection s = SubObjectGrowthSelection.TryCreate(subObjects, mode, forceCreaseGate);
        return s != null && s.IsValid ? s : null;
    }

    /// <summary>
    /// Objects with grips turned on, and objects with a component-level (sub-object) selection.
    /// </summary>
    private static void Gather(RhinoDoc doc, out List<RhinoObject> gripObjects, out List<RhinoObject> subObjects)
    {
        gripObjects = new List<RhinoObject>();
        subObjects = new List<RhinoObject>();
        // Default enumerator settings decide which objects are visited; each object can land in
        // both lists.
        foreach (RhinoObject ro in doc.Objects.GetObjectList(new ObjectEnumeratorSettings()))
        {
            if (ro == null)
            {
                continue;
            }

            if (ro.GripsOn)
            {
                gripObjects.Add(ro);
            }

            ComponentIndex[] sel = ro.GetSelectedSubObjects();
            if (sel != null && sel.Length > 0)
            {
                subObjects.Add(ro);
            }
        }
    }

    private static bool IsNurbsSurface(RhinoObject ro)
    {
        GeometryBase geo = ro.Geometry;
        if (geo is Brep bp && bp.Faces.Count == 1)
        {
            return true;
        }

        return geo is Surface;
    }
}
