namespace ElvaTor
{
    public static class QuarerenUtil
    {
        /// <summary>
        /// The address is held as the network stack stores it, so its first octet is the lowest
        /// byte: 0x0100007F is "127.0.0.1".
        /// </summary>
        public static string uint2str(uint ip)
        {
            return string.Format("{0}.{1}.{2}.{3}", ip & 0xff, (ip >> 8) & 0xff, (ip >> 16) & 0xff, ip >> 24);
        }
    }
}
