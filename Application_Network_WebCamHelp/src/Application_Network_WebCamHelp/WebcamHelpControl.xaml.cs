/*
 * Hosts a local HTML help page in a WPF WebBrowser and links the page's elements and script
 * functions to native behaviour. The constructor decides whether this is a first launch from a
 * machine-wide registry key and per-user settings, rewrites image paths in the HTML, and navigates
 * to it. After each page load, webBrowser_LoadCompleted attaches window-dragging mouse handlers
 * and app buttons and arms a one-time Ready handler. ReadySignalHandler pushes saved state into
 * the page and wires links, group-name writing to a shared JSON config, and the screen-saver
 * toggle. OnClosing reads state back from the page and saves settings.
 */
namespace Application_Network_WebCamHelp {
    using Microsoft.Win32;
    using mshtml;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Navigation;

    public partial class WebcamHelpControl {

        #region Fields

        private const string URL = @"http://localhost/dist/index_win.html";
        /// <summary>
        /// Registry path under HKLM that holds the FirstLaunch flag and FirstLaunchTime stamp
        /// shared by all users of the machine.
        /// </summary>
        private const string SHOW_CHOICE_SCREEN = "SOFTWARE\\NDI\\ShowChoiceScreen";
        #endregion // Fields

        #region Properties
        /// <summary>
        /// Null when the running Application is not an App, and the constructor and
        /// ReadySignalHandler both read startWebcamCmdArg through it.
        /// </summary>
        private App m_App = Application.Current as App;
        #endregion // Properties

        #region Variables

        #region Other variables
        /// <summary>
        /// Ratio of the display's device units to the 96-per-inch WPF unit, computed once in the
        /// constructor; for example, a device value of 144 gives 1.5.
        /// </summary>
        private readonly float dpiScalar;
        private readonly Window mainWindow;
        /// <summary>
        /// Static, so it holds the handle of whichever control instance finished loading a page
        /// last.
        /// </summary>
        public static IntPtr BrowserHandle;
        /// <summary>
        /// True only between a mouse-down and the next mouse-up on the page; mouseMove_event moves
        /// the window only while it is set.
        /// </summary>
        private bool canMove = false;
        /// <summary>
        /// windowOrigin holds the window's Top and Left in WPF units, while cursorOrigin holds the
        /// cursor in device pixels. Both are captured on mouse-down.
        /// </summary>
        private WIN_API.POINT windowOrigin;
        private WIN_API.POINT cursorOrigin;
        /// <summary>
        /// Document of the current page, replaced on every LoadCompleted. The three handler fields
        /// keep the delegates so the mouse handlers can detach and reattach the same instances.
        /// </summary>
        private HTMLDocumentEvents2_Event activeDocument;
        private HTMLDocumentEvents2_onmouseupEventHandler onMouseUpHandler;
        private HTMLDocumentEvents2_onmousedownEventHandler onMouseDownHandler;
        private HTMLDocumentEvents2_onmousemoveEventHandler onMouseMoveHandler;
        private string rootConfigFolder = Environment.GetEnvironmentVariable("AllUsersProfile");
        /// <summary>
        /// Shared JSON config read and written by the group-name code; createConfigFileIfNeeded
        /// builds it, with its folders, under the same AllUsersProfile root.
        /// </summary>
        private string configFilePath = Environment.GetEnvironmentVariable("AllUsersProfile") + @"\NDI\ndi-config.v1.json";
        /// <summary>
        /// Signal page is ready made with Event and it should be handled only once
        /// </summary>
        private bool readySignalHandled = false;
        /// <summary>
        /// Guards readySignalHandled so concurrent or repeated clicks run the Ready work at most
        /// once per page load.
        /// </summary>
        private object readySignalLock = new object();

        /// <summary>
        /// Mirrors whether the screen saver registry value points at the bundled screen saver file;
        /// set in ReadySignalHandler and flipped by ChangeScreenSaverHandler.
        /// </summary>
        private bool isScreenSaverActive = false;
        private string currentWorkingDirectory = "";
        /// <summary>
        /// href values found on the page at Ready time; OpenLinkEventHandler opens only links in
        /// this list.
        /// </summary>
        private List<string> pageURLs = new List<string>();
        /// <summary>
        /// Kept so OnClosing can remove the same hook delegate that OnLoaded added.
        /// </summary>
        private HwndSourceHook _hwndSourceHook;
        #endregion // Other variables
        #endregion // Variables

