/*
 * Issues and checks signed license keys. Sign serializes a License to compact JSON, signs the
 * UTF-8 bytes with RSA PKCS#1 v1.5 over SHA-256, and joins the base64url payload and signature
 * with a dot. Validate splits that key and verifies the signature over the exact payload bytes
 * before reading any JSON. It then checks expiry, issue time and the optional machine binding in
 * that order, returning the first failure as its reason. GenerateKeyPair produces a matching
 * private and public PEM pair.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TeamPing.Core.Licensing;

/// <summary>
/// Lisans oluşturma (imza) ve doğrulama (RS256 PKCS#1).
/// </summary>
public static class LicenseService
{
    // Canonical formatı için sabit JSON serileştirme.
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
    };

    /// <summary>
    /// Lisansı RSA-SHA256 ile imzalar.
    /// </summary>
    public static string Sign(License license, string privateKeyPem)
    {
        if (license is null) throw new ArgumentNullException(nameof(license));
        if (string.IsNullOrWhiteSpace(privateKeyPem))
            throw new ArgumentException("Özel anahtar gerekli.");

        // The signature covers these exact bytes, and Validate verifies them as received, so the
        // JSON is never rebuilt for checking.
        var payload = JsonSerializer.Serialize(license, JsonOpts);
        var payloadBytes = Encoding.UTF8.GetBytes(payload);

        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        var sig = rsa.SignData(payloadBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Produces payload.signature with no padding, which is why Validate expects exactly one
        // dot.
        return Base64Url(payloadBytes) + "." + Base64Url(sig);
    }

    /// <summary>
    /// Lisans anahtarını doğrular. Çevrimdışı tamamen çalışır (ağ gerekmez).
    /// </summary>
    public static LicenseValidationResult Validate(
        string licenseKey,
        string publicKeyPem,
        DateTimeOffset? now = null,
        string? currentMachineId = null)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return LicenseValidationResult.Invalid("Lisans anahtarı boş.");
        if (string.IsNullOrWhiteSpace(publicKeyPem))
            return LicenseValidationResult.Invalid("Genel anahtar gömülü değil.");

        // A key with no dot or with extra dots is rejected before any decoding.
        var parts = licenseKey.Split('.');
        if (parts.Length != 2)
            return LicenseValidationResult.Invalid("Lisans anahtarı formatı bozuk.");

        byte[] payloadBytes;
        byte[] sigBytes;
        try
        {
            payloadBytes = FromBase64Url(parts[0]);
            sigBytes = FromBase64Url(parts[1]);
        }
        catch
        {
            // Catches FromBase64Url failures, such as a segment whose length mod 4 is 1 or an
            // invalid character.
            return LicenseValidationResult.Invalid("Lisans anahtarı parse edilemedi.");
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            // Verification comes before deserialization, so unsigned content is never parsed.
            var verified = rsa.VerifyData(
                payloadBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!verified)
                return LicenseValidationResult.Invalid("İmza doğrulanamadı.");
        }
        catch
        {
            // This catch also covers a PEM that is missing or malformed, which makes ImportFromPem
            // throw.
            return LicenseValidationResult.Invalid("Public key okunamadı.");
        }

        License payload;
        try
        {
            payload = JsonSerializer.Deserialize<License>(Encoding.UTF8.GetString(payloadBytes), JsonOpts)!;
        }
        catch
        {
            return LicenseValidationResult.Invalid("Lisans içeriği bozuk.");
        }

        if (payload is null)
            return LicenseValidationResult.Invalid("Lisans içeriği okunamadı.");

        var today = now ?? DateTimeOffset.UtcNow;
        // Expiry is inclusive: a now equal to ExpiresAt still passes.
        if (today > payload.ExpiresAt)
            return LicenseValidationResult.Invalid($"Lisans süresi doldu ({payload.ExpiresAt:O}).");

        // Düzenlenme tarihinden (5 dk tolerans) önce doğrulanan lisans reddedilir.
        if (payload.IssuedAt != default && today < payload.IssuedAt.AddMinutes(-5))
            return LicenseValidationResult.Invalid("Lisans henüz geçerli değil.");

        // Makine kilidi (opsiyonel). MachineId dolu ise aktif makine bu id ile aynı olmalı.
        if (!string.IsNullOrEmpty(payload.MachineId) &&
            !string.IsNullOrEmpty(currentMachineId) &&
            !string.Equals(payload.MachineId, currentMachineId, StringComparison.OrdinalIgnoreCase))
        {
            return LicenseValidationResult.Invalid("Lisans bu makineye ait değil.");
        }

        return LicenseValidationResult.Valid(payload);
    }

    /// <summary>
    /// Tek seferlik RSA anahtar çifti (PEM) üretir.
    /// </summary>
    public static (string privatePem, string publicPem) GenerateKeyPair(int keySize = 2048)
    {
        // The private key is exported as PKCS#8 and the public key as SubjectPublicKeyInfo, the
        // PEM forms that ImportFromPem reads back.
        using var rsa = RSA.Create(keySize);
        var priv = rsa.ExportPkcs8PrivateKeyPem();
        var pub = rsa.ExportSubjectPublicKeyInfoPem();
        return (priv, pub);
    }

    private static string Base64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s)
    {
        var padded = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that Base64Url trimmed: 2 leftover characters need "==" and 3 need
        // "=". A remainder of 1 is left as is, and Convert then throws.
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
        }
        return Convert.FromBase64String(padded);
    }
}
