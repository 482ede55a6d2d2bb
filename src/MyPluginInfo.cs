/*
 * Holds the plugin identity constants and shared enums; the GUID equals the first built-in library
 * row's GUID, so the loaded plugin merges into that row.
 */
using System;

namespace REPOForge
{
    public static class MyPluginInfo
    {
        public const string GUID = "com.repoforge.core";
        public const string Name = "REPOForge";
        public const string Version = "1.6.2";
    }

    public enum HarmonyLane
    {
        Core = 0,
        Forge = 100,
        Content = 400,
        Override = 800
    }

    public enum ShopCategoryKind
    {
        Items,
        Consumables,
        Upgrades,
        Health,
        Secret
    }

    public enum ItemVolumeKind
    {
        Small,
        Medium,
        Large,
        Large_wide,
        Power_crystal,
        Large_high,
        Rubber_duck,
        Health_pack,
        Large_plus
    }
}
