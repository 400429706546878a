namespace ElvaTor
{
    /// <summary>
    /// Eight bytes in total, inside the shared area at offset 32 of the measure object.
    /// </summary>
    public struct xxxline
    {
        public ushort x1;
        public ushort y1;
        public ushort x2;
        public ushort y2;
    }
}
