/*
 * Builds a WinForms window in code that drives a camera through QuarerenSDK: camera discovery,
 * login and logout, video or temperature preview, saving a still frame, recording, and two test
 * actions. The controls are laid out in proportion to the client area, with a preview canvas on
 * top that keeps the image's aspect ratio. Two handles hold the session state, with -1 meaning
 * none: _userHandle is set by login and _previewHandle by starting a preview, and the recording
 * toggles act only while a preview runs. Preview frames arrive through an SDK callback, are posted
 * to the UI thread with BeginInvoke, and are passed to the TempCanvas there. The result code of
 * each SDK call is written to the echo box at the bottom.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ElvaTor;

namespace QuarerenDemoCustomDraw
{
    public class ShellView : Form
    {
        /// <summary>
        /// Window title, assigned in the constructor.
        /// </summary>
        const string Const_hwndShell = ("QuarerenDemo, CustomDraw");

        const string Const_hwndPreview = ("Preview");
        const string Const_btnUrl = ("Url");
        const string Const_btnLogin = ("Login");
        const string Const_btnLogin2 = ("Logout");
        const string Const_btnPlayVideo = ("Play Video");
        const string Const_btnPlayTemp = ("Play Temp");
        const string Const_btnStop = ("Stop");
        const string Const_btnSaveJpgx = ("Save .jpg");
        const string Const_btnSaveMp4 = ("Begin Save .mp4");
        const string Const_btnSaveMp42 = ("End Save .mp4");
        const string Const_btnSaveStream = ("Begin Save .stream");
        const string Const_btnSaveStream2 = ("End Save .stream");
        const string Const_cmbTest_SetMeasureTemplate = ("Measure Template");
        const string Const_cmbTest_ManualFFC = ("Manual FFC");
        const string Const_btnTest = ("Test");
        /// <summary>
        /// Preview surface, sized and centred by _layoutPreview.
        /// </summary>
        TempCanvas tempCanvas;

        Button btnUrl;
        TextBox tbUrl;

        Button btnLogin;

        Button btnPlayVideo;
        Button btnPlayTemp;
        Button btnStop;

        Button btnSaveJpgx;
        Button btnSaveMp4;
        Button btnSaveStream;

        ComboBox cmbTest;
        Button btnTest;

        TextBox tbEcho;


        /// <summary>
        /// Assigned to the form; child controls that set no font of their own take the form's font
        /// as an ambient property.
        /// </summary>
        Font _font;

        public ShellView()
        {
            // InitializeComponent sets a 778x544 client size, which Width and Height override
            // below. SuspendLayout holds layout while the controls are added, and
            // ResumeLayout(false) does not force a pass because layout() has already placed every
            // control.
            InitializeComponent();
            this.SuspendLayout();

            _font = new Font("Times New Roman", 9, FontStyle.Regular);
            this.Font = _font;

            this.Text = Const_hwndShell;

            tempCanvas = new TempCanvas();
            this.Controls.Add(tempCanvas);

            btnUrl = new Button(); btnUrl.Text = Const_btnUrl; btnUrl.Click += btnUrl_Click; this.Controls.Add(btnUrl);
            tbUrl = new TextBox(); this.Controls.Add(tbUrl);

            btnLogin = new Button(); btnLogin.Text = Const_btnLogin; btnLogin.Click += btnLogin_Click; this.Controls.Add(btnLogin);

            btnPlayVideo = new Button(); btnPlayVideo.Text = Const_btnPlayVideo; btnPlayVideo.Click += btnPlayVideo_Click; this.Controls.Add(btnPlayVideo);
            btnPlayTemp = new Button(); btnPlayTemp.Text = Const_btnPlayTemp; btnPlayTemp.Click += btnPlayTemp_Click; this.Controls.Add(btnPlayTemp);
            btnStop = new Button(); btnStop.Text = Const_btnStop; btnStop.Click += btnStop_Click; this.Controls.Add(btnStop);

            btnSaveJpgx = new Button(); btnSaveJpgx.Text = Const_btnSaveJpgx; btnSaveJpgx.Click += btnSaveJpgx_Click; this.Controls.Add(btnSaveJpgx);
            btnSaveMp4 = new Button(); btnSaveMp4.Text = Const_btnSaveMp4; btnSaveMp4.Click += btnSaveMp4_Click; this.Controls.Add(btnSaveMp4);
            btnSaveStream = new Button(); btnSaveStream.Text = Const_btnSaveStream; btnSaveStream.Click += btnSaveStream_Click; this.Controls.Add(btnSaveStream);
            
            cmbTest = new ComboBox(); 
            cmbTest.Items.Add(Const_cmbTest_SetMeasureTemplate); 
            cmbTest.Items.Add(Const_cmbTest_ManualFFC);
            // Index 0 is selected so btnTest_Click always gets a valid choice: 0 is the measure
            // template and 1 is manual FFC, matching the switch cases.
            cmbTest.SelectedIndex = 0; this.Controls.Add(cmbTest);
            btnTest = new Button(); btnTest.Text = Const_btnTest; btnTest.Click += btnTest_Click; this.Controls.Add(btnTest);

            tbEcho = new TextBox(); this.Controls.Add(tbEcho);


            // Width and Height are the outer window size, while layout() works from ClientSize.
            this.Width = 800;
            this.Height = 800;
            layout();
            this.ResumeLayout(false);

            // Subscribed after the first layout, so every later resize recomputes every bound.
            this.Resize += ShellView_Resize;

            // Holding the callback delegate in a field keeps the object given to
            // Quareren_StartPreview through _previewInfo referenced for the form's lifetime.
            _previewCallback = new QuarerenPreviewCallback(_previewCallbackFunc);
            _delUpdateData = new DEL_UpdateData(_funcUpdataData);

            // The template is created once and then changed in place each time the Measure
            // Template test runs.
            _mtStruct = MeasureTemplate.Create();
        }

        void setBounds(Control ctl, int x, int y, int width, int height)
        {
            // Shrinks the control inside its grid cell by 1/6 of the width on each side and 1/8 of
            // the height on each side; a 160x40 cell gives offsets of 26 and 5 and a control of
            // 108x30.
            int offsetWidth = width * 1 / 6;
            int offsetHeight = height * 1 / 8;
            ctl.SetBounds(x + offsetWidth, y + offsetHeight, width - 2 * offsetWidth, height - 2 * offsetHeight);
        }

        void _layoutPreview(int x, int y, int width, int height)
        {
            // Both values are zero until a preview has filled them, and in that case the canvas
            // fills the whole area it is given.
            int imgWidth = _previewInfo.OutputWidth;
            int imgHeight = _previewInfo.OutputHeight;
            int newX = x;
            int newY = y;
            int newWidth = width;
            int newHeight = height;
            if (imgWidth != 0 && imgHeight != 0)
            {
                // (width/height) > (imgWidth/imgHeight)
                if (width * imgHeight > (imgWidth * height))
                {
                    // height is a limit
                    newWidth = height * imgWidth / imgHeight;
                    newHeight = height;
                    newY = y;
                    newX = x + (width - newWidth) / 2;
                }
                else
                {
                    // width is a limit
                    newWidth = width;
                    newHeight = width * imgHeight / imgWidth;
                    newX = x;
                    newY = y + (height - newHeight) / 2;
                }
            }
            tempCanvas.SetBounds(newX, newY, newWidth, newHeight);
        }

        void layout()
        {
            Size size = this.ClientSize;
            int width = size.Width;
            int height = size.Height;
            
            // rateBy gives column widths in units of a fifth of the client width, and rateTy gives
            // row heights in units of a fourteenth of its height. The preview takes 10 units and
            // four control rows take 1 each, so the rows add up to the full height.
            double[] rateBy = { 1, 1, 1, 1, 1 };
            double[] rateTy = { 10, 1, 1, 1, 1 };

            double uWidth = width / 5.0;
            double uHeight = height / 14.0;

            int lastX = 0;
            int lastY = 0;

            // The preview row gets 10/14 of the client height, and _layoutPreview letterboxes the
            // canvas within it.
            height = Convert.ToInt32(uHeight * rateTy[0]);
            _layoutPreview(lastX, lastY, width, height);
            lastY += height;

            width = Convert.ToInt32(uWidth * rateBy[0]);
            height = Convert.ToInt32(uHeight * rateTy[1]);
            setBounds(btnUrl, lastX, lastY, width, height);
            lastX += width;
            // The URL box spans the other four columns. It is placed with SetBounds directly, so
            // unlike the buttons it has no margin.
            width = Convert.ToInt32(uWidth * (rateBy[1] + rateBy[2] + rateBy[3] + rateBy[4]));
            tbUrl.SetBounds(lastX, lastY, width, height);
            lastX = 0; lastY += height;

            width = Convert.ToInt32(uWidth * rateBy[0]);
            height = Convert.ToInt32(uHeight * rateTy[2]);
            setBounds(btnLogin, lastX, lastY, width, height);
            lastX += width;

            // This row fills four of the five columns, and the last one stays empty.
            width = Convert.ToInt32(uWidth * rateBy[1]);
            setBounds(btnPlayVideo, lastX, lastY, width, height);
            lastX += width;
            width = Convert.ToInt32(uWidth * rateBy[2]);
            setBounds(btnPlayTemp, lastX, lastY, width, height);
            lastX += width;
            width = Convert.ToInt32(uWidth * rateBy[3]);
            setBounds(btnStop, lastX, lastY, width, height);
            
            lastX = 0; lastY += height;
            width = Convert.ToInt32(uWidth * rateBy[0]);
            height = Convert.ToInt32(uHeight * rateTy[3]);
            setBounds(btnSaveJpgx, lastX, lastY, width, height);
            lastX += width;
            width = Convert.ToInt32(uWidth * rateBy[1]);
            setBounds(btnSaveMp4, lastX, lastY, width, height);
            lastX += width;
            width = Convert.ToInt32(uWidth * rateBy[2]);
            setBounds(btnSaveStream, lastX, lastY, width, height);
            lastX += width;
            width = Convert.ToInt32(uWidth * rateBy[3]);
            setBounds(cmbTest, lastX, lastY, width, height);
            lastX += width;
            width = Convert.ToInt32(uWidth * rateBy[4]);
            setBounds(btnTest, lastX, lastY, width, height);

            lastX = 0; lastY += height;

            // The echo box spans the full client width, not a multiple of uWidth.
            width = size.Width;
            height = Convert.ToInt32(uHeight * rateTy[4]);
            tbEcho.SetBounds(lastX, lastY, width, height);
        }

        void ShellView_Resize(object sender, EventArgs e)
        {
            layout();
        }

        void btnUrl_Click(Object sender, EventArgs e)
        {
            // Each discovered camera IP is turned into text by QuarerenUtil.uint2str and added
            // with a trailing ", ".
            DiscoverCameraResp2[] iResps = QuarerenSDK.Quareren_DiscoverCameras2(1);
            String szEcho = null;
            if (iResps.Length == 0)
            {
                szEcho = ("discover no cameras");
            }
            else
            {
                szEcho = ("discover cameras, ");

                for (int i = 0; i < iResps.Length; i++)
                {
                    szEcho += (QuarerenUtil.uint2str(iResps[i].CameraIp))
                        + ", ";
                }
            }
            tbEcho.Text = szEcho;
        }

        void btnLogin_Click(Object sender, EventArgs e)
        {
            // A non-negative _userHandle means logged in, and the same button toggles between
            // login and logout. A running preview is stopped first. The handle is reset to -1
            // whatever Quareren_Logout returns.
            if (0 <= this._userHandle)
            {
                // Logout camera.
                this._stopPlay();
                int ret = QuarerenSDK.Quareren_Logout(_userHandle);
                _userHandle = -1;
                btnLogin.Text = Const_btnLogin;

                tbEcho.Text = string.Format("Quareren_Logout, ret {0}", ret);
            }
            else
            {
                // Login camera.
                _loginInfo.CameraAddr = this.tbUrl.Text;
                // A non-negative return is the user handle. _cameraBasicInfo is passed by ref, and
                // its DataWidth and DataHeight are read afterwards to size the canvas and the test
                // template.
                int ret = QuarerenSDK.Quareren_Login(ref _loginInfo,
                    ref _cameraBasicInfo);
                if (0 <= ret)
                {
                    _userHandle = ret;
                    btnLogin.Text = Const_btnLogin2;

                    // CameraBasicInfo. Init canvas when login.
                    tempCanvas.ChangeConfig(_cameraBasicInfo.DataWidth, _cameraBasicInfo.DataHeight);
                }
                tbEcho.Text = string.Format("Quareren_Login, ret {0}", ret);
            }
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke. Frames posted before a stop can still run
        /// after _previewHandle is reset, so they are dropped here.
        /// </summary>
        void _funcUpdataData(DataFrame dataFrame)
        {
            if (this._previewHandle < 0) return;
            tempCanvas.UpdateData(ref dataFrame);
        }

        /// <summary>
        /// Frames go to the UI thread with BeginInvoke, which does not wait. Errors go through
        /// Invoke, which blocks the calling thread until the echo box has been updated.
        /// </summary>
        void _previewCallbackFunc(int errorCode, ref DataFrame dataFrame, IntPtr customData)
        {
            if (errorCode == (int)PreviewError.SUCCESS)
            {
                this.BeginInvoke(_delUpdateData, dataFrame);
            }
            else
            {
                myInvoke((x) => {
                    tbEcho.Text = "PreviewCallback, errorCode " + errorCode.ToString();
                }, errorCode);
            }
        }
        /// <summary>
        /// Control.Invoke runs the action on the UI thread and returns only once it has finished.
        /// </summary>
        private void myInvoke<T>(Action<T> act, T t) => this.Invoke(act, t);


        void _stopPlay()
        {
            // EndUpdate runs even when no preview is active. Recordings of the preview are ended
            // first. The handle is reset to -1 whatever StopPreview returns.
            tempCanvas.EndUpdate();
            if (0 <= this._previewHandle)
            {
                // The save handlers toggle active recordings off because their flags are set. They
                // have to run before StopPreview, since both return at once when _previewHandle is
                // negative.
                if (_flags.HasFlag(ShellViewFlags.SaveMp4)) btnSaveMp4_Click(this, EventArgs.Empty);
                if (_flags.HasFlag(ShellViewFlags.SaveStream)) btnSaveStream_Click(this, EventArgs.Empty);
                int ret = QuarerenSDK.Quareren_StopPreview(_previewHandle);
                _previewHandle = -1;
                tbEcho.Text = string.Format("Quareren_StopPreview, ret {0}", ret);
            }
        }

        void _startPlay(int dataType)
        {
            // Any running preview is stopped first, so switching between video and temperature
            // restarts the preview.
            this._stopPlay();

            _previewInfo.DataType = dataType;
            _previewInfo.CustomData = IntPtr.Zero;
            _previewInfo.CustomCallback = _previewCallback;
            // A non-negative return is the preview handle, and a negative one leaves
            // _previewHandle at -1 from the stop above.
            int iRet = QuarerenSDK.Quareren_StartPreview(_userHandle, ref _previewInfo);
            tbEcho.Text = string.Format("Quareren_StartPreview, ret {0}", iRet);
            if (iRet < 0)
            {
                return;
            }
            _previewHandle = iRet;

            tempCanvas.BeginUpdate(_cameraBasicInfo.DataWidth, _cameraBasicInfo.DataHeight);
            
            // Layout is run again so _layoutPreview uses the OutputWidth and OutputHeight that
            // _previewInfo holds after the start call.
            layout();
        }

        void btnPlayVideo_Click(Object sender, EventArgs e)
        {
            this._startPlay((int)(PreviewDataType.VIDEODATA));
        }

        void btnPlayTemp_Click(Object sender, EventArgs e)
        {
            this._startPlay((int)(PreviewDataType.TEMPERATUREDATA));
        }

        void btnStop_Click(Object sender, EventArgs e)
        {
            this._stopPlay();
        }
        
        void btnSaveJpgx_Click(Object sender, EventArgs e)
        {
            if (this._userHandle < 0) return;
            // The file is named after local time to the second under AppPaths.Data, so two saves
            // within the same second produce the same name.
            string szFn = string.Format(@"{0}\{1:yyyyMMdd_HHmmss}.jpg", AppPaths.Data, DateTime.Now);
            int ret = QuarerenSDK.Quareren_SaveFrame(_userHandle, szFn, 1);
            tbEcho.Text = string.Format("Quareren_SaveFrame, fn {0}, ret {1}", szFn, ret);
        }

        void btnSaveMp4_Click(Object sender, EventArgs e)
        {
            // Needs a running preview. The flag makes the button switch between begin and end, and
            // a begin counts only if it returns exactly 0; any other value leaves the flag clear
            // and the label unchanged.
            if (0 > this._previewHandle) return;
            if (_flags.HasFlag(ShellViewFlags.SaveMp4))
            {
                int ret = QuarerenSDK.Quareren_EndSave(_previewHandle, (int)(PreviewDataType.VIDEODATA));
                _flags &= (~ShellViewFlags.SaveMp4);
                btnSaveMp4.Text = Const_btnSaveMp4;
                tbEcho.Text = string.Format("Quareren_EndSave, ret {0}", ret);
            }
            else
            {
                string szFn = string.Format(@"{0}\{1:yyyyMMdd_HHmmss}.mp4", AppPaths.Data, DateTime.Now);
                int iRet = QuarerenSDK.Quareren_BeginSave(_previewHandle, szFn, (int)(PreviewDataType.VIDEODATA));
                if (iRet == 0)
                {
                    _flags |= ShellViewFlags.SaveMp4;
                    btnSaveMp4.Text = Const_btnSaveMp42;
                }
                tbEcho.Text = string.Format("Quareren_BeginSave, fn {0}, ret {1}", szFn, iRet);
            } 
        }

        void btnSaveStream_Click(Object sender, EventArgs e)
        {
            if (0 > this._previewHandle) return;
            if (_flags.HasFlag(ShellViewFlags.SaveStream))
            {
                // Stream recording uses the temperature data type, so it is begun and ended
                // separately from the .mp4 recording on the same preview handle.
                int ret = QuarerenSDK.Quareren_EndSave(_previewHandle, (int)PreviewDataType.TEMPERATUREDATA);
                _flags &= (~ShellViewFlags.SaveStream);
                btnSaveStream.Text = Const_btnSaveStream;
                tbEcho.Text = string.Format("Quareren_EndSave, ret {0}", ret);
            }
            else
            {
                string szFn = string.Format(@"{0}\{1:yyyyMMdd_HHmmss}.stream", AppPaths.Data, DateTime.Now);
                int iRet = QuarerenSDK.Quareren_BeginSave(_previewHandle, szFn, (int)PreviewDataType.TEMPERATUREDATA);
                if (iRet == 0)
                {
                    _flags |= ShellViewFlags.SaveStream;
                    btnSaveStream.Text = Const_btnSaveStream2;
                }
                tbEcho.Text = string.Format("Quareren_BeginSave, fn {0}, ret {1}", szFn, iRet);
            } 
        }

        void btnTest_Click(Object sender, EventArgs e)
        {
            // Needs a logged-in camera, since the template is sized from the camera's data
            // dimensions.
            if (0 > this._userHandle) return;
            int select = this.cmbTest.SelectedIndex;
            int ret;
            switch (select)
            {
                case 0:
                    _mtStruct.Head.Width = _cameraBasicInfo.DataWidth;
                    _mtStruct.Head.Height = _cameraBasicInfo.DataHeight;
                    int width = _cameraBasicInfo.DataWidth;
                    int height = _cameraBasicInfo.DataHeight;
                    // The first shield region is four x,y corner pairs of a rectangle from 1/8 to
                    // 2/8 of each dimension; at 640x480 they are (80,60), (160,60), (160,120) and
                    // (80,120).
                    ushort[] arr = _mtStruct.ShieldArray[0].xydata;
                    arr[0] = (ushort)(width / 8);
                    arr[1] = (ushort)(height / 8);
                    arr[2] = (ushort)(width * 2 / 8);
                    arr[3] = (ushort)(height / 8);
                    arr[4] = (ushort)(width * 2 / 8);
                    arr[5] = (ushort)(height * 2 / 8);
                    arr[6] = (ushort)(width / 8);
                    arr[7] = (ushort)(height * 2 / 8);
                    _mtStruct.Head.ShieldFlags = 1;
                    _mtStruct.GMO.measureflags = xxxmeasureflags.track_max | xxxmeasureflags.track_min;
                    _mtStruct.LMOArray[0].measureflags = xxxmeasureflags.track_max | xxxmeasureflags.track_min;
                    _mtStruct.LMOArray[0].emmi = 97;
                    _mtStruct.LMOArray[0].measuretype = xxxmeasuretype.rectangle;
                    _mtStruct.LMOArray[0].points = 4;
                    arr = _mtStruct.LMOArray[0].xydata;
                    // The first local region is a rectangle from 3/8 to 5/8 of the width and 4/8
                    // to 7/8 of the height; at 640x480 its corners are (240,240), (400,240),
                    // (400,420) and (240,420).
                    arr[0] = (ushort)(width * 3 / 8);
                    arr[1] = (ushort)(height * 4 / 8);
                    arr[2] = (ushort)(width * 5 / 8);
                    arr[3] = (ushort)(height * 4 / 8);
                    arr[4] = (ushort)(width * 5 / 8);
                    arr[5] = (ushort)(height * 7 / 8);
                    arr[6] = (ushort)(width * 3 / 8);
                    arr[7] = (ushort)(height * 7 / 8);
                    _mtStruct.Head.LMOFlags = 1;
                    IntPtr pBuffer = Win32Helper.malloc(1024 * 1024);
                    // fDeleteOld is false because the buffer was just allocated and holds no
                    // earlier structure to release.
                    Marshal.StructureToPtr<MeasureTemplate>(_mtStruct, pBuffer, false);
                    ret = QuarerenSDK.Quareren_UploadMem(_userHandle, (int)UploadTargetType.MeasureTemplate, pBuffer, 2872);
                    // The buffer is freed right after the upload call returns.
                    Win32Helper.free(pBuffer);
                    break;
                case 1:
                    // The control is sent with only Type set, and its other fields keep their
                    // default values.
                    Ctl ctl = new Ctl();
                    ctl.Type = CtlType.CtlType_ManaulFFC;
                    ret = QuarerenSDK.Quareren_SendControl(_userHandle, ref ctl);
                    break;
            }
        }

        /// <summary>
        /// The preview is stopped while the form and its canvas still exist, then the camera is
        /// logged out.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            this._stopPlay();
            // Stopping the preview first, in _stopPlay, also ends any open recordings before the
            // logout.
            if (0 <= this._userHandle) QuarerenSDK.Quareren_Logout(_userHandle);
            base.OnClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // ShellView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(778, 544);
            this.Name = "ShellView";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// _loginInfo is reused for every login, and only CameraAddr is set here, taken from tbUrl
        /// each time.
        /// </summary>
        QuarerenLoginInfo _loginInfo;
        CameraBasicInfo _cameraBasicInfo;
        QuarerenPreviewInfo _previewInfo;
        QuarerenPreviewCallback _previewCallback;
        DEL_UpdateData _delUpdateData;
        MeasureTemplate _mtStruct;
        /// <summary>
        /// -1 means no session or preview, and any non-negative value is a live handle returned by
        /// the SDK.
        /// </summary>
        int _userHandle = -1;
        int _previewHandle = -1;
        /// <summary>
        /// Bits mark the recordings in progress; each save toggle sets its bit on a successful
        /// begin and clears it on end.
        /// </summary>
        ShellViewFlags _flags = 0;
        private System.ComponentModel.IContainer components = null;
    }
}
