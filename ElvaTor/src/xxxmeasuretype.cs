/*
 * Byte codes 0 to 5 that name a measurement's shape.
 */
namespace ElvaTor
{
    public enum xxxmeasuretype : byte
    {
        point = 0,
        line = 1,
        rectangle = 2,
        ellipse = 3,
        polyline = 4,
        polygon = 5
    }
}
