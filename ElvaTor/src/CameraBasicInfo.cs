namespace ElvaTor
{
    /// <summary>
    /// Filled by Quareren_Login: the size of the temperature data and of the video frames.
    /// </summary>
    public struct CameraBasicInfo
    {
        public int DataWidth;
        public int DataHeight;
        public int VideoWidth;
        public int VideoHeight;
    }
}
