/*
 * Builds minimal HTML document shells whose head always carries a fixed body-typography style
 * element, and defines immutable records for an HTML source's encoding, newline counts, UTF-16
 * spans, lexer tokens and parse diagnostics. The shell builders join fixed fragments with the
 * caller's newline string, so every line break in the output matches it. The records only validate
 * and hold values; HtmlSourceEncoding is the only one whose constructor rejects inconsistent
 * input.
 */
namespace CalleVia.Models;

internal static class HtmlDefaultTypography
{
	public const string FontFamilyCss = "\"Segoe UI Variable Text\", \"Segoe UI\", sans-serif";
	public const string FontSizeCss = "16px";
	public const string LineHeightCss = "1.6";

	public const string BodyCss =
		"body { font-family: " + FontFamilyCss + "; font-size: " + FontSizeCss +
		"; line-height: " + LineHeightCss + "; }";

	public const string StyleElement =
		"<style id=\"ixberex-default-typography\">" + BodyCss + "</style>";

	/// <summary>
	/// Matches CreateCanonicalDocumentSource("\r\n") with the charset included, character for
	/// character.
	/// </summary>
	public const string CanonicalDocumentSource =
		"<!DOCTYPE html>\r\n<html>\r\n<head>\r\n  <meta charset=\"utf-8\">\r\n  " + StyleElement +
		"\r\n</head>\r\n<body></body>\r\n</html>\r\n";

	public static string CreateCanonicalDocumentSource(string newline, bool includeUtf8Charset = true)
	{
		ArgumentNullException.ThrowIfNull(newline);
		// The meta fragment carries its own trailing newline, so leaving it out removes the whole
		// line instead of leaving a blank one.
		string meta = includeUtf8Charset ? "  <meta charset=\"utf-8\">" + newline : string.Empty;
		return string.Concat(
			"<!DOCTYPE html>",
			newline,
			"<html>",
			newline,
			"<head>",
			newline,
			meta,
			"  ",
			StyleElement,
			newline,
			"</head>",
			newline,
			"<body></body>",
			newline,
			"</html>",
			newline);
	}

	/// <summary>Build shell with selectable doctype / charset prefix fragments.</summary>
	public static string CreateEnvelope(string newline, bool includeDoctype, bool includeUtf8Charset)
	{
		ArgumentNullException.ThrowIfNull(newline);
		// With both flags true the output equals CreateCanonicalDocumentSource(newline). Without
		// the doctype, the text starts directly at the html tag.
		string doctype = includeDoctype ? "<!DOCTYPE html>" + newline : string.Empty;
		string charset = includeUtf8Charset ? "  <meta charset=\"utf-8\">" + newline : string.Empty;

		return string.Concat(
			doctype,
			"<html>",
			newline,
			"<head>",
			newline,
			charset,
			"  ",
			StyleElement,
			newline,
			"</head>",
			newline,
			"<body></body>",
			newline,
			"</html>",
			newline);
	}
}

/// <summary>
/// Observed encoding: name, code page, byte-order mark and declaration.
/// </summary>
public sealed record HtmlSourceEncoding
{
	public HtmlSourceEncoding(
		string webName,
		int codePage,
		bool hasByteOrderMark,
		int byteOrderMarkLength,
		HtmlEncodingDeclarationKind declarationKind,
		string declaredCharset)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(webName);
		// Code page must be positive and the preamble length non-negative. DeclaredCharset is not
		// checked and may be null or empty.
		if (codePage <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(codePage));
		}

		if (byteOrderMarkLength < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(byteOrderMarkLength));
		}

		// A preamble length is only allowed when a byte-order mark is present. For example,
		// (false, 3) throws, while (true, 3) and (true, 0) are both accepted.
		if (!hasByteOrderMark && byteOrderMarkLength != 0)
		{
			throw new ArgumentException(
				"An encoding without a byte-order mark cannot have a non-zero preamble length.",
				nameof(byteOrderMarkLength));
		}

		WebName = webName;
		CodePage = codePage;
		HasByteOrderMark = hasByteOrderMark;
		ByteOrderMarkLength = byteOrderMarkLength;
		DeclarationKind = declarationKind;
		DeclaredCharset = declaredCharset;
	}

	public string WebName { get; }

	public int CodePage { get; }

	public bool HasByteOrderMark { get; }

	public int ByteOrderMarkLength { get; }

	public HtmlEncodingDeclarationKind DeclarationKind { get; }

	public string DeclaredCharset { get; }
}

/// <summary>Counts + classification derived from text.</summary>
public sealed record HtmlNewlineProfile(
	HtmlNewlineKind Kind,
	int CrLfCount,
	int LineFeedCount,
	int CarriageReturnCount)
{
	/// <summary>
	/// This is a plain sum of the three counters; for example, 2, 1 and 0 give 3.
	/// </summary>
	public int TotalCount => CrLfCount + LineFeedCount + CarriageReturnCount;
}

/// <summary>Diagnostics and token spans use UTF-16 indexing (same as <see cref="string"/>.Length).</summary>
public sealed record HtmlSourceSpan(int Start, int Length, int Line, int Column)
{
	/// <summary>
	/// End is the first index past the span: Start 4 with Length 3 gives 7. The checked addition
	/// throws OverflowException instead of wrapping, for example with Start int.MaxValue and Length
	/// 1.
	/// </summary>
	public int End => checked(Start + Length);
}

/// <summary>
/// Lexer token skeleton.
/// </summary>
public sealed record HtmlSourceToken(
	HtmlSourceTokenKind Kind,
	HtmlSourceSpan Span,
	string? Name = null,
	bool IsMalformed = false);

public sealed record HtmlParseDiagnostic(
	string Code,
	string Message,
	HtmlParseDiagnosticSeverity Severity,
	HtmlSourceSpan Span);
