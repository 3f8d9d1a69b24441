/*
 * Automatic only when the tier is exact or strong and a game matched.
 */
namespace Lanlevex.Companion.Core;

public sealed record MatchResult(string Tier, string Source, CatalogGame? Game, List<CatalogGame> Candidates)
{
    public bool Automatic => (Tier is "exact" or "strong") && Game is not null;
}
