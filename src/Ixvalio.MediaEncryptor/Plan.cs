namespace Ixvalio.MediaEncryptor;

/// <summary>What can be bought: a yearly or monthly subscription, or Pro for life.</summary>
public enum Plan
{
    /// <summary>
    /// Year is 0, the default value of a Plan.
    /// </summary>
    Year,
    Month,
    Lifetime,
}
