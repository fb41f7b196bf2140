using System.Security.Cryptography;

namespace Ixvalio.MediaEncryptor.Core;

/// <summary>Rough judgement of a password for somebody about to lock a folder.</summary>
public enum PasswordStrength { Weak, Medium, Good }

/// <summary>Rates passwords and generates new ones: five four-character groups from a
/// 56-character alphabet that omits easily confused characters — about 116 bits in all.</summary>
public static class PasswordAdvisor
{
	private const string Alphabet = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

	public static PasswordStrength Rate(string password)
	{
		int pool = (password.Any(char.IsAsciiLetterLower) ? 26 : 0)
			+ (password.Any(char.IsAsciiLetterUpper) ? 26 : 0)
			+ (password.Any(char.IsAsciiDigit) ? 10 : 0)
			+ (password.Any(c => char.IsAscii(c) && !char.IsAsciiLetterOrDigit(c)) ? 33 : 0)
			+ (password.Any(c => !char.IsAscii(c)) ? 100 : 0);
		// Characters equal to their predecessor don't count, so a run like "aaaa" counts once.
		int distinct = password.Where((c, i) => i == 0 || c != password[i - 1]).Count();
		// An empty password has pool zero and so zero bits; "Tr0ub4dor" gives 9 × log2(62) ≈ 53.6,
		// Medium.
		double bits = pool == 0 ? 0.0 : distinct * Math.Log2(pool);
		// At least eight characters are required whatever the bits.
		return password.Length >= 8 && bits >= 50 ? bits >= 75
			? PasswordStrength.Good
			: PasswordStrength.Medium
			: PasswordStrength.Weak;
	}

	public static string Generate() =>
		string.Join('-', Enumerable.Range(0, 5)
			.Select(static _ => RandomNumberGenerator.GetString(Alphabet, 4)));
}
