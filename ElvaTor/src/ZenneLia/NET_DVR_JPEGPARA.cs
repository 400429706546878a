namespace ElvaTor.ZenneLia
{
    public struct NET_DVR_JPEGPARA
    {
        /// <summary>
        /// Size codes 1 to 5 depend on the camera, and 0xff keeps the current size.
        /// </summary>
        public ushort wPicSize;                   /*图像尺寸大小，从１到５，但具体值和摄像机有关, 0xff表示当前尺寸, 1-CIF, 2-QCIF, 3-D1*/
        public ushort wPicQuality;         /*图像质量 Image quality　１－最好　２－较好　３－一般*/
    }
}
