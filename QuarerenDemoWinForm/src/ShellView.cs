/*
 * A WinForms window that drives a thermal camera SDK by hand: it discovers cameras, logs in to the
 * address typed in tbUrl, and starts a video or temperature preview drawn into a child control. It
 * can also save a frame, record the running preview, upload a measure template or send a control
 * command, and it echoes each SDK return code in tbEcho. Shared state sits in two handles, where
 * -1 means none, and in a flags field for the recordings that are running. Logging in must come
 * before a preview. Starting a preview stops any running one first, and stopping a preview ends
 * its recordings first. The layout is recomputed on resize and after a preview starts, because the
 * preview area follows the preview's output size.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ElvaTor;

namespace QuarerenDemoWinForm
{
	public class ShellView : Form
	{
		/// <summary>
		/// All controls are built in code here rather than by the designer. layout() runs only
		/// after Width and Height are set, so the first placement uses the final client size.
		/// Resize is hooked only afterwards.
		/// </summary>
		public ShellView()
		{
            // InitializeComponent sets a 778x544 client size, which the Width and Height
            // assignments below then override.
            InitializeComponent();
            SuspendLayout();

            _font = new Font("Times New Roman", 9.0f, FontStyle.Regular);
            Font = _font;
            Text = Const_hwndShell;

            hwndPreview = new UserControl();
            Controls.Add(hwndPreview);

            btnUrl = new Button();
            btnUrl.Text = Const_btnUrl;
            btnUrl.Click += btnUrl_Click;
            Controls.Add(btnUrl);

            tbUrl = new TextBox();
            Controls.Add(tbUrl);

            btnLogin = new Button();
            btnLogin.Text = Const_btnLogin;
            btnLogin.Click += btnLogin_Click;
            Controls.Add(btnLogin);

            btnPlayVideo = new Button();
            btnPlayVideo.Text = Const_btnPlayVideo;
            btnPlayVideo.Click += btnPlayVideo_Click;
            Controls.Add(btnPlayVideo);

            btnPlayTemp = new Button();
            btnPlayTemp.Text = Const_btnPlayTemp;
            btnPlayTemp.Click += btnPlayTemp_Click;
            Controls.Add(btnPlayTemp);

            btnStop = new Button();
            btnStop.Text = Const_btnStop;
            btnStop.Click += btnStop_Click;
            Controls.Add(btnStop);

            btnSaveJpgx = new Button();
            btnSaveJpgx.Text = Const_btnSaveJpgx;
            btnSaveJpgx.Click += btnSaveJpgx_Click;
            Controls.Add(btnSaveJpgx);

            btnSaveMp4 = new Button();
            btnSaveMp4.Text = Const_btnSaveMp4;
            btnSaveMp4.Click += btnSaveMp4_Click;
            Controls.Add(btnSaveMp4);

            btnSaveStream = new Button();
            btnSaveStream.Text = Const_btnSaveStream;
            btnSaveStream.Click += btnSaveStream_Click;
            Controls.Add(btnSaveStream);

            // The item order matters, because btnTest_Click switches on SelectedIndex: 0 uploads
            // the measure template and 1 sends the manual FFC control.
            cmbTest = new ComboBox();
            cmbTest.Items.Add(Const_cmbTest_SetMeasureTemplate);
            cmbTest.Items.Add(Const_cmbTest_ManualFFC);
            cmbTest.SelectedIndex = 0;
            Controls.Add(cmbTest);

            btnTest = new Button();
            btnTest.Text = Const_btnTest;
            btnTest.Click += btnTest_Click;
            Controls.Add(btnTest);

            tbEcho = new TextBox();
            Controls.Add(tbEcho);

            // These set the outer window size. layout() works from ClientSize, which is smaller by
            // the borders and title bar.
            Width = 800;
            Height = 600;
            layout();

            ResumeLayout(false);
            Resize += ShellView_Resize;

            // The delegate is held in a field so that it stays reachable for the life of the form.
            // Native code calls it after Quareren_StartPreview returns, so a temporary delegate
            // could be collected while still in use.
            _previewCallback = _previewCallbackFunc;
            // The template is built once, and each Test click edits the same structure in place
            // before uploading it.
            _mtStruct = MeasureTemplate.Create();
        }

        /// <summary>
        /// Shrinks a layout cell by a sixth of its width and an eighth of its height on each side,
        /// leaving a margin. A 155x40 cell at (x, y) gives offsets 25 and 5, so the control lands
        /// at (x+25, y+5) with size 105x30.
        /// </summary>
        private void setBounds(Control ctl, int x, int y, int width, int height)
        {
            int offsetWidth = width / 6;
            int offsetHeight = height / 8;
            ctl.SetBounds(x + offsetWidth, y + offsetHeight, width - 2 * offsetWidth, height - 2 * offsetHeight);
        }

        /// <summary>
        /// Fits the largest rectangle with the preview's aspect ratio inside the given area and
        /// centres it. When either output dimension is zero, as before any preview has started, the
        /// whole area is used.
        /// </summary>
        private void _layoutPreview(int x, int y, int width, int height)
        {
            int vw = _previewInfo.OutputWidth;
            int vh = _previewInfo.OutputHeight;

            int newX = x;
            int newY = y;
            int newWidth = width;
            int newHeight = height;
            
            // 根据形状确认预览区域

            if (vw != 0 && vh != 0)
            {
                // Compares the two aspect ratios by cross-multiplying, so there is no division
                // here. If the area is relatively wider than the video, height is the limit. For a
                // 762x400 area and 640x480 output, 365760 > 256000, so the width becomes
                // 400*640/480 = 533 and x is offset by (762-533)/2 = 114.
                if (width * vh > vw * height)
                {
                    newWidth = height * vw / vh;
                    newHeight = height;
                    newY = y;
                    newX = x + (width - newWidth) / 2;
                }
                else
                {
                    // Otherwise width is the limit, and the leftover height is split evenly above
                    // and below.
                    newWidth = width;
                    newHeight = width * vh / vw;
                    newX = x;
                    newY = y + (height - newHeight) / 2;
                }
            }

            hwndPreview.SetBounds(newX, newY, newWidth, newHeight);
        }

        /// <summary>
        /// Splits the client area into 5 equal columns and 14 equal height units. rateTy gives the
        /// preview 10 units and each of the four rows below it 1 unit. rateBy gives every column
        /// weight 1. Widths are rounded separately, so the cells may not add up exactly to the
        /// client width.
        /// </summary>
        private void layout()
        {
            var sz = ClientSize;
            var cw = sz.Width;
            var ch = sz.Height;

            var rateBy = new[]
            {
                1.0, 1.0, 1.0, 1.0, 1.0
            };

            var rateTy = new[]
            {
                10.0, 1.0, 1.0, 1.0, 1.0
            };

            var uWidth = cw / 5.0;
            var uHeight = ch / 14.0;

            int x = 0, y = 0;

            // With a client height of 560, uHeight = 40, so the preview gets 400 pixels and each
            // row gets 40.
            ch = Convert.ToInt32(uHeight * rateTy[0]);
            _layoutPreview(x, y, cw, ch);

            y += ch;

            cw = Convert.ToInt32(uWidth * rateBy[0]);
            ch = Convert.ToInt32(uHeight * rateTy[1]);
            setBounds(btnUrl, x, y, cw, ch);
            x = x + cw;

            // The URL box spans the remaining four columns and is placed with SetBounds directly,
            // so unlike the buttons it has no margin.
            cw = Convert.ToInt32(uWidth * (rateBy[1] + rateBy[2] + rateBy[3] + rateBy[4]));
            tbUrl.SetBounds(x, y, cw, ch);

            x = 0; y += ch;

            cw = Convert.ToInt32(uWidth * rateBy[0]);
            ch = Convert.ToInt32(uHeight * rateTy[2]);
            setBounds(btnLogin, x, y, cw, ch);
            x = x + cw;

            cw = Convert.ToInt32(uWidth * rateBy[1]);
            setBounds(btnPlayVideo, x, y, cw, ch);
            x = x + cw;

            cw = Convert.ToInt32(uWidth * rateBy[2]);
            setBounds(btnPlayTemp, x, y, cw, ch);
            x = x + cw;

            cw = Convert.ToInt32(uWidth * rateBy[3]);
            setBounds(btnStop, x, y, cw, ch);

            x = 0; y += ch;

            cw = Convert.ToInt32(uWidth * rateBy[0]);
            ch = Convert.ToInt32(uHeight * rateTy[3]);
            setBounds(btnSaveJpgx, x, y, cw, ch);
            x = x + cw;

            cw = Convert.ToInt32(uWidth * rateBy[1]);
            setBounds(btnSaveMp4, x, y, cw, ch);
            x = x + cw;

            cw = Convert.ToInt32(uWidth * rateBy[2]);
            setBounds(btnSaveStream, x, y, cw, ch);
            x = x + cw;

            cw = Convert.ToInt32(uWidth * rateBy[3]);
            setBounds(cmbTest, x, y, cw, ch);
            x = x + cw;

            cw = Convert.ToInt32(uWidth * rateBy[4]);
            setBounds(btnTest, x, y, cw, ch);

            x = 0; y += ch;

            // The echo box takes the full client width without margins.
            cw = sz.Width;
            ch = Convert.ToInt32(uHeight * rateTy[4]);
            tbEcho.SetBounds(x, y, cw, ch);
        }

        private void ShellView_Resize(object sender, EventArgs e)
        {
            layout();
        }

        /// <summary>
        /// Each discovered camera's IP is turned into text by QuarerenUtil.uint2str and appended
        /// with a trailing ", ". An empty result gives a fixed message instead.
        /// </summary>
        private void btnUrl_Click(object sender, EventArgs e)
        {
            var dr = QuarerenSDK.Quareren_DiscoverCameras2(1);
            string s = null;

            if (dr.Length == 0)
            {
                s = "discover no cameras";
            }
            else
            {
                s = "discover cameras, ";
                for (int i = 0; i < dr.Length; i++)
                {
                    s += QuarerenUtil.uint2str(dr[i].CameraIp) + ", ";
                }
            }
            tbEcho.Text = s;
        }

        private void btnLogin_Click(object sender, EventArgs e)
        {
            // A non-negative _userHandle means logged in, so the button toggles between logout and
            // login. A running preview is stopped before the logout.
            if (_userHandle >= 0)
            {
                _stopPlay();
                var ret = QuarerenSDK.Quareren_Logout(_userHandle);
                _userHandle = -1;
                btnLogin.Text = Const_btnLogin;
                tbEcho.Text = string.Format("Quareren_Logout, ret {0}", ret);
            }
            else
            {
                // The typed address goes into _loginInfo. A non-negative return becomes the user
                // handle, while a negative one leaves _userHandle at -1 and the button still reads
                // Login. _cameraBasicInfo is passed by ref, and btnTest_Click later reads its
                // DataWidth and DataHeight.
                _loginInfo.CameraAddr = tbUrl.Text;
                var ret = QuarerenSDK.Quareren_Login(ref _loginInfo, ref _cameraBasicInfo);
                if (ret >= 0)
                {
                    _userHandle = ret;
                    btnLogin.Text = Const_btnLogin2;
                }
                tbEcho.Text = string.Format("Quareren_Login, ret {0}", ret);
            }
        }

        /// <summary>
        /// This is the callback handed to the SDK for preview events. Successful frames are
        /// ignored. An error code is shown through myInvoke, which runs the text update on the
        /// form's UI thread, as WinForms requires for touching controls.
        /// </summary>
        private void _previewCallbackFunc(
            int errorCode, ref DataFrame dataFrame, nint customData)
        {
            if (errorCode == (int)PreviewError.SUCCESS)
            {
            }
            else
            {
                myInvoke((x) => 
                {
                    tbEcho.Text = "PreviewCallback, errorCode " + errorCode;
                }, errorCode);
            }
        }

        /// <summary>
        /// Does nothing when no preview is running.
        /// </summary>
        private void _stopPlay()
        {
            if (_previewHandle >= 0)
            {
                // Recordings of the preview are ended first.
                if (_flags.HasFlag(ShellViewFlags.SaveMp4)) btnSaveMp4_Click(this, EventArgs.Empty);
                if (_flags.HasFlag(ShellViewFlags.SaveStream)) btnSaveStream_Click(this, EventArgs.Empty);
                var ret = QuarerenSDK.Quareren_StopPreview(_previewHandle);
                // The handle is cleared whatever Quareren_StopPreview returns, so a failed stop is
                // not retried.
                _previewHandle = -1;
                tbEcho.Text = string.Format("Quareren_StopPreview, ret {0}", ret);
            }
        }

        /// <summary>
        /// Only one preview handle is kept, so any running preview is stopped before a new one
        /// starts. The preview is pointed at the native window handle of hwndPreview and at the
        /// delegate held in _previewCallback.
        /// </summary>
        private void _startPlay(int dataType)
        {
            _stopPlay();

            _previewInfo.DataType = dataType;
            _previewInfo.CustomData = IntPtr.Zero;
            _previewInfo.CustomCallback = _previewCallback;
            _previewInfo.Hwnd = hwndPreview.Handle;

            var ret = QuarerenSDK.Quareren_StartPreview(_userHandle, ref _previewInfo);
            tbEcho.Text = string.Format("Quareren_StartPreview, ret {0}", ret);
            // On failure _previewHandle stays -1, because _stopPlay already cleared it, so later
            // stop and save clicks do nothing.
            if (ret < 0)
            {
                return;
            }

            _previewHandle = ret;
            // Rerun so that _layoutPreview can reshape the preview area to the output size now
            // held in _previewInfo.
            layout();
        }

        private void btnPlayVideo_Click(object sender, EventArgs e)
        {
            _startPlay((int)PreviewDataType.VIDEODATA);
        }

        private void btnPlayTemp_Click(object sender, EventArgs e)
        {
            _startPlay((int)PreviewDataType.TEMPERATUREDATA);
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            _stopPlay();
        }

        /// <summary>
        /// Needs only a login, not a running preview. File names are local timestamps to the second
        /// under AppPaths.Data.
        /// </summary>
        private void btnSaveJpgx_Click(object sender, EventArgs e)
        {
            if (_userHandle < 0)
            {
                return;
            }

            var fn = $"{AppPaths.Data}\\{DateTime.Now:yyyyMMdd_HHmmss}.jpg";
            var ret = QuarerenSDK.Quareren_SaveFrame(_userHandle, fn, 1);
            tbEcho.Text = string.Format("Quareren_SaveFrame, fn {0}, ret {1}", fn, ret);
        }

        /// <summary>
        /// Toggles a .mp4 recording of the running preview's video data. A begin counts as started
        /// only when Quareren_BeginSave returns exactly 0, while login treats any non-negative
        /// value as success.
        /// </summary>
        private void btnSaveMp4_Click(object sender, EventArgs e)
        {
            if (0 > _previewHandle)
            {
                return;
            }

            int ret;
            if (_flags.HasFlag(ShellViewFlags.SaveMp4))
            {
                ret = QuarerenSDK.Quareren_EndSave(_previewHandle, (int)PreviewDataType.VIDEODATA);
                // The flag is cleared whatever Quareren_EndSave returns. The next click always
                // begins a new save.
                _flags = _flags & (~ShellViewFlags.SaveMp4);

                btnSaveMp4.Text = Const_btnSaveMp4;
                tbEcho.Text = string.Format("Quareren_EndSave, ret {0}", ret);
            }
            else
            {
                var fn = $"{AppPaths.Data}\\{DateTime.Now:yyyyMMdd_HHmmss}.mp4";
                ret = QuarerenSDK.Quareren_BeginSave(_previewHandle, fn, (int)PreviewDataType.VIDEODATA);

                if (ret == 0)
                {
                    _flags = _flags | ShellViewFlags.SaveMp4;

                    btnSaveMp4.Text = Const_btnSaveMp42;
                }
                tbEcho.Text = string.Format("Quareren_BeginSave, fn {0}, ret {1}", fn, ret);
            }
        }

        /// <summary>
        /// Same toggle as the .mp4 save, but it records temperature data to a .stream file.
        /// </summary>
        private void btnSaveStream_Click(object sender, EventArgs e)
        {
            if (0 > _previewHandle)
            {
                return;
            }

            int ret;
            if (_flags.HasFlag(ShellViewFlags.SaveStream))
            {
                ret = QuarerenSDK.Quareren_EndSave(_previewHandle, (int)PreviewDataType.TEMPERATUREDATA);
                // The flag is cleared whatever Quareren_EndSave returns, as with the .mp4 save.
                _flags = _flags & (~ShellViewFlags.SaveStream);

                btnSaveStream.Text = Const_btnSaveStream;
                tbEcho.Text = string.Format("Quareren_EndSave, ret {0}", ret);
            }
            else
            {
                var fn = $"{AppPaths.Data}\\{DateTime.Now:yyyyMMdd_HHmmss}.stream";
                ret = QuarerenSDK.Quareren_BeginSave(_previewHandle, fn, (int)PreviewDataType.TEMPERATUREDATA);

                if (ret == 0)
                {
                    _flags = _flags | ShellViewFlags.SaveStream;

                    btnSaveStream.Text = Const_btnSaveStream2;
                }
                tbEcho.Text = string.Format("Quareren_BeginSave, fn {0}, ret {1}", fn, ret);
            }
        }

        /// <summary>
        /// Both test actions need a logged-in session. They return silently otherwise.
        /// </summary>
        private void btnTest_Click(object sender, EventArgs e)
        {
            if (_userHandle < 0)
            {
                return;
            }

            var idx = cmbTest.SelectedIndex;
            int ret;
            switch (idx)
            {
                case 0:
                    {
                        // The template is sized to the camera's data resolution, and every point
                        // below is a fraction of that size.
                        _mtStruct.Head.Width = _cameraBasicInfo.DataWidth;
                        _mtStruct.Head.Height = _cameraBasicInfo.DataHeight;
                        var dw = _cameraBasicInfo.DataWidth;
                        var dh = _cameraBasicInfo.DataHeight;

                        // 遮蔽框

                        {
                            // Four x,y pairs that go around a rectangle from (dw/8, dh/8) to
                            // (2dw/8, 2dh/8). For 256x192 data this is (32,24), (64,24), (64,48),
                            // (32,48). The casts to ushort keep only the low 16 bits of a larger
                            // value.
                            var xydata = _mtStruct.ShieldArray[0].xydata;
                            xydata[0] = (ushort)(dw / 8);
                            xydata[1] = (ushort)(dh / 8);
                            xydata[2] = (ushort)(dw * 2 / 8);
                            xydata[3] = (ushort)(dh / 8);
                            xydata[4] = (ushort)(dw * 2 / 8);
                            xydata[5] = (ushort)(dh * 2 / 8);
                            xydata[6] = (ushort)(dw / 8);
                            xydata[7] = (ushort)(dh * 2 / 8);
                            _mtStruct.Head.ShieldFlags = 1;
                        }

                        // 设置

                        {
                            // Both the global measure object and the first local one track maximum
                            // and minimum.
                            _mtStruct.GMO.measureflags =
                                xxxmeasureflags.track_max | xxxmeasureflags.track_min;

                            _mtStruct.LMOArray[0].measureflags =
                                xxxmeasureflags.track_max | xxxmeasureflags.track_min;
                            _mtStruct.LMOArray[0].emmi = 97;
                            _mtStruct.LMOArray[0].measuretype = xxxmeasuretype.rectangle;
                            _mtStruct.LMOArray[0].points = 4;
                            // The local rectangle's four corners run from (3dw/8, 4dh/8) to
                            // (5dw/8, 7dh/8). For 256x192 data they are (96,96), (160,96),
                            // (160,168), (96,168).
                            var xydata = _mtStruct.LMOArray[0].xydata;
                            xydata[0] = (ushort)(dw * 3 / 8);
                            xydata[1] = (ushort)(dh * 4 / 8);
                            xydata[2] = (ushort)(dw * 5 / 8);
                            xydata[3] = (ushort)(dh * 4 / 8);
                            xydata[4] = (ushort)(dw * 5 / 8);
                            xydata[5] = (ushort)(dh * 7 / 8);
                            xydata[6] = (ushort)(dw * 3 / 8);
                            xydata[7] = (ushort)(dh * 7 / 8);
                            _mtStruct.Head.LMOFlags = 1;
                        }

                        // 序列化

                        nint ptr = Win32Helper.malloc(1048576u);
                        // Writes the structure's unmanaged layout into the fresh buffer. false
                        // means no earlier contents are freed first, which is right for newly
                        // allocated memory.
                        Marshal.StructureToPtr(_mtStruct, ptr, false);

                        ret = QuarerenSDK.Quareren_UploadMem(_userHandle, (int)UploadTargetType.MeasureTemplate, ptr, 2872);
                        // Freed only after Quareren_UploadMem returns, since the upload reads from
                        // ptr.
                        Win32Helper.free(ptr);
                    }
                    break;
                case 1:
                    {
                        // The control structure carries only the type set here. Its other fields
                        // keep their default values.
                        Ctl ctl = new Ctl();
                        ctl.Type = CtlType.CtlType_ManaulFFC;
                        ret = QuarerenSDK.Quareren_SendControl(_userHandle, ref ctl);
                    }
                    break;
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Stops the preview while hwndPreview and the callback delegate still exist, then
            // logs out of the camera.
            _stopPlay();
            // The logout result is ignored, and the handle is not reset, because the form is
            // closing.
            if (_userHandle >= 0) QuarerenSDK.Quareren_Logout(_userHandle);

            base.OnClosing(e);
        }

        /// <summary>
        /// Control.Invoke blocks the caller until act(t) has run on the thread that owns the form.
        /// </summary>
        private void myInvoke<T>(Action<T> act, T t)
        {
            Invoke(act, t);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(9F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(778, 544);
            Name = "ShellView";
            ResumeLayout(false);
        }

        /// <summary>
        /// Each label ending in 2 is the text shown while that button's toggled state is active.
        /// The handlers switch between the two labels of a pair.
        /// </summary>
        private const string Const_hwndShell = "QuarerenDemo, WinForm";

        private const string Const_hwndPreview = "Preview";
        private const string Const_btnUrl = "Url";
        private const string Const_btnLogin = "Login";
        private const string Const_btnLogin2 = "Logout";
        private const string Const_btnPlayVideo = "Play Video";
        private const string Const_btnPlayTemp = "Play Temp";
        private const string Const_btnStop = "Stop";
        private const string Const_btnSaveJpgx = "Save .jpg";

        private const string Const_btnSaveMp4 = "Begin Save .mp4";
        private const string Const_btnSaveMp42 = "End Save .mp4";

        private const string Const_btnSaveStream = "Begin Save .stream";
        private const string Const_btnSaveStream2 = "End Save .stream";

        private const string Const_cmbTest_SetMeasureTemplate = "Measure Template";
        private const string Const_cmbTest_ManualFFC = "Manual FFC";

        private const string Const_btnTest = "Test";

        /*
         * Widgets
         */

        private UserControl hwndPreview;
        private Button btnUrl;
        private TextBox tbUrl;
        private Button btnLogin;
        private Button btnPlayVideo;
        private Button btnPlayTemp;
        private Button btnStop;
        private Button btnSaveJpgx;
        private Button btnSaveMp4;
        private Button btnSaveStream;
        private ComboBox cmbTest;
        private Button btnTest;
        private TextBox tbEcho;

        /*
         * Variables
         */

        private Font _font;
        /// <summary>
        /// -1 means no session or no preview. Non-negative values are handles returned by
        /// Quareren_Login and Quareren_StartPreview.
        /// </summary>
        private int _userHandle = -1;
        private int _previewHandle = -1;
        private QuarerenLoginInfo _loginInfo;
        private CameraBasicInfo _cameraBasicInfo;
        private QuarerenPreviewInfo _previewInfo;
        private QuarerenPreviewCallback _previewCallback;
        /// <summary>
        /// Bits for the recordings that are running. A bit is set only after a successful
        /// Quareren_BeginSave and cleared on every end click.
        /// </summary>
        private ShellViewFlags _flags = 0;
        private MeasureTemplate _mtStruct;
        private IContainer components = null;
	}
}
