/*
 * Gives the evidence kinds as string constants, compared by their text value.
 */
namespace ElbeVan.Evidence
{
    /// <summary>物证种。值就是 inspect 的物证键名。</summary>
    public static class EvKind
    {
        public const string Blood = "blood";
        public const string Stench = "stench";
        public const string Chips = "chips";
    }
}
