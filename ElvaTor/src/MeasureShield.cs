using System.Runtime.InteropServices;

namespace ElvaTor
{
    /// <summary>
    /// An area left out of measuring: four corners as x,y pairs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MeasureShield
    {
        public const int XYCount = 8;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = XYCount)]
        public ushort[] xydata;
    }
}
