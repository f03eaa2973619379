namespace ZallaNix
{
    /// <summary>Which part of a ribbon capture the image keeps: the whole tab (Full is the same), or the
    /// half left or right of the kept tabs' headers.</summary>
    internal enum RibbonHalf
    {
        Whole = 0,
        Full = Whole,
        Left = 1,
        Right = 2,
    }
}
