/*
 * Models parsed email header data: a record holding each header field's raw and decoded text with
 * its offset and length in the source, and an address tree in which a group entry holds its member
 * addresses. DisplayText renders a group by recursing into its members.
 */
namespace CalleVia.Models;

public sealed record EmailHeaderField(
    int Index,
    string Name,
    string RawName,
    string RawValue,
    string RawText,
    string DecodedValue,
    long SourceOffset,
    int SourceLength);

public enum EmailAddressKind
{
    Mailbox,
    Group,
    Network,
    Unknown
}

public sealed class EmailAddress
{
    internal EmailAddress(
        EmailAddressKind kind,
        string displayName,
        string address,
        string? asciiAddress = null,
        IEnumerable<EmailAddress>? members = null)
    {
        Kind = kind;
        DisplayName = displayName ?? string.Empty;
        Address = address ?? string.Empty;
        // With no separate ASCII form given, AsciiAddress is the same string as Address.
        AsciiAddress = asciiAddress ?? Address;
        // The members are copied into a new array behind a read-only wrapper, so later changes to
        // the caller's sequence do not reach this address; null gives an empty list.
        Members = Freeze(members);
    }

    /// <summary>
    /// Classifies RFC 5322 mailbox, group, and RFC 2369 network address structures.
    /// Unknown preserves an unrecognized authored fragment as inert visible text.
    /// </summary>
    public EmailAddressKind Kind { get; }

    public string DisplayName { get; }

    public string Address { get; }

    public string AsciiAddress { get; }

    public IReadOnlyList<EmailAddress> Members { get; }

    /// <summary>
    /// A group named "Team" with members "a@x" and "Bob" at "b@y" renders as "Team: a@x, Bob
    /// &lt;b@y&gt;;". Other kinds fall back to whichever of name and address is present, and to
    /// "Name &lt;address&gt;" when both are.
    /// </summary>
    public string DisplayText => Kind == EmailAddressKind.Group
        ? $"{DisplayName}: {string.Join(", ", Members.Select(member => member.DisplayText))};"
        : string.IsNullOrWhiteSpace(DisplayName) ? Address
        : string.IsNullOrWhiteSpace(Address) ? DisplayName
        : $"{DisplayName} <{Address}>";

    public override string ToString() => DisplayText;

    private static IReadOnlyList<EmailAddress> Freeze(IEnumerable<EmailAddress>? values) =>
        Array.AsReadOnly((values ?? Array.Empty<EmailAddress>()).ToArray());
}
