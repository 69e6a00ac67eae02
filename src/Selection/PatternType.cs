namespace Selectinator.Selection;

/// <summary>The pattern that thins a grown selection.</summary>
public enum PatternType
{
    None,
    EveryNth,
    Random,
    Gradient,
    Tile,
    Hilbert,
    Peano,
    Moore,
    Dragon,
    SierpinskiCarpet,
    SierpinskiTriangle,
    Vicsek,
    CantorDust,
}
