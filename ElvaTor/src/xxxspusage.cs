/*
 * Byte codes 0 to 2 for serial port usage: custom, pelcod, pelcop.
 */
namespace ElvaTor
{
    public enum xxxspusage : byte
    {
        custom,
        pelcod,
        pelcop
    }
}
