/*
 * Bit flags, so SaveMp4 and SaveStream can be set together.
 */
using System;

namespace QuarerenDemoCustomDraw
{
    [Flags]
    enum ShellViewFlags
    {
        SaveMp4     = 1,
        SaveStream  = 2,
    }
}
