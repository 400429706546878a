namespace ElvaTor
{
    public struct DiscoverCameraResp2
    {
        /// <summary>
        /// IPv4 address, first octet in the lowest byte; QuarerenUtil.uint2str prints it.
        /// </summary>
        public uint CameraIp;
    }
}
