/// <summary>
/// Mutable value pair holding a row number and a column number.
/// </summary>
internal struct GridPosition
{
    public int Row;
    public int Column;
}
