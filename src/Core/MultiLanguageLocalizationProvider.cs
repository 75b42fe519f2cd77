/*
 * Resolves localized strings for one selected language code by reading per-language JSON files
 * from a folder under the application base directory. The constructor reduces any culture string
 * to a supported language code. GetString then looks the key up in that language, then in two
 * fixed fallback languages, and finally returns the caller's default. All instances share one
 * static, lock-guarded cache that loads each language at most once, remembering failed loads as
 * well, until ClearCache resets it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace TeamPing.Core
{
    public sealed class MultiLanguageLocalizationProvider : ILocalizationProvider
    {
        /// <summary>
        /// Always either a key of SupportedLanguages or the code returned by dd.ec.bs(), because
        /// NormalizeLanguageCode returns nothing else.
        /// </summary>
        private readonly string _langCode;

        public MultiLanguageLocalizationProvider(string cultureOrLangCode)
        {
            _langCode = NormalizeLanguageCode(cultureOrLangCode);
        }

        public string GetString(string key, string defaultText = null)
        {
            // A blank key skips every file lookup; with no default supplied the result is an empty
            // string, never null.
            if (string.IsNullOrWhiteSpace(key))
                return defaultText ?? string.Empty;

            // 우선순위: 선택 언어 → 1차 폴백 언어 → 2차 폴백 언어
            if (TryGetFromDictionary(_langCode, key, out string value))
                return value;

            // Each fallback is skipped when it equals the selected code, so a missing key does not
            // cause a second identical lookup. Example: if the key is absent in the selected
            // language but present in the dd.ec.bs() language, that text is returned and the
            // dd.ec.Cc() language is never touched.
            if (_langCode != dd.ec.bs() && TryGetFromDictionary(dd.ec.bs(), key, out value))
                return value;

            if (_langCode != dd.ec.Cc() && TryGetFromDictionary(dd.ec.Cc(), key, out value))
                return value;

            // Reached when all three languages lack the key, when their files are missing or
            // unreadable, or when the stored value is null.
            return defaultText ?? string.Empty;
        }

        /// <summary>빌드 시 포함된 언어 목록</summary>
        public static readonly IReadOnlyDictionary<string, string> SupportedLanguages =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [dd.ec.bi()] = dd.ec.cR(),
                [dd.ec.bK()] = dd.ec.cr(),
                [dd.ec.bL()] = dd.ec.cS(),
                [dd.ec.bM()] = dd.ec.cs(),
                [dd.ec.bn()] = dd.ec.cT(),
                [dd.ec.bm()] = dd.ec.ct(),
                [dd.ec.bN()] = dd.ec.cU(),
                [dd.ec.bP()] = dd.ec.cu(),
                [dd.ec.bR()] = dd.ec.cV(),
                [dd.ec.br()] = dd.ec.cv(),
                [dd.ec.bw()] = dd.ec.cW(),
                [dd.ec.bX()] = dd.ec.cw(),
                [dd.ec.bs()] = dd.ec.cX(),
                [dd.ec.Cm()] = dd.ec.cx(),
                [dd.ec.bT()] = dd.ec.cY(),
                [dd.ec.bt()] = dd.ec.cy(),
                [dd.ec.bu()] = dd.ec.cZ(),
                [dd.ec.bV()] = dd.ec.cz(),
                [dd.ec.bx()] = dd.ec.DA(),
                [dd.ec.bY()] = dd.ec.Da(),
                [dd.ec.by()] = dd.ec.DB(),
                [dd.ec.bq()] = dd.ec.Db(),
                [dd.ec.bZ()] = dd.ec.DC(),
                [dd.ec.bk()] = dd.ec.Dc(),
                [dd.ec.CA()] = dd.ec.DD(),
                [dd.ec.bz()] = dd.ec.Dd(),
                [dd.ec.CB()] = dd.ec.DE(),
                [dd.ec.Cb()] = dd.ec.De(),
                [dd.ec.bW()] = dd.ec.DF(),
                [dd.ec.CC()] = dd.ec.Df(),
                [dd.ec.bo()] = dd.ec.DG(),
                [dd.ec.Dg()] = dd.ec.DH(),
                [dd.ec.Cc()] = dd.ec.Dh(),
                [dd.ec.Cd()] = dd.ec.DI(),
                [dd.ec.CE()] = dd.ec.Di(),
                [dd.ec.CF()] = dd.ec.DJ(),
                [dd.ec.Ce()] = dd.ec.Dj(),
                [dd.ec.CG()] = dd.ec.DK(),
                [dd.ec.Dk()] = dd.ec.DL(),
                [dd.ec.Cg()] = dd.ec.Dl(),
                [dd.ec.DM()] = dd.ec.Dm(),
                [dd.ec.BN()] = dd.ec.DN(),
                [dd.ec.bO()] = dd.ec.Dn(),
                [dd.ec.CH()] = dd.ec.DO(),
                [dd.ec.bS()] = dd.ec.Do(),
                [dd.ec.Ch()] = dd.ec.DP(),
                [dd.ec.Dp()] = dd.ec.DQ(),
                [dd.ec.Ci()] = dd.ec.Dq(),
                [dd.ec.CI()] = dd.ec.DR(),
                [dd.ec.cG()] = dd.ec.Dr(),
                [dd.ec.CK()] = dd.ec.DS(),
                [dd.ec.Ck()] = dd.ec.Ds(),
                [dd.ec.cj()] = dd.ec.DT(),
                [dd.ec.Cl()] = dd.ec.Dt(),
                [dd.ec.CM()] = dd.ec.DU(),
                [dd.ec.bJ()] = dd.ec.Du(),
                [dd.ec.CL()] = dd.ec.DV(),
                [dd.ec.CN()] = dd.ec.Dv(),
                [dd.ec.DW()] = dd.ec.Dw(),
                [dd.ec.Cn()] = dd.ec.DX(),
                [dd.ec.Dx()] = dd.ec.DY(),
                [dd.ec.CO()] = dd.ec.Dy(),
                [dd.ec.DZ()] = dd.ec.Dz(),
                [dd.ec.Co()] = dd.ec.dA(),
                [dd.ec.CP()] = dd.ec.da(),
                [dd.ec.Cp()] = dd.ec.dB(),
                [dd.ec.CQ()] = dd.ec.db(),
                [dd.ec.Cq()] = dd.ec.dC(),
            };

        // ============================================================
        // 언어 파일 캐시 (요청된 언어만 로드)
        // ============================================================

        private static readonly Dictionary<string, Dictionary<string, string>> _languageCache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Records every language whose load was tried, including ones whose file was missing or
        /// failed to parse, so a failure is not retried on every lookup; only ClearCache removes
        /// entries.
        /// </summary>
        private static readonly HashSet<string> _languageLoadAttempted =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards both _languageCache and _languageLoadAttempted, which are plain collections
        /// shared by all instances and threads.
        /// </summary>
        private static readonly object _syncRoot = new();

        /// <summary>
        /// 특정 언어의 번역 Dictionary를 파일에서 읽어 반환
        /// </summary>
        private static Dictionary<string, string>? LoadLanguageFile(string languageCode)
        {
            if (string.IsNullOrWhiteSpace(languageCode))
                return null;

            try
            {
                // The path is built from the application base directory, a subfolder name from
                // dd.ec.cp(), and a file name made of the dd.ec.cQ() prefix, the language code and
                // the dd.ec.cq() suffix.
                string baseDir = Path.Combine(AppContext.BaseDirectory, dd.ec.cp());
                string fileName = dd.ec.cQ() + languageCode + dd.ec.cq();
                string filePath = Path.Combine(baseDir, fileName);

                // A missing file returns null, which the caller records as attempted but does not
                // cache.
                if (!File.Exists(filePath))
                    return null;

                string json = File.ReadAllText(filePath, Encoding.UTF8);
                // The JSON must be a flat object of string or null values; numbers or nested
                // objects make Deserialize throw, which the catch below turns into null.
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);

                // A JSON literal null deserializes to null; an empty case-insensitive dictionary
                // is returned instead, so the language counts as loaded but has no keys.
                if (dict == null)
                    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // 키를 대소문자 무시하도록 새 Dictionary로 변환
                var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Copying into an OrdinalIgnoreCase dictionary makes lookups ignore key case; if
                // two keys differ only by case, the later one overwrites the earlier.
                foreach (var kvp in dict)
                {
                    result[kvp.Key] = kvp.Value;
                }

                return result;
            }
            catch
            {
                // Any read or parse failure is treated the same as a missing file.
                return null;
            }
        }

        /// <summary>
        /// 캐시에서 번역 Dictionary 가져오기 (없으면 lazy 로드)
        /// </summary>
        private static bool TryGetFromDictionary(string? lang, string key, out string value)
        {
            // value is an empty string, not null, on every false return.
            value = string.Empty;

            if (string.IsNullOrWhiteSpace(lang))
                return false;

            Dictionary<string, string>? dict;

            // 캐시 확인 (스레드 안전)
            lock (_syncRoot)
            {
                // The file is loaded while the lock is held, so concurrent first requests for the
                // same language read the file only once.
                if (!_languageCache.TryGetValue(lang, out dict))
                {
                    // 캐시에 없으면 로드 시도 (한 번만)
                    if (!_languageLoadAttempted.Contains(lang))
                    {
                        dict = LoadLanguageFile(lang);
                        // Marked as attempted whether or not the load succeeded; a null result
                        // leaves dict null and adds no cache entry.
                        _languageLoadAttempted.Add(lang);

                        if (dict != null)
                        {
                            _languageCache[lang] = dict;
                        }
                    }
                }
            }

            // The key lookups below run outside the lock; this class does not change a cached
            // dictionary after storing it.
            if (dict == null)
                return false;

            if (!dict.TryGetValue(key, out var text))
                return false;

            // A key whose JSON value is null counts as missing, so GetString moves on to the next
            // fallback.
            if (text == null)
                return false;

            value = text;
            return true;
        }

        /// <summary>
        /// BCP 47 코드 정규화: "ko-KR" → "ko", "ja_JP" → "ja", null → 기본 언어
        /// 지원하지 않는 언어는 기본 언어로 폴백.
        /// </summary>
        private static string NormalizeLanguageCode(string? cultureOrLangCode)
        {
            if (string.IsNullOrWhiteSpace(cultureOrLangCode))
                return dd.ec.bs();

            // Only the part before the first '-' or '_' is kept and lowercased; for example,
            // "ko-KR" becomes "ko" and "ja_JP" becomes "ja", dropping any script or region part.
            var lang = cultureOrLangCode.Split(new[] { '-', '_' })[0].ToLowerInvariant();

            // 빌드에 포함된 언어가 아니면 기본 언어로 폴백
            if (!SupportedLanguages.ContainsKey(lang))
                return dd.ec.bs();

            return lang;
        }

        /// <summary>
        /// 캐시를 비웁니다.
        /// </summary>
        public static void ClearCache(string? languageCode = null)
        {
            lock (_syncRoot)
            {
                // A null argument resets everything, including remembered failures, so the next
                // lookup of any language rereads its file.
                if (languageCode == null)
                {
                    _languageCache.Clear();
                    _languageLoadAttempted.Clear();
                }
                else
                {
                    // The argument is normalized as in the constructor, so an empty, blank or
                    // unsupported code clears the dd.ec.bs() language. For example, "ja_JP" clears
                    // the "ja" entry if "ja" is a supported key.
                    var normalized = NormalizeLanguageCodeStatic(languageCode);
                    _languageCache.Remove(normalized);
                    _languageLoadAttempted.Remove(normalized);
                }
            }
        }

        /// <summary>
        /// 정적 NormalizeLanguageCode (ClearCache에서 사용)
        /// </summary>
        private static string NormalizeLanguageCodeStatic(string? cultureOrLangCode)
        {
            // Performs the same steps as NormalizeLanguageCode; the two must stay identical so
            // that ClearCache removes the same entries that lookups created.
            if (string.IsNullOrWhiteSpace(cultureOrLangCode))
                return dd.ec.bs();

            var lang = cultureOrLangCode.Split(new[] { '-', '_' })[0].ToLowerInvariant();

            if (!SupportedLanguages.ContainsKey(lang))
                return dd.ec.bs();

            return lang;
        }
    }
}
