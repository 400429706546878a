using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ElvaTor;

namespace QuarerenDemoCustomDraw
{
    /// <summary>
    /// Draws the last frame's Bgr32 picture stretched over its whole bounds; black when nothing
    /// plays.
    /// </summary>
    public class TempCanvas : Control
    {
        private Bitmap _bitmap;
        private byte[] _pixels;
        private bool _isInited;

        public TempCanvas()
        {
            this.BackColor = Color.Black;
            this.DoubleBuffered = true;
        }

        /// <summary>
        /// Sizes the picture to the camera's data, width*height pixels.
        /// </summary>
        public void ChangeConfig(int width, int height)
        {
            _bitmap?.Dispose();
            _bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb);
            _pixels = new byte[width * height * 4];
        }

        public void BeginUpdate(int width, int height)
        {
            if (_bitmap == null || _bitmap.Width != width || _bitmap.Height != height)
            {
                ChangeConfig(width, height);
            }
            _isInited = true;
        }

        public void EndUpdate()
        {
            _isInited = false;
            Invalidate();
        }

        /// <summary>
        /// Copies the frame's picture, which must be of the size given to BeginUpdate; frames
        /// before BeginUpdate or after EndUpdate are ignored.
        /// </summary>
        public void UpdateData(ref DataFrame dataFrame)
        {
            if (!_isInited) return;

            Marshal.Copy(dataFrame.Bmp, _pixels, 0, _pixels.Length);
            BitmapData data = _bitmap.LockBits(new Rectangle(0, 0, _bitmap.Width, _bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            Marshal.Copy(_pixels, 0, data.Scan0, _pixels.Length);
            _bitmap.UnlockBits(data);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_isInited)
            {
                e.Graphics.DrawImage(_bitmap, this.ClientRectangle);
            }
        }
    }
}
