namespace JalvoTec;

/// <summary>
/// Propose chaque version une seule fois, sauf lors d’une vérification manuelle.
/// </summary>
internal sealed class UpdateOfferPolicy
{
    /// <summary>
    /// Ordinal comparison: version strings that differ only in case count as separate versions.
    /// </summary>
    private readonly HashSet<string> offeredVersions = new(StringComparer.Ordinal);

    internal bool ShouldOffer(string version, bool manual = false)
    {
        if (string.IsNullOrWhiteSpace(version)) return false;
        lock (offeredVersions)
        {
            // A manual offer still records the version, so later automatic checks won't offer it
            // again.
            var first = offeredVersions.Add(version);
            return manual || first;
        }
    }
}
