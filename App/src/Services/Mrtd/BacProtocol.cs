using System.Security.Cryptography;

namespace App.Services.Mrtd;

/// <summary>
/// Performs Basic Access Control (BAC) authentication with an MRTD chip.
/// BAC uses the MRZ-derived keys to authenticate and establish a shared secret.
/// </summary>
public static class BacProtocol
{
    public sealed class BacResult
    {
        public required byte[] SessionKEnc { get; init; }
        public required byte[] SessionKMac { get; init; }
        public required byte[] Ssc { get; init; }
    }

    /// <summary>
    /// Performs the 3-step BAC protocol over an active smart card transport.
    /// </summary>
    public static async Task<BacResult> RunAsync(IChipTransport transport, byte[] kEnc, byte[] kMac)
    {
        // Step 1: Get challenge from chip (8 random bytes)
        var getChallengeApdu = new byte[] { 0x00, 0x84, 0x00, 0x00, 0x08 };
        var challengeResp = await transport.Transceive(getChallengeApdu);
        EnsureSw(challengeResp, "GET CHALLENGE");
        var rndIcc = challengeResp[..8];

        // Step 2: Generate our own random values
        var rndIfd = RandomNumberGenerator.GetBytes(8);
        var kIfd = RandomNumberGenerator.GetBytes(16);

        // S = RND.IFD || RND.ICC || K.IFD (32 bytes)
        var s = new byte[32];
        Array.Copy(rndIfd, 0, s, 0, 8);
        Array.Copy(rndIcc, 0, s, 8, 8);
        Array.Copy(kIfd, 0, s, 16, 16);

        // E_IFD = 3DES-CBC-Enc(Kenc, IV=0, S)
        var eIfd = MrtdCrypto.TripleDesEncrypt(kEnc, s);

        // M_IFD = Retail-MAC(Kmac, pad(E_IFD))
        var paddedEifd = MrtdCrypto.Pad(eIfd);
        var mIfd = MrtdCrypto.RetailMac(kMac, paddedEifd);

        // External Authenticate: E_IFD || M_IFD
        var extAuthData = new byte[40];
        Array.Copy(eIfd, 0, extAuthData, 0, 32);
        Array.Copy(mIfd, 0, extAuthData, 32, 8);

        // The command is 46 bytes: a 5-byte header, 40 data bytes and 1 Le byte.
        var extAuthApdu = new byte[5 + 40 + 1];
        extAuthApdu[0] = 0x00; extAuthApdu[1] = 0x82; // EXTERNAL AUTHENTICATE
        extAuthApdu[2] = 0x00; extAuthApdu[3] = 0x00;
        extAuthApdu[4] = 0x28; // Lc = 40
        Array.Copy(extAuthData, 0, extAuthApdu, 5, 40);
        extAuthApdu[45] = 0x28; // Le = 40

        var extAuthResp = await transport.Transceive(extAuthApdu);
        EnsureSw(extAuthResp, "EXTERNAL AUTHENTICATE");

        // The response holds 40 data bytes plus the 2-byte status word. A shorter reply would make
        // the slices below throw instead of reporting a BAC failure.
        if (extAuthResp.Length < 42)
            throw new MrtdException("BAC: Response too short");

        // Step 3: Verify chip response
        var eIcc = extAuthResp[..32];
        var mIcc = extAuthResp[32..40];

        // Verify MAC
        var paddedEicc = MrtdCrypto.Pad(eIcc);
        var expectedMac = MrtdCrypto.RetailMac(kMac, paddedEicc);
        // The MAC is checked before decrypting, so a cryptogram that fails it is never used.
        // FixedTimeEquals keeps the comparison time independent of where the bytes differ.
        if (!CryptographicOperations.FixedTimeEquals(mIcc, expectedMac))
            throw new MrtdException("BAC: MAC verification failed on chip response");

        // Decrypt chip response
        var decrypted = MrtdCrypto.TripleDesDecrypt(kEnc, eIcc);

        // Extract RND.ICC', RND.IFD', K.ICC
        var rndIccPrime = decrypted[..8];
        // The chip reply mirrors S with the nonces swapped, so the chip nonce comes first and ours
        // second.
        var rndIfdPrime = decrypted[8..16];
        var kIcc = decrypted[16..32];

        // Verify our random values are echoed back
        if (!CryptographicOperations.FixedTimeEquals(rndIcc, rndIccPrime))
            throw new MrtdException("BAC: RND.ICC mismatch");
        if (!CryptographicOperations.FixedTimeEquals(rndIfd, rndIfdPrime))
            throw new MrtdException("BAC: RND.IFD mismatch");

        // Derive session keys
        var kSeed = MrtdCrypto.XorNew(kIfd, kIcc);
        var (sessionKEnc, sessionKMac) = MrtdCrypto.DeriveKeysFromSeed(kSeed);

        // SSC = RND.ICC[4..8] || RND.IFD[4..8]
        var ssc = new byte[8];
        // The low halves of both nonces form the counter. For example, RND.ICC ending A1B2C3D4 and
        // RND.IFD ending 11223344 give SSC A1B2C3D411223344.
        Array.Copy(rndIcc, 4, ssc, 0, 4);
        Array.Copy(rndIfd, 4, ssc, 4, 4);

        return new BacResult
        {
            SessionKEnc = sessionKEnc,
            SessionKMac = sessionKMac,
            Ssc = ssc
        };
    }

    private static void EnsureSw(byte[] response, string step)
    {
        if (response.Length < 2)
            throw new MrtdException($"BAC {step}: No response");
        // The status word is the last two bytes, and only 90 00 counts as success.
        byte sw1 = response[^2];
        byte sw2 = response[^1];
        if (sw1 != 0x90 || sw2 != 0x00)
            throw new MrtdException($"BAC {step}: SW={sw1:X2}{sw2:X2}");
    }
}
