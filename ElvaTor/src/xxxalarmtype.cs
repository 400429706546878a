namespace ElvaTor
{
    /// <summary>
    /// Stored as one byte at offset 17 of the measure object.
    /// </summary>
    public enum xxxalarmtype : byte
    {
    }
}
