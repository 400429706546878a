/*
 * Checks the ElvaTor wrapper on its own. It covers IP formatting, MeasureTemplate's marshalled
 * size and field offsets, and whether Quareren_StartPreviewTempTransform swaps the output size for
 * the rotations, using a camera answering at 127.0.0.1. The assembly attribute makes the whole
 * test project run one test at a time.
 */
using System;
using System.Runtime.InteropServices;
using ElvaTor;
using Xunit;

// The demos' tests share the SDK's native state and open forms: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuarerenDemo.Tests
{
    public class ElvaTorTests
    {
        [Fact]
        public void Uint2str_reads_the_first_octet_from_the_lowest_byte()
        {
            // 0x4001A8C0 has the bytes C0 A8 01 40 from lowest to highest, which give 192, 168, 1,
            // 64.
            Assert.Equal("192.168.1.64", QuarerenUtil.uint2str(0x4001A8C0));
        }

        [Fact]
        public void MeasureTemplate_from_Create_marshals_to_the_2872_bytes_the_demos_upload()
        {
            MeasureTemplate mt = MeasureTemplate.Create();
            mt.Head.Width = 384;
            // Marks the very last ushort of the last local measure object, so finding it at the
            // end proves that every array was marshalled at full length.
            mt.LMOArray[MeasureTemplate.LMOCount - 1].xydata[MeasureObject.XYCount - 1] = 7;
            Assert.Equal(2872, Marshal.SizeOf(mt));

            IntPtr ptr = Win32Helper.malloc(2872);
            Marshal.StructureToPtr(mt, ptr, false);
            // Head.Width is the structure's first field, at offset 0.
            Assert.Equal(384, Marshal.ReadInt32(ptr));
            // Offset 2870 is the last two of the 2872 bytes, where the value set above must land.
            Assert.Equal(7, Marshal.ReadInt16(ptr, 2870));
            Win32Helper.free(ptr);
        }

        [Fact]
        public void StartPreviewTempTransform_turns_the_output_size()
        {
            QuarerenSDK.Quareren_InitSDK();
            QuarerenLoginInfo login = new QuarerenLoginInfo { CameraAddr = "127.0.0.1" };
            CameraBasicInfo basic = new CameraBasicInfo();
            int user = QuarerenSDK.Quareren_Login(ref login, ref basic);
            Assert.True(user >= 0);
            try
            {
                foreach (TransformType t in Enum.GetValues(typeof(TransformType)))
                {
                    QuarerenPreviewInfo info = new QuarerenPreviewInfo { DataType = (int)PreviewDataType.TEMPERATUREDATA };
                    int preview = QuarerenSDK.Quareren_StartPreviewTempTransform(user, ref info, (int)t);
                    Assert.True(preview >= 0);
                    // OutputWidth and OutputHeight were filled in by the start call, so they can
                    // still be checked after stopping.
                    Assert.Equal(0, QuarerenSDK.Quareren_StopPreview(preview));
                    // Both rotations swap the data's width and height; NoTransform keeps them.
                    bool turned = t != TransformType.NoTransform;
                    Assert.Equal(turned ? basic.DataHeight : basic.DataWidth, info.OutputWidth);
                    Assert.Equal(turned ? basic.DataWidth : basic.DataHeight, info.OutputHeight);
                }
                QuarerenPreviewInfo bad = new QuarerenPreviewInfo { DataType = (int)PreviewDataType.TEMPERATUREDATA };
                // The value 3 is not a TransformType, so the SDK must refuse it.
                Assert.True(QuarerenSDK.Quareren_StartPreviewTempTransform(user, ref bad, 3) < 0);
            }
            finally
            {
                // Runs even when an assertion fails, so the SDK is freed before the next test.
                QuarerenSDK.Quareren_FreeSDK();
            }
        }
    }
}