        /// <summary>
        /// Sets up the window, DPI, first-launch state and saved size, then loads the rewritten
        /// HTML. The LoadCompleted handler is attached only after NavigateToString is called.
        /// </summary>
        public WebcamHelpControl() {
            // When the app is shutting down, the constructor returns before InitializeComponent,
            // so nothing else is set up.
            if (App.hasToShutdown) { return; }

            // Get the folder in which the website is located (used for updating images in *.html file)
            try {
                // On failure currentWorkingDirectory stays empty, which makes the HTML path
                // relative and skips the image-path rewrite below.
                currentWorkingDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            }
            catch { }

            InitializeComponent();
            this.mainWindow = Application.Current.MainWindow;
            this.mainWindow.Closing += this.OnClosing;
            this.Loaded += this.OnLoaded;
            // Reads a device capability from the main window's DC and releases the DC before
            // disposing the Graphics, as GetHdc requires.
            Graphics graphics = Graphics.FromHwnd(new WindowInteropHelper(Application.Current.MainWindow).Handle);
            IntPtr hdc = graphics.GetHdc();
            // Division by 96 turns the device value into a scale factor: 96 gives 1.0, 120 gives
            // 1.25.
            this.dpiScalar = WIN_API.GetDeviceCaps(hdc, 88) / 96f;
            graphics.ReleaseHdc(hdc);
            graphics.Dispose();

            string html = "";

            // A missing HTML file skips the registry work. A user who may not write under HKLM
            // gets the key for reading, and a denied write ends only the registry work; Save and
            // the size restore have their own try.
            try {
                // Path is "<exe folder>\NDI Launcher\src\index_win.html"; if the read throws, html
                // stays empty and the later navigation shows that empty string.
                html = System.IO.File.ReadAllText((!string.IsNullOrEmpty(currentWorkingDirectory) ? currentWorkingDirectory + @"\" : "") + "NDI Launcher" + @"\src\index_win.html");


                // First-launch bookkeeping runs only when no webcam start argument was given on
                // the command line.
                if (string.IsNullOrEmpty(m_App.startWebcamCmdArg)) {
                    RegistryKey subKey;
                    // Tries read-write first; a SecurityException falls back to read-only, so the
                    // SetValue calls below may then throw and end the registry work.
                    try { subKey = Registry.LocalMachine.OpenSubKey(SHOW_CHOICE_SCREEN, RegistryKeyPermissionCheck.ReadWriteSubTree); }
                    catch (System.Security.SecurityException) { subKey = Registry.LocalMachine.OpenSubKey(SHOW_CHOICE_SCREEN, RegistryKeyPermissionCheck.ReadSubTree); }
                    using (subKey) {

                        // UTC stamp of 17 digits (year through milliseconds) used to match this
                        // machine's registry value against the user's saved settings.
                        string firstLaunchTime = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
                        // No key yet: mark first launch, create the key with FirstLaunch 0 and the
                        // new stamp, and copy the stamp into settings so the next launch matches.
                        if (subKey == null) {
                            Properties.Settings.Default.FirstLaunch = true;
                            using (RegistryKey myKey = Registry.LocalMachine.CreateSubKey(SHOW_CHOICE_SCREEN, RegistryKeyPermissionCheck.ReadWriteSubTree)) {
                                myKey?.SetValue("FirstLaunch", 0);
                                myKey?.SetValue("FirstLaunchTime", firstLaunchTime);
                                Properties.Settings.Default.FirstLaunchTime = firstLaunchTime;
                            }

                        } else {
                            // A FirstLaunch value above 0 forces a first launch for the next user
                            // to open the app; it is cleared to 0 here and the stamp renewed.
                            int firstLaunch = Convert.ToInt32(subKey.GetValue("FirstLaunch", 0));
                            var valTime = subKey.GetValue("FirstLaunchTime", "") as string;
                            // Forced first launch also clears RestoreLocationName, so
                            // ReadySignalHandler won't restore an old page location.
                            if (firstLaunch > 0) {
                                Properties.Settings.Default.FirstLaunch = true;
                                Properties.Settings.Default.RestoreLocationName = string.Empty;
                                subKey.SetValue("FirstLaunch", 0);
                                subKey?.SetValue("FirstLaunchTime", firstLaunchTime);
                                Properties.Settings.Default.FirstLaunchTime = firstLaunchTime;
                            } else if (!string.IsNullOrEmpty(valTime)
                                && !string.IsNullOrEmpty(Properties.Settings.Default.FirstLaunchTime)
                                && valTime == Properties.Settings.Default.FirstLaunchTime) {
                                // Same non-empty stamp in registry and settings means this user
                                // has already gone through the first launch.
                                Properties.Settings.Default.FirstLaunch = false;
                            } else {
                                // Any other case, such as empty settings or a stamp written for
                                // another profile, counts as a first launch and writes a fresh
                                // stamp to both places.
                                Properties.Settings.Default.FirstLaunch = true;
                                Properties.Settings.Default.RestoreLocationName = string.Empty;
                                subKey?.SetValue("FirstLaunchTime", firstLaunchTime);
                                Properties.Settings.Default.FirstLaunchTime = firstLaunchTime;
                            }
                        }
                    }

                }
            } catch { }

            // Settings are saved even when the registry block failed, so the first-launch values
            // set so far persist. A saved size is applied only when both height and width are
            // positive.
            try {
                Properties.Settings.Default.Save();

                if (Properties.Settings.Default.MainWindowHeight > 0 && Properties.Settings.Default.MainWindowWidth > 0) {
                    this.mainWindow.Height = Properties.Settings.Default.MainWindowHeight;
                    this.mainWindow.Width = Properties.Settings.Default.MainWindowWidth;
                }
            } catch { }

            // Rewriting needs both the HTML text and the exe folder; otherwise the HTML is
            // navigated as read.
            if (!string.IsNullOrEmpty(html) && !string.IsNullOrEmpty(currentWorkingDirectory)) {
                // Backslashes become forward slashes so the folder can sit inside src and url()
                // attributes, giving e.g. "C:/App/NDI Launcher/src/img/".
                currentWorkingDirectory = currentWorkingDirectory.Replace('\\', '/');
                currentWorkingDirectory += @"/NDI Launcher/src/img/";

                // Add path for image locaction in html file
                string replaceSrc = @"src=""" + currentWorkingDirectory;
                string replaceUrl = @"url(""" + currentWorkingDirectory;
                // Only the exact forms src="img/ and url("img/ are rewritten; single-quoted or
                // differently spaced references are left relative.
                Regex regexSrc = new Regex(@"src=""img\/", RegexOptions.Multiline);
                Regex regexUrl = new Regex(@"url\(""img\/", RegexOptions.Multiline);
                html = regexSrc.Replace(html, replaceSrc);
                html = regexUrl.Replace(html, replaceUrl);

                // Add in html file directive for delayed start application after pressing 'Ready' button
                int idxScript = html.LastIndexOf(@"</script>");
                // delayStart is inserted just before the last closing script tag, so it runs
                // inside that script; a tag missing (-1) or at index 0 skips the insert.
                if (idxScript > 0) {
                    html = html.Insert(idxScript, "window.delayStart = true;\n");
                }
            }

            // The browser is shared through NdiApp before navigation, so app objects can script
            // the page.
            NdiApp.WebBrowser = WebBrowser;
            WebBrowser.NavigateToString(html);
            // Attached after NavigateToString, so webBrowser_LoadCompleted handles this first load
            // and any later ones.
            WebBrowser.LoadCompleted += this.webBrowser_LoadCompleted;
        }

        /// <summary>
        /// Brings the given window to the foreground and then calls SetWindowPos with -1 as the
        /// insert-after handle, zero position and size, and flags 67.
        /// </summary>
        public static void SetWindowTopmost(IntPtr windowHwnd) {
            WIN_API.SetForegroundWindow(windowHwnd);
            WIN_API.SetWindowPos(windowHwnd, -1, 0, 0, 0, 0, 67u);
        }

        /// <summary>
        /// Message hook on the main window. For App.helpIDMessage, the window is restored if
        /// minimized and brought forward, and lParam is read as a TutorialNames value. handled is
        /// never set, so all messages continue to WPF.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            if (msg == App.helpIDMessage) {
                IntPtr helpWindow = new WindowInteropHelper(Application.Current.MainWindow).Handle;
                if ((WIN_API.GetWindowLong(helpWindow, WIN_API.GWL_STYLE) & WIN_API.WS_MINIMIZE) == WIN_API.WS_MINIMIZE) {
                    WIN_API.ShowWindow(helpWindow, WIN_API.SW_RESTORE);
                }
                WIN_API.SetForegroundWindow(helpWindow);

                // Example: an lParam of 2 becomes TutorialNames value 2; if no member has that
                // value the method returns before calling the page's startHelp.
                var newTutorialName = (App.TutorialNames) lParam.ToInt32();
                if(!Enum.IsDefined(typeof(App.TutorialNames), newTutorialName)) { return IntPtr.Zero; }
                // The page's startHelp function gets the enum member name as a string, not the
                // number.
                WebBrowser.InvokeScript("startHelp", new[] { Enum.GetName(typeof(App.TutorialNames), newTutorialName) });
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Hooks WndProc into the main window's HwndSource and, when no size was saved, sizes and
        /// centres the window on its current monitor.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e) {

            HwndSource targetHwndSource = HwndSource.FromHwnd(
                new WindowInteropHelper(this.mainWindow).Handle
            );
            // The delegate is stored even if the HwndSource is null, so OnClosing may later try to
            // remove a hook that was never added.
            this._hwndSourceHook = new HwndSourceHook(this.WndProc);
            if (targetHwndSource != null) {
                targetHwndSource.AddHook(this._hwndSourceHook);
            }

            // Runs only when both saved dimensions are zero or less; the constructor has already
            // applied a saved size when both were positive.
            if(Properties.Settings.Default.MainWindowHeight <= 0 && Properties.Settings.Default.MainWindowWidth <= 0) {
                try {
                    IntPtr window = new WindowInteropHelper(this.mainWindow).Handle;
                    if (window != IntPtr.Zero) {
                        IntPtr monitor = WIN_API.MonitorFromWindow(window, 1u);
                            // MONITOR_DEFAULTTOPRIMARY: returns the primary display monitor if the window doesn't intersect any display monitor.
                        if (window != IntPtr.Zero) {
                            // cbSize must hold the struct's marshalled size before GetMonitorInfo,
                            // which fills lpmi.Monitor with the monitor rectangle in device
                            // pixels.
                            WIN_API.MonitorInfoEx lpmi = default;
                            lpmi.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(lpmi);
                            WIN_API.GetMonitorInfo(monitor, ref lpmi);

                            // Desired dimensions of popup window in percents of screen resolution
                            double screenWidth = (double)(lpmi.Monitor.Right - lpmi.Monitor.Left) / this.dpiScalar;
                            double screenHeight = (double)(lpmi.Monitor.Bottom - lpmi.Monitor.Top) / this.dpiScalar;
                            // Targets 70% of the monitor in WPF units; e.g. 1920x1080 at scale 1.0
                            // gives 1344x756.
                            double desiredHeight = screenHeight * 0.7;
                            double desiredWidth = screenWidth * 0.7;
                            // The window keeps 16:9: if 70% of height times 16/9 fits in 70% of
                            // width, height wins (756 gives 1344 wide); otherwise width wins.
                            double desiredRatio = 16d / 9d;

                            if ((desiredHeight * desiredRatio) <= desiredWidth) {
                                this.mainWindow.Height = desiredHeight;
                                this.mainWindow.Width = desiredHeight * desiredRatio;
                            }
                            else if ((desiredWidth / desiredRatio) <= desiredHeight) {
                                // Example at scale 1.25 on 2560x1600: screen 2048x1280, targets
                                // 1433.6 wide and 896 high; 896*16/9 exceeds 1433.6, so height
                                // becomes 806.4.
                                this.mainWindow.Height = desiredWidth / desiredRatio;
                                this.mainWindow.Width = desiredWidth;
                            }

                            // The window is centred on the monitor, which may lie right of or below
                            // the primary one.
                            this.mainWindow.Top = (lpmi.Monitor.Top / this.dpiScalar) + (screenHeight / 2) - (this.mainWindow.Height / 2);
                            // Continuing that example with the monitor at 0,0: Top = 640 - 403.2 =
                            // 236.8 and Left = 1024 - 716.8 = 307.2.
                            this.mainWindow.Left = (lpmi.Monitor.Left / this.dpiScalar) + (screenWidth / 2) - (this.mainWindow.Width / 2);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the body of a GET to reqURL, or "" on any exception, so an empty response and a
        /// failure look the same to callers.
        /// </summary>
        public string MakeGetRequest(string reqURL) {
            using (WebClient client = new WebClient()) {
                try {
                    return client.DownloadString(reqURL);
                } catch {
                    return "";
                }
            }
        }

        /// <summary>
        /// Reads state from page script into settings, saves, and removes the WndProc hook. Each
        /// step has its own try so a failure in one does not stop the next.
        /// </summary>
        private void OnClosing(object sender, EventArgs e) {
            try {
                // Save application settings
                Properties.Settings.Default.ScreenCaptureToggle = (bool) this.WebBrowser.InvokeScript("getScreenCaptureToggle");
            } catch { }

            // A page that is not loaded, or lacks a function, does not stop the rest from being
            // saved.
            try {
                // Saved in WPF units; the constructor applies them on the next start only when
                // both are above zero.
                Properties.Settings.Default.MainWindowHeight = this.mainWindow.Height;
                Properties.Settings.Default.MainWindowWidth = this.mainWindow.Width;
                // getCurrentLocation is invoked twice; the location is stored only when the first
                // call returns a non-empty string, so an empty answer keeps the previous value.
                if (!string.IsNullOrEmpty(this.WebBrowser.InvokeScript("getCurrentLocation") as string)) {
                    Properties.Settings.Default.RestoreLocationName = this.WebBrowser.InvokeScript("getCurrentLocation") as string;
                }
            } catch { }

            try {
                Properties.Settings.Default.Save();
            } catch { }


            // The hook is removed only while the window still has a handle and an HwndSource.
            if (new WindowInteropHelper(this.mainWindow).Handle != IntPtr.Zero) {
                HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this.mainWindow).Handle);
                if (this._hwndSourceHook != null && source != null) {
                    source.RemoveHook(this._hwndSourceHook);
                }
            }
        }

        private string GetCurrentVersion() {
            return "win" + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString().Replace(".", "_");
        }

        /// <summary>
        /// Loads an embedded resource as text; a name not already carrying the namespace prefix is
        /// resolved by suffix.
        /// </summary>
        private string readPage(string name) {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

            if (name.StartsWith("Application_Network_WebCamHelp") == false) {
                // Single throws when no resource name, or more than one, ends with the given
                // suffix.
                name = assembly.GetManifestResourceNames().Single(str => str.EndsWith(name));
            }

            using (System.IO.Stream stream = assembly.GetManifestResourceStream(name))
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream)) {
                // The stream is read with StreamReader's default encoding detection.
                return reader.ReadToEnd();
            }
        }

        // Have to reverse changes because WPF uses (1/96) inch per unit, but GetWindowRect and friends
        // use native pixel units (1/dpiX inch for X coordinates and 1/dpiY inch for Y coordinates).
        private void resizeWindow() {
            // Example: a width of 1500 at scale 1.5 becomes 1000, then 1004 after the border
            // padding below.
            this.mainWindow.Width /= this.dpiScalar;
            this.mainWindow.Height /= this.dpiScalar;
            // Not really sure why this is necessary, but the border region isn't drawn correctly
            // otherwise:
            this.mainWindow.Width += 4;
            this.mainWindow.Height += 4;
        }

        /// <summary>
        /// Changes the value of a "name = value;" statement inside source. The source must contain
        /// a match, or indexing the Split result throws.
        /// </summary>
        private void setVariable(string name, ref string source, object value) {
            string strValue = value.ToString().ToLowerInvariant();
            // The pattern's group 0 is the whole match including the trailing semicolon, so
            // oldValue also ends with ";".
            string regex = name + " (.+?);";
            string currentValue = Regex.Match(source, regex).Groups[0].Value;
            string oldValue = currentValue.Split('=')[1].Trim();
            if (oldValue.Equals(strValue)) {
                return;
            }

            // Example: name "window.delayStart", value false on "window.delayStart = true;" gives
            // oldValue "true;", and the match is replaced by "window.delayStart = false;".
            source = source.Replace(currentValue, currentValue.Replace(oldValue, strValue) + ";");
        }

        /// <summary>
        /// Ends a drag. Like the other two mouse handlers, it detaches its own delegate from the
        /// document while it runs and reattaches it at the end.
        /// </summary>
        private void mouseUp_event(IHTMLEventObj e) {
            this.activeDocument.onmouseup -= this.onMouseUpHandler;
            this.canMove = false;
            this.activeDocument.onmouseup += this.onMouseUpHandler;
        }

        private void mouseDown_event(IHTMLEventObj e) {
            this.activeDocument.onmousedown -= this.onMouseDownHandler;

            // Window position is captured in WPF units, while the cursor below is in device
            // pixels; mouseMove_event divides only the cursor by dpiScalar.
            this.windowOrigin = new WIN_API.POINT { Y = (int) this.mainWindow.Top, X = (int) this.mainWindow.Left };
            WIN_API.GetCursorPos(ref this.cursorOrigin);
            this.canMove = true;

            this.activeDocument.onmousedown += this.onMouseDownHandler;
        }

        /// <summary>
        /// Moves the window by the cursor's travel since mouse-down, converted to WPF units, while
        /// a drag is active.
        /// </summary>
        private void mouseMove_event(IHTMLEventObj e) {
            if (!this.canMove) {
                return;
            }

            this.activeDocument.onmousemove -= this.onMouseMoveHandler;

            WIN_API.POINT curMouseLoc = new WIN_API.POINT();
            WIN_API.GetCursorPos(ref curMouseLoc);
            // Example at scale 1.5: cursor origin X 300 and current X 450 give 200 and 300, so
            // deltaX is -100.
            float currentX = curMouseLoc.X / this.dpiScalar;
            float currentY = curMouseLoc.Y / this.dpiScalar;

            float deltaY = (this.cursorOrigin.Y / this.dpiScalar) - currentY;
            float deltaX = (this.cursorOrigin.X / this.dpiScalar) - currentX;

            // Subtracting a negative delta moves the window with the cursor; in the example, Left
            // becomes the original Left plus 100.
            this.mainWindow.Top = this.windowOrigin.Y - deltaY;
            this.mainWindow.Left = this.windowOrigin.X - deltaX;

            this.activeDocument.onmousemove += this.onMouseMoveHandler;
        }

        /// <summary>
        /// Wraps the click handler in an HTMLEventHandler bound to the document and assigns it as
        /// the element's onclick, replacing any earlier onclick. A null element is ignored.
        /// </summary>
        private void SetNDIGroupNameEventHandler(HTMLDocument document, IHTMLElement eventObj) {
            if (eventObj == null) {
                return;
            }

            HTMLEventHandler handler = new HTMLEventHandler(document);
            handler.Handler += this.NDIGroupNameEventHandler;
            eventObj.onclick = handler;
        }

        /// <summary>
        /// Reads data-group-name from the clicked element's parent, so the click must land on a
        /// direct child of the element carrying the attribute.
        /// </summary>
        private void NDIGroupNameEventHandler(IHTMLEventObj e) {
            string groupName = e.srcElement.parentElement.getAttribute("data-group-name") as string;

            if (string.IsNullOrEmpty(groupName)) {
                return;
            }

            // A trailing comma is added so the name matches the "Name," form used in the default
            // config, e.g. "Team" becomes "Team,".
            if (groupName.EndsWith(",") == false) {
                groupName += ",";
            }

            this.WriteGroupNameToConfig(groupName);
        }
        /// <summary>
        /// Removes doubling, get the string like: "\"newGroupName\", \"Public\""
        /// </summary>
        /// <param name="groupNameStr"></param>
        /// <returns></returns>
        private List<string> parseReceiveSendGroupNames(string groupNameStr) {
            // Splits a group list into names: a double quote opens a name that ends at the next
            // quote; any other first character opens one that ends at the next comma. Leading
            // commas and spaces between names are skipped. "\"newGroupName\", \"Public\"" gives
            // [newGroupName, Public], and "My Group,Public," gives [My Group, Public]. Repeats are
            // kept; null or "" gives an empty list.
            List<string> tempGroups = new List<string>();
            if (string.IsNullOrEmpty(groupNameStr)) {
                return tempGroups;
            }
            string tempStr = "";
            char sep = '\0';
            for (int i = 0; i < groupNameStr.Length; ++i) {
                char c = groupNameStr[i];
                if (!string.IsNullOrEmpty(tempStr) || sep != '\0') {
                    if (c == sep) {
                        if (!string.IsNullOrEmpty(tempStr)) {
                            tempGroups.Add(tempStr);
                            tempStr = "";
                        }

                        sep = '\0';
                    } else {
                        tempStr += c;
                    }
                } else {
                    if (c != ',' && c != ' ') {
                        if (c != '\"') {
                            tempStr += c;
                            sep = ',';
                        } else {
                            sep = '\"';
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(tempStr)) {
                tempGroups.Add(tempStr);
            }

            return tempGroups;
        } // private List<string> parseReceiveSendGroupNames(string groupNameStr)
        /// <summary>
        /// Subtract all the members of subtrahend from minuend.
        /// </summary>
        /// <param name="minuend"></param>
        /// <param name="subtrahend"></param>
        /// <returns></returns>
        private List<string> SubtractList(List<string> minuend, List<string> subtrahend) {
            // Keeps order and repeats of minuend, dropping any element equal to one in subtrahend;
            // an empty subtrahend returns a copy of minuend.
            var output = minuend.Where(
                    // Only select those elements which do not exist
                    // in the subtrahend.
                    (minuendElem) => !subtrahend.Any(
                        (subtrahendElem) => subtrahendElem == minuendElem
                   )
               ).ToList();
               return output;
        }
        /// <summary>
        /// Returns the send or recv string under ndi.groups, or null when the file is missing, ndi
        /// or groups is absent, or anything throws, including a missing send or recv key.
        /// </summary>
        private string ReadGroupNamesFromJSONConfig(bool sendGroup = true) {
            try {
                if (File.Exists(this.configFilePath)) {
                    var config = JObject.Parse(File.ReadAllText(this.configFilePath));
                    if (config["ndi"] == null || config["ndi"]["groups"] == null) {
                        return null;
                    }

                    if (sendGroup) {
                        return config["ndi"]["groups"]["send"].Value<string>();
                    } else {
                        return config["ndi"]["groups"]["recv"].Value<string>();
                    }
                }
            } catch { }

            return null;
        }

        /// <summary>
        /// Sets the send groups to the clicked group and merges it into recv while keeping Public
        /// there. Example: with send "Public," and recv "Public,", clicking "Team," writes send
        /// "Team," and recv "Public, Team".
        /// </summary>
        private void WriteGroupNameToConfig(string groupName) {
            var configFileExists = File.Exists(this.configFilePath);
            try {
                if (!configFileExists) {
                    // createConfigFileIfNeeded may throw from CreateDirectory; that is caught here
                    // and the method continues.
                    this.createConfigFileIfNeeded();
                    configFileExists = File.Exists(this.configFilePath);
                }
            } catch { }

            JObject config;
            try {
                // An unparsable file is deleted and replaced with the default config; the parsed
                // object itself is not used before the reread below.
                config = JObject.Parse(File.ReadAllText(this.configFilePath));
            } catch {// Parsing error, reset config
                this.ResetConfig();
            }

            // send is written back exactly as passed in, trailing comma included, replacing the
            // previous send groups.
            string sendGroupName = groupName;
            string recvGroupName = groupName;

            // newSend is the old send groups minus the new group, so these are the names that stop
            // being send groups.
            List<string> newGroup = parseReceiveSendGroupNames(groupName);
            List<string> tempSend = parseReceiveSendGroupNames(ReadGroupNamesFromJSONConfig(true));
            List<string> newSend = SubtractList(tempSend, newGroup);

            List<string> tempRecv = parseReceiveSendGroupNames(ReadGroupNamesFromJSONConfig(false));
            // Names that were send groups and stop being so are removed from recv, then the new
            // groups are added; the HashSet drops repeats but does not keep a guaranteed order.
            HashSet<string> recv = new HashSet<string>(SubtractList(tempRecv, newSend)); // Remove the send group names from the receive list
            recv.UnionWith(newGroup); // Fusing both lists

            // The joined names carry no trailing comma, unlike the send value.
            recvGroupName = string.Join(", ", recv); // Recreating string from List

            // check for "Public" 
            bool hasPublic = recv.Any(name => name.Trim().Trim(',').Trim().ToLower() == "public");

            // Public is checked without case and surrounding commas or spaces, and prepended when
            // absent.
            if (!hasPublic) {
                recvGroupName = "Public, " + recvGroupName;
            }

            // first check if we can replace it in JSON
            try {

                // Config file might be deleted by some other process during execution of our app,
                // if this is the case we'll recreate it.
                configFileExists = File.Exists(this.configFilePath);
                // The file is read again here so the write starts from its current content; if it
                // no longer exists, nothing is written.
                if (configFileExists) {
                    config = JObject.Parse(File.ReadAllText(this.configFilePath));
                    // Missing ndi or groups nodes are created, so the write keeps all other keys
                    // in the file.
                    if (config["ndi"] == null) {
                        // create new ndi group at root
                        config["ndi"] = JObject.Parse("{\"groups\": {} }");
                    }

                    if (config["ndi"]["groups"] == null) {
                        // create new groups group
                        config["ndi"]["groups"] = JObject.Parse("{}");
                    }

                    // update config
                    config["ndi"]["groups"]["send"] = sendGroupName;
                    // The whole file is rewritten in the indented form JObject.ToString produces.
                    config["ndi"]["groups"]["recv"] = recvGroupName;
                    File.WriteAllText(this.configFilePath, config.ToString());
                }

            } catch { }
        }
    
        /// <summary>
        /// Same onclick wiring as the other Set methods, used for each link found at Ready time.
        /// </summary>
        private void SetOpenLinkEventHandler(HTMLDocument document, IHTMLElement eventObj) {
            if (eventObj == null) { return; }

            HTMLEventHandler handler = new HTMLEventHandler(document);
            handler.Handler += this.OpenLinkEventHandler;
            eventObj.onclick = handler;
        }

        /// <summary>
        /// Walks from the clicked element up through its parents until one has an href listed in
        /// pageURLs, then starts that href as a process and waits up to 5000 ms for input idle.
        /// </summary>
        private void OpenLinkEventHandler(IHTMLEventObj e) {
            var source = e.srcElement;
            if (source == null) {
                return;
            }

            string link = source.getAttribute("href") as string;
            // Clicks on an image or span inside an anchor resolve to the anchor's href here.
            while ((string.IsNullOrEmpty(link) || !pageURLs.Contains(link)) && source != null) {
                source = source.parentElement;
                if (source == null) {
                    break;
                }

                link = source.getAttribute("href") as string;
            }


            // Nothing starts when no ancestor had a listed href.
            if (string.IsNullOrEmpty(link) || !pageURLs.Contains(link)) {
                return;
            }

            try {
                // Process.Start on a URL opens it with the shell's default handler; failures,
                // including a null process from WaitForInputIdle, are caught.
                System.Diagnostics.Process.Start(link).WaitForInputIdle(5000);
            } catch { }
        }

        /// <summary>
        /// Points the current user's screen saver setting at the bundled saver file, or removes it.
        /// Returns false when the file is missing from the system directory or an exception occurs.
        /// </summary>
        private bool SetScreenSaver(bool active) {
            try {
                // The file check comes first, so without it neither enabling nor disabling touches
                // the registry.
                if (File.Exists(Environment.SystemDirectory + @"\NDI.scr") == false) {
                    return false;
                }

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", RegistryKeyPermissionCheck.ReadWriteSubTree)) {
                    if (key != null) {
                        string value = key.GetValue("SCRNSAVE.EXE") as string;
                        if (active) {
                            // Written only when the current value is empty or points elsewhere, so
                            // an already set value is left as is.
                            if (string.IsNullOrEmpty(value) || value.EndsWith(@"\NDI.scr") == false) {
                                key.SetValue("SCRNSAVE.EXE", Environment.SystemDirectory + @"\NDI.scr");
                            }
                        } else {
                            // Disabling deletes the value whatever saver it names.
                            if (value != null) {
                                key.DeleteValue("SCRNSAVE.EXE");
                            }
                        }
                    }
                }
            } catch {
                return false;
            }


            // True also when the Desktop key could not be opened, as no write was attempted.
            return true;
        }

        private void SetChangeScreenSaverHandler(HTMLDocument document, IHTMLElement eventObj) {
            if (eventObj == null) {
                return;
            }

            HTMLEventHandler handler = new HTMLEventHandler(document);
            handler.Handler += this.ChangeScreenSaverHandler;
            eventObj.onclick = handler;
        }

        /// <summary>
        /// Flips the stored state and applies it. If enabling fails, the state goes back to off and
        /// the page's checkbox is cleared; a failed disable keeps the flag off.
        /// </summary>
        private void ChangeScreenSaverHandler(IHTMLEventObj e) {
            this.isScreenSaverActive = !this.isScreenSaverActive;
            if (this.SetScreenSaver(isScreenSaverActive) == false && this.isScreenSaverActive) {
                this.isScreenSaverActive = false;
                this.WebBrowser.InvokeScript("setScreenSaverCheckbox", new object[] { false });
            }
        }

        private void SetReadySignalHandler(HTMLDocument document, IHTMLElement eventObj) {
            if (eventObj == null) {
                return;
            }

            HTMLEventHandler handler = new HTMLEventHandler(document);
            handler.Handler += ReadySignalHandler;
            eventObj.onclick = handler;
        }

        /// <summary>
        /// Runs once per page load after the Ready element is clicked: restores start state, wires
        /// links, pushes version, capture toggle, group and screen-saver state into the page, then
        /// calls StartExecution.
        /// </summary>
        private void ReadySignalHandler(IHTMLEventObj e) {
            // Checking and setting readySignalHandled inside the lock makes a second click, or a
            // concurrent one, return at once.
            lock (this.readySignalLock) {
                if (this.readySignalHandled) {
                    return;
                }
                this.readySignalHandled = true;

                // A webcam start argument wins over saved state; otherwise saved state is applied
                // only when this is not a first launch.
                if (!string.IsNullOrEmpty(m_App.startWebcamCmdArg)) {
                    this.WebBrowser.InvokeScript("setVarState", new object[] { false, m_App.startWebcamCmdArg });
                } else if (!Properties.Settings.Default.FirstLaunch) {
                    if (!string.IsNullOrEmpty(Properties.Settings.Default.RestoreLocationName)) {
                        this.WebBrowser.InvokeScript("setStartLocation", new object[] { Properties.Settings.Default.RestoreLocationName });
                    } else {
                        this.WebBrowser.InvokeScript("setVarState", new object[] { false });
                    }
                }

                // Make links not clickable so user cannot navigate to another websites
                this.pageURLs.Clear();
                // pageURLs is cleared, then rebuilt from anchors with a non-empty string href;
                // only those anchors get the open-link handler, and BlockLinks runs only if any
                // were found.
                var linkElements = ((HTMLDocument) this.activeDocument).getElementsByTagName("a").Cast<IHTMLElement>().Where(x => {
                    var link = x.getAttribute("href");

                    bool isLink = link != null && link is string && !string.IsNullOrEmpty(link);
                    if (isLink) {
                        this.pageURLs.Add(link);
                    }

                    return isLink;
                }).ToList();
                linkElements.ForEach(link => {
                    this.SetOpenLinkEventHandler((HTMLDocument) this.activeDocument, link);
                });
                if (linkElements.Count > 0) {
                    this.WebBrowser.InvokeScript("BlockLinks");
                }

                // Set current application version
                this.WebBrowser.InvokeScript("setVersion", new object[] { GetCurrentVersion() });

                // Set screen recording activity
                this.WebBrowser.InvokeScript("setScreenCaptureToggle", new object[] { Properties.Settings.Default.ScreenCaptureToggle });

                // Set properly event handling for "Change NDI Verify/Video Privacy" button clicking
                SetNDIGroupNameEventHandler((HTMLDocument) this.activeDocument, ((HTMLDocument)this.activeDocument).getElementById("groupNameForOnClickEvent"));

                // Set current NDI group name to the corresponding button
                bool configJSONFileCreated = false;
                // A newly created config always has the default group, so reading it is skipped
                // and the name stays Public.
                if (!File.Exists(this.configFilePath)) {
                    this.createConfigFileIfNeeded();
                    configJSONFileCreated = true;
                }

                // Falls back to Public when the file is missing, unreadable, or send is absent or
                // empty.
                string groupName = "Public";
                if (!configJSONFileCreated) {
                    try {
                        if (File.Exists(this.configFilePath)) {
                            JObject config = JObject.Parse(File.ReadAllText(this.configFilePath));
                            if (config["ndi"] != null && config["ndi"]["groups"] != null && config["ndi"]["groups"]["send"] != null) {
                                string groupNameTmpStr = config["ndi"]["groups"]["send"].ToString();
                                if (!string.IsNullOrEmpty(groupNameTmpStr)) {
                                    groupName = groupNameTmpStr;

                                }
                            }
                        }
                    } catch { }
                }

                // "Public," trims to "public" and sends nothing; "Team," sends "Team" to the page.
                if (groupName.Trim(',').ToLower() != "public") {
                    this.WebBrowser.InvokeScript("setNDIPrivacyGroupNameAndUpdateCheckmark", new object[] { groupName.Trim(',') });
                }

                // Set Screen Saver checker activity
                try {
                    // The checkbox state is read from the registry only when the saver file
                    // exists; otherwise isScreenSaverActive keeps its value.
                    if (File.Exists(Environment.SystemDirectory + @"\NDI.scr")) {
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", RegistryKeyPermissionCheck.ReadSubTree)) {
                            if (key != null) {
                                string value = key.GetValue("SCRNSAVE.EXE", "") as string;
                                if (!string.IsNullOrEmpty(value) && value.EndsWith(@"\NDI.scr")) {
                                    this.isScreenSaverActive = true;
                                }
                            }
                        }
                    }
                } catch { }

                if (this.isScreenSaverActive) {
                    this.WebBrowser.InvokeScript("setScreenSaverCheckbox", new object[] { true });
                }
                // Change visibility of row with group name after double click on Screen Saver checkbox
                SetChangeScreenSaverHandler((HTMLDocument) this.activeDocument, ((HTMLDocument)this.activeDocument).getElementById("screensaver-checkbox"));
                // Both screen-saver checkbox elements share the same toggle, so a click on either
                // flips one shared flag.
                SetChangeScreenSaverHandler((HTMLDocument) this.activeDocument, ((HTMLDocument)this.activeDocument).getElementById("screensaver-checkbox2"));

                //Start execution
                this.WebBrowser.InvokeScript("StartExecution");
            }
        }

        /// <summary>
        /// Ensures AllUsersProfile, its NDI folder and the config file exist, writing a default
        /// with send and recv both "Public," when the file is created. Directory errors are not
        /// caught here.
        /// </summary>
        private void createConfigFileIfNeeded() {
            bool folderExists = Directory.Exists(this.rootConfigFolder);
            if (!folderExists) {
                Directory.CreateDirectory(this.rootConfigFolder);
            }

            // The NDI folder is checked only when the root already existed; a new root means the
            // folder is created without a check.
            if (folderExists) {
                folderExists = Directory.Exists(this.rootConfigFolder + @"\NDI");
            }

            if (!folderExists) {
                Directory.CreateDirectory(this.rootConfigFolder + @"\NDI");
            }

            bool fileExists = File.Exists(this.configFilePath);
            // An existing file is never overwritten; the default is written only when it was
            // missing or its folder was just created.
            if (!folderExists || !fileExists) {
                try {
                    using (StreamWriter sw = File.CreateText(this.configFilePath)) {
                        sw.Write("{\n  \"ndi\": {\n    \"groups\": {\n      \"send\": \"Public,\",\n      \"recv\": \"Public,\"\n    }\n  }\n}");
                        sw.Flush();
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Deletes the config and writes the default again; any error ends the reset quietly.
        /// </summary>
        private void ResetConfig() {
            try {
                if (File.Exists(this.configFilePath)) {
                    File.Delete(this.configFilePath);
                }

                this.createConfigFileIfNeeded();
            } catch { }
        }
       

        /// <summary>
        /// Runs on every page load: resets the once-only Ready flag, stores the browser handle,
        /// attaches the drag handlers, binds app buttons, then arms the Ready handler.
        /// </summary>
        private void webBrowser_LoadCompleted(object sender, NavigationEventArgs e) {
            // Each new document gets a fresh once-only Ready flag, so the Ready work can run again
            // after a reload.
            readySignalHandled = false;
            BrowserHandle = WebBrowser.Handle;

            // Handlers are added to the new document; the previous document's delegates are
            // overwritten in the fields, not removed.
            activeDocument = (HTMLDocumentEvents2_Event) this.WebBrowser.Document;
            // Dragging the page moves the window.
            activeDocument.onmousedown += this.onMouseDownHandler = this.mouseDown_event;
            activeDocument.onmousemove += this.onMouseMoveHandler = this.mouseMove_event;
            activeDocument.onmouseup += this.onMouseUpHandler = this.mouseUp_event;

            // Collects the divs that carry a non-empty data-start-app-id string attribute.
            var appElements = ((HTMLDocument) this.activeDocument).getElementsByTagName("div").Cast<IHTMLElement>().Where(x => {
                var appId = x.getAttribute("data-start-app-id");
                return appId != null && appId is string && !string.IsNullOrEmpty(appId);
            }).ToList();

            // A page without such divs returns here, so neither page scrolling is hidden nor the
            // Ready handler set.
            if (appElements == null || appElements.Count == 0) {
                return;
            }

            ((IHTMLDocument2) this.activeDocument).body.style.overflow = "hidden";

            // Each field from NdiApp.GetApps is read as static (GetValue(null)), and every
            // DynamicBindingAttribute on it links that app to divs whose data-start-app-id equals
            // binding.Value.
            foreach(var appField in NdiApp.GetApps()) {
                var app = appField.GetValue(null);
                foreach(DynamicBindingAttribute binding in NdiApp.GetBindings(appField)) {
                    appElements.ForEach(x => {
                        if (((string) x.getAttribute("data-start-app-id")).Equals(binding.Value)) {
                            ((NdiApp) app).SetEvent((HTMLDocument) this.activeDocument, x);
                        }
                    });
                }
            }

            // A missing readyParent element makes SetReadySignalHandler return, so
            // ReadySignalHandler then never runs for this page.
            SetReadySignalHandler((HTMLDocument) this.activeDocument, ((HTMLDocument)this.activeDocument).getElementById("readyParent"));
        }//webBrowser_LoadCompleted

        /// <summary>
        /// Reads the value of the first AssemblyBuildNumber attribute on this assembly; returns 0
        /// when none is present.
        /// </summary>
        private static int GetBuildNumber() {
            int buildNumber = 0;
            object[] attribs = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyBuildNumber), false);

            if (attribs.Length > 0) {
                var attrib = attribs.First() as AssemblyBuildNumber;

                if (attrib != null) {
                    buildNumber = attrib.Value;
                }
            }

            return buildNumber;
        }// GetBuildNumber()

    } //class WebcamHelpControl
}//namespace Application_Network_WebCamHelp
