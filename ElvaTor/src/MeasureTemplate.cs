using System.Runtime.InteropServices;

namespace ElvaTor
{
    /// <summary>
    /// What Quareren_UploadMem sends as UploadTargetType.MeasureTemplate: 2872 bytes once
    /// marshalled. Head's flags say which shields and local measure objects are in use, bit i for
    /// entry i.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MeasureTemplate
    {
        public const int ShieldCount = 16;
        public const int LMOCount = 9;

        public MeasureTemplateHead Head;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ShieldCount)]
        public MeasureShield[] ShieldArray;
        /// <summary>
        /// The global measure object, over the whole picture.
        /// </summary>
        public MeasureObject GMO;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = LMOCount)]
        public MeasureObject[] LMOArray;

        /// <summary>
        /// A template with every array allocated at its marshalled length and all else zero.
        /// </summary>
        public static MeasureTemplate Create()
        {
            MeasureTemplate mt = new MeasureTemplate();
            mt.ShieldArray = new MeasureShield[ShieldCount];
            for (int i = 0; i < ShieldCount; i++)
            {
                mt.ShieldArray[i].xydata = new ushort[MeasureShield.XYCount];
            }
            mt.GMO.xydata = new ushort[MeasureObject.XYCount];
            mt.LMOArray = new MeasureObject[LMOCount];
            for (int i = 0; i < LMOCount; i++)
            {
                mt.LMOArray[i].xydata = new ushort[MeasureObject.XYCount];
            }
            return mt;
        }
    }
}
