using System;
using System.IO;
using Newtonsoft.Json;

namespace Application.NDI.VPN.UI
{
    /// <summary>
    /// The two config files the encoder proxy is started with: the source file names the groups it
    /// receives from, the destination file the group, name, codec and bitrate it sends with.
    /// </summary>
    public class ProxyModel
    {
        public ProxyConfig SourceConfig { get; }
        public ProxyConfig DestinationConfig { get; }

        public ProxyModel()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NDI", "ProxyHX");
            SourceConfig = new ProxyConfig("-config_src", Path.Combine(folder, "ndi-config.src.json"));
            DestinationConfig = new ProxyConfig("-config_dst", Path.Combine(folder, "ndi-config.dst.json"));
        }

        public void TriggerSave()
        {
            SourceConfig.Save();
            DestinationConfig.Save();
        }
    }

    /// <summary>
    /// One config file: ConfigParam is the proxy's flag for it and ConfigPathParam its full path.
    /// </summary>
    public class ProxyConfig
    {
        // Saves come from the UI and from the launch threads; one lock keeps two writers off a file.
        private static readonly object _saveLock = new object();

        public ProxyConfig(string configParam, string configPathParam)
        {
            ConfigParam = configParam;
            ConfigPathParam = configPathParam;
        }

        public string ConfigParam { get; }
        public string ConfigPathParam { get; }
        public ProxyConfigRoot Root { get; } = new ProxyConfigRoot();

        public void Save()
        {
            lock (_saveLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPathParam));
                File.WriteAllText(ConfigPathParam, JsonConvert.SerializeObject(Root, Formatting.Indented));
            }
        }
    }

    // The member names are the keys of the file.
    public class ProxyConfigRoot
    {
        public NdiSection ndi { get; } = new NdiSection();
        public ProxyHXSection proxyhx { get; } = new ProxyHXSection();
    }

    public class NdiSection
    {
        public string machinename { get; set; } = string.Empty;
        public NdiGroups groups { get; } = new NdiGroups();
    }

    public class NdiGroups
    {
        public string send { get; set; } = "Public";
        public string recv { get; set; } = "Public";
    }

    public class ProxyHXSection
    {
        public string codec { get; set; } = "h264";
        public double bitrate { get; set; }
    }
}
