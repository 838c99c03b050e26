using System.Security.Cryptography;
using System.Text;

namespace App.Services.DeviceServices;

/// <summary>
/// Identifies an NTAG layout. <see cref="ConfigPage"/> is the first configuration page
/// (NTAG213 = 0x29, NTAG215 = 0x83, NTAG216 = 0xE3); the password page sits two pages above it.
/// </summary>
public sealed record NtagVariant(string Name, byte ConfigPage, int UserMemoryBytes)
{
	/// <summary>First page of the NDEF data area on every variant.</summary>
	public const byte UserMemoryFirstPage = 0x04;
}

/// <summary>
/// A per-organization tag password. Derived deterministically from the organization id so every
/// admin device writes the same credential.
/// </summary>
public sealed record NfcTagCredentials(byte[] Pwd, byte[] Pack)
{
	/// <summary>
	/// SHA-256 of the normalised id; PWD = first 4 bytes, PACK = next 2.
	/// </summary>
	public static NfcTagCredentials FromOrganizationId(string organizationId)
	{
		if (string.IsNullOrWhiteSpace(organizationId))
			throw new ArgumentException("Organization id is required to derive tag credentials.", nameof(organizationId));

		// Trimming and lower-casing first means the same id in any case or spacing yields the same
		// password.
		var hash = SHA256.HashData(Encoding.UTF8.GetBytes(organizationId.Trim().ToLowerInvariant()));
		// The ranges copy out PWD as hash bytes 0..3 and PACK as bytes 4..5.
		return new NfcTagCredentials(hash[..4], hash[4..6]);
	}
}

/// <summary>
/// NTAG password-protection commands (NTAG213/215/216). <see cref="WriteAsync"/> verifies the PACK
/// returned by PWD_AUTH, so a wrong password fails the write instead of overwriting the tag.
/// </summary>
public static class NfcTagProtection
{
	private const byte CmdGetVersion = 0x60;
	private const byte CmdRead = 0x30;
	private const byte CmdWrite = 0xA2;
	private const byte CmdPwdAuth = 0x1B;

	/// <summary>Maps a GET_VERSION response to a variant; null for anything that is not NTAG21x.</summary>
	public static NtagVariant? ParseGetVersion(byte[]? response)
	{
		// byte 6 = storage size: 0x0F NTAG213, 0x11 NTAG215, 0x13 NTAG216
		if (response == null || response.Length < 8 || response[0] != 0x00 || response[1] != 0x04 || response[2] != 0x04)
			return null;

		return response[6] switch
		{
			0x0F => new NtagVariant("NTAG213", 0x29, 144),
			0x11 => new NtagVariant("NTAG215", 0x83, 504),
			0x13 => new NtagVariant("NTAG216", 0xE3, 888),
			_ => null,
		};
	}

