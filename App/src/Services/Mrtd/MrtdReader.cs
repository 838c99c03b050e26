/*
 * Reads an eMRTD chip end to end. It derives BAC keys from the three MRZ fields, selects the
 * application and opens a secure messaging session. Through that session it reads DG1, optionally
 * DG2, and the SOD, then maps the parsed results onto an MrtdDocument. One SecureMessaging
 * instance carries every file read once the session exists. The cancellation token is never passed
 * to the transport or protocol calls; it is only checked between steps.
 */
using System.Security.Cryptography;

namespace App.Services.Mrtd
{
    /// <summary>Orchestrates full MRTD BAC + File Read flow.</summary>
    public static class MrtdReader
    {
        /// <param name="transport">Chip transport.</param>
        /// <param name="documentNumber">Exact document number as printed on chip.</param>
        /// <param name="dateOfBirth">YYMMDD</param>
        /// <param name="expiryDate">YYMMDD</param>
        /// <param name="readPhoto">Also read DG2 face image.</param>
        public static async Task<MrtdDocument> ReadDocumentAsync(
            IChipTransport transport,
            string documentNumber,
            string dateOfBirth,
            string expiryDate,
            bool readPhoto = true,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            // 1. Derive BAC seed from MRZ fields
            var bacSeed = MrtdCrypto.DeriveBacSeed(documentNumber, dateOfBirth, expiryDate);
            // kEnc and kMac serve BAC only; the raw seed is kept because the PACE fallback takes
            // it directly.
            var (kEnc, kMac) = MrtdCrypto.DeriveKeysFromSeed(bacSeed);

            ct.ThrowIfCancellationRequested();

            // 2. Select eMRTD native application
            bool appSelected = await LdsReader.SelectLdsApplication(transport);
            if (!appSelected) throw new MrtdException("Failed to select eMRTD application (A0000002471001)");

            ct.ThrowIfCancellationRequested();

            // 3. Establish Secure Messaging: BAC first, PACE as fallback.
            SecureMessaging sm;
            string accessMethod;
            // Only an MrtdException from BAC leads to PACE. Any other exception, and any failure
            // inside PACE, reaches the caller.
            try
            {
                var bac = await BacProtocol.RunAsync(transport, kEnc, kMac);
                // useAes is false for the BAC session and true for the PACE one, matching the
                // protocol that produced the keys and SSC.
                sm = new SecureMessaging(bac.SessionKEnc, bac.SessionKMac, bac.Ssc, useAes: false);
                accessMethod = "BAC";
            }
            catch (MrtdException)
            {
                ct.ThrowIfCancellationRequested();
                // PACE receives the BAC seed rather than the derived kEnc and kMac.
                var pace = await PaceProtocol.RunAsync(transport, bacSeed);
                sm = new SecureMessaging(pace.SessionKEnc, pace.SessionKMac, pace.Ssc, useAes: true);
                accessMethod = "PACE";
            }

            ct.ThrowIfCancellationRequested();

            // 4. Read DG1 — MRZ (identity data)
            var dg1Bytes = await LdsReader.ReadFile(transport, LdsReader.FidDg1, sm);
            DataGroupParser.Dg1Result? dg1 = null;
            // If the read returns null, dg1 stays null and every identity field in the result is
            // null.
            if (dg1Bytes != null) dg1 = DataGroupParser.ParseDg1(dg1Bytes);

            // 5. Read DG2 — face image
            byte[]? dg2Bytes = null;
            DataGroupParser.Dg2Result? dg2 = null;
            if (readPhoto)
            {
                ct.ThrowIfCancellationRequested();
                dg2Bytes = await LdsReader.ReadFile(transport, LdsReader.FidDg2, sm);
                // When readPhoto is false, DG2 is never requested, so dg2Bytes reaches passive
                // authentication as null.
                if (dg2Bytes != null) dg2 = DataGroupParser.ParseDg2(dg2Bytes);
            }

            ct.ThrowIfCancellationRequested();

            // 6. Read SOD and verify Passive Authentication
            DataGroupParser.SodResult? sod = null;
            bool passiveAuthOk = false;
            // Any exception in this block is caught, leaving passiveAuthOk false; a null SOD read
            // has the same outcome.
            try
            {
                var sodBytes = await LdsReader.ReadFile(transport, LdsReader.FidEfSod, sm);
                if (sodBytes != null)
                {
                    sod = DataGroupParser.ParseSod(sodBytes);
                    // dg1Bytes and dg2Bytes may be null here when a file was not read.
                    passiveAuthOk = DataGroupParser.VerifyPassiveAuth(dg1Bytes, dg2Bytes, sod);
                }
            }
            catch { // SOD read failure is non-fatal; passive auth will be false
            }

            return new MrtdDocument
            {
                DocumentNumber = dg1?.DocumentNumber,
                FirstName = dg1?.FirstName,
                LastName = dg1?.LastName,
                Nationality = dg1?.Nationality,
                DateOfBirth = dg1?.DateOfBirth,
                Gender = dg1?.Gender,
                ExpiryDate = dg1?.ExpiryDate,
                IssuingCountry = dg1?.IssuingCountry,
                MrzText = dg1?.MrzText,
                PersonalNumber = dg1?.PersonalNumber,
                FaceImageBytes = dg2?.ImageBytes,
                FaceImageMimeType = dg2?.MimeType,
                PassiveAuthOk = passiveAuthOk,
                AccessMethod = accessMethod,
            };
        }
    }
}
