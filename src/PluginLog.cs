/*
 * Supplies fixed plugin identifiers, folder names and release values as static members, with no
 * state or behaviour.
 */
using System;

namespace MelveVo.Plugin.Misc.Mintsoft;

public static class PluginLog {
    public const int ReleaseVersion = 100;

    public static string SystemName => "Plugin.Misc.Mintsoft";

    public static string SystemName2 => "MelveVo.Plugin.Misc.Mintsoft";

    public static string PluginFolderName => "Misc.Mintsoft";

    public static string Folder => "Mintsoft";

    /// <summary>
    /// Expression-bodied, so each read builds a fresh DateTime value.
    /// </summary>
    public static DateTime NopCommerceReleaseDate => new(2025, 10, 20);
}
