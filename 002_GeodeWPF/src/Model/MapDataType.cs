namespace GeodeWPF.Model
{
    /// <summary>
    /// Map data kinds; NONE is first, so it is the default value.
    /// </summary>
    public enum MapDataType
    {
        NONE, // shouldn't happen
        IMAGE,
        VECTOR,
        DEM
    }
}
