/*
 * Builds and checks short activation codes. Each code packs two bytes of day count and two bytes
 * of nonce, then the first six bytes of an HMAC-SHA256 over those four bytes keyed with the
 * secret. The ten bytes are Base32-encoded with an alphabet that has no I, L, O or U. TryValidate
 * reverses Generate and recomputes the MAC from the decoded head, so both sides need the same
 * secret string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TeamPing.Core.Licensing;

/// <summary>
/// Gün sayısı + secret ile Crockford Base32 lisans kodu üretir ve doğrular.
/// </summary>
public static class LicenseCodes
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public const string Prefix = "TPL";

    public static string Generate(int days, string secret, ushort nonce)
    {
        if (days <= 0 || days > 65535) throw new ArgumentOutOfRangeException(nameof(days));
        // The values are packed big-endian: 300 days becomes 0x01, 0x2C. The nonce is signed along
        // with the days, so codes for the same day count can differ.
        var head = new[] { (byte)(days >> 8), (byte)(days & 0xFF), (byte)(nonce >> 8), (byte)(nonce & 0xFF) };
        var mac = Hmac6(head, secret);
        var raw = new byte[10];
        Buffer.BlockCopy(head, 0, raw, 0, 4);
        Buffer.BlockCopy(mac, 0, raw, 4, 6);
        var body = Base32Encode(raw);
        // Ten bytes are 80 bits, which is exactly sixteen 5-bit characters, split into four groups
        // after the prefix: TPL-XXXX-XXXX-XXXX-XXXX.
        return $"{Prefix}-{body[..4]}-{body.Substring(4, 4)}-{body.Substring(8, 4)}-{body.Substring(12, 4)}";
    }

    /// <summary>
    /// 16 haneli gövde; başında önek varsa atılır. İmza secret ile doğrulanır.
    /// </summary>
    public static bool TryValidate(string code, string secret, out int days)
    {
        days = 0;
        if (string.IsNullOrWhiteSpace(code)) return false;

        // Normalize: büyük harf, tire ve boşluk temizliği.
        var s = code.Trim().ToUpperInvariant().Replace("-", string.Empty).Replace(" ", string.Empty);
        // The prefix is optional on input and is only stripped when it is at the start, after the
        // dashes and spaces are removed.
        if (s.StartsWith(Prefix)) s = s[Prefix.Length..];

        // Only sixteen characters decode to the ten bytes that the layout needs. A character
        // outside the alphabet makes decoding fail.
        if (s.Length != 16) return false;
        if (!TryBase32Decode(s, out var raw) || raw.Length != 10) return false;

        var head = new byte[4];
        Buffer.BlockCopy(raw, 0, head, 0, 4);
        var mac = Hmac6(head, secret);
        for (var i = 0; i < 6; i++)
        {
            if (raw[4 + i] != mac[i]) return false;
        }

        // A zero day count is rejected even with a matching MAC, which matches Generate's lower
        // bound.
        days = (head[0] << 8) | head[1];
        return days > 0;
    }

    private static byte[] Hmac6(byte[] payload, string secret)
    {
        // The key is the UTF-8 bytes of the secret, and only the first six bytes of the 32-byte
        // hash are kept.
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var full = h.ComputeHash(payload);
        var r = new byte[6];
        Buffer.BlockCopy(full, 0, r, 0, 6);
        return r;
    }

    private static string Base32Encode(byte[] data)
    {
        var sb = new StringBuilder();
        var buffer = 0;
        var bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                sb.Append(Alphabet[(buffer >> bits) & 31]);
            }
        }
        // Pads any leftover bits on the right. With ten input bytes no bits are left over, so
        // Generate never reaches this.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    private static bool TryBase32Decode(string s, out byte[] data)
    {
        data = Array.Empty<byte>();
        var outBytes = new System.Collections.Generic.List<byte>();
        var buffer = 0;
        var bits = 0;
        foreach (var c in s)
        {
            var v = Alphabet.IndexOf(c);
            if (v < 0) return false;
            buffer = (buffer << 5) | v;
            bits += 5;
            // Each character adds five bits, and a byte is emitted once eight are buffered.
            // Trailing bits under eight are dropped.
            if (bits >= 8)
            {
                bits -= 8;
                outBytes.Add((byte)((buffer >> bits) & 0xFF));
            }
        }
        data = outBytes.ToArray();
        return true;
    }
}
