/*
 * Sixteen-byte command record; the private pad puts pan at byte 4 (1+1+2), then three 4-byte ints.
 */
using System.Runtime.InteropServices;

namespace ElvaTor
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct xxxptzcmd
    {
        public byte act;
        public byte arg;
        short pad;
        public int pan;     // [0:14999]
        public int tilt;    // [0:14999]
        public int zoom;    // [0/28x:8/223x]
    }
}
