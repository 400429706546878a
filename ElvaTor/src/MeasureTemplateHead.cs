using System.Runtime.InteropServices;

namespace ElvaTor
{
    /// <summary>
    /// Width and Height are the camera's temperature data size, in which all points are given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MeasureTemplateHead
    {
        public int Width;
        public int Height;
        public int ShieldFlags;
        public int LMOFlags;
    }
}
