using System.Runtime.InteropServices;

namespace ElvaTor
{
    /// <summary>
    /// A measured area: its first points x,y pairs of xydata give its outline.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MeasureObject
    {
        public const int XYCount = 128;

        public xxxmeasureflags measureflags;
        /// <summary>
        /// Emissivity in hundredths: 97 is 0.97.
        /// </summary>
        public byte emmi;
        public xxxmeasuretype measuretype;
        public byte points;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = XYCount)]
        public ushort[] xydata;
    }
}
