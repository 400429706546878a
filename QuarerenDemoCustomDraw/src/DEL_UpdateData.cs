using ElvaTor;

namespace QuarerenDemoCustomDraw
{
    /// <summary>
    /// Takes the frame by value: the preview callback's ref parameter is gone by the time the UI
    /// thread runs it.
    /// </summary>
    delegate void DEL_UpdateData(DataFrame dataFrame);
}
