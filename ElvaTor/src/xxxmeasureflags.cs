/*
 * Byte bit flags that combine; bit value 4 has no named member.
 */
using System;

namespace ElvaTor
{
    [Flags]
    public enum xxxmeasureflags : byte
    {
        track_max = 1 << 0,
        track_min = 1 << 1,
        plot_max = 1 << 3,
        plot_min = 1 << 4,
        plot_avg = 1 << 5
    }
}
