namespace Selectinator.Selection;

/// <summary>What the current selection is made of, as far as growth is concerned.</summary>
public enum SelectionKind
{
    None,
    NurbsControlPoints,
    SubDControlPoints,
    CurveControlPoints,
    ControlPoints,
    Vertices,
    Edges,
    Faces,
}
