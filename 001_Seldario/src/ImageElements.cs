namespace Seldario
{
    /// <summary>
    /// Indices of the 5 image feature points of a TCam marker body; MAX is their count.
    /// </summary>
    public enum ImageElements
    {
        BarStart,
        IdPoint,
        BarEnd,
        FarClip,
        NearClip,
        MAX
    }
}
