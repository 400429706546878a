/*
 * Byte codes where the value is the stop-bit count minus one.
 */
namespace ElvaTor
{
    public enum xxxspstopbits : byte
    {
        stopbits_1,
        stopbits_2
    }
}