	/// <summary>
	/// Steps run in order: identify the tag, read its config, authenticate if protected, write the
	/// data, then change protection. Any rejected step returns at once, so a partially written tag
	/// can remain.
	/// </summary>
	public static async Task<NfcWriteResult> WriteAsync(
		Func<byte[], Task<byte[]?>> transceive,
		NfcTagCredentials? credentials,
		byte[] ndefMessage,
		NfcProtectMode mode)
	{
		// Checked before touching the tag, so Protect never reaches the null-forgiving credential
		// use below.
		if (mode == NfcProtectMode.Protect && credentials == null)
			return new NfcWriteResult(NfcWriteStatus.Failed, "Protection requested without organization credentials.");

		// GET_VERSION comes first because the config page address depends on the variant.
		var version = ParseGetVersion(await transceive([CmdGetVersion]));
		if (version == null)
			return new NfcWriteResult(NfcWriteStatus.UnsupportedTag, "Tag is not an NTAG213/215/216.");

		// read the 16-byte configuration area starting at the config page
		var cfg = await transceive([CmdRead, version.ConfigPage]);
		// The steps below index up to cfg[7] and write those bytes back.
		if (cfg == null || cfg.Length < 16)
			return new NfcWriteResult(NfcWriteStatus.Failed, "Could not read the tag configuration.");

		// a tag already protected must authenticate with its password before any write — those
		// pages refuse writes (and the config pages that change the mode) until PWD_AUTH succeeds
		if (cfg[3] != 0xFF)
		{
			// cfg[3] is AUTH0, the byte both modes below rewrite. Anything other than 0xFF means
			// the tag is protected, so credentials are mandatory.
			if (credentials == null)
				return new NfcWriteResult(NfcWriteStatus.AuthFailed, "Tag is password-protected — organization credentials required.");

			var (pwd, pack) = (credentials.Pwd, credentials.Pack);
			var auth = await transceive([CmdPwdAuth, pwd[0], pwd[1], pwd[2], pwd[3]]);
			// A matching two-byte PACK proves the tag accepted this password. A short or missing
			// reply fails before any data is written.
			if (auth == null || auth.Length < 2 || auth[0] != pack[0] || auth[1] != pack[1])
				return new NfcWriteResult(NfcWriteStatus.AuthFailed, "Tag is protected by a different organization.");
		}

		var tlv = WrapInNdefTlv(ndefMessage);
		// The padded TLV, terminator included, is what must fit. Example: a 200-byte message gives
		// 2+200+1=203, padded to 204, which fits NTAG215 (504) but not NTAG213 (144).
		if (tlv.Length > version.UserMemoryBytes)
			return new NfcWriteResult(NfcWriteStatus.Failed,
				$"Message needs {tlv.Length} bytes but the tag holds {version.UserMemoryBytes}.");

		// write the page-padded TLV page by page
		for (var i = 0; i < tlv.Length; i += 4)
		{
			// The page always fits a byte. The largest TLV (888 bytes, 222 pages) ends at page
			// 0xE1, below the NTAG216 config page 0xE3.
			var page = (byte)(NtagVariant.UserMemoryFirstPage + i / 4);
			// i+3 stays in range because WrapInNdefTlv pads to a multiple of four.
			var resp = await transceive([CmdWrite, page, tlv[i], tlv[i + 1], tlv[i + 2], tlv[i + 3]]);
			if (!IsAck(resp))
				return new NfcWriteResult(NfcWriteStatus.Failed, $"Write rejected at page 0x{page:X2}.");
		}

		switch (mode)
		{
			case NfcProtectMode.Protect:
				// PWD goes to the password page, PACK beside it. ACCESS keeps its other bits but
				// clears PROT, so only writes need the password; AUTH0 = 0 then protects from the
				// first page on.
				var (keyPwd, keyPack) = (credentials!.Pwd, credentials.Pack);
				// Relative to the config page, +1 is ACCESS, +2 is PWD and +3 is PACK followed by
				// two zero bytes.
				var pwdWrite = await transceive([CmdWrite, (byte)(version.ConfigPage + 2), keyPwd[0], keyPwd[1], keyPwd[2], keyPwd[3]]);
				if (!IsAck(pwdWrite))
					return new NfcWriteResult(NfcWriteStatus.Failed, "Failed to set the tag password.");

				var packWrite = await transceive([CmdWrite, (byte)(version.ConfigPage + 3), keyPack[0], keyPack[1], 0x00, 0x00]);
				if (!IsAck(packWrite))
					return new NfcWriteResult(NfcWriteStatus.Failed, "Failed to set the tag PACK.");

				// Masking with 0x7F clears only bit 7 (PROT); for example 0x80 becomes 0x00.
				var accessByte = (byte)(cfg[4] & 0x7F);
				var accessWrite = await transceive([CmdWrite, (byte)(version.ConfigPage + 1), accessByte, cfg[5], cfg[6], cfg[7]]);
				if (!IsAck(accessWrite))
					return new NfcWriteResult(NfcWriteStatus.Failed, "Failed to set the tag ACCESS byte.");

				// AUTH0 last, once password and PACK are in place
				var authWrite = await transceive([CmdWrite, version.ConfigPage, cfg[0], cfg[1], cfg[2], 0x00]);
				if (!IsAck(authWrite))
					return new NfcWriteResult(NfcWriteStatus.Failed, "Failed to enable tag protection.");
				break;

			case NfcProtectMode.Remove:
				// AUTH0 = disabled, then PROT off with the other ACCESS bits intact
				var clearAuth = await transceive([CmdWrite, version.ConfigPage, cfg[0], cfg[1], cfg[2], 0xFF]);
				if (!IsAck(clearAuth))
					return new NfcWriteResult(NfcWriteStatus.Failed, "Failed to disable tag protection.");

				// best-effort: password and PACK back to their defaults; results are not checked
				await transceive([CmdWrite, (byte)(version.ConfigPage + 1), (byte)(cfg[4] & 0x7F), cfg[5], cfg[6], cfg[7]]);
				await transceive([CmdWrite, (byte)(version.ConfigPage + 2), 0xFF, 0xFF, 0xFF, 0xFF]);
				await transceive([CmdWrite, (byte)(version.ConfigPage + 3), 0x00, 0x00, 0x00, 0x00]);
				break;
		}

		// Modes other than Protect and Remove write only the data and leave the config pages
		// untouched.
		return new NfcWriteResult(NfcWriteStatus.Success, null);
	}

	/// <summary>Wraps a message in a TLV (T=0x03) with a terminator, padded to whole pages.</summary>
	public static byte[] WrapInNdefTlv(byte[] message)
	{
		// The short form has one length byte, which holds up to 254. 0xFF there switches to the
		// three-byte form with a big-endian 16-bit length.
		var header = message.Length < 0xFF
			? new byte[] { 0x03, (byte)message.Length }
			: new byte[] { 0x03, 0xFF, (byte)(message.Length >> 8), (byte)message.Length };

		var total = header.Length + message.Length + 1;
		// Rounds up to whole 4-byte pages, and the padding stays zero. Example: a 10-byte message
		// gives 2+10+1=13, padded to 16.
		var buffer = new byte[(total + 3) & ~3];
		header.CopyTo(buffer, 0);
		message.CopyTo(buffer, header.Length);
		buffer[header.Length + message.Length] = 0xFE;
		return buffer;
	}

	// ACK is the 4-bit value 0xA; an empty reply is accepted as success as well.
	private static bool IsAck(byte[]? response) => response != null && (response.Length == 0 || response[0] == 0x0A);
}
