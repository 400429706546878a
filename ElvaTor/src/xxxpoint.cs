/*
 * Point with x, y and radius, each an unsigned 16-bit value.
 */
namespace ElvaTor
{
    public struct xxxpoint
    {
        public ushort x;
        public ushort y;
        public ushort radius;
    }
}
