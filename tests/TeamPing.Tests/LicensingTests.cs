/*
 * Tests three licensing parts. LicenseService signs and checks keys against a generated key pair,
 * and LicenseCodes makes short day codes. RemoteGateEvaluator combines a remote policy, a cached
 * expiry and minimum version, and a personal expiry into an allow, exit or redownload decision.
 * Every check measures against the fixed Now, so the expiry arithmetic does not depend on the real
 * clock. The last test pins the snake_case JSON of the gate types.
 */
using System.Text.Json;
using TeamPing.Core.Licensing;

namespace TeamPing.Tests;

public class LicensingTests
{
    /// <summary>
    /// One key pair is generated per test run and shared by every test through this static field.
    /// </summary>
    private static readonly (string Private, string Public) Keys = LicenseService.GenerateKeyPair();
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Signed licences run 30 days from Now and are bound to a machine only when machineId is
    /// given.
    /// </summary>
    private static string SignedKey(string? machineId = null) => LicenseService.Sign(new License
    {
        LicenseId = "L-1", IssuedTo = "Team A", Edition = LicenseEdition.Pro,
        IssuedAt = Now, ExpiresAt = Now.AddDays(30), MachineId = machineId
    }, Keys.Private);

    [Fact]
    public void Validate_AcceptsOwnSignedLicence()
    {
        var r = LicenseService.Validate(SignedKey(), Keys.Public, Now.AddDays(1));
        Assert.True(r.IsValid);
        Assert.Equal("Team A", r.License!.IssuedTo);
        Assert.Equal(LicenseEdition.Pro, r.Edition);
    }

    [Fact]
    public void Validate_RejectsByDateAndMachine()
    {
        var key = SignedKey("PC-1");
        Assert.Contains("süresi doldu", LicenseService.Validate(key, Keys.Public, Now.AddDays(31)).Reason);
        // Six minutes before IssuedAt is rejected but four minutes before is accepted, so Validate
        // tolerates a clock skew of between four and six minutes.
        Assert.Equal("Lisans henüz geçerli değil.", LicenseService.Validate(key, Keys.Public, Now.AddMinutes(-6)).Reason);
        Assert.True(LicenseService.Validate(key, Keys.Public, Now.AddMinutes(-4)).IsValid);
        Assert.Equal("Lisans bu makineye ait değil.", LicenseService.Validate(key, Keys.Public, Now, "PC-2").Reason);
        // PC-1 and pc-1 match, so the machine comparison ignores case.
        Assert.True(LicenseService.Validate(key, Keys.Public, Now, "pc-1").IsValid);
    }

