namespace Ixvalio.MediaEncryptor;

/// <summary>
/// 一组帮助条目，问答式。
/// </summary>
public record HelpItem(string Question, string Answer);
