/*
 * Reads a framed payload from a stream into memory, optionally DES-decrypting and
 * deflate-unpacking its body. When the frame carries no key of its own, it also checks an RSA
 * SHA-1 signature over the result, using the executing assembly's public key.
 * DecryptVerifiedStream runs the flow: it unmasks a header, reads flags and key bytes from it,
 * picks one of four copy paths, then verifies. ReadRsaParameters, MatchesAt and CopySegment turn
 * key bytes into RSAParameters, checked against the patterns set in the static constructor.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

[global::System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false, Feature = "dead code")]
class EncryptedPayloadReader
{
    /// <summary>
    /// Four-byte patterns that ReadRsaParameters expects at a fixed offset, 20 for the public form
    /// and 8 for the private one.
    /// </summary>
    private static byte[] PublicKeyBlobMagic;
    private static byte[] PrivateKeyBlobMagic;

    static EncryptedPayloadReader()
    {
        PublicKeyBlobMagic = new byte[4];
        PrivateKeyBlobMagic = new byte[4];
        PublicKeyBlobMagic[0] = PrivateKeyBlobMagic[0] = 82;
        PublicKeyBlobMagic[1] = PrivateKeyBlobMagic[1] = 83;
        PublicKeyBlobMagic[2] = PrivateKeyBlobMagic[2] = 65;
        PublicKeyBlobMagic[3] = 49;
        PrivateKeyBlobMagic[3] = 50;
    }

    public static MemoryStream DecryptVerifiedStream(Stream input)
    {
        BinaryReader reader = new BinaryReader(input);
        DESCryptoServiceProvider des = new DESCryptoServiceProvider();
        // The frame is a UInt16 header length, the header, a 4-byte mask, then a body that runs to
        // the end of input.
        int headerLength = reader.ReadUInt16();
        byte[] header = new byte[headerLength];
        reader.Read(header, 0, headerLength);
        byte[] mask = new byte[4];
        reader.Read(mask, 0, 4);
        // Each header byte is XORed with mask[i % 4], so byte 5 uses mask[1] and byte 8 uses
        // mask[0].
        for (int i = 0; i < headerLength; i++)
        {
            header[i] = (byte)(header[i] ^ mask[i % 4]);
        }

        BinaryReader headerReader = new BinaryReader(new MemoryStream(header, false));
        headerReader.ReadString();
        bool encrypted = headerReader.ReadBoolean();
        bool packed = headerReader.ReadBoolean();
        int signatureLength = headerReader.ReadInt32();
        byte[] signature = new byte[signatureLength];
        headerReader.Read(signature, 0, signatureLength);
        bool keyIncluded = headerReader.ReadBoolean();
        // A single byte, so the key buffer holds 0 to 255 bytes.
        int keyLength = headerReader.ReadByte();
        byte[] key = new byte[keyLength];
        RSACryptoServiceProvider rsa = null;

        // rsa is set only on this path, so only frames without an included key are
        // signature-checked.
        if (!keyIncluded)
        {
            byte[] publicKey = Assembly.GetExecutingAssembly().GetName().GetPublicKey();
            if (publicKey == null || publicKey.Length != 160)
                throw new InvalidOperationException();
            // Takes keyLength bytes from offset 12 of the 160-byte key, so keyLength must not
            // exceed 148.
            Buffer.BlockCopy(publicKey, 12, key, 0, keyLength);
            key[5] |= 128;
            rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(ReadRsaParameters(publicKey));
        }

        if (encrypted)
        {
            if (keyIncluded)
                headerReader.Read(key, 0, keyLength);
            int ivLength = headerReader.ReadByte();
            byte[] iv = new byte[ivLength];
            headerReader.Read(iv, 0, ivLength);
            des.IV = iv;
            des.Key = key;
        }

        MemoryStream output = new MemoryStream();
        if (encrypted)
        {
            // The body is whatever remains in input after the mask.
            using (CryptoStream decryptor = new CryptoStream(reader.BaseStream, des.CreateDecryptor(), CryptoStreamMode.Read))
            {
                if (packed)
                    Inflate(decryptor, output);
                else
                    CopyStream(decryptor, output);
            }
        }
        else
        {
            if (packed)
                Inflate(reader.BaseStream, output);
            else
                CopyStream(reader.BaseStream, output);
        }

        if (rsa != null)
        {
            // Writing left the position at the end, and ComputeHash reads from the current
            // position, so the stream is rewound first; the signature thus covers the decoded
            // output.
            output.Position = 0L;
            if (!VerifySignature(rsa, output, signature))
                throw new InvalidOperationException();
        }

        output.Position = 0L;
        return output;
    }

    // a packed payload is deflate data (the runtime's HuffmanTables are deflate's)
    private static void Inflate(Stream source, Stream destination)
    {
        // leaveOpen is true, so disposing the inflater does not close source.
        using (System.IO.Compression.DeflateStream inflater = new System.IO.Compression.DeflateStream(source, System.IO.Compression.CompressionMode.Decompress, true))
        {
            CopyStream(inflater, destination);
        }
    }

    private static byte[] CopySegment(byte[] source, int offset, int count)
    {
        // Returns null instead of throwing when the range overruns, for example offset 140 with
        // count 128 on a 160-byte array.
        if (source == null || source.Length < offset + count)
            return null;
        byte[] result = new byte[count];
        Array.Copy(source, offset, result, 0, count);
        return result;
    }

    private static void CopyStream(Stream source, Stream destination)
    {
        byte[] buffer = new byte[4096];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            destination.Write(buffer, 0, read);
        }
    }

    private static RSAParameters ReadRsaParameters(byte[] blob)
    {
        // Length 160 selects the public layout; any other length is read as private.
        bool isPublic = blob.Length == 160;
        if (isPublic)
        {
            if (!MatchesAt(blob, PublicKeyBlobMagic, 20))
                return default(RSAParameters);
        }
        else if (!MatchesAt(blob, PrivateKeyBlobMagic, 8))
        {
            return default(RSAParameters);
        }

        RSAParameters parameters = default(RSAParameters);
        // Adds 8 to reach past the pattern and the four bytes after it. For a public key the
        // exponent is then bytes 28 to 31 and the modulus bytes 32 to 159, ending exactly at the
        // array's end.
        int offset = isPublic ? 20 : 8;
        offset += 8;

        parameters.Exponent = CopySegment(blob, offset, 4);
        // The fields are stored least significant byte first, while RSAParameters wants
        // big-endian, hence each reversal.
        Array.Reverse(parameters.Exponent);
        offset += 4;

        parameters.Modulus = CopySegment(blob, offset, 128);
        Array.Reverse(parameters.Modulus);
        if (isPublic)
            return parameters;
        offset += 128;

        // In a private key, P starts at 8 + 8 + 4 + 128 = 148. Five 64-byte fields follow from
        // there, then the 128-byte D.
        parameters.P = CopySegment(blob, offset, 64);
        Array.Reverse(parameters.P);
        offset += 64;

        parameters.Q = CopySegment(blob, offset, 64);
        Array.Reverse(parameters.Q);
        offset += 64;

        parameters.DP = CopySegment(blob, offset, 64);
        Array.Reverse(parameters.DP);
        offset += 64;

        parameters.DQ = CopySegment(blob, offset, 64);
        Array.Reverse(parameters.DQ);
        offset += 64;

        parameters.InverseQ = CopySegment(blob, offset, 64);
        Array.Reverse(parameters.InverseQ);
        offset += 64;

        parameters.D = CopySegment(blob, offset, 128);
        Array.Reverse(parameters.D);
        return parameters;
    }

    private static bool MatchesAt(byte[] data, byte[] pattern, int offset)
    {
        for (int i = 0; i < pattern.Length; i++)
        {
            // data must hold offset + pattern.Length bytes; otherwise indexing throws
            // IndexOutOfRangeException.
            if (data[i + offset] != pattern[i])
                return false;
        }
        return true;
    }

    private static bool VerifySignature(RSACryptoServiceProvider rsa, Stream data, byte[] signature)
    {
        SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
        byte[] hash = sha1.ComputeHash(data);
        return rsa.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA1"), signature);
    }

    public EncryptedPayloadReader()
    {
    }
}
