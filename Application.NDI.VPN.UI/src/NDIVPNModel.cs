/*
 * Launches and supervises the helper processes behind the VPN screen: a ProxyHX process that
 * carries video between two proxy configurations, one VPN bridge process acting as aggregator or
 * publisher, and single-shot helpers for a public-address check, a graphics hardware test, a help
 * launcher and GPU or installed-app queries. Settings such as group, codec, bitrate and machine
 * name are written into the ProxyModel source and destination configs and saved, and ProxyHX reads
 * them through the config path arguments. Each launch method fills the shared Parameters buffer
 * and starts a process only when its slot field is empty. It then hooks the process's output and
 * exit events and re-raises them as this model's events. LaunchVpnApp starts ProxyHX first and the
 * VPN process about 5.5 seconds later. When the proxy or the VPN process exits, its exit handler
 * asks the other one to stop with an "exit" line on standard input.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Application.NDI.VPN.UI
{
    public class NDIVPNModel
    {
        /// <summary>
        /// Win32 call that returns the id of the thread owning a window and writes that window's
        /// process id to lpdwProcessId.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Aggregator and Publisher each pick a VPN launch branch in LaunchVpnApp. Local starts no
        /// VPN process and only changes how GroupName routes the proxy groups.
        /// </summary>
        public enum NDIVPNType { Aggregator, Publisher, Local }
        public enum Stuns { Stun1, Stun3, ForDebug }
        public enum ProxyHXEncoder { H264, HEVC, NDI, None }
        /// <summary>
        /// Signature of the raiser passed to StopProcess.
        /// </summary>
        public delegate void EventChanged();

        /// <summary>
        /// Bitrate presets expressed as percentages. ProxyHXBitRate divides by 100, so MED is
        /// stored in the destination config as 0.5.
        /// </summary>
        public static double LOW = 25.0;
        public static double MED = 50.0;
        public static double HII = 100.0;
        public static double ULT = 150.0;

        private NDIVPNType _nvt;
        private IPAddress _ipAddr;
        private string _groupName;
        /// <summary>
        /// Shared argument buffer. Every launch method clears and refills it, so its text is only
        /// meaningful until the next launch call.
        /// </summary>
        private StringBuilder _parameters;
        /// <summary>
        /// Each Process? slot holds at most one instance. Launch methods skip starting while the
        /// slot is non-null, and the exit handlers or ReleaseProcess set it back to null.
        /// </summary>
        private Process? _aggregatorProcess;
        private Process? _publisherProcess;
        private Process? _proxyHXProcess;
        private Process? _proxyHXGfxHWTestProcess;
        private Process? _wmicGPUProcess;
        private Process? _wmicAppsProcess;
        private Process? _webHelpProcess;
        private Process? _appNDIPublicProcess;
        private ProxyModel _proxyModel;
        private const string _quote = "\"";
        /// <summary>
        /// Started flags for the slots. A successful launch sets them and the exit handlers clear
        /// them, so code reading them learns that a process ended without inspecting it.
        /// </summary>
        private bool _proxyStarted;
        private bool _publisherStarted;
        private bool _aggregatorStarted;
        private bool _wmicGpuStarted;
        private bool _wmicAppsStarted;
        private bool _appNDIPublicStarted;
        private bool _appProxyHXGfxHWTestStarted;
        private bool _helpStarted;
        /// <summary>
        /// Arguments for wmic.exe that list each video controller's vendor and name.
        /// </summary>
        private const string _getGPUAdapters = "path win32_VideoController get AdapterCompatibility,Name";
        /// <summary>
        /// Passed to powershell.exe as its argument text; it lists the installed Appx packages as a
        /// table.
        /// </summary>
        private const string _getListOfAllInstalledApps = "Get-AppxPackage | Select Name, PackageFullName |Format-Table -AutoSize";
        /// <summary>
        /// Line written to standard input for a graceful stop. The stop methods pass _killProxyHX
        /// for the publisher and aggregator as well, and both constants read "exit".
        /// </summary>
        private const string _killProxyHX = "exit";
        private const string _killVPNBridge = "exit";
        /// <summary>
        /// Passed in quotes to ProxyHX as its first argument, and to the VPN process after the role
        /// options.
        /// </summary>
        private const string _required2Run = @"-ntk";
        /// <summary>
        /// Remote hosts and port for the public-address check built in LauncApplicationNDIPublic.
        /// The two hosts are joined with a comma into a single -remote_address value.
        /// </summary>
        private const string _ndiPublicServer1 = @"stun.ndi.tv";
        private const string _ndiPublicServer3 = @"stun2.ndi.tv";
        private const int _ndiPublicPort = 7000;
        /// <summary>
        /// Receives the VPN and ProxyHX process handles through AddProcess and is disposed in
        /// FreeAllUnmanagedData.
        /// </summary>
        private Components.UI.Controls.Utilities.ChildProcessManager _job;
        /// <summary>
        /// KillProcess creates this list lazily under _lockObj and adds one token source per call.
        /// FreeAllUnmanagedData cancels and disposes them.
        /// </summary>
        private List<CancellationTokenSource>? cancelProcessTokenSources;
        /// <summary>
        /// Wraps the parameterless LauncApplicationNDIPublic. It is created in the constructor and
        /// exposed through DeferNdiPublic.
        /// </summary>
        private Framework.UI.DeferredAction _deferNdiPublic;
        private bool _ndi4AudioCompatability;
        public event EventHandler<NDIDataEventArgs>? NDIDataEventChanged;
        public event EventHandler<NDIErrorEventArgs>? NDIErrorEventChanged;
        public event EventHandler<NDIProxyDataEventArgs>? NDIProxyDataEventChanged;
        public event EventHandler<NDIProxyErrorEventArgs>? NDIProxyErrorEventChanged;
        public event EventHandler<WMICDataEventArgs>? WMICDataEventChanged;
        public event EventHandler<WMICErrorEventArgs>? WMICErrorEventChanged;
        public event EventHandler<NDIDataEventArgs>? AppNdiPublicDataEventChanged;
        public event EventHandler<NDIErrorEventArgs>? AppNdiPublicErrorEventChanged;
        public event EventHandler<NDIDataEventArgs>? AppProxyHXGfxHWTestDataEventChanged;
        public event EventHandler<NDIErrorEventArgs>? AppProxyHXGfxHWTestErrorEventChanged;
        public event EventHandler? AggregatorProcessStartedEventChanged;
        public event EventHandler? PublisherProcessStartedEventChanged;
        public event EventHandler? ProxyHXProcessStartedEventChanged;
        public event EventHandler<WMICExitedEventArgs>? WMICProcessStartedEventChanged;
        /// <summary>
        /// Set by the owner during shutdown. While it is true, the aggregator and publisher exit
        /// handlers only clear their flags and leave the slot, the events and the proxy alone.
        /// </summary>
        public bool IsClosing { get; set; }

        public NDIVPNType NVT
        {
            get => _nvt;
            set { _nvt = value; }
        }

        /// <summary>
        /// Setting a name rewrites the proxy groups. In Local mode the source receives from the
        /// name and the destination sends to "Public". Otherwise the destination sends into the
        /// group named by SecretoUUID (the same value LaunchVpnApp passes as -srcgroups) and the
        /// source receives from the name.
        /// </summary>
        public string GroupName
        {
            get => _groupName;
            set
            {
                // Null or empty falls back to "Public", so GroupName is never empty after
                // construction.
                _groupName = string.IsNullOrEmpty(value) ? "Public" : value;
                if (_proxyModel != null)
                {
                    var changed = false;
                    if (NVT == NDIVPNType.Local)
                    {
                        if (_proxyModel.SourceConfig.Root.ndi.groups.recv != _groupName)
                        {
                            _proxyModel.SourceConfig.Root.ndi.groups.recv = _groupName;
                            changed = true;
                        }
                        if (_proxyModel.DestinationConfig.Root.ndi.groups.send != "Public")
                        {
                            _proxyModel.DestinationConfig.Root.ndi.groups.send = "Public";
                            changed = true;
                        }
                    }
                    else
                    {
                        if (_proxyModel.DestinationConfig.Root.ndi.groups.send != SecretoUUID.ToString())
                        {
                            _proxyModel.DestinationConfig.Root.ndi.groups.send = SecretoUUID.ToString();
                            changed = true;
                        }

                        if (_proxyModel.SourceConfig.Root.ndi.groups.recv != _groupName)
                        {
                            _proxyModel.SourceConfig.Root.ndi.groups.recv = _groupName;
                            changed = true;
                        }
                    }
                    // Both configs are saved only when a field actually changed; setting the same
                    // name twice saves once.
                    if (changed)
                    {
                        _proxyModel.SourceConfig.Save();
                        _proxyModel.DestinationConfig.Save();
                    }
                }
            }
        }
        public IPAddress IpAddr
        {
            get => _ipAddr;
            set { _ipAddr = value; }
        }

        /// <summary>
        /// Defaults to 5990, the same as DefaultPort. Zero or less makes LaunchVpnApp leave out
        /// -port for the aggregator and skip the publisher launch entirely.
        /// </summary>
        int _port = 5990;
        public int Port
        {
            get => _port;
            set
            {
                if (_port != value)
                {
                    _port = value;
                }
            }
        }

        /// <summary>
        /// When empty, no -secure option is passed and MaskSecret returns text unchanged.
        /// </summary>
        string _encryptKey = string.Empty;
        public string EncryptionKey
        {
            get => _encryptKey;
            set { _encryptKey = value; }
        }

        public StringBuilder Parameters
        {
            get => _parameters;
            set { _parameters = value; }
        }

        /// <summary>
        /// The getter strips an "_aac" suffix and parses without regard to case, so "hevc_aac"
        /// reads back as HEVC and "ndi" as NDI.
        /// </summary>
        public ProxyHXEncoder ProxyHXEnc
        {
            get
            {
                var codec = _proxyModel.DestinationConfig.Root.proxyhx.codec.Replace("_aac", string.Empty);
                return (ProxyHXEncoder)Enum.Parse(typeof(ProxyHXEncoder), codec, true);
            }
            // Stores the enum name. With Ndi4AudioCompatability on, H264 and HEVC are replaced by
            // the lowercase "h264_aac" and "hevc_aac"; NDI and None are stored as named.
            set
            {
                if (_proxyModel != null && _proxyModel.DestinationConfig.Root.proxyhx.codec != value.ToString())
                {
                    _proxyModel.DestinationConfig.Root.proxyhx.codec = value.ToString();
                    if (Ndi4AudioCompatability)
                    {
                        if (value == ProxyHXEncoder.H264)
                        {
                            _proxyModel.DestinationConfig.Root.proxyhx.codec = "h264_aac";
                        }
                        else if (value == ProxyHXEncoder.HEVC)
                        {
                            _proxyModel.DestinationConfig.Root.proxyhx.codec = "hevc_aac";
                        }
                    }

                    _proxyModel.DestinationConfig.Save();
                }
            }
        }

        /// <summary>
        /// The getter returns the stored fraction, not the percentage. Setting 50 stores and reads
        /// back 0.5, and SendProxyHXNewBitRate sends that fraction.
        /// </summary>
        public double ProxyHXBitRate
        {
            get => _proxyModel.DestinationConfig.Root.proxyhx.bitrate;
            set
            {
                if (_proxyModel != null && _proxyModel.DestinationConfig.Root.proxyhx.bitrate != (value / 100))
                {
                    _proxyModel.DestinationConfig.Root.proxyhx.bitrate = value / 100;
                    _proxyModel.DestinationConfig.Save();
                }
            }
        }

        public string GetNameOutput
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Reads the destination's send group, which the GroupName setter sets to "Public" or to
        /// SecretoUUID rather than to the GroupName value itself.
        /// </summary>
        public string GetGroupName
        {
            get { return _proxyModel.DestinationConfig.Root.ndi.groups.send; }
        }

        /// <summary>
        /// Kept in the destination config and passed to the VPN process as -id when non-empty.
        /// </summary>
        public string MachineName
        {
            get { return _proxyModel.DestinationConfig.Root.ndi.machinename; }
            set
            {
                if (_proxyModel != null && _proxyModel.DestinationConfig.Root.ndi.machinename != value)
                {
                    _proxyModel.DestinationConfig.Root.ndi.machinename = value;
                    _proxyModel.DestinationConfig.Save();
                }
            }

        }

        /// <summary>
        /// Preset values copied from LOW through ULT in the constructor; assigning one to
        /// ProxyHXBitRate applies it.
        /// </summary>
        public double ProxyHXLowBitRate { get; set; }
        public double ProxyHXMedBitRate { get; set; }
        public double ProxyHXHiBitRate { get; set; }
        public double ProxyHXUltraBitRate { get; set; }
        /// <summary>
        /// Set by LaunchVpnApp and cleared by the aggregator exit handler. _proxyHXProcess_Exited
        /// reads it first to decide which role to stop.
        /// </summary>
        public bool AggregatorStarted
        {
            get { return _aggregatorStarted; }
            set { _aggregatorStarted = value; }
        }
        /// <summary>
        /// Set by LaunchVpnApp and cleared by the publisher exit handler. _proxyHXProcess_Exited
        /// checks it only when the aggregator flag is false.
        /// </summary>
        public bool PublisherStarted
        {
            get { return _publisherStarted; }
            set { _publisherStarted = value; }
        }
        /// <summary>
        /// Tracks whether a ProxyHX process object is held; SendProxyHXNewBitRate sends nothing
        /// unless it is true.
        /// </summary>
        public bool ProxyStarted
        {
            get { return _proxyStarted; }
            set { _proxyStarted = value; }
        }

        public bool WMICGPUStarted
        {
            get { return _wmicGpuStarted; }
            set { _wmicGpuStarted = value; }
        }
        public bool WMICAPPSStarted
        {
            get { return _wmicAppsStarted; }
            set { _wmicAppsStarted = value; }
        }

        /// <summary>
        /// Same value as the initial Port.
        /// </summary>
        public static uint DefaultPort
        {
            get { return 5990; }
        }

        public static uint DefaultExternalPort
        {
            get { return 5990; }
        }

        /// <summary>
        /// Generated once per model in the constructor and used both as the proxy send group and as
        /// the VPN -srcgroups value.
        /// </summary>
        public Guid SecretoUUID { get; set; }

        public Framework.UI.DeferredAction DeferNdiPublic { get => _deferNdiPublic; }
        /// <summary>
        /// Toggling adds or removes the "_aac" suffix on an H264 or HEVC codec. Other codecs stay
        /// as they are, but the destination config is saved either way.
        /// </summary>
        public bool Ndi4AudioCompatability
        {
            get => _ndi4AudioCompatability;
            set
            {
                _ndi4AudioCompatability = value;
                if (_proxyModel != null)
                {
                    // ProxyHXEnc strips the suffix before comparing, so both "h264" and "h264_aac"
                    // match H264 here.
                    if (ProxyHXEnc == ProxyHXEncoder.H264)
                    {
                        _proxyModel.DestinationConfig.Root.proxyhx.codec = _ndi4AudioCompatability ? "h264_aac" : "h264";
                    }
                    else if (ProxyHXEnc == ProxyHXEncoder.HEVC)
                    {
                        _proxyModel.DestinationConfig.Root.proxyhx.codec = _ndi4AudioCompatability ? "hevc_aac" : "hevc";
                    }
                    _proxyModel.DestinationConfig.Save();
                }
            }
        }
        public static bool DebugLog { get; set; }
        /// <summary>
        /// Ports under test by the public-address check. LauncApplicationNDIPublic leaves only the
        /// current Port in it.
        /// </summary>
        public ConcurrentQueue<int>? HostPortTesting { get; set; }


        /// <summary>
        /// Serialises KillProcess so that one caller at a time creates and appends to
        /// cancelProcessTokenSources.
        /// </summary>
        object _lockObj = new object();

        /// <summary>
        /// The ProxyModel must exist before ProxyHXBitRate is assigned, because that setter writes
        /// to the destination config and saves it. Using MED makes the initial stored bitrate 0.5.
        /// </summary>
        public NDIVPNModel()
        {
            SecretoUUID = Components.UI.Controls.Utilities.GuidUtility.GenerateUUID();

            _job = new Components.UI.Controls.Utilities.ChildProcessManager();

            _proxyModel = new ProxyModel();
            _parameters = new StringBuilder(555);
            _groupName = "Public";
            ProxyHXLowBitRate = LOW;
            ProxyHXMedBitRate = MED;
            ProxyHXHiBitRate = HII;
            ProxyHXUltraBitRate = ULT;
            ProxyHXBitRate = ProxyHXMedBitRate;
            // Stored, not run here; callers trigger the public-address check through
            // DeferNdiPublic.
            _deferNdiPublic = Framework.UI.DeferredAction.Create(() =>
            {
                LauncApplicationNDIPublic();
            });
        }

        /// <summary>
        /// Escapes text for use inside a double-quoted Windows command-line argument. Backslashes
        /// stay as they are unless they come before a quote or the end of the text: before a quote
        /// they are doubled plus one extra, at the end they are doubled. So a\"b becomes a\\\"b,
        /// and C:\dir\ becomes C:\dir\\.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            // Null or empty comes back unchanged; the launch code and MaskSecret only call this
            // with non-empty values.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var escaped = new StringBuilder();
            var backslashes = 0;
            foreach (var ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (ch == '"')
                {
                    escaped.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    escaped.Append('\\', backslashes);
                }
                backslashes = 0;
                escaped.Append(ch);
            }
            // Trailing backslashes are doubled because the launch code appends a closing quote
            // right after the escaped value.
            escaped.Append('\\', backslashes * 2);
            return escaped.ToString();
        }

        /// <summary>
        /// Hides the key in trace output by replacing its escaped form, which is how it appears
        /// inside the -secure argument. With no text or no key, the text is returned as it is, with
        /// null becoming empty.
        /// </summary>
        private string MaskSecret(string? text)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(EncryptionKey))
            {
                return text ?? string.Empty;
            }

            return text.Replace(EscapeArgument(EncryptionKey), "***");
        }

        /// <summary>
        /// Runs LaunchProxyHXApp on a pool thread and then waits 5555 ms. After that, a
        /// continuation builds the aggregator or publisher arguments and starts that process.
        /// ContinueWith is given no options, so the continuation runs whatever t0's outcome. In
        /// Local mode only the proxy starts. Because the continuation waits for t0, the two steps
        /// never use the shared Parameters buffer at the same time.
        /// </summary>
        public async Task LaunchVpnApp()
        {
            var t0 = Task.Run(async () =>
            {
                LaunchProxyHXApp();
                await Task.Delay(5555);
            });
            Task? t1 = null;
            if (NVT == NDIVPNType.Aggregator)
            {
                // Example with Port 5990 and a key: -aggregator -port 5990 -id "name" -secure
                // "key" "-ntk"  -srcgroups "<uuid>" -diag "info" -reflect -local. IpAddr only
                // gates this branch and its value is not passed on; when it equals IPAddress.None
                // nothing starts and AggregatorStarted is left as it was.
                t1 = t0.ContinueWith((prevTask) =>
                {
                    Parameters.Length = 0;
                    if (IpAddr != IPAddress.None)
                    {
                        Parameters.Append(@"-aggregator ");
                        if (Port > 0)
                        {
                            Parameters.Append("-port ").Append(Port);
                        }

                        if (!string.IsNullOrEmpty(MachineName))
                        {
                            Parameters.Append(" -id ").Append(_quote).Append(EscapeArgument(MachineName)).Append(_quote);
                        }

                        if (!string.IsNullOrEmpty(EncryptionKey))
                        {
                            Parameters.Append(" -secure ").Append(_quote).Append(EscapeArgument(EncryptionKey)).Append(_quote);
                        }
                    }

                    if (!string.IsNullOrEmpty(Parameters.ToString()))
                    {
                        // An existing process means one is already running, so the flag is only
                        // set again and no second instance starts.
                        if (_aggregatorProcess == null)
                        {
                            Parameters.Append(" ").Append(_quote).Append(_required2Run).Append(_quote).Append(" ");
                            Parameters.Append(" -srcgroups ").Append(_quote).Append(SecretoUUID.ToString()).Append(_quote).Append(" -diag ").Append(_quote).Append("info").Append(_quote).Append(" -reflect").Append(" -local");
                            _aggregatorProcess = Launcher.ProcessLauncher("Application.NDI.VPN.x64.exe", Parameters.ToString());

                            // The arguments pass through MaskSecret so the -secure value is
                            // replaced by *** in the trace.
                            Trace.WriteLineIf(DebugLog, MaskSecret(_aggregatorProcess?.StartInfo.Arguments), "Aggregator");
                            if (_aggregatorProcess != null)
                            {
                                _job.AddProcess(_aggregatorProcess.SafeHandle);
                                AggregatorStarted = true;
                                OnAggregatorProcessStartedEventChanged();
                                // Handlers are attached after the start event is raised; both
                                // stdout and stderr feed NDIDataEventChanged.
                                _aggregatorProcess.OutputDataReceived += OnOutputDataReceived;
                                _aggregatorProcess.ErrorDataReceived += OnErrorDataReceived;
                                _aggregatorProcess.Exited += _aggregatorProcess_Exited;
                            }
                            else
                            {
                                AggregatorStarted = false;
                            }
                        }
                        else
                        {
                            AggregatorStarted = true;
                        }
                    }
                    // Returning a Task makes this continuation a Task<Task>. Awaiting t1 waits for
                    // the outer task, which completes once the launch code above has run
                    // synchronously.
                    return Task.CompletedTask;
                });
            }
            else if (NVT == NDIVPNType.Publisher)
            {
                t1 = t0.ContinueWith((prevTask) =>
                {
                    Parameters.Length = 0;
                    if (IpAddr != IPAddress.None)
                    {
                        Parameters.Append("-publisher ").Append("-address ").Append(_quote).Append(IpAddr);
                        if (Port > 0)
                        {
                            Parameters.Append(@":").Append(Port).Append(_quote);
                        }
                        else
                        {
                            // Without a positive port the whole buffer is cleared, so no publisher
                            // is started at all.
                            Parameters.Length = 0;
                        }

                        if (Parameters.Length != 0)
                        {
                            if (!string.IsNullOrEmpty(MachineName))
                            {
                                Parameters.Append(" -id ").Append(_quote).Append(EscapeArgument(MachineName)).Append(_quote);
                            }

                            // GroupName is never empty, so -srcgroups is always added, and it
                            // carries SecretoUUID rather than the group name.
                            if (!string.IsNullOrEmpty(GroupName))
                            {
                                Parameters.Append(" -srcgroups ").Append(_quote).Append(SecretoUUID.ToString()).Append(_quote);
                            }

                            if (!string.IsNullOrEmpty(EncryptionKey))
                            {
                                Parameters.Append(" -secure ").Append(_quote).Append(EscapeArgument(EncryptionKey)).Append(_quote);
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(Parameters.ToString()))
                    {
                        if (_publisherProcess == null)
                        {
                            Parameters.Append(" ").Append(_quote).Append(_required2Run).Append(_quote).Append(" ");
                            Parameters.Append(" -reflect").Append(" -local");
                            _publisherProcess = Launcher.ProcessLauncher("Application.NDI.VPN.x64.exe", Parameters.ToString());
                            Trace.WriteLineIf(DebugLog, MaskSecret(_publisherProcess?.StartInfo.Arguments), "Publisher");
                            if (_publisherProcess != null)
                            {
                                _job.AddProcess(_publisherProcess.SafeHandle);
                                PublisherStarted = true;
                                OnPublisherProcessStartedEventChanged();
                                _publisherProcess.OutputDataReceived += OnOutputDataReceived;
                                _publisherProcess.ErrorDataReceived += OnErrorDataReceived;
                                _publisherProcess.Exited += _publisherProcess_Exited;
                            }
                            else
                            {
                                PublisherStarted = false;
                            }
                        }
                        else
                        {
                            PublisherStarted = true;
                        }
                    }
                });
            }

            // t1 stays null in Local mode, so only the proxy task is awaited.
            await Task.WhenAll(t0, t1 ?? Task.CompletedTask);
        }

        /// <summary>
        /// Starts ProxyHX with "-ntk" followed by each config's option and quoted file path. Both
        /// configs are saved first so the process reads the current group, codec, bitrate and
        /// machine name.
        /// </summary>
        public void LaunchProxyHXApp()
        {
            // The buffer is rebuilt even when a proxy is already running, though nothing is
            // launched in that case.
            Parameters.Length = 0;
            Parameters.Append(_quote).Append(_required2Run).Append(_quote).Append(" ");
            Parameters.Append(_proxyModel.SourceConfig.ConfigParam).Append(" ").Append(_quote).Append(_proxyModel.SourceConfig.ConfigPathParam).Append(_quote).Append(" ");
            Parameters.Append(_proxyModel.DestinationConfig.ConfigParam).Append(" ").Append(_quote).Append(_proxyModel.DestinationConfig.ConfigPathParam).Append(_quote);

            if (_proxyHXProcess == null)
            {
                _proxyModel.SourceConfig.Save();
                _proxyModel.DestinationConfig.Save();
                _proxyHXProcess = Launcher.ProcessLauncher("Application.Network.ProxyHX.x64.exe", Parameters.ToString());
                Trace.WriteLineIf(DebugLog, _proxyHXProcess?.StartInfo.Arguments, "ProxyHX");
                if (_proxyHXProcess != null)
                {
                    _job.AddProcess(_proxyHXProcess.SafeHandle);
                    ProxyStarted = true;
                    OnProxyHXProcessStartedEventChanged();
                    // Removing each handler before adding it keeps it attached only once.
                    _proxyHXProcess.OutputDataReceived -= OnProxyOutputDataReceived;
                    _proxyHXProcess.OutputDataReceived += OnProxyOutputDataReceived;
                    _proxyHXProcess.ErrorDataReceived -= OnProxyErrorDataReceived;
                    _proxyHXProcess.ErrorDataReceived += OnProxyErrorDataReceived;
                    _proxyHXProcess.Exited += _proxyHXProcess_Exited;
                }
                else
                {
                    ProxyStarted = false;
                }
            }
            // ProxyStarted stays true when a proxy was already running, and false when the launch
            // returned null.
            ProxyStarted = _proxyHXProcess != null;
        }

        /// <summary>
        /// Lists video controllers through wmic.exe; each non-empty line arrives as
        /// WMICDataEventChanged tagged GpuAdapters.
        /// </summary>
        public void LaunchWMICGetGPUAdapters()
        {
            LaunchWMIC(WMIType.GpuAdapters, ref _wmicGPUProcess, ref _wmicGpuStarted);
        }

        /// <summary>
        /// Lists Appx packages through powershell.exe. Every line, including the null end-of-stream
        /// line, arrives as WMICDataEventChanged tagged InstalledApps.
        /// </summary>
        public void LaunchWMICGetListOfInstalledSoftware()
        {
            LaunchWMIC(WMIType.InstalledApps, ref _wmicAppsProcess, ref _wmicAppsStarted);
        }

        /// <summary>
        /// Picks the argument text, executable and handlers for the query type, then starts the
        /// query only if the slot is empty. The ref parameters let one routine fill either field
        /// and flag. The exit handler later releases the slot and raises
        /// WMICProcessStartedEventChanged again with the flag now false.
        /// </summary>
        public void LaunchWMIC(WMIType WmiType, ref Process process, ref bool Started)
        {
            Parameters.Length = 0;
            DataReceivedEventHandler? outputReceived = null;
            DataReceivedEventHandler? errorReceived = null;
            EventHandler? exited = null;
            var app = string.Empty;
            if (WmiType == WMIType.GpuAdapters)
            {
                Parameters.Append(_getGPUAdapters);
                outputReceived = OnWMICGpuOutputDataReceived;
                errorReceived = OnWMICGpuErrorDataReceived;
                exited = _wmicGpuProcess_Exited;
                app = "wmic.exe";
            }
            else
            {
                Parameters.Append(_getListOfAllInstalledApps);
                outputReceived = OnWMICAppsOutputDataReceived;
                errorReceived = OnWMICAppsErrorDataReceived;
                exited = _wmicAppsProcess_Exited;
                app = "powershell.exe";
            }

            if (process == null)
            {
                // Unlike the VPN and proxy processes, query processes are not added to _job.
                process = Launcher.ProcessLauncher(app, Parameters.ToString());
                if (process != null)
                {
                    Started = true;
                    OnWMICProcessStartedEventChanged(WmiType);
                    process.OutputDataReceived += outputReceived;
                    process.ErrorDataReceived += errorReceived;
                    process.Exited += exited;
                }
                else
                {
                    Started = false;
                }
            }
            // Started stays true while a query runs, and is false when the launch returned null.
            // The exited handlers clear it.
            Started = process != null;
        }

        /// <summary>
        /// Starts the launcher executable found in the given folder with /NDIVPNLearnButton. An
        /// empty path, a missing file or a help process that is already running all leave it doing
        /// nothing.
        /// </summary>
        public void LauncWebHelp(string Path)
        {
            if (string.IsNullOrEmpty(Path))
            {
                return;
            }

            var appPath = System.IO.Path.Combine(Path, "NDI Launcher.exe");
            if (File.Exists(appPath))
            {
                if (_webHelpProcess == null)
                {
                    _webHelpProcess = Launcher.ProcessLauncher(appPath, "/NDIVPNLearnButton");
                    if (_webHelpProcess != null)
                    {
                        _helpStarted = true;
                        _webHelpProcess.Exited += helpExited;
                    }
                }
            }
        }

        /// <summary>
        /// _helpStarted makes the cleanup run once per launch; it disposes the process and frees
        /// the slot for the next request.
        /// </summary>
        private void helpExited(object? sender, EventArgs e)
        {
            if (_helpStarted)
            {
                _helpStarted = false;
                _webHelpProcess?.Dispose();
                _webHelpProcess = null;
            }
        }

        internal void LauncApplicationNDIPublic()
        {
            var args = new StringBuilder();
            args.Append("-local_address 0.0.0.0 -local_port ");
            if (NVT == NDIVPNType.Aggregator)
            {
                if (HostPortTesting == null)
                {
                    HostPortTesting = new ConcurrentQueue<int>();
                }
                else if (HostPortTesting.Count > 0)
                {
                    // ConcurrentQueue enumerates a snapshot, so dequeuing inside the loop is
                    // allowed. Each pass removes and traces one queued port, emptying the queue
                    // before the current Port is added.
                    foreach (var port in HostPortTesting)
                    {
                        if (HostPortTesting.TryDequeue(out var removePort))
                        {
                            Trace.WriteLineIf(DebugLog, removePort, "Port Check Ignore");
                        }
                    }
                }
                HostPortTesting.Enqueue(Port);
                args.Append(Port);
                args.Append(" -remote_address ").Append(_ndiPublicServer1).Append(",").Append(_ndiPublicServer3);
                args.Append(" -remote_port ").Append(_ndiPublicPort).Append(" -retries 1");
                LauncApplicationNDIPublic(args.ToString());
            }
        }

        /// <summary>
        /// Runs the ProxyHX executable with caller-built arguments for a hardware test, at most one
        /// at a time, and empty arguments start nothing. Its output goes to the AppProxyHXGfxHWTest
        /// events.
        /// </summary>
        public void LauncApplicationProxyHXGfxHWTest(string Params)
        {
            if (string.IsNullOrEmpty(Params))
            {
                return;
            }

            var app = "Application.Network.ProxyHX.x64.exe";
            Trace.WriteLineIf(DebugLog, Params, app);
            if (_proxyHXGfxHWTestProcess == null)
            {
                _proxyHXGfxHWTestProcess = Launcher.ProcessLauncher(app, Params);
                if (_proxyHXGfxHWTestProcess != null)
                {
                    _appProxyHXGfxHWTestStarted = true;
                    _proxyHXGfxHWTestProcess.OutputDataReceived -= OnAppProxyHXGfxHWTestDataReceived;
                    _proxyHXGfxHWTestProcess.OutputDataReceived += OnAppProxyHXGfxHWTestDataReceived;
                    _proxyHXGfxHWTestProcess.ErrorDataReceived -= OnAppProxyHXGfxHWTestErrorReceived;
                    _proxyHXGfxHWTestProcess.ErrorDataReceived += OnAppProxyHXGfxHWTestErrorReceived;
                    _proxyHXGfxHWTestProcess.Exited += appProxyHXGfxHWTestExited;
                }
            }
        }

        private void OnAppProxyHXGfxHWTestDataReceived(object sender, DataReceivedEventArgs e)
        {
            AppProxyHXGfxHWTestDataEventChanged?.Invoke(this, new NDIDataEventArgs(e.Data));
        }
        private void OnAppProxyHXGfxHWTestErrorReceived(object sender, DataReceivedEventArgs e)
        {
            AppProxyHXGfxHWTestErrorEventChanged?.Invoke(this, new NDIErrorEventArgs(e.Data));
        }

        private void appProxyHXGfxHWTestExited(object? sender, EventArgs e)
        {
            // The flag guards against releasing the slot twice.
            if (_appProxyHXGfxHWTestStarted)
            {
                Trace.WriteLineIf(DebugLog, "NdiPublic Exited");
                _appProxyHXGfxHWTestStarted = false;
                ReleaseProcess(ref _proxyHXGfxHWTestProcess);
            }
        }

        /// <summary>
        /// Starts the public helper with the given arguments unless one is already running. Output
        /// lines feed AppNdiPublicDataEventChanged and error lines feed
        /// AppNdiPublicErrorEventChanged.
        /// </summary>
        public void LauncApplicationNDIPublic(string Params)
        {
            if (string.IsNullOrEmpty(Params))
            {
                return;
            }

            var app = "Application.NDI.Public.x64.exe";
            Trace.WriteLineIf(DebugLog, Params, app);
            if (_appNDIPublicProcess == null)
            {
                _appNDIPublicProcess = Launcher.ProcessLauncher(app, Params);
                if (_appNDIPublicProcess != null)
                {
                    _appNDIPublicStarted = true;
                    _appNDIPublicProcess.OutputDataReceived -= OnAppNdiPublicDataReceived;
                    _appNDIPublicProcess.OutputDataReceived += OnAppNdiPublicDataReceived;
                    _appNDIPublicProcess.ErrorDataReceived -= OnAppNdiPublicErrorReceived;
                    _appNDIPublicProcess.ErrorDataReceived += OnAppNdiPublicErrorReceived;
                    _appNDIPublicProcess.Exited += appNDIPublicExited;
                }
            }
        }

        private void OnAppNdiPublicDataReceived(object sender, DataReceivedEventArgs e)
        {
            AppNdiPublicDataEventChanged?.Invoke(this, new NDIDataEventArgs(e.Data));
        }
        private void OnAppNdiPublicErrorReceived(object sender, DataReceivedEventArgs e)
        {
            AppNdiPublicErrorEventChanged?.Invoke(this, new NDIErrorEventArgs(e.Data));
        }

        private void appNDIPublicExited(object? sender, EventArgs e)
        {
            if (_appNDIPublicStarted)
            {
                Trace.WriteLineIf(DebugLog, "NdiPublic Exited");
                _appNDIPublicStarted = false;
                ReleaseProcess(ref _appNDIPublicProcess);
            }
        }

        /// <summary>
        /// Hard stop: the aggregator, publisher and proxy are killed without the "exit" line, then
        /// every token source held by Launcher is cancelled.
        /// </summary>
        public void ProcessKill()
        {
            KillProcess(_aggregatorProcess, string.Empty, false);
            KillProcess(_publisherProcess, string.Empty, false);
            KillProcess(_proxyHXProcess, string.Empty, false);
            Launcher.CancellationTokenSources.ForEach(ct => ct.Cancel());
        }

        /// <summary>
        /// Graceful stop: "exit" is written to standard input, and the process is killed if it is
        /// still running after 9999 ms. The slot and flag are reset by the exit handler, not here.
        /// </summary>
        public void StopProxyHX()
        {
            StopProcess(ref _proxyHXProcess, ref _proxyStarted, OnProxyHXProcessStartedEventChanged, _killProxyHX);
        }

        public void StopPublisher()
        {
            // The proxy is asked to stop before the publisher. Each request runs on its own task,
            // so the two waits overlap.
            StopProcess(ref _proxyHXProcess, ref _proxyStarted, OnProxyHXProcessStartedEventChanged, _killProxyHX);
            StopProcess(ref _publisherProcess, ref _publisherStarted, OnPublisherProcessStartedEventChanged, _killProxyHX);
        }

        public void StopAggregator()
        {
            StopProcess(ref _proxyHXProcess, ref _proxyStarted, OnProxyHXProcessStartedEventChanged, _killProxyHX);
            StopProcess(ref _aggregatorProcess, ref _aggregatorStarted, OnAggregatorProcessStartedEventChanged, _killProxyHX);
        }

        /// <summary>
        /// Called when a process has exited: waiting lets its last output lines arrive before it
        /// is released and its slot cleared.
        /// </summary>
        private static void ReleaseProcess(ref Process? process)
        {
            process?.WaitForExit();
            process?.Dispose();
            process = null;
        }

        /// <summary>
        /// Only requests termination through KillProcess; a null slot means nothing is running and
        /// the call does nothing.
        /// </summary>
        public void StopProcess(ref Process? process, ref bool started, EventChanged eventChanged, string KillMessage, bool PillowKill = true)
        {
            if (process != null)
            {
                KillProcess(process, KillMessage, PillowKill);
            }
        }

        /// <summary>
        /// Returns at once, because the kill runs on a pool task and the caller does not block for
        /// the wait of up to 9999 ms. A process whose StartInfo.Arguments equals "Exited" is
        /// skipped, and exceptions while scheduling are traced and swallowed.
        /// </summary>
        void KillProcess(Process? process, string KillMsg, bool PillowKill = true)
        {
            lock (_lockObj)
            {
                if (process != null && process.StartInfo.Arguments != "Exited")
                {
                    try
                    {
                        if (cancelProcessTokenSources == null)
                        {
                            cancelProcessTokenSources = new List<CancellationTokenSource>();

                        }
                        cancelProcessTokenSources.Add(new CancellationTokenSource());
                        var token = cancelProcessTokenSources.Last().Token;
                        Task.Run(() => { TryToKillProcess(process, KillMsg, PillowKill, token); });
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLineIf(DebugLog, e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Handles three cases. A process that has already exited is only disposed. With PillowKill
        /// set, the message is written to standard input and Kill follows if the process is still
        /// alive after 9999 ms. Otherwise Kill is called straight away. Any exception is traced and
        /// swallowed.
        /// </summary>
        static void TryToKillProcess(Process process, string KillMsg, bool PillowKill, CancellationToken ct)
        {
            try
            {
                if (process.HasExited)
                {
                    Trace.WriteLineIf(DebugLog, "Process Already Dead... Dispose of Process");
                    process.Dispose();
                }
                else if (PillowKill)
                {
                    Trace.WriteLineIf(DebugLog, "Pillow Kill Process Started");
                    process.StandardInput.WriteLine(KillMsg);
                    if (!process.WaitForExit(9999))
                    {
                        Trace.WriteLineIf(DebugLog, "Pillow Kill Process failed... Kill Process Started");
                        process.Kill();
                    }
                }
                else
                {
                    Trace.WriteLineIf(DebugLog, "Kill Process Started");
                    process.Kill();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLineIf(DebugLog, e.Message);
            }
        }

        public void SendProxyHXNewBitRate()
        {
            // Acts only while the proxy is held and responding. The configs are saved first, then
            // a line such as "bitrate 0.5" for a 50 percent setting is written to its standard
            // input and flushed.
            if (ProxyStarted && _proxyHXProcess != null && _proxyHXProcess.Responding)
            {
                var bitrateCommand = new StringBuilder();
                _proxyModel.SourceConfig.Save();
                _proxyModel.DestinationConfig.Save();
                bitrateCommand.Append("bitrate ").Append(ProxyHXBitRate);
                _proxyHXProcess.StandardInput.WriteLine(bitrateCommand.ToString());
                _proxyHXProcess.StandardInput.Flush();
                Trace.WriteLineIf(DebugLog, bitrateCommand.ToString(), "ProxyHX");
            }
        }

        /// <summary>
        /// VPN stdout lines, including the null that ends the stream, go to NDIDataEventChanged.
        /// </summary>
        private void OnOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            OnNDIDataEventChanged(e.Data);
        }

        private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Non-empty stderr lines of the VPN process are reported through the data event too,
            // not through NDIErrorEventChanged.
            if (!string.IsNullOrEmpty(e.Data))
            {
                OnNDIDataEventChanged(e.Data);
            }
        }

        private void OnProxyOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            OnNDIProxyDataEventChanged(e.Data);
        }

        private void OnProxyErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            OnNDIProxyErrorEventChanged(e.Data);
        }

        private void OnWMICGpuOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Empty and null lines are dropped for the GPU query.
            if (!string.IsNullOrEmpty(e.Data))
            {
                OnWMICDataEventChanged(WMIType.GpuAdapters, e.Data);
            }
        }

        private void OnWMICGpuErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            OnWMICErrorEventChanged(WMIType.GpuAdapters, e.Data);
        }


        private void OnWMICAppsOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            OnWMICDataEventChanged(WMIType.InstalledApps, e.Data);
        }

        private void OnWMICAppsErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            OnWMICErrorEventChanged(WMIType.InstalledApps, e.Data);
        }

        public void OnNDIDataEventChanged(string? data_changed)
        {
            // Event args are built only when there is a subscriber.
            if (NDIDataEventChanged != null)
            {
                var ea = new NDIDataEventArgs(data_changed);
                NDIDataEventChanged(this, ea);
            }
        }

        public void OnNDIErrorEventChanged(string? error_changed)
        {
            if (NDIErrorEventChanged != null)
            {
                var ea = new NDIErrorEventArgs(error_changed);
                NDIErrorEventChanged?.Invoke(this, ea);
            }
        }

        public void OnNDIProxyDataEventChanged(string? data_changed)
        {
            if (NDIProxyDataEventChanged != null)
            {
                var ea = new NDIProxyDataEventArgs(data_changed);
                NDIProxyDataEventChanged(this, ea);
            }
        }

        public void OnNDIProxyErrorEventChanged(string? error_changed)
        {
            if (NDIProxyErrorEventChanged != null)
            {
                var ea = new NDIProxyErrorEventArgs(error_changed);
                NDIProxyErrorEventChanged(this, ea);
            }
        }

        public void OnWMICDataEventChanged(WMIType WmiType, string? data_changed)
        {
            if (WMICDataEventChanged != null)
            {
                // The query type is stored in the args so one handler can tell GPU lines from app
                // lines.
                var ea = new WMICDataEventArgs();
                ea.Init(WmiType, data_changed);
                WMICDataEventChanged(this, ea);
            }
        }

        public void OnWMICErrorEventChanged(WMIType WmiType, string? error_changed)
        {
            if (WMICErrorEventChanged != null)
            {
                var ea = new WMICErrorEventArgs();
                ea.Init(WmiType, error_changed);
                WMICErrorEventChanged(this, ea);
            }
        }

        public void OnAggregatorProcessStartedEventChanged()
        {
            // Raised through Framework.UI.NetUtilities.InvokeIfNecessary, unlike the ProxyHX and
            // WMIC raisers, which call their handlers on the current thread.
            Framework.UI.NetUtilities.InvokeIfNecessary(() =>
            {
                AggregatorProcessStartedEventChanged?.Invoke(this, EventArgs.Empty);
            });
        }

        public void OnPublisherProcessStartedEventChanged()
        {
            Framework.UI.NetUtilities.InvokeIfNecessary(() =>
            {
                PublisherProcessStartedEventChanged?.Invoke(this, EventArgs.Empty);
            });
        }

        public void OnProxyHXProcessStartedEventChanged()
        {
            ProxyHXProcessStartedEventChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised both when a query starts and when it exits; listeners read WMICGPUStarted or
        /// WMICAPPSStarted to tell which.
        /// </summary>
        public void OnWMICProcessStartedEventChanged(WMIType WMICType)
        {
            WMICProcessStartedEventChanged?.Invoke(this, new WMICExitedEventArgs() { WmiType = WMICType });
        }

        public void TriggerProxySave()
        {
            _proxyModel.TriggerSave();
        }

        private void _wmicGpuProcess_Exited(object sender, EventArgs e)
        {
            // The flag is cleared before the event is raised, so listeners see the query as
            // finished.
            _wmicGpuStarted = false;
            // The cleared slot lets the next query start.
            ReleaseProcess(ref _wmicGPUProcess);
            OnWMICProcessStartedEventChanged(WMIType.GpuAdapters);
        }

        private void _wmicAppsProcess_Exited(object? sender, EventArgs e)
        {
            _wmicAppsStarted = false;
            ReleaseProcess(ref _wmicAppsProcess);
            OnWMICProcessStartedEventChanged(WMIType.InstalledApps);
        }

        /// <summary>
        /// When the proxy exits, the running VPN role is stopped too, aggregator first. This
        /// happens before the slot is cleared, so the stop call still finds the exited proxy and
        /// TryToKillProcess only disposes it. The start event is then raised with ProxyStarted
        /// false.
        /// </summary>
        private void _proxyHXProcess_Exited(object sender, EventArgs e)
        {
            Trace.WriteLineIf(DebugLog, "ProxyHX Exited");
            if (AggregatorStarted)
            {
                StopAggregator();
            }
            else if (PublisherStarted)
            {
                StopPublisher();
            }

            _proxyHXProcess = null;
            _proxyStarted = false;
            OnProxyHXProcessStartedEventChanged();
        }

        private void _publisherProcess_Exited(object sender, EventArgs e)
        {
            Trace.WriteLineIf(DebugLog, "Publisher Exited");
            // The flag is cleared first, so a later proxy exit sees no running publisher and does
            // not call StopPublisher back. While IsClosing, the slot stays set and neither the
            // event nor the proxy stop happens.
            _publisherStarted = false;
            if (!IsClosing)
            {
                _publisherProcess = null;
                OnPublisherProcessStartedEventChanged();
                if (_proxyStarted)
                {
                    StopProcess(ref _proxyHXProcess, ref _proxyStarted, OnProxyHXProcessStartedEventChanged, _killProxyHX);
                }
            }
        }

        private void _aggregatorProcess_Exited(object sender, EventArgs e)
        {
            Trace.WriteLineIf(DebugLog, "Aggregator Exited");
            // Same sequence as the publisher handler: normally the slot is freed for a relaunch,
            // listeners are notified, and a running proxy is asked to exit.
            _aggregatorStarted = false;
            if (!IsClosing)
            {
                _aggregatorProcess = null;
                OnAggregatorProcessStartedEventChanged();
                if (_proxyStarted)
                {
                    StopProcess(ref _proxyHXProcess, ref _proxyStarted, OnProxyHXProcessStartedEventChanged, _killProxyHX);
                }
            }
        }

        public static void SaveLog(string Text)
        {
        }

        /// <summary>
        /// Cancels and then disposes every token source that KillProcess created, then disposes
        /// _job.
        /// </summary>
        public void FreeAllUnmanagedData()
        {
            if (cancelProcessTokenSources != null && cancelProcessTokenSources.Count != 0)
            {
                cancelProcessTokenSources.ForEach(ct => ct.Cancel());
                cancelProcessTokenSources.ForEach(ct => ct.Dispose());
            }
            _job.Dispose();
        }
    }
}
