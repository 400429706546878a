/*
 * Runs a demo's window end to end. Each instance launches the demo's Program.Main on its own STA
 * thread and waits for the TView form. It then reads and clicks the form's private controls and
 * fields by name through reflection, and sends every UI access to the form's thread with Invoke.
 * Tests check the echo box, button captions, handle fields and sampled pixels of the preview.
 * Subclasses name the preview control, say how to capture it and whether Stop blanks it. Dispose
 * closes a window that a test left open, so Main has returned before the next test.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ElvaTor;
using Xunit;

namespace QuarerenDemo.Tests
{
    /// <summary>
    /// The jobs of a Windows Forms demo's ShellView, clicked as a user would: each test starts the
    /// program through its Program.Main, on a UI thread of its own, against the stand-in camera
    /// at 127.0.0.1, and closes the window at the end.
    /// </summary>
    public abstract class ShellViewJobs<TView> : IDisposable where TView : Form
    {
        /// <summary>
        /// The demo's main form, taken from Application.OpenForms once its handle exists; its
        /// controls must only be touched through Run or Get.
        /// </summary>
        protected readonly TView View;
        /// <summary>
        /// The thread running Program.Main; it ends after Application.Run returns and the SDK is
        /// freed.
        /// </summary>
        private readonly Thread _main;
        /// <summary>
        /// Set by Close, so that Dispose does not close the window a second time.
        /// </summary>
        private bool _closed;

        /// <summary>
        /// The control the frames are shown in.
        /// </summary>
        protected abstract string PreviewName { get; }
        /// <summary>
        /// The picture the preview shows now.
        /// </summary>
        protected abstract Bitmap Picture();
        /// <summary>
        /// Whether Stop must also leave the preview a single colour, not merely a still picture.
        /// </summary>
        protected abstract bool ClearedOnStop { get; }

        protected ShellViewJobs()
        {
            // The test host has no entry assembly: AppPaths is pointed at the exe's folder, as
            // when the program runs by itself.
            Assembly exe = typeof(TView).Assembly;
            // Writing the private cache before Main runs makes AppPaths.Exe skip its entry
            // assembly lookup; the log file, Config and Data all follow from this value.
            exe.GetType(typeof(TView).Namespace + ".AppPaths")
                .GetField("_exe", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, Path.GetDirectoryName(exe.Location));
            // EntryPoint is the demo's Main, so this thread does what the executable does: init,
            // message loop, FreeSDK.
            _main = new Thread(() => exe.EntryPoint.Invoke(null, null));
            // Must come before Start, because a thread's apartment cannot be changed once it runs,
            // and the form needs STA.
            _main.SetApartmentState(ApartmentState.STA);
            _main.Start();
            // Invoke needs a window handle, so the wait is for a created handle and not just an
            // open form; it gives up after about 10 s.
            Assert.True(WaitFor(() => Application.OpenForms.OfType<TView>().Any(f => f.IsHandleCreated)));
            View = Application.OpenForms.OfType<TView>().First();
        }

        public void Dispose()
        {
            if (!_closed) Close();
        }

        /// <summary>
        /// Closes the window, and waits for Program.Main to return.
        /// </summary>
        protected void Close()
        {
            _closed = true;
            Run(() => View.Close());
            // Waits up to 10 s for Main to return, which includes Quareren_FreeSDK.
            Assert.True(_main.Join(10000));
        }

        /// <summary>
        /// Invoke runs the action on the form's UI thread and blocks until it ends, so the effects
        /// of a call are visible as soon as it returns.
        /// </summary>
        protected void Run(Action act) => View.Invoke(act);
        protected T Get<T>(Func<T> func) => (T)View.Invoke(func);
        /// <summary>
        /// A plain reflection read, not marshalled; it is used directly for value fields such as
        /// handles and inside Get or Run for control properties.
        /// </summary>
        protected T Field<T>(string name) => (T)typeof(TView).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(View);
        protected Control Preview => Field<Control>(PreviewName);
        protected string Echo => Get(() => Field<TextBox>("tbEcho").Text);
        protected string Text(string button) => Get(() => Field<Button>(button).Text);
        /// <summary>
        /// PerformClick raises the Click handler synchronously inside Invoke, so the echo shows
        /// that handler's result as soon as Click returns.
        /// </summary>
        protected void Click(string button) => Run(() => Field<Button>(button).PerformClick());

        protected static bool WaitFor(Func<bool> done)
        {
            // Polls every 100 ms at most 100 times, then checks once more, giving up after roughly
            // 10 s.
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
            return done();
        }

        protected void Login(string address = "127.0.0.1")
        {
            // Sets the address box before the click, as a user would type it.
            Run(() => Field<TextBox>("tbUrl").Text = address);
            Click("btnLogin");
        }

        /// <summary>
        /// The file that the echo names, with the path the stand-in writes to.
        /// </summary>
        protected string EchoedFile()
        {
            // The greedy group takes everything between "fn " and the final ", ret 0"; for example
            // "… fn D:\Data\a.jpg, ret 0" yields D:\Data\a.jpg.
            Match m = Regex.Match(Echo, @"fn (.*), ret 0$");
            Assert.True(m.Success, Echo);
            // Turns backslashes into '/', so the name can be compared with a prefix written with
            // '/'.
            return m.Groups[1].Value.Replace('\\', '/');
        }

        /// <summary>
        /// Two pictures of the preview a moment apart.
        /// </summary>
        protected Bitmap[] TwoPictures()
        {
            // Each capture runs on the UI thread; the 300 ms gap leaves a running preview time to
            // deliver newer frames.
            Bitmap first = Get(Picture);
            Thread.Sleep(300);
            return new[] { first, Get(Picture) };
        }

        private static bool Same(Bitmap a, Bitmap b)
        {
            // Samples every fourth pixel in both directions, a sixteenth of the picture, with b
            // read at a's size; pictures of different sizes would throw from GetPixel.
            for (int y = 0; y < a.Height; y += 4)
                for (int x = 0; x < a.Width; x += 4)
                    if (a.GetPixel(x, y) != b.GetPixel(x, y)) return false;
            return true;
        }

        private static bool Uniform(Bitmap a)
        {
            // True when every sampled pixel equals the top-left one, such as a blank canvas with
            // no frame yet.
            for (int y = 0; y < a.Height; y += 4)
                for (int x = 0; x < a.Width; x += 4)
                    if (a.GetPixel(x, y) != a.GetPixel(0, 0)) return false;
            return true;
        }

        private static bool Grey(Bitmap a)
        {
            for (int y = 0; y < a.Height; y += 4)
                for (int x = 0; x < a.Width; x += 4)
                {
                    Color c = a.GetPixel(x, y);
                    // A pixel is grey when R, G and B are equal; the tests expect the video
                    // preview to be grey and the temperature preview to be coloured.
                    if (c.R != c.G || c.G != c.B) return false;
                }
            return true;
        }

        [Fact]
        public void Start_opens_the_window_and_closing_it_frees_the_sdk()
        {
            Assert.True(Get(() => View.Visible));
            Login();
            // Read while the login is still live, before Close frees the SDK.
            int user = Field<int>("_userHandle");
            Close();
            // After Main has freed the SDK, the old user handle must no longer log out.
            Assert.True(QuarerenSDK.Quareren_Logout(user) < 0);
        }

        [Fact]
        public void Url_lists_the_discovered_cameras()
        {
            Click("btnUrl");
            // Each discovered address is followed by ", ", so a single camera leaves a trailing
            // separator.
            Assert.Equal("discover cameras, 127.0.0.1, ", Echo);
        }

        [Fact]
        public void Login_toggles_to_Logout_and_back()
        {
            Login();
            Assert.Equal("Quareren_Login, ret 0", Echo);
            Assert.Equal("Logout", Text("btnLogin"));
            Click("btnLogin");
            Assert.Equal("Quareren_Logout, ret 0", Echo);
            Assert.Equal("Login", Text("btnLogin"));
        }

        [Fact]
        public void Login_to_an_address_where_no_camera_answers_shows_the_error_and_stays_Login()
        {
            // Also a loopback address, but no camera answers there.
            Login("127.0.0.2");
            Assert.Matches(@"^Quareren_Login, ret -\d+$", Echo);
            Assert.Equal("Login", Text("btnLogin"));
            Assert.Equal(-1, Field<int>("_userHandle"));
        }

        /// <summary>
        /// Logs in, clicks a Play button and waits for moving frames; returns the last picture.
        /// </summary>
        private Bitmap Play(string button)
        {
            Login();
            Click(button);
            Assert.Equal("Quareren_StartPreview, ret 0", Echo);
            // First waits for a frame to appear; comparing two later pictures then proves that
            // frames keep arriving.
            Assert.True(WaitFor(() => !Uniform(Get(Picture))));
            Bitmap[] pictures = TwoPictures();
            Assert.False(Same(pictures[0], pictures[1]));
            return pictures[1];
        }

        [Fact]
        public void Play_Temp_shows_moving_frames_laid_out_at_their_aspect()
        {
            Assert.False(Grey(Play("btnPlayTemp")));
            Rectangle bounds = Get(() => Preview.Bounds);
            // Checks the 384:288 aspect: width*288 - height*384 may differ by at most one pixel of
            // height, e.g. 640x480 gives 184320 - 184320 = 0.
            Assert.InRange(bounds.Width * 288 - bounds.Height * 384, -384, 384);
        }

        [Fact]
        public void Play_Video_shows_moving_video_frames()
        {
            Assert.True(Grey(Play("btnPlayVideo")));
        }

        [Fact]
        public void Stop_ends_the_frames()
        {
            Play("btnPlayTemp");
            Click("btnStop");
            Assert.Equal("Quareren_StopPreview, ret 0", Echo);
            Bitmap[] pictures = TwoPictures();
            // Once frames stop, two pictures 300 ms apart must be identical.
            Assert.True(Same(pictures[0], pictures[1]));
            if (ClearedOnStop) Assert.True(Uniform(pictures[1]));
        }

        [Fact]
        public void Save_jpg_writes_a_jpeg_of_the_camera_under_Data()
        {
            Login();
            Click("btnSaveJpgx");
            string file = EchoedFile();
            // The JPEG must lie in the Data folder beside the demo's assembly.
            Assert.StartsWith(Path.GetDirectoryName(typeof(TView).Assembly.Location) + "/Data/", file);
            using (Bitmap jpeg = new Bitmap(file))
            {
                // 384x288 is the camera size that the other tests assume as well.
                Assert.Equal(new Size(384, 288), jpeg.Size);
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, jpeg.RawFormat);
            }
        }

        /// <summary>
        /// Plays temperature, then Begin and End on a Save button with ms between; returns the
        /// recorded file.
        /// </summary>
        private string Record(string button, string extension, int ms)
        {
            Login();
            Click("btnPlayTemp");
            Click(button);
            string file = EchoedFile();
            // While recording, the caption reads End Save; the second click turns it back to Begin
            // Save.
            Assert.Equal("End Save " + extension, Text(button));
            Thread.Sleep(ms);
            Click(button);
            Assert.Equal("Quareren_EndSave, ret 0", Echo);
            Assert.Equal("Begin Save " + extension, Text(button));
            return file;
        }

        [Fact]
        public void Begin_and_End_Save_mp4_record_the_preview()
        {
            byte[] mp4 = File.ReadAllBytes(Record("btnSaveMp4", ".mp4", 1000));
            // An MP4 file starts with a box whose four type bytes, at offset 4, read "ftyp".
            Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(mp4, 4, 4));
        }

        [Fact]
        public void Begin_and_End_Save_stream_record_the_temperatures()
        {
            byte[] stream = File.ReadAllBytes(Record("btnSaveStream", ".stream", 500));
            // A .stream begins with width and height as 32-bit ints, followed by whole frames of
            // one float per pixel.
            Assert.Equal(384, BitConverter.ToInt32(stream, 0));
            Assert.Equal(288, BitConverter.ToInt32(stream, 4));
            // 384*288 pixels at 4 bytes each make 442368 bytes a frame, so the length minus the
            // 8-byte header must be a whole number of frames.
            int frame = 384 * 288 * 4;
            Assert.True(stream.Length > frame && (stream.Length - 8) % frame == 0);
            float t = BitConverter.ToSingle(stream, 8);
            // The first temperature must fall within a plausible range.
            Assert.InRange(t, -40f, 200f);
        }

        [Fact]
        public void Stop_ends_the_recordings_so_the_next_preview_begins_new_ones()
        {
            Login();
            Click("btnPlayTemp");
            Click("btnSaveMp4");
            Click("btnSaveStream");
            Assert.Equal("End Save .mp4", Text("btnSaveMp4"));
            Assert.Equal("End Save .stream", Text("btnSaveStream"));
            // Stop has to end both recordings, which the captions reset to Begin Save show.
            Click("btnStop");
            Assert.Equal("Begin Save .mp4", Text("btnSaveMp4"));
            Assert.Equal("Begin Save .stream", Text("btnSaveStream"));
            Click("btnPlayTemp");
            Click("btnSaveMp4");
            // On the new preview, each button starts a fresh recording instead of ending an old
            // one.
            Assert.StartsWith("Quareren_BeginSave", Echo);
            Click("btnSaveStream");
            Assert.StartsWith("Quareren_BeginSave", Echo);
        }

        [Fact]
        public void Save_buttons_do_nothing_without_a_preview()
        {
            Login();
            Click("btnSaveMp4");
            Click("btnSaveStream");
            // The echo still shows the login line, so neither Save click reached the SDK.
            Assert.Equal("Quareren_Login, ret 0", Echo);
            Assert.Equal("Begin Save .mp4", Text("btnSaveMp4"));
            Assert.Equal("Begin Save .stream", Text("btnSaveStream"));
        }

        [Fact]
        public void Test_Measure_Template_builds_the_template_from_the_camera_size()
        {
            Login();
            // Index 0 picks the measure template test and index 1 the manual FFC, as the next test
            // uses it.
            Run(() => Field<ComboBox>("cmbTest").SelectedIndex = 0);
            Click("btnTest");
            MeasureTemplate mt = Field<MeasureTemplate>("_mtStruct");
            Assert.Equal(384, mt.Head.Width);
            Assert.Equal(288, mt.Head.Height);
            Assert.Equal(new ushort[] { 48, 36, 96, 36, 96, 72, 48, 72 }, mt.ShieldArray[0].xydata);
            // Only the first 8 of the object's 128 ushorts, its four corners, are compared.
            Assert.Equal(new ushort[] { 144, 144, 240, 144, 240, 252, 144, 252 }, mt.LMOArray[0].xydata.Take(8));
            Assert.Equal(xxxmeasuretype.rectangle, mt.LMOArray[0].measuretype);
        }

        [Fact]
        public void Test_Manual_FFC_sends_the_control()
        {
            Login();
            Run(() => Field<ComboBox>("cmbTest").SelectedIndex = 1);
            Click("btnTest");
            // This only checks that the echo is still the login line after the test ran.
            Assert.Equal("Quareren_Login, ret 0", Echo);
        }

        [Fact]
        public void Logout_while_playing_stops_the_preview_first()
        {
            Login();
            Click("btnPlayTemp");
            Click("btnLogin");
            Assert.Equal("Quareren_Logout, ret 0", Echo);
            // A value of -1 in _previewHandle means no preview is open.
            Assert.Equal(-1, Field<int>("_previewHandle"));
        }

        [Fact]
        public void A_preview_whose_session_ends_echoes_the_preview_error()
        {
            Login();
            Click("btnPlayTemp");
            // Logging out behind the form's back ends the session under a running preview; the
            // callback then reports a non-zero errorCode for the form to echo.
            QuarerenSDK.Quareren_Logout(Field<int>("_userHandle"));
            Assert.True(WaitFor(() => Regex.IsMatch(Echo, @"^PreviewCallback, errorCode -?[1-9]\d*$")), Echo);
        }

        [Fact]
        public void Resizing_lays_everything_out_again()
        {
            Login();
            Click("btnPlayTemp");
            // At a 1000x700 client, the checks below expect a 500-pixel preview centred across the
            // width, the echo box at 650, and the Test button near the right edge.
            Run(() => View.ClientSize = new Size(1000, 700));
            Rectangle preview = Get(() => Preview.Bounds);
            Assert.Equal(500, preview.Height);
            Assert.Equal((1000 - preview.Width) / 2, preview.X);
            Assert.Equal(650, Get(() => Field<TextBox>("tbEcho").Top));
            Assert.InRange(Get(() => Field<Button>("btnTest").Right), 900, 1000);
        }

        [Fact]
        public void Closing_stops_the_preview()
        {
            Login();
            Click("btnPlayTemp");
            Close();
            // Read after Main has returned, so closing the form must have stopped the preview.
            Assert.Equal(-1, Field<int>("_previewHandle"));
        }
    }
}
