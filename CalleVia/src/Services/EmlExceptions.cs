/*
 * Exceptions that the email services throw when an edit, save or open is refused. Only the
 * EmlException family carries a rule Code. The fidelity, conflict and read-only errors extend
 * IOException or UnauthorizedAccessException, so a handler for EmlException does not catch them.
 */
namespace CalleVia.Services;

/// <summary>An email edit or save that was refused; Code names the rule, such as "UnsafeHtmlBody".</summary>
public class EmlException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed class EmlValidationException(string code, string message) : EmlException(code, message);
public sealed class EmlMutationNotSupportedException(string code, string message) : EmlException(code, message);
/// <summary>
/// Always uses the code "LiveEditConflict", so callers can match it like any other rule code.
/// </summary>
public sealed class EmlLiveEditConflictException(string message) : EmlException("LiveEditConflict", message);
/// <summary>
/// These exceptions carry no Code and are caught as ordinary I/O or access errors.
/// </summary>
public sealed class EmlFidelityException(string message) : IOException(message);
public sealed class EmlSourceConflictException(string message) : IOException(message);
public sealed class EmlDestinationConflictException(string message) : IOException(message);
public sealed class EmlReadOnlyDestinationException(string message) : UnauthorizedAccessException(message);
