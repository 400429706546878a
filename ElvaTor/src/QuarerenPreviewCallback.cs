using System;

namespace ElvaTor
{
    /// <summary>
    /// Called on the SDK's preview thread for each frame, or once with a non-zero errorCode when
    /// the preview fails.
    /// </summary>
    public delegate void QuarerenPreviewCallback(int errorCode, ref DataFrame dataFrame, IntPtr customData);
}
