/*
 * An IOException that names which document limit was exceeded.
 */
namespace CalleVia.Services;

public sealed class EmlDocumentLimitException : IOException
{
    public EmlDocumentLimitException(string limitName, string message) : base(message) => LimitName = limitName;
    public string LimitName { get; }
}
