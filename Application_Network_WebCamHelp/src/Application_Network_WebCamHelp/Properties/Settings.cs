namespace Application_Network_WebCamHelp.Properties {
    using System.Configuration;

    /// <summary>
    /// The launcher's user settings, kept by Save() in the user's settings file.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase {

        private static readonly Settings defaultInstance = (Settings) Synchronized(new Settings());

        public static Settings Default {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool FirstLaunch {
            get { return (bool) this["FirstLaunch"]; }
            set { this["FirstLaunch"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string FirstLaunchTime {
            get { return (string) this["FirstLaunchTime"]; }
            set { this["FirstLaunchTime"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RestoreLocationName {
            get { return (string) this["RestoreLocationName"]; }
            set { this["RestoreLocationName"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double MainWindowHeight {
            get { return (double) this["MainWindowHeight"]; }
            set { this["MainWindowHeight"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double MainWindowWidth {
            get { return (double) this["MainWindowWidth"]; }
            set { this["MainWindowWidth"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ScreenCaptureToggle {
            get { return (bool) this["ScreenCaptureToggle"]; }
            set { this["ScreenCaptureToggle"] = value; }
        }
    }
}
