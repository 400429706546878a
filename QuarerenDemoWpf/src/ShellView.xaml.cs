/*
 * Main window of the demo. It discovers cameras, logs in and out, starts and stops a video or
 * temperature preview, saves snapshots and recordings, and sends two test commands through
 * QuarerenSDK. Two integer handles hold the session state: _userHandle from login and
 * _previewHandle from starting a preview, each -1 when absent, and most actions check the matching
 * handle first. Frames arrive on an SDK thread in funcFrameRecved and are posted to the UI
 * dispatcher, where funcUpdateData hands them to tempCanvas. Stopping a preview ends any running
 * recording first, and logging out or closing stops the preview, so resources are released in
 * reverse order of creation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ElvaTor;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.IO;

namespace QuarerenDemoWpf
{
    /// <summary>
    /// Bit flags for the recordings running on the current preview. Both can be set at once, and
    /// each is cleared when its own recording ends.
    /// </summary>
    [Flags]
    enum ShellViewFlags
    {
        SaveMp4     = 1,
        SaveStream  = 2,
    }

    public partial class ShellView : Window
    {
        public const string Const_hwndShell         = "QuarerenDemo, Wpf";
        public const string Const_hwndPreview       = "Preview";
        public const string Const_btnUrl            = "Url";
        public const string Const_btnLogin          = "Login";
        public const string Const_btnLogin2         = "Logout";
        public const string Const_btnPlayVideo      = "Play Video";
        public const string Const_btnPlayTemp       = "Play Temp";
        public const string Const_btnStop           = "Stop";
        public const string Const_btnSaveJpgx       = "Save .jpg";
        public const string Const_btnSaveMp4        = "Begin Save .mp4";
        public const string Const_btnSaveMp42       = "End Save .mp4";
        public const string Const_btnSaveStream     = "Begin Save .stream";
        public const string Const_btnSaveStream2    = "End Save .stream";
        public const string Const_cmbTest_SetMeasureTemplate    = "Measure Template";
        public const string Const_cmbTest_ManaulFFC             = "Manual FFC";
        public const string Const_btnTest           = "Test";

        /// <summary>
        /// Only CameraAddr is set before login; the other fields keep their default values when the
        /// struct is passed by ref.
        /// </summary>
        private QuarerenLoginInfo _loginInfo;
        /// <summary>
        /// Filled by Quareren_Login. Its data and video sizes are read later to size the canvas and
        /// the measure template.
        /// </summary>
        private CameraBasicInfo _cameraBasicInfo;
        private Array _transformAll;
        /// <summary>
        /// Read only when a temperature preview starts, so a new selection takes effect after the
        /// next stop and start.
        /// </summary>
        private TransformType _transformType;

        /// <summary>
        /// -1 means not logged in; a non-negative value is the handle returned by Quareren_Login.
        /// </summary>
        private int _userHandle = -1;
        /// <summary>
        /// -1 means no preview; a non-negative value is the handle returned by a StartPreview call.
        /// </summary>
        private int _previewHandle = -1;
        private ShellViewFlags _flags = 0;
        private QuarerenPreviewInfo _previewInfo;
        /// <summary>
        /// Held in a field so the delegate given to the SDK stays referenced by this window while
        /// the preview can still call it.
        /// </summary>
        private QuarerenPreviewCallback _previewCallback;
        private readonly Action<int> _actUpdateError;
        private readonly Action<DataFrame> _actUpdateData;

        /// <summary>
        /// Created once and rewritten on each Measure Template test before it is uploaded.
        /// </summary>
        private MeasureTemplate _mtStruct;

        public ShellView()
        {
            this.InitializeComponent();

            // Item order matters: btnTest_Click switches on the selected index, with 0 for the
            // measure template and 1 for manual FFC.
            this.cmbTest.Items.Add(Const_cmbTest_SetMeasureTemplate);
            this.cmbTest.Items.Add(Const_cmbTest_ManaulFFC);
            this.cmbTest.SelectedIndex = 0;

            _previewCallback = new QuarerenPreviewCallback(funcFrameRecved);
            //! Black Magic! BeginInvoke can only pass Delegate.
            _actUpdateData = new Action<DataFrame>(funcUpdateData);
            //! Black Magic! BeginInvoke can only pass Delegate.
            _actUpdateError = new Action<int>(funcUpdateError);

            _mtStruct = MeasureTemplate.Create();

            _transformAll = Enum.GetValues(typeof(TransformType));
            this.cmbTransform.ItemsSource = Enum.GetNames(typeof(TransformType));
            this.cmbTransform.SelectedIndex = 0;
            this.cmbTransform.SelectionChanged += cmbTransform_SelectionChanged;
            _transformType = TransformType.NoTransform;
        }

        private void cmbTransform_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index is cast straight to TransformType, which matches the name list only while
            // the enum values run 0, 1, 2 and so on in declaration order.
            _transformType = (TransformType)this.cmbTransform.SelectedIndex;
        }

        private void btnUrl_Click(object sender, RoutedEventArgs e)
        {
            // Each response's CameraIp is turned into text by QuarerenUtil.uint2str. For example,
            // two cameras give "discover cameras, A, B, " with a trailing separator.
            DiscoverCameraResp2[] cameraRespArr = QuarerenSDK.Quareren_DiscoverCameras2(1);
            string echoText = null;
            if( cameraRespArr.Length == 0 )
            {
                echoText = "discover no cameras";
            }
            else
            {
                echoText = "discover cameras, ";
                foreach(DiscoverCameraResp2 cameraResp in cameraRespArr )
                {
                    echoText += QuarerenUtil.uint2str(cameraResp.CameraIp) + ", ";
                }
            }
            this.tbEcho.Text = echoText;
        }
        
        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            // Toggle. A running preview is stopped first. The handle is dropped even if logout
            // reports an error.
            if( _userHandle >= 0 )
            {
                _stopPlay();
                int ret = QuarerenSDK.Quareren_Logout(_userHandle);
                _userHandle = -1;
                this.btnLogin.Content = Const_btnLogin;
                this.tbEcho.Text = string.Format("Quareren_Logout, ret {0}", ret);
            }
            else
            {
                _loginInfo.CameraAddr = this.tbUrl.Text;
                int ret = QuarerenSDK.Quareren_Login(ref _loginInfo, ref _cameraBasicInfo);
                // Any non-negative return is the user handle. On failure the button stays at Login
                // and only the code is shown.
                if ( ret >= 0 )
                {
                    _userHandle = ret;
                    this.btnLogin.Content = Const_btnLogin2;
                }
                this.tbEcho.Text = string.Format("Quareren_Login, ret {0}", ret);
            }
        }


        // NOTE: Called in preview thread.
        private void funcFrameRecved(int errorCode, ref DataFrame dataFrame, IntPtr customData)
        {
            // Only SUCCESS carries a frame, and every other code goes to funcUpdateError.
            // BeginInvoke queues the call and returns, so this SDK thread never waits for the UI.
            if( errorCode == (int)PreviewError.SUCCESS )
            {
                this.Dispatcher.BeginInvoke( _actUpdateData, dataFrame );
            }
            else
            {
                this.Dispatcher.BeginInvoke( _actUpdateError, errorCode );
            }
        }
        private void funcUpdateError(int errorCode)
        {
            this.tbEcho.Text = "PreviewCallback, errorCode " + errorCode;
        }
        //! NOTE: 不能传入ref参数！主线程未必及时刷新！
        private void funcUpdateData(DataFrame dataFrame)
        {
            // A frame queued before _stopPlay can still run after it; this check drops such late
            // frames.
            if (_previewHandle < 0) return;

            this.tempCanvas.UpdateData(ref dataFrame);
        }

        private void _stopPlay()
        {
            if (_previewHandle < 0) return;

            // The canvas is cleared and recordings are ended first. The handle is reset even if
            // stopping fails.
            this.tempCanvas.EndUpdate();
            // With the flag set, each click handler takes its End branch, which stops the
            // recording and clears the flag while _previewHandle is still valid.
            if (_flags.HasFlag(ShellViewFlags.SaveMp4)) btnSaveMp4_Click(this, null);
            if (_flags.HasFlag(ShellViewFlags.SaveStream)) btnSaveStream_Click(this, null);
            int ret = QuarerenSDK.Quareren_StopPreview(_previewHandle);
            _previewHandle = -1;
            this.tbEcho.Text = string.Format("Quareren_StopPreview, ret {0}", ret);
        }
        private void _startPlay(int dataType)
        {
            // A second start while one is running is ignored, so a change of data type or
            // transform needs a stop first.
            if (_previewHandle >= 0) return;

            _previewInfo.DataType = dataType;
            _previewInfo.CustomData = IntPtr.Zero;
            _previewInfo.CustomCallback = _previewCallback;
            // No window handle is given; frames are taken from the callback and drawn by
            // tempCanvas.
            _previewInfo.Hwnd = IntPtr.Zero;
            int ret = -1;
            // Temperature previews use the transform-aware start call with the selected transform,
            // and video ignores _transformType.
            if ((int)PreviewDataType.TEMPERATUREDATA == dataType)
            {
                ret = QuarerenSDK.Quareren_StartPreviewTempTransform(_userHandle, ref _previewInfo, (int)_transformType);
            }
            else
            {
                ret = QuarerenSDK.Quareren_StartPreview(_userHandle, ref _previewInfo);
            }
            this.tbEcho.Text = string.Format("Quareren_StartPreview, ret {0}", ret);
            // On failure the handle stays -1 and the canvas is not prepared, so incoming frames
            // are dropped.
            if (ret < 0) return;
            _previewHandle = ret;
            int dataWidth = _cameraBasicInfo.DataWidth;
            int dataHeight = _cameraBasicInfo.DataHeight;
            if( (int)PreviewDataType.TEMPERATUREDATA == dataType )
            {
                // A 90-degree rotation swaps the sides. For example, 384x288 data gives a canvas
                // 288 wide and 384 high, while other transforms keep the sensor size.
                if( _transformType == TransformType.RotateClockwise90 || _transformType == TransformType.RotateAnticlockwise90 )
                {
                    dataWidth = _cameraBasicInfo.DataHeight;
                    dataHeight = _cameraBasicInfo.DataWidth;
                }
            }
            else
            {
                // Video frames use the camera's video resolution, which can differ from the
                // temperature data size.
                dataWidth = _cameraBasicInfo.VideoWidth;
                dataHeight = _cameraBasicInfo.VideoHeight;
            }
            this.tempCanvas.BeginUpdate(dataType, dataWidth, dataHeight);
        }


        
        private void btnPlayVideo_Click(object sender, RoutedEventArgs e)
        {
            _startPlay((int)PreviewDataType.VIDEODATA);
        }
        private void btnPlayTemp_Click(object sender, RoutedEventArgs e)
        {
            _startPlay((int)PreviewDataType.TEMPERATUREDATA);
        }
        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            _stopPlay();
        }


        private void btnSaveJpgx_Click(object sender, RoutedEventArgs e)
        {
            if( _userHandle < 0 ) return;

            // Requires login only, not a preview. The name is yyyyMMdd_HHmmss.jpg in local time,
            // so two saves in the same second get the same file name.
            string fnSaveJpgx = string.Format(@"{0}\{1:yyyyMMdd_HHmmss}.jpg", AppPaths.Data, DateTime.Now);
            int ret = QuarerenSDK.Quareren_SaveFrame(_userHandle, fnSaveJpgx, 1);
            this.tbEcho.Text = string.Format("Quareren_SaveFrame, fn {0}, ret {1}", fnSaveJpgx, ret);
        }
        private void btnSaveMp4_Click(object sender, RoutedEventArgs e)
        {
            if( _previewHandle < 0 ) return;

            // Toggle on the flag. Ending clears the flag whatever EndSave returns, while beginning
            // sets it only when BeginSave returns exactly 0, unlike login, where any non-negative
            // value counts.
            if( _flags.HasFlag(ShellViewFlags.SaveMp4) )
            {
                int ret=QuarerenSDK.Quareren_EndSave(_previewHandle, (int)PreviewDataType.VIDEODATA);
                _flags &= ~ ShellViewFlags.SaveMp4;
                btnSaveMp4.Content = Const_btnSaveMp4;
                tbEcho.Text = string.Format("Quareren_EndSave, ret {0}", ret);
            }
            else
            {
                string fileName = string.Format(@"{0}\{1:yyyyMMdd_HHmmss}.mp4", AppPaths.Data, DateTime.Now);
                int ret = QuarerenSDK.Quareren_BeginSave(_previewHandle, fileName, (int)PreviewDataType.VIDEODATA);
                if( ret == 0 )
                {
                    _flags |= ShellViewFlags.SaveMp4;
                    btnSaveMp4.Content = Const_btnSaveMp42;
                }
                tbEcho.Text = string.Format("Quareren_BeginSave, fn {0}, ret {1}", fileName, ret);
            }

        }
        /// <summary>
        /// Same toggle as btnSaveMp4_Click, but it records temperature data to a .stream file and
        /// is tracked by its own flag.
        /// </summary>
        private void btnSaveStream_Click(object sender, RoutedEventArgs e)
        {
            if( _previewHandle < 0 ) return;

            if( _flags.HasFlag(ShellViewFlags.SaveStream) )
            {
                int ret=QuarerenSDK.Quareren_EndSave(_previewHandle, (int)PreviewDataType.TEMPERATUREDATA);
                _flags &= ~ ShellViewFlags.SaveStream;
                btnSaveStream.Content = Const_btnSaveStream;
                tbEcho.Text = string.Format("Quareren_EndSave, ret {0}", ret);
            }
            else
            {
                string fileName = string.Format(@"{0}\{1:yyyyMMdd_HHmmss}.stream", AppPaths.Data, DateTime.Now);
                int ret = QuarerenSDK.Quareren_BeginSave(_previewHandle, fileName, (int)PreviewDataType.TEMPERATUREDATA);
                if ( ret == 0 )
                {
                    _flags |= ShellViewFlags.SaveStream;
                    btnSaveStream.Content = Const_btnSaveStream2;
                }
                tbEcho.Text = string.Format("Quareren_BeginSave, fn {0}, ret {1}", fileName, ret);
            }
        }
        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            if( _userHandle < 0 ) return;

            int selIndex = this.cmbTest.SelectedIndex;
            int ret;
            switch (selIndex)
            {
                case 0:
                {
                    // The template size follows the raw data size, not a rotated preview size.
                    _mtStruct.Head.Width = _cameraBasicInfo.DataWidth;
                    _mtStruct.Head.Height = _cameraBasicInfo.DataHeight;

                    // Points are in eighths of the frame, given as four corners clockwise from the
                    // top-left. With w=384 and h=288 the shield is (48,36), (96,36), (96,72),
                    // (48,72).
                    int w = _cameraBasicInfo.DataWidth;
                    int h = _cameraBasicInfo.DataHeight;
                    UInt16[] xyary = _mtStruct.ShieldArray[0].xydata;
                    xyary[0] = (UInt16)(w / 8); xyary[1] = (UInt16)(h / 8);
                    xyary[2] = (UInt16)(w * 2 / 8); xyary[3] = (UInt16)(h / 8);
                    xyary[4] = (UInt16)(w * 2 / 8); xyary[5] = (UInt16)(h * 2 / 8);
                    xyary[6] = (UInt16)(w / 8); xyary[7] = (UInt16)(h * 2 / 8);
                    _mtStruct.Head.ShieldFlags = 1;

                    _mtStruct.GMO.measureflags = xxxmeasureflags.track_max | xxxmeasureflags.track_min;

                    _mtStruct.LMOArray[0].measureflags = xxxmeasureflags.track_max | xxxmeasureflags.track_min;
                    _mtStruct.LMOArray[0].emmi = 97;
                    _mtStruct.LMOArray[0].measuretype = xxxmeasuretype.rectangle;
                    _mtStruct.LMOArray[0].points = 4;
                    xyary = _mtStruct.LMOArray[0].xydata;
                    // The local area spans 3/8 to 5/8 of the width and 4/8 to 7/8 of the height.
                    // With w=384 and h=288 that is x 144..240 and y 144..252.
                    xyary[0] = (UInt16)(w * 3 / 8); xyary[1] = (UInt16)(h * 4 / 8);
                    xyary[2] = (UInt16)(w * 5 / 8); xyary[3] = (UInt16)(h * 4 / 8);
                    xyary[4] = (UInt16)(w * 5 / 8); xyary[5] = (UInt16)(h * 7 / 8);
                    xyary[6] = (UInt16)(w * 3 / 8); xyary[7] = (UInt16)(h * 7 / 8);
                    _mtStruct.Head.LMOFlags = 1;

                    // The struct is copied into unmanaged memory for the upload, and the buffer is
                    // freed as soon as the call returns.
                    IntPtr ptrShieldData = Win32Helper.malloc(1024*1024);
                    Marshal.StructureToPtr(_mtStruct, ptrShieldData, false);
                    ret = QuarerenSDK.Quareren_UploadMem(_userHandle, (int)UploadTargetType.MeasureTemplate, ptrShieldData, 2872);
                    Win32Helper.free(ptrShieldData);
                    break;
                }
                case 1:
                {
                    // Only the control type is set, and the other fields keep their default
                    // values.
                    Ctl ctl = new Ctl();
                    ctl.Type = CtlType.CtlType_ManaulFFC;
                    ret = QuarerenSDK.Quareren_SendControl(_userHandle, ref ctl);
                    break;
                }
            }

        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Stops the preview so no more frames are queued to a closing window, then logs out.
            _stopPlay();
            if( _userHandle >= 0 ) QuarerenSDK.Quareren_Logout(_userHandle);
            base.OnClosing(e);
        }
    }
}
