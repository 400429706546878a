using System;

namespace ElvaTor
{
    /// <summary>
    /// Pointers into the SDK's buffers for one frame; a pointer is zero where the preview has no
    /// such data.
    /// </summary>
    public struct DataFrame
    {
        public IntPtr Head;
        /// <summary>
        /// Temperatures, one float per pixel.
        /// </summary>
        public IntPtr Temp;
        /// <summary>
        /// A Bgr32 picture of width*height*4 bytes.
        /// </summary>
        public IntPtr Bmp;
        public IntPtr H264;
    }
}
