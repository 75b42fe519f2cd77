using System;

namespace TeamPing.Core.Licensing;

/// <summary>
/// İstemci gate kurallarının saf (test edilebilir) çekirdeği — IO yok.
///
/// Kurallar:
///  1) policy.enabled=false         => Disabled (çalıştırma engellenir)
///  2) Policy'de tarih varsa onu kullan; yoksa önbellekteki tarih; o da yoksa ilk çalıştırmadan itibaren N gün
///  3) personalExpiresAt daha ileriyse süre ona genişletilir
///  4) effectiveNow &gt; expiresAt       => Expired
///  5) clientVersion &lt; policy.min_version => VersionTooOld
/// </summary>
public static class RemoteGateEvaluator
{
    /// <summary>
    /// This is the trial length, counted from the first run, when neither the policy nor the cache
    /// supplies an expiry date.
    /// </summary>
    public const int FallbackTrialDays = 30;

    /// <summary>
    /// Sunucu saati varsa o kullanılır. Yoksa, yerel saat makul penceredeyse ve son görülen
    /// saatten ileriyse yerel saat alınır; aksi halde son görülen saat döner.
    /// </summary>
    public static DateTimeOffset ComputeEffectiveNow(
        DateTimeOffset localNow,
        DateTimeOffset? trustedServerNow,
        DateTimeOffset maxSeenUtc,
        DateTimeOffset sanityFloor,
        DateTimeOffset sanityCeiling)
    {
        // For example, with no server time, maxSeen 10:00 and local 09:00 gives 10:00, while local
        // 11:00 inside the window gives 11:00. The result never goes below maxSeenUtc unless the
        // server time does.
        if (trustedServerNow.HasValue) return trustedServerNow.Value;
        // A local time outside the sanity window is ignored entirely in favor of the last seen
        // value.
        if (localNow < sanityFloor || localNow > sanityCeiling) return maxSeenUtc;
        return localNow > maxSeenUtc ? localNow : maxSeenUtc;
    }

    public static DateTimeOffset Clamp(DateTimeOffset v, DateTimeOffset lo, DateTimeOffset hi)
        => v < lo ? lo : (v > hi ? hi : v);

    /// <summary>Sürüm stringini doğrular; geçersizse false.</summary>
    public static bool IsValidVersion(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return false;
        var parts = v.Trim().Split('.');
        foreach (var p in parts)
        {
            // Each dot part must be a non-negative integer, so "1..2" or "1.a" fails.
            if (!int.TryParse(p, out var x) || x < 0) return false;
        }
        // Normalize keeps only four parts, so more than four is rejected here.
        if (parts.Length > 4) return false;
        // By this point every part is a plain non-negative integer, so this mainly checks that
        // Version accepts the padded form.
        return Version.TryParse(Normalize(v), out _);
    }

