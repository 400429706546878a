/*
 * Rectangle given by its minimum and maximum x and y values.
 */
namespace ElvaTor
{
    public struct xxxrectangle
    {
        public ushort xmin;
        public ushort ymin;
        public ushort xmax;
        public ushort ymax;
    }
}
