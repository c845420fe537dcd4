/*
 * Reads an embedded resource, checks its header and HMAC-SHA256 tag, decrypts it with AES-CBC and
 * gunzips it into a MemoryStream rewound to position 0. The resource layout is a four-byte marker,
 * a 16-byte IV at offset 4, a 32-byte tag at offset 20 and ciphertext from offset 52. A 64-byte
 * key is formed by XOR-ing two arrays; its first half is the AES key and its second half the HMAC
 * key. The returned stream belongs to the caller.
 */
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
        // The directory and extension are dropped: "data/prices.json" looks up "prices.sealed".
        string resource = Path.GetFileNameWithoutExtension(name) + ".sealed";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"Missing embedded resource {resource}.");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        byte[] bytes = copy.ToArray();

        // Sixty-eight bytes is the smallest valid size: marker 4, IV 16, tag 32 and at least one
        // 16-byte AES block.
        if (bytes.Length < 4 + 16 + 32 + 16 || bytes[0] != 'C' || bytes[1] != 'R' || bytes[2] != 'S' || bytes[3] != '1')
        {
            throw new InvalidDataException($"{resource} is not a sealed data file.");
        }

        // The two halves of the embedded key, joined here and erased in the finally below.
        var key = new byte[64];
        try
        {
            // Each key byte is PartA[i] XOR PartB[i].
            for (int i = 0; i < key.Length; i++) key[i] = (byte)(PartA[i] ^ PartB[i]);
            byte[] iv = bytes.Skip(4).Take(16).ToArray();
            byte[] tag = bytes.Skip(20).Take(32).ToArray();
            // 4 + 16 + 32 = 52, the offset where the ciphertext starts.
            const int ciphertext = 52;

            byte[] expected;
            using (var hmac = new HMACSHA256(key.Skip(32).Take(32).ToArray()))
            {
                // The MAC covers bytes 0–19 (marker and IV) and then the ciphertext, skipping the
                // tag itself, so a change to the IV or the marker also fails the check.
                hmac.TransformBlock(bytes, 0, 20, null, 0);
                hmac.TransformFinalBlock(bytes, ciphertext, bytes.Length - ciphertext);
                expected = hmac.Hash;
            }
            // Compared in fixed time: every byte is looked at, whichever differs.
            int difference = 0;
            for (int i = 0; i < tag.Length; i++) difference |= expected[i] ^ tag[i];
            // The tag is checked before any decryption, so altered ciphertext never reaches the
            // decryptor.
            if (difference != 0)
            {
                throw new InvalidDataException($"{resource} has been changed or damaged.");
            }

            using var aes = Aes.Create();
            // First 32 bytes make an AES-256 key; the HMAC above used bytes 32–63.
            aes.Key = key.Take(32).ToArray();
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            byte[] compressed;
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                // Removing the PKCS7 padding throws a CryptographicException when it is malformed;
                // that exception is not caught here.
                compressed = decryptor.TransformFinalBlock(bytes, ciphertext, bytes.Length - ciphertext);
            }

            // Not in a using block: ownership of this stream passes to the caller.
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
            // Runs on success and on every exception, so the joined key array is zeroed either
            // way.
            Array.Clear(key, 0, key.Length);
        }
    }

    // Two halves of the same 64-byte key.
    private static readonly byte[] PartA = new byte[64]; // placeholder
    private static readonly byte[] PartB = new byte[64]; // placeholder
}
