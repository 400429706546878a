/*
 * Media kinds, numbered 0 to 4 in declared order.
 */
namespace ElvaTor
{
    public enum xxxmediafile
    {
        bmpx,
        pngx,
        stream,
        mp4,
        jpgx
    }
}
