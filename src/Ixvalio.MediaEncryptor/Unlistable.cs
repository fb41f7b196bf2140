namespace Ixvalio.MediaEncryptor;

/// <summary>
/// Folders the app can no longer list: the drive is gone, or reading the folder is no longer allowed.
/// Their library can't be opened until the folder is chosen again.
/// </summary>
public static class Unlistable
{
    /// <summary>
    /// Whether listing the folder fails.
    /// </summary>
    public static bool Contains(string folder)
    {
        try
        {
            // Asking for one entry is enough to make listing fail. Only I/O and access errors
            // count as unlistable. Other exceptions propagate.
            _ = Directory.EnumerateFileSystemEntries(folder).Any();
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }
}
