/*
 * Byte parity codes: none is 0, odd 1, even 2.
 */
namespace ElvaTor
{
    public enum xxxspparity : byte
    {
        none,
        odd,
        even
    }
}
