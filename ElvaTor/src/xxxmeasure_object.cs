/*
 * Fixed 56-byte measurement record with explicit byte offsets for native interop.
 */
using System.Runtime.InteropServices;

namespace ElvaTor
{
    [StructLayout(LayoutKind.Explicit, Size = 56)]
    public struct xxxmeasure_object
    {
        [FieldOffset(00)] public byte measure_id;
        [FieldOffset(16)] public xxxmeasuretype measure_type;
        [FieldOffset(17)] public xxxalarmtype alarm_type;
        [FieldOffset(18)] public xxxmeasureflags measure_flags;
        [FieldOffset(20)] public float alarm_min;
        [FieldOffset(24)] public float alarm_max;
        [FieldOffset(28)] public float emissivity;
        /// <summary>
        /// Point, line and rectangle all start at byte 32 and share storage, so writing one
        /// overwrites the others.
        /// </summary>
        [FieldOffset(32)] public xxxpoint point;
        [FieldOffset(32)] public xxxline line;
        [FieldOffset(32)] public xxxrectangle rectangle;
    }
}
