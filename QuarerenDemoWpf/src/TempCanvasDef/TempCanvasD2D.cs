/*
 * Holds the drawing state for one preview layout: the data type, the frame size, the
 * WriteableBitmap that pixels are copied into, and the rectangle it is drawn to. InitData rebuilds
 * this state only when the type or size changes, so restarting a preview with the same settings
 * reuses the existing bitmap. The pointer fields hold the latest frame's buffers as TempCanvas
 * sets them, and they are reset on each rebuild. Temperature and video layouts are computed the
 * same way at scale 1, so the output size equals the data size.
 */
using System;
using System.Windows;
using System.Windows.Media;
using ElvaTor;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace QuarerenDemoWpf.TempCanvasDef
{
    /// <summary>
    /// 温度画布
    /// </summary>
    internal class TempCanvasD2D
    {
        public int dataType;
        public int dataWidth;           // !NOTE: Transformed Video Stream may NOT the dataWidth of _cameraBasicInfo
        public int dataHeight;          // !NOTE: Transformed Video Stream may NOT the dataHeight of _cameraBasicInfo
        public int outputWidth;
        public int outputHeight;
        public double scale;
        public WriteableBitmap wbImage;
        public Int32Rect wbImageSrcRect;
        public int wbImageBufferSize;       // 画板内存大小
        public int wbImageStride;
        public Rect rectImage;

        public IntPtr ptrDfh;
        public IntPtr ptrDfd;
        public IntPtr ptrBfd;
        public IntPtr ptrH264;

        public TempCanvasD2D()
        {
        }

        private void initDataTemp()
        {
            this.scale = 1;
            this.outputWidth = this.dataWidth;
            this.outputHeight = this.dataHeight;
            this.rectImage.X = 0;
            this.rectImage.Y = 0;
            this.rectImage.Width = this.outputWidth;
            this.rectImage.Height = this.outputHeight;
        }
        private void initDataVideo()
        {
            this.scale = 1;
            this.outputWidth = this.dataWidth;
            this.outputHeight = this.dataHeight;
            this.rectImage.X = 0;
            this.rectImage.Y = 0;
            this.rectImage.Width = this.outputWidth;
            this.rectImage.Height = this.outputHeight;
        }
        public void InitData(int dataType, int dataWidth, int dataHeight)
        {
            // A new instance starts with all fields zero, so the first call with nonzero sizes
            // always rebuilds.
            Boolean bInited = (
                (this.dataType == dataType) &&
                (this.dataWidth == dataWidth) &&
                (this.dataHeight == dataHeight)
                );
            if (bInited) return;
            this.dataType = dataType;
            this.dataWidth = dataWidth;
            this.dataHeight = dataHeight;
            // At 96 dpi one bitmap pixel is one device-independent unit.
            this.wbImage = new WriteableBitmap(dataWidth, dataHeight, 96d, 96d, PixelFormats.Bgr32, null);
            this.wbImageSrcRect = new Int32Rect(0, 0, dataWidth, dataHeight);
            // Bgr32 takes 4 bytes per pixel, so a 384x288 frame has a stride of 1536 and needs
            // 442368 bytes.
            this.wbImageBufferSize = dataWidth * dataHeight * 4;
            this.wbImageStride = dataWidth * 4;
            if (dataType == (int)PreviewDataType.TEMPERATUREDATA)
            {
                initDataTemp();
            }
            else
            {
                initDataVideo();
            }
            this.ptrDfh = IntPtr.Zero;
            this.ptrDfd = IntPtr.Zero;
            this.ptrBfd = IntPtr.Zero;
            this.ptrH264 = IntPtr.Zero;
        }

    }

}
