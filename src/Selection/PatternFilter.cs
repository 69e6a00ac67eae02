/*
 * Plain mutable value type holding the active pattern filter's kind, step, keep fraction and
 * offset.
 */
namespace Selectinator.Selection;

/// <summary>The active component pattern filter.</summary>
public struct PatternFilter
{
    public PatternType Type;
    public int         Nth;
    public double      KeepFraction;
    public int         Offset;

    /// <summary>
    /// Returns a new copy on every read, so edits to one result never change later None values.
    /// </summary>
    public static PatternFilter None => new PatternFilter
    { Type = PatternType.None, Nth = 1, KeepFraction = 1.0, Offset = 0 };
}
