using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Ixvalio.MediaEncryptor.Core;

/// The play key of a library: the password, open. The password is run through PBKDF2 to get to the
/// 256 bit key, and that work is not repeated for every decrypted media file: the key of each salt and
/// amount that comes by is calculated and memorized, so that many media files in the same library cost
/// no more than one while playing.
///
/// All access to the memorized keys is guarded by a lock.
public sealed class LibraryPassword : IDisposable
{
	/// <summary>
	/// PBKDF2 runs at most once for each salt and amount, since the key is memorized below; files
	/// keep their own amount.
	/// </summary>
	internal const int DefaultIterations = 600_000;
	
	private readonly int _iterations;
	private readonly Lock _lock = new();
	private readonly Dictionary<string, Entry> _keys = [];
	
	private string _password;
	
	private bool _disposed;

	public LibraryPassword(string password) : this(password, DefaultIterations) { }

	internal LibraryPassword(string password, int iterations)
	{
		if (string.IsNullOrEmpty(password)) throw new ArgumentException("The password is empty.", nameof(password));
		
		_password = password;
		_iterations = iterations;
	}

	/// Returns the array of the key memorized by salt and amount: DO NOT clear it.
	internal byte[] MasterKey(ReadOnlySpan<byte> salt, int iterations)
	{
		lock (_lock)
		{
			// Checked inside the lock, so a key is never derived after Dispose has zeroed the
			// others.
			ObjectDisposedException.ThrowIf(_disposed, this);
			
			string key = Id(salt, iterations);
			if (!_keys.TryGetValue(key, out Entry? entry))
			{
				// The salt is copied so the entry does not keep the caller's memory.
				entry = new Entry(salt.ToArray(), iterations,
					Rfc2898DeriveBytes.Pbkdf2(_password, salt.ToArray(), iterations, HashAlgorithmName.SHA256, 32));
				_keys[key] = entry;
			}
			return entry.Key;
		}
	}

	/// Has a stream that has been opened with it decrypted at least once: its password is then correct.
	internal void MarkVerified(ReadOnlySpan<byte> salt, int iterations)
	{
		lock (_lock)
		{
			if (_keys.TryGetValue(Id(salt, iterations), out Entry? entry)) entry.Verified = true;
		}
	}

	/// The salt, the amount and the key with which a new file of this library comes to be: one that has been
	/// already opened is preferred, accordingly it is believed to be correct.
	internal (byte[] Salt, int Iterations, byte[] Key) ForNewFile()
	{
		lock (_lock)
		{
			foreach (Entry entry in _keys.Values)
			{
				// Only entries with this instance's amount are reused, so new files always get the
				// configured iterations.
				if (entry.Verified && entry.Iterations == _iterations) return (entry.Salt, entry.Iterations, entry.Key);
			}
		}
		
		byte[] salt = RandomNumberGenerator.GetBytes(16);
		byte[] key = MasterKey(salt, _iterations);
		// Marked at once: this salt is then reused for later new files instead of running PBKDF2
		// again.
		MarkVerified(salt, _iterations);
		return (salt, _iterations, key);
	}
	
	public void Dispose()
	{
		lock (_lock)
		{
			// These are the same arrays MasterKey handed out, so callers still holding them see
			// zeros.
			foreach (Entry entry in _keys.Values) CryptographicOperations.ZeroMemory(entry.Key);
			_keys.Clear();
			_password = "";
			_disposed = true;
		}
	}

	/// <summary>
	/// Salt bytes AB 01 with 600000 iterations give "AB01:600000".
	/// </summary>
	private static string Id(ReadOnlySpan<byte> salt, int iterations)
		=> Convert.ToHexString(salt) + ":" + iterations;

	private sealed class Entry
	{
		public Entry(byte[] salt, int iterations, byte[] key)
		{
			Salt = salt;
			Iterations = iterations;
			Key = key;
		}

		public byte[] Salt { get; }
		public int Iterations { get; }
		public byte[] Key { get; }
		public bool Verified { get; set; }
	}
}
