using System.Runtime.InteropServices;

namespace ElvaTor
{
    /// <summary>
    /// Marshals as one size byte followed by 31 inline data bytes, and only the first size bytes
    /// hold data.
    /// </summary>
    public struct xxxserialportdata
    {
        public byte size; // Source data size [0-31]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
        public byte[] data; // Source data up to 31 bytes [data (0:size-1)]

    }
}
