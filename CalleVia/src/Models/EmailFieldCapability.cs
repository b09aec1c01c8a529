namespace CalleVia.Models;

/// <summary>
/// Describes whether an e-mail field can be edited, with an optional reason code and message.
/// </summary>
public sealed record EmailFieldCapability(bool CanEdit, string? Code = null, string? Message = null)
{
    /// <summary>
    /// Shared instance for the common editable case; it carries no code or message.
    /// </summary>
    public static EmailFieldCapability Editable { get; } = new(true);
}
