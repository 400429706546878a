using System;

namespace ElvaTor
{
    public struct QuarerenPreviewInfo
    {
        /// <summary>
        /// A PreviewDataType value.
        /// </summary>
        public int DataType;
        /// <summary>
        /// Handed back unchanged as the callback's customData.
        /// </summary>
        public IntPtr CustomData;
        public QuarerenPreviewCallback CustomCallback;
        /// <summary>
        /// A window the SDK draws each frame into, or zero for none.
        /// </summary>
        public IntPtr Hwnd;
        /// <summary>
        /// Set by the SDK when the preview starts: the size of the frames it delivers.
        /// </summary>
        public int OutputWidth;
        public int OutputHeight;
    }
}
