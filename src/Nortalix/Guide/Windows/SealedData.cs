using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Nortalix.Guide.Windows;

/// <summary>Reads the sealed resources embedded in the assembly.</summary>
internal static class SealedData
{
    /// <summary>The decrypted, decompressed contents. Disposable.</summary>
    public static MemoryStream Open(string name)
    {
        string resource = Path.GetFileNameWithoutExtension(name) + ".sealed";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"Missing embedded resource {resource}.");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        byte[] bytes = copy.ToArray();

        if (bytes.Length < 4 + 16 + 32 + 16 || bytes[0] != 'C' || bytes[1] != 'R' || bytes[2] != 'S' || bytes[3] != '1')
        {
            throw new InvalidDataException($"{resource} is not a sealed data file.");
        }

        // The two halves of the embedded key, joined here and erased in the finally below.
        var key = new byte[64];
        try
        {
            for (int i = 0; i < key.Length; i++) key[i] = (byte)(PartA[i] ^ PartB[i]);
            ReadOnlySpan<byte> iv = bytes.AsSpan(4, 16);
            ReadOnlySpan<byte> tag = bytes.AsSpan(20, 32);
            ReadOnlySpan<byte> ciphertext = bytes.AsSpan(52);

            Span<byte> expected = stackalloc byte[32];
            using (var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, key.AsSpan(32, 32)))
            {
                hmac.AppendData(bytes, 0, 20);
                hmac.AppendData(ciphertext);
                hmac.GetHashAndReset(expected);
            }
            if (!CryptographicOperations.FixedTimeEquals(expected, tag))
            {
                throw new InvalidDataException($"{resource} has been changed or damaged.");
            }

            using var aes = Aes.Create();
            aes.Key = key[..32];
            byte[] compressed = aes.DecryptCbc(ciphertext, iv, PaddingMode.PKCS7);

            var plain = new MemoryStream();
            using (var gz = new System.IO.Compression.GZipStream(new MemoryStream(compressed), System.IO.Compression.CompressionMode.Decompress))
            {
                gz.CopyTo(plain);
            }
            plain.Position = 0;
            return plain;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    // Two halves of the same 64-byte key.
    private static readonly byte[] PartA = new byte[64]; // placeholder
    private static readonly byte[] PartB = new byte[64]; // placeholder
}
