namespace GeodeWPF
{
    /// <summary>
    /// Export modes: any, image, or DEM.
    /// </summary>
    public enum ExportMode
    {
        ANY,
        IMG,
        DEM
    }
}
