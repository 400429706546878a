/*
 * Canvas that shows preview frames through a single DrawingVisual, which it hosts as its only
 * visual child. BeginUpdate sizes the shared TempCanvasD2D state and the canvas for a data type
 * and frame size. UpdateData then copies each frame's bitmap pixels into the WriteableBitmap and
 * redraws, and EndUpdate blanks the drawing. The _isInited flag enforces that order, so frames
 * that arrive before BeginUpdate or after EndUpdate are ignored.
 */
using System.Windows;
using System.Windows.Media;
using ElvaTor;
using System.Windows.Controls;


namespace QuarerenDemoWpf.TempCanvasDef
{
    public class TempCanvas : Canvas
    {
        internal readonly VisualCollection _visualList;
        internal readonly TempCanvasD2D _D2D;
        private readonly DrawingVisual _dvMain;
        private bool _isInited;

        /// <summary>
        /// Overriding both members makes WPF render the visuals in _visualList in place of the
        /// panel's Children.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get
            {
                return this._visualList.Count;
            }
        }
        protected override Visual GetVisualChild(int index)
        {
            return this._visualList[index];
        }



        public TempCanvas()
        {
            _visualList = new VisualCollection(this);
            _D2D = new TempCanvasD2D();
            _dvMain = new DrawingVisual();
            _visualList.Add(_dvMain);
        }

        public void BeginUpdate(int dataType, int dataWidth, int dataHeight)
        {
            _D2D.InitData(dataType, dataWidth, dataHeight);
            // With scale 1 and a 96 dpi bitmap, one data pixel maps to one device-independent unit
            // of canvas size.
            this.Width = _D2D.outputWidth;
            this.Height = _D2D.outputHeight;
            _isInited = true;
        }
        public void EndUpdate()
        {
            if (!_isInited) return;
            // Opening and then closing an empty render replaces the last frame with nothing, so
            // the canvas goes blank.
            DrawingContext dc = _dvMain.RenderOpen();
            dc.Close();
            _isInited = false;
        }

        private void UpdataData_Temp(ref DataFrame dataFrame)
        {
            // Temperature frames also store their head, temperature and H264 pointers in _D2D, but
            // only Bmp is drawn here.
            _D2D.ptrDfh = dataFrame.Head;
            _D2D.ptrDfd = dataFrame.Temp;
            _D2D.ptrBfd = dataFrame.Bmp;
            _D2D.ptrH264 = dataFrame.H264;
            // Bmp must address at least width*height*4 bytes of Bgr32 pixels laid out with the
            // stride set in InitData.
            _D2D.wbImage.WritePixels(_D2D.wbImageSrcRect, _D2D.ptrBfd, _D2D.wbImageBufferSize, _D2D.wbImageStride);
            DrawingContext dc = _dvMain.RenderOpen();
            dc.DrawImage(_D2D.wbImage, _D2D.rectImage);
            dc.Close();
        }
        private void UpdataData_Video(ref DataFrame dataFrame)
        {
            _D2D.ptrBfd = dataFrame.Bmp;
            _D2D.ptrH264 = dataFrame.H264;
            _D2D.wbImage.WritePixels(_D2D.wbImageSrcRect, _D2D.ptrBfd, _D2D.wbImageBufferSize, _D2D.wbImageStride);
            DrawingContext dc = _dvMain.RenderOpen();
            dc.DrawImage(_D2D.wbImage, _D2D.rectImage);
            dc.Close();
        }
        public void UpdateData(ref DataFrame dataFrame)
        {
            if (!_isInited) return;

            // The branch follows the data type given to BeginUpdate, not anything inside the
            // frame.
            if (_D2D.dataType == (int)PreviewDataType.TEMPERATUREDATA)
            {
                UpdataData_Temp(ref dataFrame);
            }
            else
            {
                UpdataData_Video(ref dataFrame);
            }
        }

    }
}
