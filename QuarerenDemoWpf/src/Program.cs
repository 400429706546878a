/*
 * Starts the demo: it opens a trace log beside the executable, initialises the Quareren SDK, runs
 * the WPF application with ShellView as its main window, and frees the SDK once that window has
 * closed. App is created lazily as a single instance, and its Run call blocks until the main
 * window closes. AppPaths builds the executable, Config and Data folder paths on first read and
 * caches them. Any exception from SDK start-up or from the UI run is written to the trace log and
 * shown in a message box, and in that case Quareren_FreeSDK is not called.
 */
using System;
using System.Windows;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using ElvaTor;


namespace QuarerenDemoWpf
{
    class App : Application
    {
        private static App _instance = null;
        private App()
        {
            // Closing ShellView ends Run, so control returns to Main and Quareren_FreeSDK runs after
            // the window is gone.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            Exit += App_Exit;
        }
        public static App Instance
        {
            get
            {
                if ( _instance == null )
                {
                    _instance = new App();
                }
                return _instance;
            }
        }
        void App_Exit(object sender, ExitEventArgs e)
        {
        }


        public void DoMain()
        {
            ShellView wMain = new ShellView();
            this.Run(wMain);
        }
    }


    static class Program
    {
        [STAThread]
        static void Main()
        {
            // The log path is built from AppPaths.Exe, so the file is written in the entry
            // assembly's folder whatever the current working directory is.
            string fnTrace = AppPaths.Exe + "\\QuarerenDemoWpf.log";
            Trace.Listeners.Add(new TextWriterTraceListener(fnTrace));
            // With AutoFlush each trace line reaches the file at once, without an explicit Flush
            // or Close.
            Trace.AutoFlush = true;

            try
            {
                // Quareren SDK
                int ret = QuarerenSDK.Quareren_InitSDK();
                // Only a negative return counts as failure; zero and positive values go on to the
                // UI.
                if (ret < 0)
                    throw new Exception(string.Format("Quareren_InitSDK, ret {0}.",ret));
                // WPF Application
                App.Instance.DoMain();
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
                    // The directory comes without a trailing separator, so Config and Data append
                    // a backslash and the folder name.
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
