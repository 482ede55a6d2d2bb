namespace REPOForge
{
    /// <summary>
    /// One shop entry. Item is the game's own item asset (whatever ShopManager's
    /// item list actually holds for this game version) - this file never assumes a
    /// concrete type for it, only where it came from.
    /// </summary>
    public sealed class ShopIntent
    {
        public ShopCategoryKind Category { get; set; }

        /// <summary>
        /// Game item asset for matching on clients (e.g. reflected runtime Item). Null for REPOLib-only entries.
        /// </summary>
        public object? Item { get; set; }

        public string ItemName { get; set; } = "";

        /// <summary>Prefab path for StatsManager.itemDictionary when Item is null.</summary>
        public string PrefabPath { get; set; } = "";
        /// <summary>
        /// Relative selection weight. The defaults give one copy with medium volume.
        /// </summary>
        public float Weight { get; set; } = 10f;
        public int MaxInShop { get; set; } = 1;
        public ItemVolumeKind Volume { get; set; } = ItemVolumeKind.Medium;

        /// <summary>
        /// Shop buy range. Default 4000..8000 so modded shelf items never spawn as $0 junk.
        /// </summary>
        public int PriceMin { get; set; } = 4000;
        /// <summary>
        /// Both prices are in the game's shop currency, and PriceMin is expected to be at most
        /// PriceMax.
        /// </summary>
        public int PriceMax { get; set; } = 8000;
    }
}
