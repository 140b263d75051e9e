using System;

namespace Application.NDI.VPN.UI
{
    public enum WMIType { GpuAdapters, InstalledApps }

    /// <summary>
    /// A line the bridge or a helper program wrote to its standard output.
    /// </summary>
    public class NDIDataEventArgs : EventArgs
    {
        public NDIDataEventArgs(string? data)
        {
            Data = data;
        }

        public string? Data { get; }
    }

    /// <summary>
    /// A line a helper program wrote to its standard error.
    /// </summary>
    public class NDIErrorEventArgs : EventArgs
    {
        public NDIErrorEventArgs(string? error)
        {
            Error = error;
        }

        public string? Error { get; }
    }

    public class NDIProxyDataEventArgs : NDIDataEventArgs
    {
        public NDIProxyDataEventArgs(string? data) : base(data)
        {
        }
    }

    public class NDIProxyErrorEventArgs : NDIErrorEventArgs
    {
        public NDIProxyErrorEventArgs(string? error) : base(error)
        {
        }
    }

    /// <summary>
    /// Names the query whose program started or ended.
    /// </summary>
    public class WMICExitedEventArgs : EventArgs
    {
        public WMIType WmiType { get; set; }
    }

    /// <summary>
    /// A line of the GPU or installed-software query's output.
    /// </summary>
    public class WMICDataEventArgs : EventArgs
    {
        public WMIType WmiType { get; private set; }
        public string? Data { get; private set; }

        public void Init(WMIType wmiType, string? data)
        {
            WmiType = wmiType;
            Data = data;
        }
    }

    public class WMICErrorEventArgs : EventArgs
    {
        public WMIType WmiType { get; private set; }
        public string? Error { get; private set; }

        public void Init(WMIType wmiType, string? error)
        {
            WmiType = wmiType;
            Error = error;
        }
    }
}
