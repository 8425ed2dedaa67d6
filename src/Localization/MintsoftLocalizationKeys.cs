namespace MelveVo.Plugin.Misc.Mintsoft.Localization;

/// <summary>
/// Represents the keys of the plugin locale resources used in code
/// </summary>
public static class MintsoftLocalizationKeys
{
    public static class Admin
    {
        public static class Log
        {
            public const string All = "Plugins.MelveVo.Mintsoft.Log.All";

            public const string Deleted = "Plugins.MelveVo.Mintsoft.Log.Deleted";
        }
    }
}
