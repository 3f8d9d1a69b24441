/*
 * Combines an executable's normalized company, product and file name into a COMPANY|PRODUCT|EXE
 * key; a missing part, a product that DetectionPolicy calls generic, or a pipe inside any part
 * yields an empty string.
 */
namespace Lanlevex.Companion.Core;

public static class AppIdentity
{
    public static string From(ExeDetails details)
    {
        if (details is null) return "";
        var company = Normalize(details.Company);
        var product = Normalize(details.Product);
        var exe = Normalize(details.Exe);
        return company.Length > 0 && !DetectionPolicy.IsGenericTitle(product) && exe.Length > 0 &&
               !company.Contains('|') && !product.Contains('|') && !exe.Contains('|') ? $"{company}|{product}|{exe}" : "";
    }

    /// <summary>
    /// Collapses whitespace runs to single spaces and upper-cases, so " Acme  Games" becomes "ACME
    /// GAMES".
    /// </summary>
    private static string Normalize(string value) => string.Join(' ',
        value.Trim().Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
}
