/*
 * Publishes one trusted editor shell at a time and answers the host's navigation, resource and
 * bridge-message checks against the shell most recently published. Each Publish builds the shell
 * under a fixed origin and stamps its URI with a random per-instance hex token and a fresh
 * generation number. Top-level navigation is admitted only to the exact current shell URI. GET
 * requests for that URI return the shell HTML with its Content-Security-Policy, other GETs are
 * looked up in the projection's resource table, and everything else is refused with a 403. A
 * bridge message is accepted only when it comes from the current shell URI and the protocol parser
 * matches the token and the live generation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CalleVia.Html;

/// <summary>
/// Owns the single-use, immutable trusted origin and bridge-message admission rules.
/// </summary>
internal sealed class HtmlWebViewSecuritySession
{
    public const string TrustedOrigin = "https://ixberex.invalid";

    /// <summary>
    /// 24 random bytes become 48 lowercase hex characters; the token stays fixed for this instance
    /// and goes into every published URI and every bridge-message check.
    /// </summary>
    private readonly string _sessionToken =
        Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    private HtmlTrustedShellDocument? _shell;
    /// <summary>
    /// Only Publish increments it, atomically; it is read through Volatile so message checks see
    /// the latest value.
    /// </summary>
    private long _generation;

    public string SessionToken => _sessionToken;

    public long Generation => Volatile.Read(ref _generation);

    public Uri? CurrentUri => _shell?.Uri;

    public HtmlTrustedShellDocument Publish(
        HtmlSanitizedProjection projection,
        HtmlEditorTheme? theme = null,
        string accessibleName = "HTML document",
        bool allowDataImages = true,
        bool forceAutoColorsForDescendants = false,
        bool allowStyledPaste = false)
    {
        ArgumentNullException.ThrowIfNull(projection);
        // The counter advances before the shell is built, so a failed build still uses up a
        // number. If the first publish gets 1 and the second gets 2, a message carrying generation
        // 1 fails after the second publish.
        long generation = Interlocked.Increment(ref _generation);
        Uri uri = new($"{TrustedOrigin}/editor/index.html?session={_sessionToken}&generation={generation}", UriKind.Absolute);
        // The old shell remains authoritative until every validation and document
        // construction step for its replacement has completed successfully.
        HtmlTrustedShellDocument replacement = HtmlTrustedEditorShell.Create(
            uri, projection, _sessionToken, generation, theme, accessibleName, allowDataImages,
            forceAutoColorsForDescendants, allowStyledPaste);
        _shell = replacement;
        return replacement;
    }

    /// <summary>
    /// This is an ordinal comparison of the full escaped absolute URI, so the path, session and
    /// generation query must all match exactly; a null URI or no published shell yields false.
    /// </summary>
    public bool IsNavigationAllowed(Uri? uri) =>
        uri is not null && _shell is not null &&
        Uri.Compare(uri, _shell.Uri, UriComponents.AbsoluteUri, UriFormat.UriEscaped, StringComparison.Ordinal) == 0;

    public bool TryResolveRequest(string method, Uri? uri, out HtmlWebResourceResponse response)
    {
        response = Forbidden();
        // The local copy keeps the headers and content of one response taken from a single shell.
        HtmlTrustedShellDocument? shell = _shell;
        // Any method other than GET, including HEAD and POST, leaves the preset 403 and returns
        // false.
        if (shell is null || uri is null || !string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (IsNavigationAllowed(uri))
        {
            // The shell's own CSP travels as a response header; no-store keeps the document out of
            // the cache and nosniff pins the declared type.
            response = new HtmlWebResourceResponse(
                200,
                "OK",
                "text/html; charset=utf-8",
                "Content-Type: text/html; charset=utf-8\r\n" +
                $"Content-Security-Policy: {shell.ContentSecurityPolicy}\r\n" +
                "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff",
                shell.Content);
            return true;
        }

        // Any other URI must be found in the current projection's resource table, and its content
        // type comes from that resource.
        if (shell.Projection.Resources.TryResolve(uri, out HtmlEditorResource resource))
        {
            response = new HtmlWebResourceResponse(
                200,
                "OK",
                resource.ContentType,
                $"Content-Type: {resource.ContentType}\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff",
                resource.Content);
            return true;
        }

        return false;
    }

    public bool TryAcceptMessage(Uri? source, string? json, out HtmlEditorBridgeCommand? command)
    {
        command = null;
        // The source check runs first. The parser then gets the session token and the generation
        // read at call time, so messages stamped for an older shell fail.
        return IsNavigationAllowed(source)
            && HtmlEditorBridgeProtocol.TryParse(json, _sessionToken, Generation, out command);
    }

    public void TrimInactiveContent()
    {
        if (_shell is null)
        {
            return;
        }

        // The shell URI is kept, so navigation and message admission still pass. The HTML bytes,
        // body, stylesheet and attribute maps are emptied, so a later request for the shell URI is
        // served an empty body.
        _shell = _shell with
        {
            Content = ReadOnlyMemory<byte>.Empty,
            Projection = _shell.Projection with
            {
                BodyHtml = string.Empty,
                StyleSheet = string.Empty,
                HtmlAttributes = new Dictionary<string, string>(),
                BodyAttributes = new Dictionary<string, string>()
            }
        };
    }

    /// <summary>Used by the host after navigation revokes this generation's loader.</summary>
    internal void ClearPublishedShell() => _shell = null;

    /// <summary>
    /// A new byte array is built on every call.
    /// </summary>
    public static HtmlWebResourceResponse Forbidden() =>
        new(403, "Forbidden", "text/plain; charset=utf-8",
            "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff",
            "Blocked by CalleVia."u8.ToArray());
}
