/*
 * Eight-byte record: sensor coordinates as 16-bit values, then a float temperature.
 */
using System.Runtime.InteropServices;

namespace ElvaTor
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public struct xxxmouseresult
    {
        public ushort x;			// Sensor X
        public ushort y;			// Sensor Y
        public float temp;			// Temperature
    }
}
