namespace veltanex {
    /// <summary>
    /// Card generation; UNKNOWN and NONE stay at or below 0 (CardAdapter tests version > 0).
    /// </summary>
    public enum VeltanexVersion {
        UNKNOWN = -1,
        NONE = 0,
        GK1,
        GK2,
        GK3
    }
}