    [Fact]
    public void Validate_RejectsTamperedOrForeignKeys()
    {
        // A key is a payload and a signature joined by a dot. Only the payload is rewritten here,
        // so the old signature no longer matches it.
        var parts = SignedKey().Split('.');
        var payload = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Pad(parts[0])));
        // Re-encodes as base64url: the padding is dropped, '+' becomes '-' and '/' becomes '_'.
        var forged = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload.Replace("Team A", "Team B")))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal("İmza doğrulanamadı.", LicenseService.Validate(forged + "." + parts[1], Keys.Public, Now).Reason);
        // A genuine key checked against another pair's public key fails with the same reason as an
        // edited one.
        Assert.Equal("İmza doğrulanamadı.", LicenseService.Validate(SignedKey(), LicenseService.GenerateKeyPair().publicPem, Now).Reason);
        Assert.Equal("Public key okunamadı.", LicenseService.Validate(SignedKey(), "not a pem", Now).Reason);
    }

    /// <summary>
    /// Undoes base64url and pads to a multiple of four, so a 10-character string becomes 12
    /// characters ending in two '='.
    /// </summary>
    private static string Pad(string s) => s.Replace('-', '+').Replace('_', '/').PadRight((s.Length + 3) / 4 * 4, '=');

    [Fact]
    public void Validate_RejectsMalformedAndBlankInput()
    {
        // Three dot-separated parts fail the format check. Two parts whose text is not base64 fail
        // later, at parsing, so each stage reports its own reason.
        Assert.Equal("Lisans anahtarı formatı bozuk.", LicenseService.Validate("a.b.c", Keys.Public).Reason);
        Assert.Equal("Lisans anahtarı parse edilemedi.", LicenseService.Validate("abcde.%%", Keys.Public).Reason);
        Assert.Equal("Lisans anahtarı boş.", LicenseService.Validate(" ", Keys.Public).Reason);
        Assert.Equal("Genel anahtar gömülü değil.", LicenseService.Validate(SignedKey(), "").Reason);
        // Signing needs a non-blank private key and a non-null licence, and it throws instead of
        // returning a reason.
        Assert.Throws<ArgumentException>(() => LicenseService.Sign(new License(), " "));
        Assert.Throws<ArgumentNullException>(() => LicenseService.Sign(null!, Keys.Private));
    }

    [Fact]
    public void LicenseCodes_RoundTripDays()
    {
        var code = LicenseCodes.Generate(300, "s3cret", 1);
        // TPL followed by four dash-separated groups of four characters, drawn from an alphabet
        // without I, L, O and U.
        Assert.Matches("^TPL(-[0-9A-HJKMNP-TV-Z]{4}){4}$", code);
        Assert.True(LicenseCodes.TryValidate(code, "s3cret", out var days));
        Assert.Equal(300, days);
    }

    [Fact]
    public void LicenseCodes_NormalisesInput()
    {
        var code = LicenseCodes.Generate(7, "s3cret", 42);
        // Leading spaces, lower case and spaces in place of dashes are all accepted, and the TPL-
        // prefix is optional.
        Assert.True(LicenseCodes.TryValidate(" " + code.ToLowerInvariant().Replace("-", " "), "s3cret", out var days));
        Assert.Equal(7, days);
        Assert.True(LicenseCodes.TryValidate(code[4..], "s3cret", out _));
    }

    [Fact]
    public void LicenseCodes_RejectsBadCodes()
    {
        var code = LicenseCodes.Generate(7, "s3cret", 42);
        Assert.False(LicenseCodes.TryValidate(code, "other", out _));
        // Switches the last character to whichever of '0' and '1' differs from it, so the edited
        // code is always different.
        var last = code[^1] == '0' ? '1' : '0';
        Assert.False(LicenseCodes.TryValidate(code[..^1] + last, "s3cret", out _));
        Assert.False(LicenseCodes.TryValidate(code[..^1], "s3cret", out _));
        // U lies outside the code alphabet, so the code is rejected even at the right length.
        Assert.False(LicenseCodes.TryValidate(code[..^1] + "U", "s3cret", out _));
        Assert.False(LicenseCodes.TryValidate("", "s3cret", out _));
        // Day counts of 0 and 65536 are out of range and throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => LicenseCodes.Generate(0, "s", 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => LicenseCodes.Generate(65536, "s", 0));
    }

    /// <summary>
    /// Wraps Evaluate with Now as its fifth argument and the test's own time as the sixth. With no
    /// policy and enforcement off, 30 days after Now is allowed and 31 days reports Expired.
    /// </summary>
    private static GateDecision Gate(RemoteGatePolicy? policy, DateTimeOffset now, string version = "2.0.0",
        DateTimeOffset? cached = null, string? cachedMin = null, bool enforce = GateConfig.EnforceLicense,
        DateTimeOffset? personal = null) =>
        RemoteGateEvaluator.Evaluate(version, policy, cached, cachedMin, Now, now,
            enforceLicense: enforce, personalExpiresAt: personal);

    [Fact]
    public void Evaluate_AllowsLicensedCurrentVersion()
    {
        var policy = new RemoteGatePolicy { Enabled = true, MinVersion = "1.5", LicenseExpiresAt = Now.AddDays(10) };
        var d = Gate(policy, Now.AddDays(1));
        Assert.True(d.Allow);
        Assert.Equal(GateReason.Ok, d.Reason);
        Assert.Equal(GateAction.None, d.Action);
    }

    [Fact]
    public void Evaluate_DisabledAndUnverified()
    {
        var disabled = Gate(new RemoteGatePolicy { Enabled = false, Message = "down" }, Now);
        Assert.Equal((false, GateReason.Disabled, GateAction.Exit, "down"), (disabled.Allow, disabled.Reason, disabled.Action, disabled.Message));

        // A policy with nothing set gives Unverified and asks for a redownload under the default
        // enforcement setting.
        var unverified = Gate(new RemoteGatePolicy(), Now);
        Assert.Equal((false, GateReason.Unverified, GateAction.Redownload), (unverified.Allow, unverified.Reason, unverified.Action));

        Assert.True(Gate(null, Now.AddDays(30), enforce: false).Allow);
        Assert.Equal(GateReason.Expired, Gate(null, Now.AddDays(31), enforce: false).Reason);
    }

    [Fact]
    public void Evaluate_ExpiryAndPersonalExtension()
    {
        var policy = new RemoteGatePolicy { LicenseExpiresAt = Now.AddDays(10), DownloadUrl = "u" };
        // The expiry moment itself is still allowed, so the limit is inclusive.
        Assert.True(Gate(policy, Now.AddDays(10)).Allow);
        var expired = Gate(policy, Now.AddDays(11));
        Assert.Equal((GateReason.Expired, GateAction.Redownload, "u"), (expired.Reason, expired.Action, expired.DownloadUrl));

        // A later personal expiry lets the app run past the policy expiry, and an earlier one does
        // not cut the policy's term short.
        Assert.True(Gate(policy, Now.AddDays(11), personal: Now.AddDays(20)).Allow);
        Assert.True(Gate(policy, Now.AddDays(5), personal: Now.AddDays(1)).Allow);
        Assert.True(Gate(null, Now.AddDays(5), personal: Now.AddDays(6)).Allow);
        Assert.True(Gate(null, Now.AddDays(5), cached: Now.AddDays(6)).Allow);
    }

    [Fact]
    public void Evaluate_VersionTooOld()
    {
        var expires = Now.AddDays(10);
        // With Sha256 present the action is Redownload. The same policy without it ends in Exit
        // and reports MinVersion as LatestVersion.
        var withPayload = Gate(new RemoteGatePolicy { LicenseExpiresAt = expires, MinVersion = "2.1", DownloadUrl = "u", Sha256 = "h" }, Now);
        Assert.Equal((false, GateReason.VersionTooOld, GateAction.Redownload), (withPayload.Allow, withPayload.Reason, withPayload.Action));

        var bare = Gate(new RemoteGatePolicy { LicenseExpiresAt = expires, MinVersion = "2.1", DownloadUrl = "u" }, Now);
        Assert.Equal((GateAction.Exit, "2.1"), (bare.Action, bare.LatestVersion));

        // Without a policy the cached minimum applies. Once a policy is present, its MinVersion
        // wins even when lower or empty, and an empty one sets no minimum.
        Assert.Equal(GateReason.VersionTooOld, Gate(null, Now, cached: expires, cachedMin: "3.0").Reason);
        Assert.True(Gate(new RemoteGatePolicy { LicenseExpiresAt = expires, MinVersion = "1.0" }, Now, cachedMin: "3.0").Allow);
        Assert.True(Gate(new RemoteGatePolicy { LicenseExpiresAt = expires, MinVersion = "" }, Now, cachedMin: "3.0").Allow);
    }

    [Fact]
    public void ComputeEffectiveNow_GuardsTheClock()
    {
        DateTimeOffset floor = Now.AddYears(-1), ceiling = Now.AddYears(1), maxSeen = Now;
        // When the second argument is given it is returned, even though it lies three days before
        // maxSeen.
        Assert.Equal(Now.AddDays(-3), RemoteGateEvaluator.ComputeEffectiveNow(Now, Now.AddDays(-3), maxSeen, floor, ceiling));
        // A local time past the ceiling or before maxSeen falls back to maxSeen, while a later
        // time inside the bounds is used as it is.
        Assert.Equal(maxSeen, RemoteGateEvaluator.ComputeEffectiveNow(Now.AddYears(5), null, maxSeen, floor, ceiling));
        Assert.Equal(maxSeen, RemoteGateEvaluator.ComputeEffectiveNow(Now.AddDays(-1), null, maxSeen, floor, ceiling));
        Assert.Equal(Now.AddDays(1), RemoteGateEvaluator.ComputeEffectiveNow(Now.AddDays(1), null, maxSeen, floor, ceiling));
        Assert.Equal(floor, RemoteGateEvaluator.Clamp(Now.AddYears(-2), floor, ceiling));
    }

    [Fact]
    public void Versions_CompareAndValidate()
    {
        // Parts compare as numbers, so 1.10 is newer than 1.9, and missing trailing parts count as
        // zero.
        Assert.True(RemoteGateEvaluator.CompareVersions("1.10", "1.9") > 0);
        Assert.Equal(0, RemoteGateEvaluator.CompareVersions("1.2", "1.2.0.0"));
        // Valid versions have one to four non-negative numeric parts, with no empty part.
        Assert.True(RemoteGateEvaluator.IsValidVersion("2"));
        Assert.True(RemoteGateEvaluator.IsValidVersion("1.2.3.4"));
        Assert.False(RemoteGateEvaluator.IsValidVersion("1..2"));
        Assert.False(RemoteGateEvaluator.IsValidVersion("1.-2"));
        Assert.False(RemoteGateEvaluator.IsValidVersion(" "));
    }

    [Fact]
    public void IsValidVersion_RejectsMoreThanFourParts()
    {
        Assert.False(RemoteGateEvaluator.IsValidVersion("1.2.3.4.5"));
    }

    [Fact]
    public void GateJson_UsesSnakeCaseNames()
    {
        // Dates are read with their offset, and field names use snake_case, such as
        // download_page_url.
        var policy = JsonSerializer.Deserialize<RemoteGatePolicy>(
            "{\"enabled\":false,\"min_version\":\"1.2\",\"license_expires_at\":\"2026-07-01T00:00:00+00:00\",\"download_page_url\":\"p\"}")!;
        Assert.Equal((false, "1.2", "p"), (policy.Enabled, policy.MinVersion, policy.DownloadPageUrl));
        Assert.Equal(new DateTimeOffset(2026, 7, 1, 0, 0, 0, TimeSpan.Zero), policy.LicenseExpiresAt);

        // Cache state must survive serializing and deserializing with all four fields intact.
        var state = new GateCacheState { FirstRunUtc = Now, MaxSeenUtc = Now.AddDays(2), PersonalExpiresAt = Now.AddDays(9), RedeemedCode = "TPL" };
        var json = JsonSerializer.Serialize(state);
        Assert.Contains("\"max_seen_utc\"", json);
        Assert.Contains("\"personal_expires_at\"", json);
        var back = JsonSerializer.Deserialize<GateCacheState>(json)!;
        Assert.Equal((state.FirstRunUtc, state.MaxSeenUtc, state.PersonalExpiresAt, state.RedeemedCode),
            (back.FirstRunUtc, back.MaxSeenUtc, back.PersonalExpiresAt, back.RedeemedCode));
    }
}
