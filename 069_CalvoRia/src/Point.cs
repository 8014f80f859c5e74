/// <summary>
/// Mutable value type holding two public integer fields, X and Y.
/// </summary>
internal struct Point
{
    public int X;

    public int Y;
}
