/*
 * Writes three language files, Selected, Default and SecondFallback, before each test and deletes
 * them afterwards. The tests check how MultiLanguageLocalizationProvider falls back between these
 * files and caches them. Later tests cover room code parsing in CountryCodeHelper and replacement
 * writes through AtomicFile.
 */
using TeamPing.Core;
using TeamPing.Core.Helpers;
using TeamPing.Core.IO;

namespace TeamPing.Tests;

/// <summary>
/// The provider's caches are static, so every test that writes language files stays in this class.
/// </summary>
public sealed class LocalizationTests : IDisposable
{
    private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, dd.ec.cp());
    private static readonly string Selected = dd.ec.bi(), Default = dd.ec.bs(), SecondFallback = dd.ec.Cc();

    public LocalizationTests()
    {
        // The empty key shows that a blank lookup key returns the caller's default instead of this
        // entry.
        Write(Selected, "{\"shared\":\"selected\",\"only_selected\":\"s\",\"\":\"blank\"}");
        Write(Default, "{\"shared\":\"default\",\"only_default\":\"d\"}");
        // only_default appears here too, with another value, so getting d shows that Default is
        // consulted before SecondFallback.
        Write(SecondFallback, "{\"shared\":\"second\",\"only_second\":\"c\",\"only_default\":\"x\"}");
        // Clears the cached files so each test reads what was just written.
        MultiLanguageLocalizationProvider.ClearCache();
    }

    public void Dispose()
    {
        Directory.Delete(Folder, true);
        MultiLanguageLocalizationProvider.ClearCache();
    }

    private static void Write(string code, string json) =>
        AtomicFile.WriteAllText(Path.Combine(Folder, dd.ec.cQ() + code + dd.ec.cq()), json);

    [Fact]
    public void GetString_FallsBackThroughLanguages()
    {
        // Even with the -XX region suffix, Selected's file is read.
        var loc = new MultiLanguageLocalizationProvider(Selected + "-XX");
        Assert.Equal("selected", loc.GetString("shared"));
        Assert.Equal("d", loc.GetString("only_default"));
        Assert.Equal("c", loc.GetString("only_second"));
        Assert.Equal("fallback", loc.GetString("missing", "fallback"));
        Assert.Equal(string.Empty, loc.GetString("missing"));
        Assert.Equal("dflt", loc.GetString(" ", "dflt"));
        Assert.Equal("dflt", loc.GetString("", "dflt"));
    }

    [Fact]
    public void UnsupportedCultureUsesDefaultLanguage()
    {
        // Unknown and null cultures both fall back to Default.
        Assert.Equal("default", new MultiLanguageLocalizationProvider("xx-YY").GetString("shared"));
        Assert.Equal("default", new MultiLanguageLocalizationProvider(null!).GetString("shared"));
    }

    [Fact]
    public void BrokenFileCountsAsNoTranslations()
    {
        // Unparsable JSON counts as a file with no entries, so the lookup falls through to
        // Default.
        Write(Selected, "{ not json");
        Assert.Equal("default", new MultiLanguageLocalizationProvider(Selected).GetString("shared"));
    }

    [Fact]
    public void FilesAreCachedUntilClearCache()
    {
        var loc = new MultiLanguageLocalizationProvider(Selected);
        Assert.Equal("selected", loc.GetString("shared"));
        Write(Selected, "{\"shared\":\"changed\"}");
        Assert.Equal("selected", loc.GetString("shared"));
        // Clearing with an underscore region suffix still drops Selected's cache entry. Looking up
        // SHARED then finds shared, so keys ignore case.
        MultiLanguageLocalizationProvider.ClearCache(Selected + "_ZZ");
        Assert.Equal("changed", loc.GetString("SHARED"));
    }

    [Fact]
    public void RoomCode_SplitsIntoPartsAndLanguage()
    {
        const string code = "1234567zh";
        // Splits 1234567zh into its leading digits and its trailing language letters.
        Assert.Equal("1234567", CountryCodeHelper.ExtractNumericPart(code));
        Assert.Equal("1234567", CountryCodeHelper.ExtractDisplayCode(code));
        Assert.Equal("zh", CountryCodeHelper.ExtractCountryCode(code));
        Assert.Equal("zh", CountryCodeHelper.GetLanguageCodeFromCountryCode(CountryCodeHelper.ExtractCountryCode(code)));
    }

    [Fact]
    public void RoomCode_EdgeCases()
    {
        // The numeric part keeps digits only, while the display code keeps everything before the
        // trailing letters.
        Assert.Equal("1234", CountryCodeHelper.ExtractNumericPart("12a34zh"));
        Assert.Equal("12a34", CountryCodeHelper.ExtractDisplayCode("12a34zh"));
        Assert.Equal("abc", CountryCodeHelper.ExtractDisplayCode("abc"));
        Assert.Equal(string.Empty, CountryCodeHelper.ExtractNumericPart(" "));
        Assert.Equal(string.Empty, CountryCodeHelper.ExtractDisplayCode(null!));
        // Only digits, only letters, a trailing space or an empty code all give en, while a region
        // such as zh-TW is kept.
        Assert.Equal("en", CountryCodeHelper.ExtractCountryCode("1234567"));
        Assert.Equal("en", CountryCodeHelper.ExtractCountryCode("zh"));
        Assert.Equal("en", CountryCodeHelper.ExtractCountryCode("123 "));
        Assert.Equal("en", CountryCodeHelper.ExtractCountryCode(""));
        Assert.Equal("zh-TW", CountryCodeHelper.ExtractCountryCode("12zh-TW"));
    }

    [Fact]
    public void CountryCode_MapThenDirectThenEnglish()
    {
        // BR and in map to other languages, id and JA pass through with JA lowercased, and np or
        // null end at en.
        Assert.Equal("pt", CountryCodeHelper.GetLanguageCodeFromCountryCode("BR"));
        Assert.Equal("hi", CountryCodeHelper.GetLanguageCodeFromCountryCode("in"));
        Assert.Equal("en", CountryCodeHelper.GetLanguageCodeFromCountryCode("gb"));
        Assert.Equal("id", CountryCodeHelper.GetLanguageCodeFromCountryCode("id"));
        Assert.Equal("ja", CountryCodeHelper.GetLanguageCodeFromCountryCode("JA"));
        Assert.Equal("en", CountryCodeHelper.GetLanguageCodeFromCountryCode("np"));
        Assert.Equal("en", CountryCodeHelper.GetLanguageCodeFromCountryCode(null!));
    }

    [Fact]
    public void AtomicFile_CreatesFoldersAndReplaces()
    {
        // The a and b folders do not exist yet, so WriteAllText must create them.
        var dir = Path.Combine(Path.GetTempPath(), "teamping-" + Guid.NewGuid(), "a", "b");
        var path = Path.Combine(dir, "state.json");
        try
        {
            AtomicFile.WriteAllText(path, "one");
            AtomicFile.WriteAllText(path, "two", System.Text.Encoding.UTF8);
            Assert.Equal("two", File.ReadAllText(path));
            // Only the target file is left, so no temporary file remains after the replace.
            Assert.Equal(new[] { path }, Directory.GetFiles(dir));
        }
        finally
        {
            // Deletes the unique teamping folder two levels above dir.
            Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(dir))!, true);
        }
    }
}
