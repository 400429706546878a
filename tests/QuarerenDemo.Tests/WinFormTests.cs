using System.Drawing;
using QuarerenDemoWinForm;

namespace QuarerenDemo.Tests
{
    /// <summary>
    /// QuarerenDemoWinForm: the SDK draws each frame into the preview panel's window, so the screen
    /// is read.
    /// </summary>
    public class WinFormTests : ShellViewJobs<ShellView>
    {
        protected override string PreviewName => "hwndPreview";
        protected override bool ClearedOnStop => false;

        protected override Bitmap Picture()
        {
            Bitmap picture = new Bitmap(Preview.Width, Preview.Height);
            using (Graphics g = Graphics.FromImage(picture))
            {
                g.CopyFromScreen(Preview.PointToScreen(Point.Empty), Point.Empty, Preview.Size);
            }
            return picture;
        }
    }
}
