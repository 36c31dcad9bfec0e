/*
 * Text helpers for the maker's libraries. Normalizing lowers the text, takes the diacritics off
 * and puts the replacement in place of each character the allowed-characters pattern does not
 * match, so "Žluťoučký Kůň" and "zlutoucky kun" give the same identifier.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Mirinex;

public static class TextUtil
{
    /// <summary>
    /// One allowed identifier character: a lower-case letter, a digit, '_', '-' or '.'.
    /// </summary>
    public const string DefaultAllowedCharsRegexForNormalizatedIdentifier = @"[a-z0-9_\-.]";

    public static string NormalizeToPureTextLower(string text, string allowedCharsPattern, string replacement)
    {
        var plain = new string(text.ToLowerInvariant().Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
        return Regex.Replace(plain, "(?!" + allowedCharsPattern + ")[\\s\\S]", replacement);
    }
}
