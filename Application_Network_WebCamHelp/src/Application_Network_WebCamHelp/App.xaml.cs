namespace Application_Network_WebCamHelp {
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Windows;

    public partial class App {

        /// <summary>
        /// The tutorials that the page's startHelp knows.
        /// </summary>
        public enum TutorialNames {
            NDIVPNLearnButton
        }

        /// <summary>
        /// A second start posts this to the running window, with a TutorialNames value as lParam.
        /// </summary>
        public static readonly int helpIDMessage = (int) WIN_API.RegisterWindowMessage("Application_Network_WebCamHelp.HelpID");

        /// <summary>
        /// Set when the program already runs: this start only passes its request on and ends.
        /// </summary>
        public static bool hasToShutdown = false;

        /// <summary>
        /// The first command-line argument without its leading '/' or '-', such as
        /// NDIVPNLearnButton; empty when there is none.
        /// </summary>
        public string startWebcamCmdArg = string.Empty;

        private Mutex singleInstance;

        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);
            if (e.Args.Length > 0) {
                this.startWebcamCmdArg = e.Args[0].TrimStart('/', '-');
            }

            this.singleInstance = new Mutex(true, "Application_Network_WebCamHelp.SingleInstance", out bool firstInstance);
            if (!firstInstance) {
                // Without a known tutorial the value lies outside the enum, which only brings the
                // running window forward.
                int tutorial = Enum.TryParse(this.startWebcamCmdArg, out TutorialNames name) ? (int) name : -1;
                Process current = Process.GetCurrentProcess();
                Process running = Process.GetProcessesByName(current.ProcessName).FirstOrDefault(p => p.Id != current.Id && p.MainWindowHandle != IntPtr.Zero);
                if (running != null) {
                    WIN_API.PostMessage(running.MainWindowHandle, helpIDMessage, IntPtr.Zero, new IntPtr(tutorial));
                }

                hasToShutdown = true;
                this.Shutdown();
                return;
            }

            new MainWindow().Show();
        }
    }
}
