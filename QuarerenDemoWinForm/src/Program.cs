/*
 * Starts the demo: it logs traces to a file in the executable's folder, initialises the native
 * SDK, shows ShellView until the window closes, and then frees the SDK. An exception on the way
 * goes to the log and into a message box. AppPaths holds lazily built, cached paths: the
 * executable's folder, plus Config and Data under it.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using ElvaTor;


namespace QuarerenDemoWinForm
{
    static class Program
    {
        /// <summary>
        /// Windows Forms requires the UI thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            string fnTrace = AppPaths.Exe + "\\QuarerenDemoWinForm.log";
            Trace.Listeners.Add(new TextWriterTraceListener(fnTrace));
            // With AutoFlush, each trace line reaches the file at once instead of waiting in a
            // buffer.
            Trace.AutoFlush = true;

            try
            {
                // Quareren SDK
                int ret = QuarerenSDK.Quareren_InitSDK();
                // A negative return is an SDK error; the throw skips both Application.Run and
                // Quareren_FreeSDK.
                if (ret < 0)
                    throw new Exception(string.Format("Quareren_InitSDK, ret {0}.",ret));
                // Run blocks until ShellView is closed.
                Application.Run(new ShellView());
                // Quareren SDK
                QuarerenSDK.Quareren_FreeSDK();
            }
            catch( Exception e )
            {
                Trace.WriteLine(e);
                MessageBox.Show(e.Message);
            }
        }
    }


    static class AppPaths
    {
        private static string _exe = null;
        private static string _config = null;
        private static string _data = null;

        public static string Exe
        {
            get
            {
                if( _exe == null )
                {
                    // Skipped when _exe was set first, as the tests do by reflection, because
                    // their host has no entry assembly.
                    _exe = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                }
                return _exe;
            }
        }
        public static string Config
        {
            get
            {
                if( _config == null )
                {
                    // Built from Exe at first read, so it follows that folder.
                    _config = Exe + "\\Config";
                }
                return _config;
            }
        }
        public static string Data
        {
            get
            {
                if( _data == null )
                {
                    _data = Exe + "\\Data";
                }
                return _data;
            }
        }
    }
}
