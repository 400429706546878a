using System;
using System.Runtime.InteropServices;

namespace ElvaTor
{
    /// <summary>
    /// Calls into the camera's native library: QuarerenSDK.dll on Windows, libQuarerenSDK.so
    /// elsewhere. Every call returns a handle or 0 when it succeeds and a negative error otherwise.
    /// </summary>
    public static class QuarerenSDK
    {
        private const string Dll = "QuarerenSDK";
        /// <summary>
        /// The most cameras one discovery returns.
        /// </summary>
        private const int MaxCameras = 64;

        [DllImport(Dll)] public static extern int Quareren_InitSDK();
        [DllImport(Dll)] public static extern int Quareren_FreeSDK();
        [DllImport(Dll, EntryPoint = "Quareren_DiscoverCameras2")]
        private static extern int DiscoverCameras2(int timeout, [Out] DiscoverCameraResp2[] resps, int maxCount);
        [DllImport(Dll)] public static extern int Quareren_Login(ref QuarerenLoginInfo loginInfo, ref CameraBasicInfo cameraBasicInfo);
        [DllImport(Dll)] public static extern int Quareren_Logout(int userHandle);
        [DllImport(Dll)] public static extern int Quareren_StartPreview(int userHandle, ref QuarerenPreviewInfo previewInfo);
        [DllImport(Dll)] public static extern int Quareren_StartPreviewTempTransform(int userHandle, ref QuarerenPreviewInfo previewInfo, int transformType);
        [DllImport(Dll)] public static extern int Quareren_StopPreview(int previewHandle);
        [DllImport(Dll)] public static extern int Quareren_SaveFrame(int userHandle, string fileName, int fileType);
        [DllImport(Dll)] public static extern int Quareren_BeginSave(int previewHandle, string fileName, int fileType);
        [DllImport(Dll)] public static extern int Quareren_EndSave(int previewHandle, int fileType);
        [DllImport(Dll)] public static extern int Quareren_UploadMem(int userHandle, int targetType, IntPtr data, int length);
        [DllImport(Dll)] public static extern int Quareren_SendControl(int userHandle, ref Ctl ctl);

        /// <summary>
        /// Waits up to timeout seconds for the cameras on the network to answer; an error gives
        /// no cameras.
        /// </summary>
        public static DiscoverCameraResp2[] Quareren_DiscoverCameras2(int timeout)
        {
            DiscoverCameraResp2[] resps = new DiscoverCameraResp2[MaxCameras];
            int count = DiscoverCameras2(timeout, resps, MaxCameras);
            if (count < 0) count = 0;
            Array.Resize(ref resps, count);
            return resps;
        }
    }
}
