/*
 * Byte codes 0 to 6 are positions in the list, not the rates.
 */
namespace ElvaTor
{
    public enum xxxspbaudrate : byte
    {
        baudrate_2400,
        baudrate_4800,
        baudrate_9600,
        baudrate_19200,
        baudrate_38400,
        baudrate_57600,
        baudrate_115200
    }
}
