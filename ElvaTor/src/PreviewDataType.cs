namespace ElvaTor
{
    /// <summary>
    /// The same numbers choose the recording in Quareren_BeginSave: 2 a .stream, 3 an .mp4.
    /// </summary>
    public enum PreviewDataType
    {
        TEMPERATUREDATA = 2,
        VIDEODATA = 3
    }
}
