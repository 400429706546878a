using System.Runtime.InteropServices;

namespace ElvaTor
{
    /// <summary>
    /// Two floats fill the declared 8 bytes exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct xxxmousemea
    {
        public float x;             // Mouse click X
        public float y;             // Mouse click Y
    }
}
