/*
 * A catalog entry whose display text is its name.
 */
namespace Lanlevex.Companion.Core
{
    public sealed record CatalogGame(string Id, string Name, int? Year = null, string CoverUrl = null, bool InCatalog = true)
    {
        public override string ToString() => Name;
    }
}
