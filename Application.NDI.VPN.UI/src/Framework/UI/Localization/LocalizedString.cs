using System.Resources;

namespace Framework.UI.Localization
{
    /// <summary>
    /// The UI strings, read from the string table LocalizedString.resx that ships beside this class.
    /// </summary>
    public static class LocalizedString
    {
        private static readonly ResourceManager _strings = new ResourceManager(typeof(LocalizedString));

        public static string? GetStringResource(string key)
        {
            return _strings.GetString(key);
        }
    }
}
