namespace Selectinator.Selection;

/// <summary>How the seed selection grows: by distance, along a grid or curve, or along loops.</summary>
public enum GrowthMode
{
    Spherical,
    Box,
    U,
    V,
    UV,
    Curve,
    EdgeLoop,
    EdgeRing,
    FaceLoopAlong,
    FaceLoopAcross,
    FaceLoop,
    VertexLoopAlong,
    VertexLoopAcross,
    VertexLoop,
}
