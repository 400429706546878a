/*
 * Byte palette codes 0 to 11; IronBow2's explicit 11 equals its implicit position.
 */
namespace ElvaTor
{
    public enum xxxpalette : byte
    {
        Autumn,
        BlackHot,
        GlowBow,
        HighContrast,
        HotMetal,
        IronBow,
        Jet,
        RainBow,
        RedSaturation,
        WhiteHot,
        Winter,
        IronBow2 = 11,
    }
}
