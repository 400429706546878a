using System.Drawing;
using QuarerenDemoCustomDraw;

namespace QuarerenDemo.Tests
{
    /// <summary>
    /// QuarerenDemoCustomDraw: the program draws each frame on its TempCanvas, and Stop clears it.
    /// </summary>
    public class CustomDrawTests : ShellViewJobs<ShellView>
    {
        protected override string PreviewName => "tempCanvas";
        protected override bool ClearedOnStop => true;

        protected override Bitmap Picture()
        {
            Bitmap picture = new Bitmap(Preview.Width, Preview.Height);
            Preview.DrawToBitmap(picture, new Rectangle(Point.Empty, Preview.Size));
            return picture;
        }
    }
}
