using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Ixvalio.MediaEncryptor.Core;

/// The license keys of the studio, signed with ECDSA over SHA-256.
///
/// A key without an ending date opens the studio forever; a key with one opens it only until that day.
/// Whoever holds the public part may verify a key on their own; only the private part can sign one.
public static class LicenseKey
{
	private const byte Version = 1;
	private const int IdLength = 16;
	private const int DayLength = 4;
	/// <summary>
	/// Signed part: 1 version byte, 16 order-hash bytes, 4 day bytes, 21 in all; with the signature
	/// 85 bytes, 114 Base64url characters.
	/// </summary>
	private const int SignedLength = 1 + IdLength + DayLength;
	/// <summary>
	/// Fixed r||s form of a 256-bit curve; a signature from a larger curve does not fit this space.
	/// </summary>
	private const int SignatureLength = 64;
	private const int Length = SignedLength + SignatureLength;

	/// Signs a key for a given period. A key without an ending date does not expire.
	/// <param name="orderId">The identifier of the order.</param>
	/// <param name="privateKey">The private part of the signing key.</param>
	/// <param name="lastDay">The last day of validity (included), or none for a key that does not expire.</param>
	/// <returns>The key, in <i>Base64url</i>.</returns>
	public static string Create(string orderId, ECDsa privateKey, DateOnly? lastDay = null)
	{
		byte[] content = new byte[Length];
		content[0] = Version;
		SHA256.HashData(Encoding.UTF8.GetBytes(orderId)).AsSpan(0, IdLength).CopyTo(content.AsSpan(1));
		// 0 stands for no ending date, so day number 0 itself cannot be a last day.
		BinaryPrimitives.WriteInt32LittleEndian(content.AsSpan(1 + IdLength), lastDay?.DayNumber ?? 0);

		privateKey.SignData(content.AsSpan(0, SignedLength), content.AsSpan(SignedLength), HashAlgorithmName.SHA256);

		return Base64Url.EncodeToString(content);
	}

	/// Verifies a key with the public part.
	/// <param name="text">The key, in <i>Base64url</i>: whitespace and line breaks are ignored.</param>
	/// <param name="publicKey">The public part of the key that signed it.</param>
	/// <param name="lastDay">The last day of validity, or none for a key that does not expire.</param>
	/// <returns><i>true</i> if the key is valid: valid date aside, it is genuine.</returns>
	public static bool TryRead(string text, ECDsa publicKey, out DateOnly? lastDay)
	{
		lastDay = null;

		string clean = new((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
		byte[] content = new byte[Length];
		// Length is checked before decoding, so only exactly 85 bytes ever fill the buffer.
		if (!Base64Url.IsValid(clean.AsSpan(), out int decodedLength) || decodedLength != Length
			|| Base64Url.DecodeFromChars(clean.AsSpan(), content) != Length)
		{
			return false;
		}

		if (content[0] != Version) return false;
		if (!publicKey.VerifyData(content.AsSpan(0, SignedLength), content.AsSpan(SignedLength),
			    HashAlgorithmName.SHA256)) return false;

		// Read only after the signature holds; the date is not compared with today here.
		int day = BinaryPrimitives.ReadInt32LittleEndian(content.AsSpan(1 + IdLength));
		lastDay = day == 0 ? null : DateOnly.FromDayNumber(day);
		return true;
	}
}
