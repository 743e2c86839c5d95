using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CalviRa.Licensing;

/// <summary>
/// Creates and verifies CalviRa license keys (CMPC-…). Keys are signed with the
/// private half of a P-256 key pair and verified with the public half, so a key
/// can be checked offline.
/// </summary>
public static class LicenseCodec
{
    public const string Prefix = "CMPC";

    // Binary layout of the key payload (12 bytes) plus a 64-byte P-256 signature.
    //   [0]    format version (1)
    //   [1]    product        (PC Optimizer or Data Recovery)
    //   [2]    tier
    //   [3]    max devices
    //   [4..5] issue date  — days since 2026-01-01
    //   [6..7] expiry date — days since 2026-01-01, 0 = never expires
    //   [8..11] serial number
    private const byte FormatVersion = 1;
    private const int PayloadLength = 12;
    private const int SignatureLength = 64;

    private static readonly DateOnly Epoch = new(2026, 1, 1);

    // Crockford base32: no I, L, O or U so keys are unambiguous when typed.
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Public half of the key pair used to verify license keys.
    /// </summary>
    public static string VerificationKeyPem { get; set; } = PublicKeyPem;

    public const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhiPks3W7Cc2g/ZsGXXR2Jz30P0+3
        Xyov+wgccZs42zt8PovQ/zjYm1EzLwuYxg9bKmTERH3uD3qx6OBTidUOQQ==
        -----END PUBLIC KEY-----
        """;

    /// <summary>Encodes and signs a license.</summary>
    public static string Encode(LicenseInfo info, ECDsa privateKey)
    {
        byte[] payload = new byte[PayloadLength];
        payload[0] = FormatVersion;
        payload[1] = (byte)info.Product;
        payload[2] = info.Tier;
        payload[3] = info.MaxDevices;
        // Dates must lie from Epoch to 65535 days after it, because the ushort cast does not check
        // the range. An expiry of exactly Epoch would encode as 0 and read back as never expiring.
        WriteUInt16(payload, 4, (ushort)(info.Issued.DayNumber - Epoch.DayNumber));
        WriteUInt16(payload, 6, (ushort)(info.Expires is { } exp ? exp.DayNumber - Epoch.DayNumber : 0));
        WriteUInt32(payload, 8, info.Serial);

        // With .NET's default signature format, a P-256 signature is r||s, 32 bytes each, which
        // matches SignatureLength.
        byte[] signature = privateKey.SignData(payload, HashAlgorithmName.SHA256);
        byte[] body = payload.Concat(signature).ToArray();
        string encoded = ToBase32(body);

        StringBuilder sb = new(Prefix);
        // Dashes every five characters only aid reading. Normalize strips them, so grouping never
        // affects decoding. A 76-byte body gives 122 characters: 24 groups of five plus one of
        // two.
        for (int i = 0; i < encoded.Length; i += 5)
        {
            sb.Append('-').Append(encoded, i, Math.Min(5, encoded.Length - i));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Verifies a license key against the public key. Returns false with a human
    /// readable reason when the key is malformed or tampered with.
    /// </summary>
    public static bool TryDecode(string key, out LicenseInfo info, out string error,
        string? publicKeyPem = null)
    {
        info = null!;
        string normalized = Normalize(key);
        if (!normalized.StartsWith(Prefix, StringComparison.Ordinal))
        {
            error = "License keys start with CMPC-. Copy the full key from your CalviRa account.";
            return false;
        }

        byte[]? body = FromBase32(normalized[Prefix.Length..]);
        // Trailing bytes beyond payload plus signature are ignored. The version byte is checked
        // before the signature, so an unknown format gets the "mistyped" message.
        if (body is null || body.Length < PayloadLength + SignatureLength || body[0] != FormatVersion)
        {
            error = "That license key is incomplete or mistyped.";
            return false;
        }

        byte[] payload = body[..PayloadLength];
        byte[] signature = body[PayloadLength..(PayloadLength + SignatureLength)];

        using ECDsa publicKey = ECDsa.Create();
        // The explicit argument takes precedence over the settable VerificationKeyPem.
        publicKey.ImportFromPem(publicKeyPem ?? VerificationKeyPem);
        if (!publicKey.VerifyData(payload, signature, HashAlgorithmName.SHA256))
        {
            error = "That license key is not valid.";
            return false;
        }

        ushort expiryDays = ReadUInt16(payload, 6);
        info = new LicenseInfo(
            (LicenseProduct)payload[1],
            payload[2],
            payload[3],
            Epoch.AddDays(ReadUInt16(payload, 4)),
            expiryDays == 0 ? null : Epoch.AddDays(expiryDays),
            ReadUInt32(payload, 8));
        // Only reached after the signature matches, so every field below comes from a signed
        // payload.
        error = "";
        return true;
    }

    /// <summary>Same, but also rejects keys for another product or an expired date.</summary>
    public static bool TryValidate(string key, LicenseProduct product, out LicenseInfo info, out string error,
        string? publicKeyPem = null)
    {
        if (!TryDecode(key, out info, out error, publicKeyPem))
        {
            return false;
        }
        if (info.Product != product)
        {
            error = $"This key is for CalviRa {Describe(info.Product)}, not {Describe(product)}.";
            // A key for the wrong product returns no info. An expired key below still returns its
            // info, so callers can show the dates.
            info = null!;
            return false;
        }
        if (info.IsExpired(DateOnly.FromDateTime(DateTime.UtcNow)))
        {
            error = $"This license expired on {info.Expires:d}. Renew at calvira.example/my-account.";
            return false;
        }
        return true;
    }

    public static string Describe(LicenseProduct product) =>
        product == LicenseProduct.PcOptimizer ? "PC Optimizer" : "Data Recovery";

    public static string Normalize(string key)
    {
        StringBuilder sb = new();
        // Prefix letters C, M and P are unaffected by the confusable mapping, so "cmpc-" typed in
        // lowercase still matches.
        foreach (char c in (key ?? "").ToUpperInvariant())
        {
            if (char.IsAsciiLetterOrDigit(c))
            {
                // People transpose confusable characters when typing keys by hand.
                sb.Append(c switch { 'I' or 'L' => '1', 'O' => '0', _ => c });
            }
        }
        return sb.ToString();
    }

    private static string ToBase32(byte[] data)
    {
        StringBuilder sb = new();
        int buffer = 0;
        int bitsInBuffer = 0;
        foreach (byte b in data)
        {
            // The int buffer keeps shifting left and its high bits overflow, but only the low 5
            // bits are read after each shift, so the output is unaffected.
            buffer = (buffer << 8) | b;
            bitsInBuffer += 8;
            while (bitsInBuffer >= 5)
            {
                sb.Append(Alphabet[(buffer >> (bitsInBuffer - 5)) & 31]);
                bitsInBuffer -= 5;
            }
        }
        if (bitsInBuffer > 0)
        {
            // Leftover bits are zero-padded on the right. For 76 bytes (608 bits), 3 bits remain
            // and become one final character.
            sb.Append(Alphabet[(buffer << (5 - bitsInBuffer)) & 31]);
        }
        return sb.ToString();
    }

    private static byte[]? FromBase32(string text)
    {
        List<byte> bytes = new();
        int buffer = 0;
        int bitsInBuffer = 0;
        foreach (char c in text)
        {
            int value = Alphabet.IndexOf(c);
            if (value < 0)
            {
                return null;
            }
            buffer = (buffer << 5) | value;
            bitsInBuffer += 5;
            // At most one byte completes per character, since 5 bits are added each step. Leftover
            // bits under 8 are padding and are dropped. For 122 characters (610 bits), that yields
            // 76 bytes and drops 2 bits.
            if (bitsInBuffer >= 8)
            {
                bytes.Add((byte)(buffer >> (bitsInBuffer - 8)));
                bitsInBuffer -= 8;
            }
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// Multi-byte fields are big-endian. For example, 300 days is written as 0x01, 0x2C.
    /// </summary>
    private static void WriteUInt16(byte[] b, int o, ushort v) { b[o] = (byte)(v >> 8); b[o + 1] = (byte)v; }
    private static void WriteUInt32(byte[] b, int o, uint v) { WriteUInt16(b, o, (ushort)(v >> 16)); WriteUInt16(b, o + 2, (ushort)v); }
    private static ushort ReadUInt16(byte[] b, int o) => (ushort)((b[o] << 8) | b[o + 1]);
    private static uint ReadUInt32(byte[] b, int o) => ((uint)ReadUInt16(b, o) << 16) | ReadUInt16(b, o + 2);
}
