/*
 * Starts at 5, so each value equals its data-bit count, 5 to 8.
 */
namespace ElvaTor
{
    public enum xxxspdatabits : byte
    {
        databits_5 = 5,
        databits_6,
        databits_7,
        databits_8
    }
}
