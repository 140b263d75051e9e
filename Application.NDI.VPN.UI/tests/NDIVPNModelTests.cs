using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Application.NDI.VPN.UI.Tests
{
    /// <summary>
    /// Drives NDIVPNModel as the bridge window does, with the stand-ins of stubs/ on PATH and the
    /// proxy config files in a temporary folder. The tests of this class run one after another.
    /// </summary>
    public class NDIVPNModelTests : IDisposable
    {
        private static readonly string Stubs = FindStubs();
        private readonly NDIVPNModel _model;
        private readonly ConcurrentQueue<string?> _bridge = new ConcurrentQueue<string?>();
        private readonly ConcurrentQueue<string?> _proxy = new ConcurrentQueue<string?>();

        static NDIVPNModelTests()
        {
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        }

        public NDIVPNModelTests()
        {
            _model = new NDIVPNModel { IpAddr = IPAddress.Loopback, MachineName = "PC1", EncryptionKey = "key" };
            _model.NDIDataEventChanged += (s, e) => _bridge.Enqueue(e.Data);
            _model.NDIProxyDataEventChanged += (s, e) => _proxy.Enqueue(e.Data);
        }

        public void Dispose()
        {
            _model.ProcessKill();
            _model.FreeAllUnmanagedData();
        }

        [Fact]
        public async Task Hub_StartsTheBridgeWithItsArguments_AndStopsItWithTheProxy()
        {
            var hubEvents = 0;
            _model.AggregatorProcessStartedEventChanged += (s, e) => Interlocked.Increment(ref hubEvents);
            _model.MachineName = "PC \"1\"\\";
            _model.EncryptionKey = "se\"cret";
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            NDIVPNModel.DebugLog = true;
            try
            {
                await _model.LaunchVpnApp();
            }
            finally
            {
                NDIVPNModel.DebugLog = false;
                Trace.Listeners.Remove(listener);
            }

            Assert.True(_model.AggregatorStarted);
            Assert.Equal(1, hubEvents);
            var uuid = _model.SecretoUUID.ToString();
            WaitFor(() => _bridge.Count >= 4);
            Assert.Equal(new[] { "mode aggregator", "port 5990", "id PC \"1\"\\", "srcgroups " + uuid }, _bridge.Take(4));
            Assert.Contains("-secure \"***\"", trace.ToString());
            Assert.DoesNotContain("cret", trace.ToString());

            _model.StopAggregator();
            WaitFor(() => hubEvents >= 2 && !_model.ProxyStarted);
            Assert.False(_model.AggregatorStarted);
        }

        [Fact]
        public async Task Sender_StartsTheBridgeWithAddressAndPort_AndStopsItWithTheProxy()
        {
            var senderEvents = 0;
            _model.PublisherProcessStartedEventChanged += (s, e) => Interlocked.Increment(ref senderEvents);
            _model.NVT = NDIVPNModel.NDIVPNType.Publisher;
            _model.Port = 6000;
            await _model.LaunchVpnApp();

            Assert.True(_model.PublisherStarted);
            Assert.Equal(1, senderEvents);
            WaitFor(() => _bridge.Count >= 4);
            Assert.Equal(new[] { "mode publisher", "address 127.0.0.1:6000", "id PC1", "srcgroups " + _model.SecretoUUID }, _bridge.Take(4));

            _model.StopPublisher();
            WaitFor(() => senderEvents >= 2 && !_model.ProxyStarted);
            Assert.False(_model.PublisherStarted);
        }

        [Fact]
        public async Task Sender_WithoutAPort_StartsOnlyTheProxy()
        {
            _model.NVT = NDIVPNModel.NDIVPNType.Publisher;
            _model.Port = 0;
            await _model.LaunchVpnApp();

            Assert.True(_model.ProxyStarted);
            Assert.False(_model.PublisherStarted);
            Thread.Sleep(500);
            Assert.Empty(_bridge);
        }

        [Fact]
        public async Task Local_StartsOnlyTheProxy_FromTheChosenGroupToPublic()
        {
            _model.NVT = NDIVPNModel.NDIVPNType.Local;
            _model.GroupName = "Studio";
            await _model.LaunchVpnApp();

            Assert.True(_model.ProxyStarted);
            Assert.False(_model.AggregatorStarted || _model.PublisherStarted);
            WaitFor(() => _proxy.Contains("send group Public"));
            Assert.Contains("recv groups Studio", _proxy);
            Assert.Empty(_bridge);
        }

        [Fact]
        public async Task ProgramsThatCannotStart_LeaveTheStartedFlagsOff()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory().FullName);
            try
            {
                await _model.LaunchVpnApp();
                _model.NVT = NDIVPNModel.NDIVPNType.Publisher;
                await _model.LaunchVpnApp();
                _model.LaunchWMICGetGPUAdapters();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            Assert.False(_model.ProxyStarted);
            Assert.False(_model.AggregatorStarted);
            Assert.False(_model.PublisherStarted);
            Assert.False(_model.WMICGPUStarted);
        }

        [Fact]
        public void GroupName_IsWrittenByMode_AndOnlyWhenItChanges()
        {
            _model.GroupName = "Studio";
            Assert.Equal("Studio", Group(m => m.SourceConfig, "recv"));
            Assert.Equal(_model.SecretoUUID.ToString(), Group(m => m.DestinationConfig, "send"));

            File.Delete(new ProxyModel().SourceConfig.ConfigPathParam);
            _model.GroupName = "Studio";
            Assert.False(File.Exists(new ProxyModel().SourceConfig.ConfigPathParam));

            _model.GroupName = string.Empty;
            Assert.Equal("Public", _model.GroupName);
            Assert.Equal("Public", Group(m => m.SourceConfig, "recv"));

            _model.NVT = NDIVPNModel.NDIVPNType.Local;
            _model.GroupName = "Studio";
            Assert.Equal("Studio", Group(m => m.SourceConfig, "recv"));
            Assert.Equal("Public", Group(m => m.DestinationConfig, "send"));
        }

        [Fact]
        public void Codec_CarriesTheAacSuffixOnlyForH264AndHevcWithAudioCompatibility()
        {
            _model.ProxyHXEnc = NDIVPNModel.ProxyHXEncoder.HEVC;
            Assert.Equal("HEVC", Codec());

            _model.Ndi4AudioCompatability = true;
            Assert.Equal("hevc_aac", Codec());
            Assert.Equal(NDIVPNModel.ProxyHXEncoder.HEVC, _model.ProxyHXEnc);

            _model.ProxyHXEnc = NDIVPNModel.ProxyHXEncoder.H264;
            Assert.Equal("h264_aac", Codec());

            _model.ProxyHXEnc = NDIVPNModel.ProxyHXEncoder.NDI;
            Assert.Equal("NDI", Codec());

            _model.ProxyHXEnc = NDIVPNModel.ProxyHXEncoder.H264;
            _model.Ndi4AudioCompatability = false;
            Assert.Equal("h264", Codec());
        }

        [Fact]
        public void Bitrate_IsStoredAHundredthOfTheSetting_AndPushedToTheRunningProxy()
        {
            Assert.Equal(0.5, (double)Config(m => m.DestinationConfig)["proxyhx"]!["bitrate"]!);
            _model.LaunchProxyHXApp();
            WaitFor(() => _proxy.Contains("bitrate 0.5"));

            _model.ProxyHXBitRate = 150;
            Assert.Equal(1.5, _model.ProxyHXBitRate);
            Assert.Equal(1.5, (double)Config(m => m.DestinationConfig)["proxyhx"]!["bitrate"]!);
            _model.SendProxyHXNewBitRate();
            WaitFor(() => _proxy.Contains("bitrate 1.5"));
        }

        [Fact]
        public void GpuQuery_ReportsTheAskedColumns_AndItsStartAndEnd()
        {
            var events = new ConcurrentQueue<WMIType>();
            var lines = new ConcurrentQueue<string?>();
            _model.WMICProcessStartedEventChanged += (s, e) => events.Enqueue(e.WmiType);
            _model.WMICDataEventChanged += (s, e) => lines.Enqueue(e.WmiType + " " + e.Data);
            _model.LaunchWMICGetGPUAdapters();

            Assert.True(_model.WMICGPUStarted);
            WaitFor(() => events.Count == 2 && !lines.IsEmpty);
            Assert.False(_model.WMICGPUStarted);
            Assert.All(events, e => Assert.Equal(WMIType.GpuAdapters, e));
            Assert.StartsWith("GpuAdapters AdapterCompatibility  Name", lines.First());
        }

        [Fact]
        public void InstalledSoftwareQuery_ListsThePackages()
        {
            var lines = new ConcurrentQueue<string?>();
            _model.WMICDataEventChanged += (s, e) => lines.Enqueue(e.WmiType + " " + e.Data);
            _model.LaunchWMICGetListOfInstalledSoftware();

            Assert.True(_model.WMICAPPSStarted);
            WaitFor(() => !_model.WMICAPPSStarted && lines.Any(l => l!.StartsWith("InstalledApps dpkg ") && l.Contains("dpkg_")));
            Assert.StartsWith("InstalledApps Name ", lines.First());
        }

        [Fact]
        public void WebHelp_StartsTheLauncherFromTheGivenFolderOnly()
        {
            var started = Launcher.CancellationTokenSources.Count;
            _model.LauncWebHelp(string.Empty);
            _model.LauncWebHelp(Directory.CreateTempSubdirectory().FullName);
            Assert.Equal(started, Launcher.CancellationTokenSources.Count);

            _model.LauncWebHelp(Stubs);
            Assert.Equal(started + 1, Launcher.CancellationTokenSources.Count);
        }

        [Fact]
        public void PortTest_RunsThroughDeferNdiPublic_ForTheHubOnly()
        {
            var lines = new ConcurrentQueue<string?>();
            _model.AppNdiPublicDataEventChanged += (s, e) => lines.Enqueue(e.Data);
            _model.NVT = NDIVPNModel.NDIVPNType.Publisher;
            _model.DeferNdiPublic.Defer(TimeSpan.Zero);
            Thread.Sleep(500);
            Assert.Empty(lines);

            _model.NVT = NDIVPNModel.NDIVPNType.Aggregator;
            _model.DeferNdiPublic.Defer(TimeSpan.FromMilliseconds(50));
            WaitFor(() => !lines.IsEmpty);
            Assert.StartsWith("port 5990 is ", lines.First());
            Assert.Equal(new[] { 5990 }, _model.HostPortTesting);
        }

        [Fact]
        public void HardwareTest_RunsTheProxyWithTheGivenArguments()
        {
            var lines = new ConcurrentQueue<string?>();
            _model.AppProxyHXGfxHWTestDataEventChanged += (s, e) => lines.Enqueue(e.Data);
            _model.LauncApplicationProxyHXGfxHWTest("-gfx_test hevc");
            WaitFor(() => lines.Contains("hardware test: -gfx_test hevc"));
        }

        private static JObject Config(Func<ProxyModel, ProxyConfig> file)
        {
            return JObject.Parse(File.ReadAllText(file(new ProxyModel()).ConfigPathParam));
        }

        private static string? Group(Func<ProxyModel, ProxyConfig> file, string key)
        {
            return (string?)Config(file)["ndi"]!["groups"]![key];
        }

        private static string? Codec()
        {
            return (string?)Config(m => m.DestinationConfig)["proxyhx"]!["codec"];
        }

        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Thread.Sleep(50);
            }
        }

        private static string FindStubs()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent!;
            }
            return Path.Combine(dir.FullName, "stubs");
        }
    }
}
