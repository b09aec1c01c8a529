/*
 * Describes the outcome of saving a PDF: where and when it was written, its length, fingerprint,
 * fidelity status and the reopened document. It also defines three exceptions that separate
 * failure kinds. Security and external-change failures derive from IOException, so ordinary I/O
 * catch blocks also catch them, while the compatibility failure derives from
 * InvalidOperationException and escapes such handlers.
 */
using System.Buffers.Text;
using System.IO;

namespace CalleVia.Models;

public sealed record PdfDocumentSaveResult(
    string Path,
    DateTime LastWriteTimeUtc,
    long Length,
    PdfDocumentFingerprint SavedFingerprint,
    PdfSaveFidelityStatus FidelityStatus,
    PdfDocumentOpenResult OpenedDocument);

public sealed class PdfDocumentSecurityException : IOException
{
    public PdfDocumentSecurityException(string message)
        : base(message)
    {
    }

    public PdfDocumentSecurityException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class PdfDocumentCompatibilityException : InvalidOperationException
{
    public PdfDocumentCompatibilityException(string message)
        : base(message)
    {
    }

    public PdfDocumentCompatibilityException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Only a message constructor exists, so no inner exception can be attached here.
/// </summary>
public sealed class PdfExternalChangeException : IOException
{
    public PdfExternalChangeException(string message)
        : base(message)
    {
    }
}
