using System.Collections.Generic;

namespace TeamPing.Core.Helpers;
/// <summary>
/// Helper class for country code operations related to language translation.
/// </summary>
public static class CountryCodeHelper
{
    /// <summary>
    /// Supported language codes in the application.
    /// </summary>
    private static readonly HashSet<string> SupportedLanguageCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "ar", "bd", "bn", "bs", "bg", "my", "zh", "hr", "cs", "sk", "cz", "da",
        "nl", "en", "et", "fi", "fr", "ka", "de", "el", "gr", "gu", "hi", "hu",
        "is", "id", "it", "ja", "ru", "jp", "jv", "kn", "ko", "kr", "lv", "lt",
        "nb", "no", "pl", "pt", "pb", "pa", "ro", "ro-md", "sr", "si", "sl", "es",
        "sv", "se", "ta", "te", "th", "tr", "uk", "vi", "fa", "ms", "mr", "ml",
        "cy", "sw", "bm", "bk", "mk", "ur", "sq", "nd", "om", "ku", "mn", "tg",
        "af", "uz", "kk", "sd"
    };

    /// <summary>
    /// Mapping from country codes to language codes.
    /// Country code overrides for special cases.
    /// </summary>
    private static readonly Dictionary<string, string> CountryToLanguageMap = new(StringComparer.OrdinalIgnoreCase)
    {
        // Afrikaans
        ["za"] = "af",

        // Albanian
        ["al"] = "sq",
        ["xk"] = "sq",

        // Macedonian
        ["mk"] = "mk",

        // Urdu
        ["pk"] = "ur",

        // Western Cree (Indigenous language)
        ["ca"] = "cr",

        // Czech / Slovak
        ["sk"] = "cs",
        ["cz"] = "cs",

        // Danish
        ["dk"] = "da",
        ["gl"] = "da",
        ["fo"] = "da",

        // Dutch
        ["nl"] = "nl",
        ["be"] = "nl",
        ["sr"] = "nl",

        // French (multiple regions)
        ["fr"] = "fr",
        ["ht"] = "fr",
        ["ci"] = "fr",
        ["sn"] = "fr",
        ["ml"] = "fr",
        ["bf"] = "fr",
        ["ne"] = "fr",
        ["tg"] = "fr",
        ["bj"] = "fr",
        ["mc"] = "fr",
        ["re"] = "fr",
        ["yt"] = "fr",
        ["mq"] = "fr",
        ["gf"] = "fr",
        ["gp"] = "fr",
        ["nc"] = "fr",
        ["pf"] = "fr",
        ["wf"] = "fr",
        ["bi"] = "fr",
        ["td"] = "fr",
        ["cf"] = "fr",
        ["cg"] = "fr",
        ["ga"] = "fr",
        ["dj"] = "fr",
        ["km"] = "fr",
        ["mg"] = "fr",
        ["ne"] = "fr",
        ["cd"] = "fr",

        // Spanish (Americas)
        ["mx"] = "es",
        ["pa"] = "es",
        ["gt"] = "es",
        ["ar"] = "es",
        ["bo"] = "es",
        ["cl"] = "es",
        ["co"] = "es",
        ["cr"] = "es",
        ["ec"] = "es",
        ["sv"] = "es",
        ["ni"] = "es",
        ["py"] = "es",
        ["pe"] = "es",
        ["pr"] = "es",
        ["do"] = "es",
        ["uy"] = "es",
        ["ve"] = "es",
        ["gq"] = "es",

        // Portuguese
        ["pt"] = "pt",
        ["br"] = "pt",
        ["ao"] = "pt",
        ["cv"] = "pt",
        ["mz"] = "pt",
        ["st"] = "pt",
        ["tl"] = "pt",

        // Italian
        ["it"] = "it",
        ["sm"] = "it",
        ["va"] = "it",

        // Polish
        ["pl"] = "pl",

        // German family
        ["de"] = "de",
        ["at"] = "de",
        ["ch"] = "de",
        ["li"] = "de",
        ["lu"] = "de",

        // Greek
        ["gr"] = "el",
        ["cy"] = "el",

        // Norwegian
        ["no"] = "no",
        ["sj"] = "no",

        // Romanian / Moldovan
        ["ro"] = "ro",
        ["md"] = "ro",

        // Russian and CIS
        ["ru"] = "ru",
        ["by"] = "ru",
        ["kz"] = "ru",
        ["kg"] = "ru",
        ["tj"] = "ru",
        ["tm"] = "ru",
        ["uz"] = "ru",

        // Ukrainian
        ["ua"] = "uk",

        // Swedish
        ["se"] = "sv",
        ["fi"] = "sv",
        ["ax"] = "sv",

        // English
        ["us"] = "en",
        ["ai"] = "en",
        ["an"] = "en",
        ["an"] = "en",
        ["an"] = "en",
        ["gb"] = "en",
        ["ie"] = "en",
        ["au"] = "en",
        ["nz"] = "en",
        ["za"] = "en",
        ["ca"] = "en",
        ["as"] = "en",
        ["bs"] = "en",
        ["bm"] = "en",
        ["bz"] = "en",
        ["tt"] = "en",
        ["jm"] = "en",
        ["gu"] = "en",
        ["fj"] = "en",
        ["pg"] = "en",
        ["sb"] = "en",
        ["vu"] = "en",
        ["ws"] = "en",
        ["to"] = "en",
        ["ki"] = "en",
        ["su"] = "en",
        ["pr"] = "en",
        ["pw"] = "en",
        ["mo"] = "en",
        ["hk"] = "en",
        ["fm"] = "en",
        ["mh"] = "en",
        ["nr"] = "en",
        ["aq"] = "en",
        ["um"] = "en",
        ["vi"] = "en",
        ["nu"] = "en",
        ["ck"] = "en",
        ["bb"] = "en",
        ["gd"] = "en",
        ["vc"] = "en",
        ["lc"] = "en",
        ["dm"] = "en",
        ["ag"] = "en",
        ["kn"] = "en",
        ["bz"] = "en",
        ["gy"] = "en",

        // Turkish
        ["tr"] = "tr",

        // Vietnamese
        ["vn"] = "vi",

        // Persian / Farsi
        ["ir"] = "fa",
        ["af"] = "fa",

        // Hindi
        ["in"] = "hi",

        // Chinese
        ["cn"] = "zh",
        ["tw"] = "zh",
        ["mo"] = "zh",
        ["hk"] = "zh",

        // Japanese
        ["jp"] = "ja",

        // Korean
        ["kr"] = "kr",
        ["kp"] = "kr",

        // Thai
        ["th"] = "th",

        // Indonesian
        ["id"] = "id",

        // Hungarian
        ["hu"] = "hu",

        // Czech
        ["cz"] = "cz",

        // Slovak
        ["sk"] = "sk",

        // Slovenian
        ["si"] = "sl",

        // Croatian
        ["hr"] = "hr",

        // Serbian
        ["rs"] = "sr",
        ["me"] = "sr",
        ["xk"] = "sr",

        // Bosnian
        ["ba"] = "bs",

        // Bulgarian
        ["bg"] = "bg",

        // Lithuanian
        ["lt"] = "lt",

        // Latvian
        ["lv"] = "lv",

        // Estonian
        ["ee"] = "et",

        // Finnish
        ["fi"] = "fi",

        // Georgian
        ["ge"] = "ka",

        // Armenian
        ["am"] = "hy",

        // Malay
        ["my"] = "ms",

        // Burmese
        ["mm"] = "my",

        // Nepalese
        ["np"] = "ne",

        // Bengali
        ["bd"] = "bn",

        // Sinhala
        ["lk"] = "si",

        // Tamil
        ["lk"] = "ta",

        // Swahili
        ["ke"] = "sw",
        ["tz"] = "sw",
        ["ug"] = "sw",

        // Bambara
        ["ml"] = "bm",

        // Mongolian
        ["mn"] = "mn",
    };

    /// <summary>
    /// Gets the language code from a country code, handling special cases.
    /// </summary>
    /// <param name="countryCode">The country code (e.g., "zh", "en", "ar").</param>
    /// <returns>The corresponding language code.</returns>
    public static string GetLanguageCodeFromCountryCode(string countryCode)
    {
        // Null, empty or whitespace input falls back to English.
        if (string.IsNullOrWhiteSpace(countryCode))
        {
            return "en";
        }

        // Lookups already ignore case. Lowering still matters because a direct match returns this
        // string, so "ZH" yields "zh".
        string countryCodeLower = countryCode.ToLowerInvariant();

        // Check if this country code has a special mapping first
        if (CountryToLanguageMap.TryGetValue(countryCodeLower, out string? mappedLanguageCode) &&
            SupportedLanguageCodes.Contains(mappedLanguageCode))
        {
            // The map is built with indexer assignments, so a repeated key keeps only its last
            // value. For example, "lk" resolves to "ta" and "ca" resolves to "en". A mapped value
            // is used only if it is in SupportedLanguageCodes. "np" maps to "ne", which is not
            // supported, so it falls through.
            return mappedLanguageCode;
        }

        // Direct mapping - country code is the language code
        if (SupportedLanguageCodes.Contains(countryCodeLower))
        {
            // Reached when there is no map entry or the mapped language is unsupported. The code
            // is then used as a language code directly if it is supported, for example "ja".
            // Otherwise the result is "en", as with "np".
            return countryCodeLower;
        }

        // Default to English
        return "en";
    }

    /// <summary>
    /// Extracts the numeric part from a room code (e.g., "1234567" from "1234567zh").
    /// </summary>
    /// <param name="joinCode">The full join code.</param>
    /// <returns>The numeric part of the code.</returns>
    public static string ExtractNumericPart(string joinCode)
    {
        // Returns an empty string rather than throwing for null or whitespace input.
        if (string.IsNullOrWhiteSpace(joinCode))
            return string.Empty;

        string numericResult = string.Empty;
        // Collects every digit anywhere in the code, not only the leading run. For example,
        // "12a34zh" gives "1234".
        foreach (char character in joinCode)
        {
            // char.IsDigit also accepts non-ASCII decimal digits, and these are kept as they are.
            if (char.IsDigit(character))
            {
                numericResult += character;
            }
        }
        // Returns an empty string when the code has no digits at all.
        return numericResult;
    }

    /// <summary>
    /// Extracts the display binding code from a room code (e.g., "1234567" from "1234567zh").
    /// This is the code used in display bindings for room assignments (without language suffix).
    /// </summary>
    /// <param name="joinCode">The full join code.</param>
    /// <returns>The display binding code without language suffix.</returns>
    public static string ExtractDisplayCode(string joinCode)
    {
        // The empty result matches ExtractNumericPart for the same input.
        if (string.IsNullOrWhiteSpace(joinCode))
            return string.Empty;

        // Stays -1 only when no digit is found.
        int numericEndIndex = -1;
        // Scans backwards so the cut falls at the last digit. Letters between digits are kept:
        // "12a34zh" gives "12a34", unlike ExtractNumericPart.
        for (int i = joinCode.Length - 1; i >= 0; i--)
        {
            if (char.IsDigit(joinCode[i]))
            {
                numericEndIndex = i;
                break;
            }
        }

        // With no digits, the input is returned unchanged, not emptied. For example, "abc" gives
        // "abc".
        if (numericEndIndex < 0)
            return joinCode;

        // The length is the index plus one so the last digit is included. For example, "1234567zh"
        // has its last digit at index 6, giving "1234567".
        return joinCode.Substring(0, numericEndIndex + 1);
    }

    /// <summary>
    /// Extracts the country code from a room code (e.g., "zh" from "1234567zh").
    /// </summary>
    /// <param name="joinCode">The full join code.</param>
    /// <returns>The country code, defaults to "en" if none found.</returns>
    public static string ExtractCountryCode(string joinCode)
    {
        // Every path without a usable suffix returns "en", so callers never get an empty string.
        if (string.IsNullOrWhiteSpace(joinCode))
            return "en";

        // Find where the numeric part ends by going backwards through the string
        int numericEndIndex = -1;
        // This uses the same backward scan as ExtractDisplayCode, so the two results always split
        // the code at one point.
        for (int i = joinCode.Length - 1; i >= 0; i--)
        {
            if (char.IsDigit(joinCode[i]))
            {
                // The suffix starts at the character after this index.
                numericEndIndex = i;
                break;
            }
        }

        // No digits or no characters after digits - no language suffix found
        if (numericEndIndex == -1 || numericEndIndex >= joinCode.Length - 1)
        {
            // Covers input with no digits, such as "zh" alone, and input ending in a digit, such
            // as "1234567".
            return "en";
        }

        // Country code is everything after the last numeric character
        string countryCode = joinCode.Substring(numericEndIndex + 1);

        // Return as-is (supports multi-character codes like "zh" or "zh-tw")
        if (string.IsNullOrWhiteSpace(countryCode))
        {
            // A suffix made only of spaces, as in "123 ", is treated as no suffix.
            return "en";
        }

        // The suffix is neither lowercased nor checked against supported codes. Pass it to
        // GetLanguageCodeFromCountryCode to resolve it.
        return countryCode;
    }
}
