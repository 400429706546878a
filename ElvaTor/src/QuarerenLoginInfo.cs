using System.Runtime.InteropServices;

namespace ElvaTor
{
    public struct QuarerenLoginInfo
    {
        /// <summary>
        /// The camera's IPv4 address as text, e.g. "192.168.1.64".
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string CameraAddr;
    }
}
