namespace REPOForge
{
    /// <summary>
    /// Published after the host finishes building a shop manifest, for co-op UI or
    /// other layers to react to.
    /// </summary>
    public sealed class ShopReadyEvent
    {
        /// <summary>
        /// Count is the number of entries in the built manifest; Seed and ManifestHash identify
        /// that roll.
        /// </summary>
        public int Count { get; set; }
        public int Seed { get; set; }
        public string ManifestHash { get; set; } = "";
    }
}
