/*
 * Describes launchable programs as static entries and starts them from clicks in an embedded HTML
 * page. Some entries hold a relative path to a bundled executable. Others find an installed
 * program when the type is first used, by searching the machine's uninstall registry entries and,
 * if needed, wildcard folders under the install folder. GetApps and GetBindings let callers
 * enumerate the tagged entries and their names, and SetEvent wires a page element's click to
 * Start. Start launches on a worker task, or shows an error modal through the static WebBrowser
 * when no path was found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using mshtml;
using System.Reflection;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Runtime.InteropServices;

namespace Application_Network_WebCamHelp
{
    internal class NdiApp
    {
        /// <summary>
        /// GetApps returns only fields carrying at least one DynamicBinding tag, so an entry added
        /// without one is never enumerated.
        /// </summary>
        [DynamicBinding("TestPatternsButton")]
        internal static readonly NdiApp TEST_PATTERNS = new NdiApp(TEST_PATTERNS_PATH);
        [DynamicBinding("WebcamInputButton")]
        [DynamicBinding("WebcamInputButtonSimple")]
        internal static readonly NdiApp VIRTUAL_INPUT = new NdiApp(VIRTUAL_INPUT_PATH);
        [DynamicBinding("StudioMonitorButton")]
        [DynamicBinding("StudioMonitorButtonSimple")]
        internal static readonly NdiApp STUDIO_MONITOR = new NdiApp(STUDIO_MONITOR_PATH);
        [DynamicBinding("ScreenCaptureButton")]
        internal static readonly NdiApp SCAN_CONVERTER = new NdiApp(SCAN_CONVERTER_PATH);
        [DynamicBinding("ScreenCaptureHXButton")]
        internal static readonly NdiApp SCAN_CONVERTER_HX = new NdiApp(SCAN_CONVERTER_HX_PATH);
        [DynamicBinding("AccessManagerButton")]
        internal static readonly NdiApp ACCESS_MANAGER = new NdiApp(ACCESS_MANAGER_PATH);
        [DynamicBinding("NDIVPNButton")]
        internal static readonly NdiApp BRIDGE = new NdiApp(BRIDGE_PATH);
        [DynamicBinding("NDIRemoteButton")]
        internal static readonly NdiApp REMOTE = new NdiApp(REMOTE_PATH);
        /// <summary>
        /// For registry-searched entries, the first argument is a comma-separated list of
        /// display-name fragments and the fourth is a matching comma-separated list of executable
        /// paths, paired by position; the first pair that resolves wins.
        /// </summary>
        [DynamicBinding("AudioPluginsButton")]
        internal static readonly NdiApp AUDIO_DIRECT = new NdiApp(MIXBUS_AND_ARDOUR_NAME, true, "https://ardour.org/", "bin\\Mixbus.exe,bin\\Ardour.exe", "AudioPluginsNotInstalled");
        /// <summary>
        /// Each "*" marks a folder level matched by wildcard, so CombinePathWithExeName can find a
        /// versioned install folder without knowing its exact name.
        /// </summary>
        [DynamicBinding("AEButton")]
        internal static readonly NdiApp ADOBE_AFTER_EFFECTS = new NdiApp(ADOBE_AFTER_EFFECTS_NAME, true, "https://www.adobe.com/products/aftereffects.html", "Adobe After Effects *\\Support Files\\AfterFX.exe", "AENotInstalled");
        [DynamicBinding("PROButton")]
        internal static readonly NdiApp ADOBE_PREMIERE_PRO = new NdiApp(ADOBE_PREMIERE_PRO_NAME, true, "https://www.adobe.com/products/premiere.html", "Adobe Premiere Pro *\\Adobe Premiere Pro.exe", "PRONotInstalled");
        [DynamicBinding("VLCButton")]
        internal static readonly NdiApp VLC = new NdiApp(VLC_NAME, true, "https://www.videolan.org/", "vlc.exe", "VLCNotInstalled");

        /// <summary>
        /// These paths are relative; Start resolves them against the current directory first and
        /// then against the entry assembly's folder.
        /// </summary>
        private const string VIRTUAL_INPUT_PATH = "Webcam Input/Webcam Input.exe";
        private const string ACCESS_MANAGER_PATH = "Access Manager/Application.NdiGroupEditor.exe";
        private const string TEST_PATTERNS_PATH = "Test Patterns/Application.Network.TestPatterns.exe";
        private const string STUDIO_MONITOR_PATH = "Studio Monitor/Application.Network.StudioMonitor.x64.exe";
        private const string SCAN_CONVERTER_PATH = "Screen Capture/Application.Network.ScanConverter2.x64.exe";
        private const string SCAN_CONVERTER_HX_PATH = "Screen Capture/Application.Network.ScanConverterHX.x64.exe";
        private const string BRIDGE_PATH = "Bridge/Application.NDI.VPN.UI.exe";
        private const string REMOTE_PATH = "Remote\\Application.RemoteConnectionManager.exe";
        private const string MIXBUS_AND_ARDOUR_NAME = "Mixbus,Ardour";
        private const string ADOBE_AFTER_EFFECTS_NAME = "Adobe After Effects";
        private const string ADOBE_PREMIERE_PRO_NAME = "Adobe Premiere Pro";
        private const string VLC_NAME = "VLC media player";

        /// <summary>
        /// Start uses this to block input to the browser host window while a launched program is
        /// starting.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool EnableWindow(IntPtr hWnd, bool enable);
        /// <summary>
        /// Start shows the not-installed modal only when this is set; when it is null, that branch
        /// is skipped.
        /// </summary>
        public static WebBrowser WebBrowser { get; set; }

        /// <summary>
        /// Held so the click handler stays referenced by this entry after SetEvent returns.
        /// </summary>
        private HTMLEventHandler handler;
        private readonly string executionPath;
        private readonly string openAppURL;
        private readonly string errorMsgId;
        /// <summary>
        /// Holds the last launch; Start ignores clicks while it is still running, so each entry has
        /// at most one launch in progress.
        /// </summary>
        private Task task;

        /// <summary>
        /// Without a search, the path is stored as given. With a search, each name is looked up in
        /// the 64-bit uninstall key and then in WOW6432Node. The first non-empty result is stored,
        /// and any registry exception is swallowed. If nothing is found, executionPath stays null,
        /// which Start treats as not installed.
        /// </summary>
        private NdiApp(string path, bool searchAppLocation = false, string appURL = "", string exeName = "", string errorMessageId = "")
        {
            if (!searchAppLocation)
            {
                this.executionPath = path;
                return;
            }
            openAppURL = appURL;
            errorMsgId = errorMessageId;
            // Example: "Mixbus,Ardour" with "bin\Mixbus.exe,bin\Ardour.exe" tries Mixbus with
            // bin\Mixbus.exe first, then Ardour with bin\Ardour.exe. Names that have no executable
            // entry get "", so the name plus ".exe" is used instead.
            string[] nameArr = path.Split(new char[] { ',' });
            string[] exeArr = exeName.Split(new char[] { ',' });
            try
            {
                for (int i = 0; i < nameArr.Length; i++)
                {
                    string executablePath = this.RegPathFinder(nameArr[i], "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", (exeArr.Length > i) ? exeArr[i] : "");
                    if (String.IsNullOrEmpty(executablePath))
                    {
                        // On 64-bit Windows, 32-bit installers register their uninstall entries
                        // under WOW6432Node.
                        executablePath = this.RegPathFinder(nameArr[i], "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall", (exeArr.Length > i) ? exeArr[i] : "");
                    }
                    if (!String.IsNullOrEmpty(executablePath))
                    {
                        this.executionPath = executablePath;
                        break;
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Scans the subkeys of keyLocation under HKLM and stops at the first one whose DisplayName
        /// contains appName and yields a path. It returns that path only if the file exists, and
        /// returns null otherwise.
        /// </summary>
        private string RegPathFinder(string appName, string keyLocation, string exeName = "")
        {
            string pathString = "";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyLocation, RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (key != null)
                {
                    string[] nameArr = key.GetSubKeyNames();
                    // An entry that vanished or may not be read is skipped, and each opened one is
                    // released.
                    foreach (RegistryKey subKey in nameArr.Select(keyName => { try { return key.OpenSubKey(keyName); } catch (System.Security.SecurityException) { return null; } }))
                    using (subKey)
                    {
                        if (subKey == null) continue;
                        // An ordinal, case-sensitive substring test, so a fragment matches any
                        // display name that contains it.
                        if ((subKey.GetValue("DisplayName") is string displayName) && displayName.Contains(appName))
                        {
                            string pathValue = subKey.GetValue("InstallLocation", "") as string;
                            // With no InstallLocation, the uninstaller command line is used
                            // instead; only its folder is kept, and the wanted executable is
                            // appended to that folder.
                            if (String.IsNullOrEmpty(pathValue))
                            {
                                pathValue = subKey.GetValue("UninstallString", "") as string;
                                if (String.IsNullOrEmpty(pathValue)) continue;
                                int endIdx;
                                if (pathValue.EndsWith(".exe"))
                                {
                                    endIdx = pathValue.LastIndexOf("\\", StringComparison.Ordinal);
                                    if (endIdx > 0 && endIdx + 1 <= pathValue.Length)
                                    {
                                        pathValue = pathValue.Substring(0, endIdx + 1);
                                        pathString = this.CombinePathWithExeName(pathValue, appName, exeName);
                                        break;
                                    }
                                }
                                Regex regex = new Regex(@"\""*.+\\.+\.exe\""*");
                                Match match = regex.Match(pathValue);
                                // If the command line contains no .exe path, this entry is skipped
                                // and the scan tries the next matching one.
                                if (!match.Success) continue;
                                pathValue = match.Value.Replace("\"", "");
                                if (!pathValue.EndsWith(".exe")) break;
                                endIdx = pathValue.LastIndexOf("\\", StringComparison.Ordinal);
                                if (endIdx <= 0 || endIdx + 1 > pathValue.Length) break;
                                pathValue = pathValue.Substring(0, endIdx + 1);
                                pathString = this.CombinePathWithExeName(pathValue, appName, exeName);
                                break;
                            }
                            // InstallLocation usually names a folder, so the executable is
                            // appended to it; a value that already ends in ".exe" is used as it
                            // is.
                            if (!pathValue.EndsWith(".exe"))
                            {
                                pathValue = this.CombinePathWithExeName(pathValue, appName, exeName);
                            }
                            pathString = pathValue;
                            break;
                        }
                    }
                }
            }
            // A matched entry whose file is missing gives null, so the constructor goes on to the
            // other registry view or the next name.
            if (String.IsNullOrEmpty(pathString) || !File.Exists(pathString))
            {
                return null;
            }
            return pathString;
        }

        /// <summary>
        /// Adds a trailing backslash and appends exeName, or appName plus ".exe" when exeName is
        /// empty. When exeName contains "*", a stack-driven depth-first search through
        /// FolderSearchHelper runs first, and the first file it finds is returned.
        /// </summary>
        private string CombinePathWithExeName(string path, string appName, string exeName = "")
        {
            string pathString = path;
            if (!pathString.EndsWith("\\"))
            {
                pathString += "\\";
            }
            if (!String.IsNullOrEmpty(exeName) && exeName.Contains("*"))
            {
                // Example: "Tool *\bin\tool.exe" splits into three segments. Each folder matching
                // "Tool *" is pushed with the segments that follow it, and the search goes one
                // level deeper each time an entry is popped.
                string[] exeArr = exeName.Split(new char[] { '\\' });
                Stack<KeyValuePair<string, string[]>> pathStack = new Stack<KeyValuePair<string, string[]>>();
                if (Directory.Exists(pathString))
                {
                    pathStack.Push(new KeyValuePair<string, string[]>(pathString, exeArr));
                }
                while (pathStack.Count > 0)
                {
                    KeyValuePair<string, string[]> pair = pathStack.Pop();
                    string exePath = this.FolderSearchHelper(pathStack, pair.Key, pair.Value);
                    if (!String.IsNullOrEmpty(exePath))
                    {
                        return exePath;
                    }
                }
            }
            // Reached when there is no wildcard or the search found nothing. In the second case
            // the path still contains "*", so File.Exists in RegPathFinder rejects it.
            if (!String.IsNullOrEmpty(exeName))
            {
                pathString += exeName;
            }
            else
            {
                pathString = pathString + appName + ".exe";
            }
            return pathString;
        }
        /// <summary>
        /// Handles one folder level. A folder segment pushes every matching subfolder together with
        /// the remaining segments and returns null. A final ".exe" segment returns a matching file.
        /// A folder segment with nothing after it returns null, and any I/O error ends only this
        /// branch.
        /// </summary>
        private string FolderSearchHelper(Stack<KeyValuePair<string, string[]>> searchStack, string fullPath, string[] searchNameArr)
        {
            try
            {
                if (searchNameArr.Length == 0 || String.IsNullOrEmpty(searchNameArr[0]) || String.IsNullOrEmpty(fullPath) || !Directory.Exists(fullPath))
                {
                    return null;
                }
                if (!searchNameArr[0].EndsWith(".exe"))
                {
                    if (searchNameArr.Length < 2)
                    {
                        return null;
                    }
                    string[] folderNameArr = Directory.GetDirectories(fullPath, searchNameArr[0]);
                    if (folderNameArr.Length == 0)
                    {
                        return null;
                    }
                    for (int i = 0; i < folderNameArr.Length; i++)
                    {
                        string[] arr = new string[searchNameArr.Length - 1];
                        Array.Copy(searchNameArr, 1, arr, 0, searchNameArr.Length - 1);
                        searchStack.Push(new KeyValuePair<string, string[]>(folderNameArr[i] + "\\", arr));
                    }
                    return null;
                }
                string[] fileNameArr = Directory.GetFiles(fullPath, searchNameArr[0]);
                if (fileNameArr.Length == 0)
                {
                    return null;
                }
                // When several files match a wildcard, the first one returned by GetFiles is used.
                return fileNameArr[0];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A null element leaves nothing wired. Otherwise the element's onclick is replaced with a
        /// COM object whose default member calls Start.
        /// </summary>
        internal void SetEvent(HTMLDocument document, IHTMLElement eventObj)
        {
            if (eventObj == null)
            {
                return;
            }
            handler = new HTMLEventHandler(document);
            handler.Handler += Start;
            eventObj.onclick = handler;
        }

        internal void Start(IHTMLEventObj e)
        {
            if (task?.IsCompleted == false)
            {
                return;
            }
            task = Task.Run(() =>
            {
                // The modal is queued on the UI dispatcher, because this code runs on a pool
                // thread and the browser belongs to the UI thread; the page's showModalById script
                // receives the error id.
                if (String.IsNullOrEmpty(executionPath) && !String.IsNullOrEmpty(errorMsgId) && WebBrowser != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        WebBrowser.InvokeScript("showModalById", this.errorMsgId);
                    }));
                    return;
                }
                // Path.Combine returns the second argument when it is rooted, so absolute paths
                // found in the registry pass through unchanged.
                string appPath = Path.Combine(Directory.GetCurrentDirectory(), executionPath);
                if (!File.Exists(appPath))
                {
                    try
                    {
                        // Covers a working directory that differs from the application folder. If
                        // this lookup throws, the catch lets the launch go on with the
                        // current-directory path, and Process.Start's own catch absorbs the
                        // failure.
                        appPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), executionPath);
                        if (String.IsNullOrEmpty(appPath) || !File.Exists(appPath))
                        {
                            return;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
                // Fix to prevent WebcamHelp browser opening when not in focus use by EnableWindow false
                EnableWindow(WebcamHelpControl.BrowserHandle, false);
                try
                {
                    // Keeps the host window disabled until the new program's UI is idle, for at
                    // most 5000 ms. Start or wait errors are swallowed so that re-enabling always
                    // follows.
                    using (Process process = Process.Start(appPath))
                    {
                        process.WaitForInputIdle(5000);
                    }
                }
                catch
                {
                    // ignored
                }
                EnableWindow(WebcamHelpControl.BrowserHandle, true);
            });
        }

        /// <summary>
        /// GetRuntimeFields includes non-public static fields, so every tagged entry is returned as
        /// a FieldInfo, whose value is read with GetValue(null).
        /// </summary>
        internal static IEnumerable<FieldInfo> GetApps() => typeof(NdiApp).GetRuntimeFields().Where(x => x.CustomAttributes.Any(q => q.AttributeType == typeof(DynamicBindingAttribute)));
        /// <summary>
        /// A field can carry several tags, so one entry can be reached under more than one name, as
        /// the webcam input entry is.
        /// </summary>
        internal static IEnumerable<DynamicBindingAttribute> GetBindings(FieldInfo field) => field.GetCustomAttributes<DynamicBindingAttribute>();
    }
}
