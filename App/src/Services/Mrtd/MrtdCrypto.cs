/*
 * Provides the cryptographic building blocks for reading an eMRTD chip: MRZ check digits, BAC seed
 * and key derivation, DES/3DES/AES block ciphers, Retail MAC and AES-CMAC, ISO 9797-1 method 2
 * padding, DES parity fixing, and prime-field elliptic-curve arithmetic for PACE. All members are
 * static, and the only shared state is the read-only check-digit weight table. In the BAC flow,
 * DeriveBacSeed feeds DeriveKeysFromSeed, whose 16-byte keys then serve TripleDesEncrypt and
 * RetailMac. Every cipher here runs with PaddingMode.None, so callers must first bring data to the
 * block size, usually with Pad.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace App.Services.Mrtd
{
    public static class MrtdCrypto
    {
        /// <summary>
        /// Applied cyclically by position through i % 3, giving 7, 3, 1, 7, 3, 1 and so on.
        /// </summary>
        static readonly int[] Weights = { 7, 3, 1 };

        // ---- Check digit (ICAO 9303 part 3) ----
        public static int CheckDigit(string input)
        {
            // Digits map to 0-9, letters A-Z to 10-35, and '<' or any other character to 0. Each
            // value is multiplied by its weight and the digit is the sum mod 10. Example "520727":
            // 35+6+0+49+6+7 = 103, so the digit is 3.
            int sum = 0;
            for (int i = 0; i < input.Length; i++)
            {
                int val = input[i] switch
                {
                    >= '0' and <= '9' => input[i] - '0',
                    >= 'A' and <= 'Z' => input[i] - 'A' + 10,
                    '<' => 0,
                    _ => 0
                };
                sum += val * Weights[i % 3];
            }
            return sum % 10;
        }

        // ---- BAC Key Derivation ----
        public static byte[] DeriveBacSeed(string docNumber, string dateOfBirth, string expiryDate)
        {
            // Pad document number to 9 chars with <
            var padded = docNumber.PadRight(9, '<').Substring(0, 9);
            // Builds the MRZ information string from the 9-character document number, the date of
            // birth and the expiry date, each followed by its own check digit. Example: "AB123"
            // becomes "AB123<<<<" before its digit is appended, and a number longer than 9
            // characters is cut to its first 9.
            var mrzPart = padded + CheckDigit(padded) + dateOfBirth + CheckDigit(dateOfBirth) + expiryDate + CheckDigit(expiryDate);
            // Hashes the ASCII bytes with SHA-1; the first 16 of the 20 hash bytes form the seed.
            var hash = SHA1.HashData(System.Text.Encoding.ASCII.GetBytes(mrzPart));
            return hash[..16];
        }

        /// <summary>
        /// Uses counter 1 for the encryption key and counter 2 for the MAC key from the same seed,
        /// then fixes DES parity on both.
        /// </summary>
        public static (byte[] kEnc, byte[] kMac) DeriveKeysFromSeed(byte[] seed)
        {
            var kEnc = KdfSha1(seed, 1);
            var kMac = KdfSha1(seed, 2);
            AdjustParity(kEnc);
            AdjustParity(kMac);
            return (kEnc, kMac);
        }

        /// <summary>
        /// Hashes seed ‖ 00 00 00 ‖ counter with SHA-1 and keeps 16 bytes. Only the low byte of
        /// counter is written, so counters above 255 wrap.
        /// </summary>
        internal static byte[] KdfSha1(byte[] seed, int counter)
        {
            var input = new byte[seed.Length + 4];
            Array.Copy(seed, input, seed.Length);
            input[seed.Length] = 0; input[seed.Length + 1] = 0; input[seed.Length + 2] = 0; input[seed.Length + 3] = (byte)counter;
            var hash = SHA1.HashData(input);
            return hash[..16];
        }

        /// <summary>
        /// Same construction as KdfSha1 but with SHA-256, keeping keyLen bytes. keyLen may be at
        /// most 32, the hash length, or the slice throws.
        /// </summary>
        public static byte[] KdfSha256(byte[] sharedSecret, int counter, int keyLen = 16)
        {
            var input = new byte[sharedSecret.Length + 4];
            Array.Copy(sharedSecret, input, sharedSecret.Length);
            input[sharedSecret.Length] = 0; input[sharedSecret.Length + 1] = 0; input[sharedSecret.Length + 2] = 0; input[sharedSecret.Length + 3] = (byte)counter;
            var hash = SHA256.HashData(input);
            return hash[..keyLen];
        }

        // ---- 3DES (2-key: K1‖K2‖K1) ----
        public static byte[] TripleDesEncrypt(byte[] key, byte[] data, byte[]? iv = null)
        {
            // Uses CBC with no padding, so data must be a multiple of 8 bytes; the IV defaults to
            // eight zero bytes. Ensure24ByteKey widens a 16-byte key to 24 bytes.
            using var des = TripleDES.Create();
            des.Key = Ensure24ByteKey(key);
            des.IV = iv ?? new byte[8];
            des.Mode = CipherMode.CBC;
            des.Padding = PaddingMode.None;
            using var enc = des.CreateEncryptor();
            return enc.TransformFinalBlock(data, 0, data.Length);
        }

        public static byte[] TripleDesDecrypt(byte[] key, byte[] data, byte[]? iv = null)
        {
            // Inverse of TripleDesEncrypt, with the same key, IV and length rules.
            using var des = TripleDES.Create();
            des.Key = Ensure24ByteKey(key);
            des.IV = iv ?? new byte[8];
            des.Mode = CipherMode.CBC;
            des.Padding = PaddingMode.None;
            using var dec = des.CreateDecryptor();
            return dec.TransformFinalBlock(data, 0, data.Length);
        }

        public static byte[] DesEncryptBlock(byte[] key8, byte[] block)
        {
            // Single-DES on one block in ECB mode. key8 must be 8 bytes, and only the first 8
            // bytes of block are processed.
            using var des = DES.Create();
            des.Key = key8;
            des.IV = new byte[8];
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            using var enc = des.CreateEncryptor();
            return enc.TransformFinalBlock(block, 0, 8);
        }

        public static byte[] DesDecryptBlock(byte[] key8, byte[] block)
        {
            using var des = DES.Create();
            des.Key = key8;
            des.IV = new byte[8];
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            using var dec = des.CreateDecryptor();
            return dec.TransformFinalBlock(block, 0, 8);
        }

        // ---- AES ----
        public static byte[] AesEncrypt(byte[] key, byte[] data, byte[]? iv = null)
        {
            // AES-CBC without padding: data length must be a multiple of 16, the IV defaults to
            // sixteen zero bytes, and the key may be 16, 24 or 32 bytes.
            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv ?? new byte[16];
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            using var enc = aes.CreateEncryptor();
            return enc.TransformFinalBlock(data, 0, data.Length);
        }

        public static byte[] AesDecrypt(byte[] key, byte[] data, byte[]? iv = null)
        {
            // Inverse of AesEncrypt under the same key and IV.
            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv ?? new byte[16];
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            using var dec = aes.CreateDecryptor();
            return dec.TransformFinalBlock(data, 0, data.Length);
        }

        public static byte[] AesEncryptEcb(byte[] key, byte[] block)
        {
            // AesCmac uses this on 16-byte blocks, both for the subkeys and for each chaining
            // step.
            using var aes = Aes.Create();
            aes.Key = key;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            using var enc = aes.CreateEncryptor();
            return enc.TransformFinalBlock(block, 0, block.Length);
        }

        // ---- Retail MAC (ISO 9797-1 Algorithm 3 using 8-byte keys) ----
        // Used for MRTD BAC session MAC.
        public static byte[] RetailMac(byte[] key, byte[] paddedData)
        {
            // key needs at least 16 bytes. The first 8 drive the DES chain, and bytes 8-15 are
            // used only in the final decrypt.
            var k8 = key[..8];
            var k2 = key[8..16];
            var mac = new byte[8];

            // Runs a CBC-MAC with single DES under k8 from a zero start. A last chunk shorter than
            // 8 bytes is zero-filled by the fresh array.
            for (int i = 0; i < paddedData.Length; i += 8)
            {
                var chunk = new byte[8];
                Array.Copy(paddedData, i, chunk, 0, Math.Min(8, paddedData.Length - i));
                Xor(mac, chunk);
                mac = DesEncryptBlock(k8, mac);
            }
            // Decrypting with k2 and re-encrypting with k8 makes the final block a 3DES operation,
            // while earlier blocks use single DES only.
            mac = DesDecryptBlock(k2, mac);
            mac = DesEncryptBlock(k8, mac);
            return mac;
        }

        // ---- AES-CMAC (RFC 4493 / ISO 9797-1 Algorithm 5) ----
        // Used for PACE session MAC.
        public static byte[] AesCmac(byte[] key, byte[] data, int macLen = 8)
        {
            // L is AES of the zero block. K1 is L shifted left one bit, with 0x87 XORed into its
            // last byte when L's top bit was set; K2 is made from K1 the same way.
            var zero16 = new byte[16];
            var l = AesEncryptEcb(key, zero16);

            var k1 = ShiftLeft(l);
            if ((l[0] & 0x80) != 0) k1[15] ^= 0x87;

            var k2 = ShiftLeft(k1);
            if ((k1[0] & 0x80) != 0) k2[15] ^= 0x87;

            // Empty data still counts as one block.
            int numBlocks = (data.Length + 15) / 16;
            if (numBlocks == 0) numBlocks = 1;

            // With 32 bytes there are 2 blocks and 16 remaining, so the last block is complete and
            // K1 applies. With 20 bytes there are 2 blocks and 4 remaining, so 0x80 goes at index
            // 4 and K2 applies. With 0 bytes the single block is 0x80 followed by zeros, with K2.
            bool lastBlockComplete = data.Length > 0 && data.Length % 16 == 0;

            var lastBlock = new byte[16];
            int lastLen = (numBlocks - 1) * 16;
            int remaining = data.Length - lastLen;
            if (remaining > 0) Array.Copy(data, lastLen, lastBlock, 0, remaining);

            if (lastBlockComplete)
            {
                Xor(lastBlock, k1);
            }
            else
            {
                lastBlock[remaining] = 0x80;
                Xor(lastBlock, k2);
            }

            var x = new byte[16];
            // Chains every block except the last through AES; the prepared last block is folded in
            // after the loop.
            for (int i = 0; i < numBlocks - 1; i++)
            {
                var xored = new byte[16];
                Array.Copy(data, i * 16, xored, 0, 16);
                Xor(x, xored);
                x = AesEncryptEcb(key, x);
            }

            Xor(x, lastBlock);
            x = AesEncryptEcb(key, x);

            // Truncates to macLen bytes (8 by default); a macLen of 16 or more returns the full
            // block.
            return macLen < 16 ? x[..macLen] : x;
        }

        /// <summary>
        /// Shifts the array left one bit as a big-endian number, pulling each byte's new low bit
        /// from the top bit of the next byte; the top bit of b[0] is lost.
        /// </summary>
        static byte[] ShiftLeft(byte[] b)
        {
            var r = new byte[b.Length];
            for (int i = 0; i < b.Length - 1; i++) r[i] = (byte)((b[i] << 1) | (b[i + 1] >> 7));
            r[r.Length - 1] = (byte)(b[b.Length - 1] << 1);
            return r;
        }

        // ---- Padding (ISO 9797-1 Method 2) ----
        public static byte[] Pad(byte[] data, int blockSize = 8)
        {
            // Appends 0x80 and then zeros up to the next multiple of blockSize, adding a whole
            // block when the length is already aligned. Example: 5 bytes with blockSize 8 get 80
            // 00 00.
            int padLen = blockSize - (data.Length % blockSize);
            if (padLen == 0) padLen = blockSize;
            var padded = new byte[data.Length + padLen];
            Array.Copy(data, padded, data.Length);
            padded[data.Length] = 0x80;
            return padded;
        }

        public static byte[] Unpad(byte[] data)
        {
            // Walks back over trailing zeros to a 0x80 and cuts there. If a nonzero byte other
            // than 0x80 comes first, or no 0x80 exists, data is returned as is.
            for (int i = data.Length - 1; i >= 0; i--)
            {
                if (data[i] == 0x80) return data[..i];
                if (data[i] != 0x00) break;
            }
            return data;
        }

        // ---- Key parity adjustment ----
        public static void AdjustParity(byte[] key)
        {
            // Sets each byte's low bit to give the byte odd parity. Example: 0x00 has no set bits
            // among bits 1-7, so it becomes 0x01.
            for (int i = 0; i < key.Length; i++)
            {
                int b = key[i] & 0xFE;
                int bits = 0;
                for (int j = 1; j < 8; j++) bits += (b >> j) & 1;
                key[i] = (byte)(b | (1 - (bits & 1)));
            }
        }

        // ---- Utilities ----
        public static void Xor(byte[] a, byte[] b)
        {
            // Works in place over the shorter length; any extra bytes of a stay unchanged.
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++) a[i] ^= b[i];
        }

        public static byte[] XorNew(byte[] a, byte[] b)
        {
            // Like Xor, but returns a new array of the shorter length and leaves both inputs
            // untouched.
            var result = new byte[Math.Min(a.Length, b.Length)];
            for (int i = 0; i < result.Length; i++) result[i] = (byte)(a[i] ^ b[i]);
            return result;
        }

        static byte[] Ensure24ByteKey(byte[] key)
        {
            // A 24-byte key is returned as is. Otherwise bytes 0-15 are copied and bytes 0-7
            // repeated at the end, so key must have at least 16 bytes.
            if (key.Length == 24) return key;
            var k = new byte[24];
            Array.Copy(key, 0, k, 0, 16);
            Array.Copy(key, 0, k, 16, 8);
            return k;
        }

        // ---- EC Point arithmetic (for PACE ECDH) ----
        // Returns (x, y) as BigIntegers modulo p.
        // Point at infinity is represented as (0, 0).
        public static (BigInteger x, BigInteger y) EcPointAdd(
            BigInteger x1, BigInteger y1,
            BigInteger x2, BigInteger y2,
            BigInteger a, BigInteger p)
        {
            // Adds points on y² = x³ + ax + b modulo a prime p, with (0, 0) as the identity, so an
            // identity operand returns the other point.
            if (x1 == 0 && y1 == 0) return (x2, y2);
            if (x2 == 0 && y2 == 0) return (x1, y1);

            BigInteger l;
            if (x1 == x2)
            {
                // Equal x with y1 + y2 ≡ 0 mod p means the points are inverses and the sum is the
                // identity. Otherwise equal x is treated as doubling, with tangent slope (3x² + a)
                // / 2y.
                if (((y1 + y2) % p + p) % p == 0) return (BigInteger.Zero, BigInteger.Zero);
                // point doubling
                var num = (3 * x1 * x1 + a) % p;
                var den = Mod(2 * y1, p);
                l = Mod(num * ModInverse(den, p), p);
            }
            else
            {
                // Uses the chord slope (y2 - y1) / (x2 - x1), dividing through ModInverse.
                l = Mod((y2 - y1) * ModInverse(x2 - x1, p), p);
            }

            // Computes x3 = λ² - x1 - x2 and y3 = λ(x1 - x3) - y1, both brought into [0, p).
            var x3 = Mod(l * l - x1 - x2, p);
            var y3 = Mod(l * (x1 - x3) - y1, p);
            return (x3, y3);
        }

        public static (BigInteger x, BigInteger y) EcScalarMul(
            BigInteger k, BigInteger px, BigInteger py, BigInteger a, BigInteger p)
        {
            // First reduces k into [0, p), then walks its bits from the lowest: Q doubles every
            // round and is added into R when the bit is set. Example k = 5 (binary 101): R = P, Q
            // reaches 4P, then R = 5P. k = 0 returns (0, 0).
            k = ((k % p) + p) % p;
            BigInteger rx = BigInteger.Zero, ry = BigInteger.Zero;
            BigInteger qx = px, qy = py;
            while (k > 0)
            {
                if (!k.IsEven)
                {
                    (rx, ry) = EcPointAdd(rx, ry, qx, qy, a, p);
                }
                (qx, qy) = EcPointAdd(qx, qy, qx, qy, a, p);
                k >>= 1;
            }
            return (rx, ry);
        }

        /// <summary>
        /// Encodes as 0x04 ‖ X ‖ Y, each coordinate right-aligned and zero-filled to fieldSize
        /// bytes. Both coordinates must fit in fieldSize bytes.
        /// </summary>
        public static byte[] EncodePoint(BigInteger x, BigInteger y, int fieldSize = 32)
        {
            var xb = x.ToByteArray(isUnsigned: true, isBigEndian: true);
            var yb = y.ToByteArray(isUnsigned: true, isBigEndian: true);
            var result = new byte[1 + fieldSize * 2];
            result[0] = 0x04; // uncompressed
            Array.Copy(xb, 0, result, 1 + fieldSize - xb.Length, xb.Length);
            Array.Copy(yb, 0, result, 1 + fieldSize + fieldSize - yb.Length, yb.Length);
            return result;
        }

        public static (BigInteger x, BigInteger y) DecodePoint(byte[] data, int fieldSize = 32)
        {
            // Skips the 0x04 prefix only when data is longer than two coordinates. A 65-byte input
            // starting with 0x04 reads from offset 1, while a bare 64-byte X ‖ Y reads from 0.
            int offset = data.Length > fieldSize * 2 && data[0] == 0x04 ? 1 : 0;
            var x = new BigInteger(data[offset..(offset + fieldSize)], isUnsigned: true, isBigEndian: true);
            var y = new BigInteger(data[(offset + fieldSize)..(offset + fieldSize * 2)], isUnsigned: true, isBigEndian: true);
            return (x, y);
        }

        /// <summary>
        /// Brings negative a into [0, m), which the C# % operator alone would leave negative.
        /// </summary>
        static BigInteger Mod(BigInteger a, BigInteger m) => ((a % m) + m) % m;

        /// <summary>
        /// Computes the Fermat inverse a^(m-2) mod m. It holds only when m is prime and a is not a
        /// multiple of m.
        /// </summary>
        static BigInteger ModInverse(BigInteger a, BigInteger m)
            => BigInteger.ModPow(Mod(a, m), m - 2, m);
    }
}
