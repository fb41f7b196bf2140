using System.Security.Cryptography;
using System.Text;
using Microsoft.Maui.Storage;

namespace Ixvalio.MediaEncryptor;

/// <summary>
/// Failed unlock times, remembered per library folder in Preferences, outside the folder itself.
/// Value is newline-free: unix seconds, oldest first, pruned to the last entries.
/// </summary>
public static class LoginJournal
{
  internal const int MaxEntries = 50;

  public static void Record(string folder)
  {
    // Appending then keeping the last MaxEntries drops the oldest, so at most 50 times are stored.
    IEnumerable<DateTimeOffset> kept = Read(folder).Append(DateTimeOffset.UtcNow).TakeLast(MaxEntries);
    Preferences.Default.Set(Key(folder),
        string.Join(';', kept.Select(at => at.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture))));
  }

  /// <summary>The folder's journal, cleared.</summary>
  public static IReadOnlyList<DateTimeOffset> Take(string folder)
  {
    List<DateTimeOffset> entries = Read(folder);
    Preferences.Default.Remove(Key(folder));
    return entries;
  }

  private static List<DateTimeOffset> Read(string folder)
  {
    List<DateTimeOffset> entries = [];
    foreach (string field in Preferences.Default.Get(Key(folder), string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
    {
      // NumberStyles.None rejects signs and spaces; the upper bound keeps FromUnixTimeSeconds from
      // throwing, so a corrupt field is skipped.
      if (long.TryParse(field, System.Globalization.NumberStyles.None,
              System.Globalization.CultureInfo.InvariantCulture, out long seconds) && seconds < 253402300800L)
        entries.Add(DateTimeOffset.FromUnixTimeSeconds(seconds));
    }
    return entries;
  }

  /// <summary>
  /// Full path, upper-cased, gives relative or differently cased spellings of one folder the same
  /// fixed-length hashed key.
  /// </summary>
  private static string Key(string folder) =>
      "attempts-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(folder).ToUpperInvariant())));
}