    public static GateDecision Evaluate(
        string clientVersion,
        RemoteGatePolicy? policy,
        DateTimeOffset? cachedExpiresAt,
        string? cachedMinVersion,
        DateTimeOffset firstRunUtc,
        DateTimeOffset effectiveNow,
        int fallbackTrialDays = FallbackTrialDays,
        bool enforceLicense = false,
        DateTimeOffset? personalExpiresAt = null)
    {
        // Only an explicit false blocks the client. A missing enabled field (null) counts as
        // enabled.
        if (policy is { Enabled: false })
        {
            return new GateDecision
            {
                Allow = false,
                Reason = GateReason.Disabled,
                Action = GateAction.Exit,
                Title = "Bakımda",
                Message = string.IsNullOrWhiteSpace(policy.Message)
                    ? "Bu sürüm şu anda geçici olarak kullanılamıyor. Lütfen resmi kanalı takip edin."
                    : policy.Message,
                DownloadPageUrl = policy.DownloadPageUrl,
            };
        }

        // Lisans zorunluysa en az bir bitiş tarihi kaynağı bulunmalı.
        bool hasExpiry = policy?.LicenseExpiresAt is not null || cachedExpiresAt is not null || personalExpiresAt is not null;
        // Without enforcement the trial fallback below applies instead of this block.
        if (enforceLicense && !hasExpiry)
        {
            return new GateDecision
            {
                Allow = false,
                Reason = GateReason.Unverified,
                Action = GateAction.Redownload,
                Title = "Sürüm Doğrulanamadı",
                Message = "Bu sürüm hiçbir zaman doğrulanmadı (clean download gerekir).\n" +
                          "Bu dosya kurcalanmış veya kurumsal bir antivirus tarafından karantinaya alınmış olabilir.",
                DownloadPageUrl = policy?.DownloadPageUrl,
            };
        }

        // The first source present wins: policy, then cache, then firstRunUtc plus the trial days,
        // for example the first run plus 30 days.
        var deadline = policy?.LicenseExpiresAt
                       ?? cachedExpiresAt
                       ?? firstRunUtc.AddDays(fallbackTrialDays);

        // Kişisel lisans süresi gate penceresinden daha uzunsa ona genişlet; daraltma yapılmaz.
        if (personalExpiresAt.HasValue
            && personalExpiresAt.Value > deadline)
        {
            deadline = personalExpiresAt.Value;
        }
        // For example, with a policy deadline of March 1 and a personal expiry of June 1, the
        // deadline becomes June 1 and a now of April 1 passes. The comparison is strict, so a now
        // equal to the deadline still passes.
        if (effectiveNow > deadline)
        {
            return new GateDecision
            {
                Allow = false,
                Reason = GateReason.Expired,
                Action = GateAction.Redownload,
                Title = "Sürüm Süresi Doldu",
                Message = policy is not null && !string.IsNullOrWhiteSpace(policy.Message)
                    ? policy.Message
                    : "Bu sürümün kullanım süresi dolmuştur. Yeni sürüm ekranda.",
                DownloadUrl = policy?.DownloadUrl,
                Sha256 = policy?.Sha256,
                LatestVersion = policy?.LatestVersion,
                DownloadPageUrl = policy?.DownloadPageUrl,
            };
        }

        // The policy's value wins over the cached one. With neither present, the version check is
        // skipped.
        var minVersion = policy?.MinVersion ?? cachedMinVersion;
        if (!string.IsNullOrWhiteSpace(minVersion) && CompareVersions(clientVersion, minVersion) < 0)
        {
            // Redownload is offered only when both a URL and a hash are present. Otherwise the
            // client is told to exit.
            var hasPayload = policy is not null
                             && !string.IsNullOrWhiteSpace(policy.DownloadUrl)
                             && !string.IsNullOrWhiteSpace(policy.Sha256);
            return new GateDecision
            {
                Allow = false,
                Reason = GateReason.VersionTooOld,
                Action = hasPayload ? GateAction.Redownload : GateAction.Exit,
                Title = "Yeni Sürüm Gerekli",
                Message = policy is not null && !string.IsNullOrWhiteSpace(policy.Message)
                    ? policy.Message
                    : $"Bu sürüm ({clientVersion}) artık desteklenmiyor. Minimum {minVersion} olmalı.",
                DownloadUrl = policy?.DownloadUrl,
                Sha256 = policy?.Sha256,
                LatestVersion = policy?.LatestVersion ?? minVersion,
                DownloadPageUrl = policy?.DownloadPageUrl,
            };
        }

        return GateDecision.Ok();
    }

    public static int CompareVersions(string a, string b)
    {
        if (Version.TryParse(Normalize(a), out var va) && Version.TryParse(Normalize(b), out var vb))
        {
            return va.CompareTo(vb);
        }
        // This is reached when either normalized string fails Version parsing, for example with a
        // negative part, and falls back to a plain ordinal comparison.
        return string.CompareOrdinal(a ?? string.Empty, b ?? string.Empty);
    }

    private static string Normalize(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return "0.0.0.0";
        var parts = v.Trim().Split('.');
        string Get(int i)
        {
            // Missing parts become "0" and non-numeric parts also become "0", so "1.x.3"
            // normalizes to 1.0.3.0.
            if (i >= parts.Length) return "0";
            if (!int.TryParse(parts[i].Trim(), out _)) return "0";
            return parts[i].Trim();
        }
        return $"{Get(0)}.{Get(1)}.{Get(2)}.{Get(3)}";
    }
}

/// <summary>
/// Sunucu politikası (JSON şeması).
///
/// license_expires_at yoksa önbellekteki tarihe / ilk-kurulum sınırına düşülür.
/// </summary>
public sealed class RemoteGatePolicy
{
    [System.Text.Json.Serialization.JsonPropertyName("enabled")]
    public bool? Enabled { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("min_version")]
    public string? MinVersion { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("latest_version")]
    public string? LatestVersion { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("download_url")]
    public string? DownloadUrl { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("download_page_url")]
    public string? DownloadPageUrl { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("license_expires_at")]
    public DateTimeOffset? LicenseExpiresAt { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string? Message { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("announcement")]
    public string? Announcement { get; set; }
}

/// <summary>
/// Gate'in karar sonucu.
/// </summary>
public sealed class GateDecision
{
    /// <summary>Uygulama çalışabilir. Bu bayrak false ise yapılacak iş Action alanındadır.</summary>
    public required bool Allow { get; init; }
    public GateReason Reason { get; init; } = GateReason.Ok;
    /// <summary>
    /// Ok carries None. Each blocking decision sets Exit or Redownload.
    /// </summary>
    public GateAction Action { get; init; } = GateAction.None;
    public string Title { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string? DownloadUrl { get; init; }
    public string? Sha256 { get; init; }
    public string? LatestVersion { get; init; }
    public string? DownloadPageUrl { get; init; }

    /// <summary>
    /// Ok leaves Title, Message and every URL field empty, because only a blocking decision fills
    /// them in.
    /// </summary>
    public static GateDecision Ok() => new() { Allow = true, Reason = GateReason.Ok, Action = GateAction.None };
}
