/*
 * Checks a proposed change from a baseline working-copy state to a candidate, and throws instead
 * of returning a result. Only fields that differ ordinally from the baseline are checked, each
 * against the capability the classifier assigned, so an unchanged locked field never blocks the
 * transition. Changed headers get value checks that reuse the classifier's character rules and
 * header names. Changed bodies are checked for added or removed alternatives, capability,
 * character length, per-part and combined UTF-8 budgets, and the HTML authoring policy.
 * EmlMutationNotSupportedException marks an edit the capabilities forbid, and
 * EmlValidationException marks an invalid value.
 */
using System.Text;
using MimeKit;
using CalleVia.Models;

namespace CalleVia.Services;

internal static class EmailMutationValidator
{
    public static void ValidateTransition(EmailDocumentWorkingCopyState baseline, EmailDocumentWorkingCopyState candidate,
        EmailEditCapabilities capabilities, EmlDocumentLimits limits)
    {
        ArgumentNullException.ThrowIfNull(baseline); ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(capabilities); ArgumentNullException.ThrowIfNull(limits);
        foreach (EmailMutableHeader header in Enum.GetValues<EmailMutableHeader>())
        {
            string original = GetHeader(baseline, header), value = GetHeader(candidate, header);
            // An unchanged header is skipped, even when it is locked or its stored value would
            // fail validation.
            if (string.Equals(original, value, StringComparison.Ordinal)) continue;
            EmailFieldCapability capability = capabilities.GetHeader(header);
            // The capability's own code and message are surfaced when present. Fixed fallbacks are
            // used only when they are null.
            if (!capability.CanEdit) throw new EmlMutationNotSupportedException(capability.Code ?? "HeaderLocked", capability.Message ?? "This header cannot be edited safely.");
            // ValidateHeaderValue returns early for a blank value, so a blank From passes here and
            // is decided by the next check.
            ValidateHeaderValue(header, value, limits);
            // Only clearing a previously non-blank From is restricted. Changing one blank value to
            // another, such as "" to " ", is allowed.
            if (header == EmailMutableHeader.From && string.IsNullOrWhiteSpace(value) && !string.IsNullOrWhiteSpace(original) && !capabilities.AllowsBlankFrom)
                throw new EmlValidationException("FromRequiredForSentMessage", "From can be blank only in an explicit X-Unsent draft.");
        }
        ValidateBodyTransition(EmailBodyKind.PlainText, baseline.PlainTextBody, candidate.PlainTextBody, capabilities.PlainText, limits);
        ValidateBodyTransition(EmailBodyKind.Html, baseline.HtmlBody, candidate.HtmlBody, capabilities.HtmlSource, limits);
        // Budgets are enforced only when at least one body changed, but they always measure both
        // candidate bodies together.
        if (!string.Equals(baseline.PlainTextBody, candidate.PlainTextBody, StringComparison.Ordinal) ||
            !string.Equals(baseline.HtmlBody, candidate.HtmlBody, StringComparison.Ordinal))
            ValidateBodyBudgets(candidate, limits);
        // The HTML policy runs only on a changed, non-null HTML body. A removed body has already
        // been refused by ValidateBodyTransition.
        if (!string.Equals(baseline.HtmlBody, candidate.HtmlBody, StringComparison.Ordinal) && candidate.HtmlBody != null &&
            !EmailHtmlAuthoringPolicy.IsSafe(candidate.HtmlBody, out string? reason))
            throw new EmlValidationException("UnsafeHtmlBody", reason);
    }

    private static void ValidateBodyTransition(EmailBodyKind kind, string? baseline, string? candidate,
        EmailFieldCapability capability, EmlDocumentLimits limits)
    {
        if (string.Equals(baseline, candidate, StringComparison.Ordinal)) return;
        // A null on only one side means a body alternative would be added or removed. This is
        // refused before the capability is consulted.
        if (baseline == null || candidate == null)
            throw new EmlMutationNotSupportedException("MimeTopologyChangeNotSupported", "Phase 3 cannot add or remove MIME body alternatives in an opened message.");
        if (!capability.CanEdit)
            throw new EmlMutationNotSupportedException(capability.Code ?? "BodyLocked", capability.Message ?? "This body cannot be edited safely.");
        // This limit counts UTF-16 characters. ValidateBodyBudgets later limits UTF-8 bytes
        // separately.
        if (candidate.Length > limits.MaxDecodedTextCharacters)
            throw new EmlValidationException(kind == EmailBodyKind.Html ? "HtmlBodyTooLarge" : "PlainBodyTooLarge", "The edited message body exceeds the authoring safety limit.");
    }

    internal static void ValidateHeaderValue(EmailMutableHeader header, string value, EmlDocumentLimits limits)
    {
        ValidateWellFormedUnicode(value, EmailEditCapabilityClassifier.HeaderName(header));
        if (EmailEditCapabilityClassifier.ContainsForbiddenHeaderCharacter(value))
            throw new EmlValidationException("HeaderInjection", EmailEditCapabilityClassifier.HeaderName(header) + " cannot contain control or bidirectional-override characters.");
        // Both limits apply. For example, 100 CJK characters are 100 UTF-16 characters but 300
        // UTF-8 bytes against MaxHeaderLineBytes.
        if (value.Length > EmailAuthoringLimits.MaxEditableHeaderCharacters || Encoding.UTF8.GetByteCount(value) > limits.MaxHeaderLineBytes)
            throw new EmlValidationException("HeaderTooLarge", EmailEditCapabilityClassifier.HeaderName(header) + " exceeds the header safety limit.");
        // Subject and blank values need no address parsing. A blank value is therefore accepted
        // for every header at this point.
        if (header == EmailMutableHeader.Subject || string.IsNullOrWhiteSpace(value)) return;
        if (!InternetAddressList.TryParse(new ParserOptions
        {
            AddressParserComplianceMode = RfcComplianceMode.Strict,
            MaxAddressGroupDepth = limits.MaxAddressGroupDepth
        }, value, out InternetAddressList? addresses))
            throw new EmlValidationException("InvalidAddressHeader", EmailEditCapabilityClassifier.HeaderName(header) + " is not a valid address list.");
        // This is the same flattened count and display-length budget that the classifier applies
        // when it opens the document, but here an overflow throws.
        int count = 0, displayCharacters = 0;
        foreach (InternetAddress address in FlattenAddresses(addresses))
        {
            count++;
            displayCharacters = checked(displayCharacters + address.ToString(false).Length);
            if (count > limits.MaxAddressCount || displayCharacters > limits.MaxAddressDisplayCharacters)
                throw new EmlValidationException("AddressBudgetExceeded", EmailEditCapabilityClassifier.HeaderName(header) + " exceeds the address safety budget.");
        }
        // A non-blank From must parse to exactly one mailbox. A group or a list of two addresses
        // throws.
        if (header == EmailMutableHeader.From && (addresses.Count != 1 || addresses[0] is not MailboxAddress))
            throw new EmlValidationException("InvalidFromHeader", "From must be blank for an unsent draft or contain exactly one mailbox.");
    }

    internal static void ValidateWellFormedUnicode(string value, string fieldName)
    {
        try { _ = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetByteCount(value); }
        catch (EncoderFallbackException) { throw new EmlValidationException("InvalidUnicode", fieldName + " contains an unpaired UTF-16 surrogate and cannot be encoded safely."); }
    }

    internal static void ValidateBodyBudgets(EmailDocumentWorkingCopyState state, EmlDocumentLimits limits)
    {
        long total = 0;
        // A null body is skipped. Each present body is first checked for well-formed UTF-16, then
        // limited per part, then added to the running total.
        foreach ((string name, string? value) in new[] { ("Plain-text body", state.PlainTextBody), ("HTML body", state.HtmlBody) })
        {
            if (value == null) continue;
            ValidateWellFormedUnicode(value, name);
            int bytes = Encoding.UTF8.GetByteCount(value);
            if (bytes > limits.MaxDecodedTextPartBytes)
                throw new EmlValidationException("BodyByteBudgetExceeded", name + " exceeds the bounded decoded-byte authoring limit.");
            // The total is a long, and the checked addition throws on overflow instead of wrapping
            // below MaxTotalDecodedTextBytes.
            total = checked(total + bytes);
            if (total > limits.MaxTotalDecodedTextBytes)
                throw new EmlValidationException("TotalBodyByteBudgetExceeded", "The combined email body alternatives exceed the decoded-byte authoring limit.");
        }
    }

    private static IEnumerable<InternetAddress> FlattenAddresses(IEnumerable<InternetAddress> addresses)
    {
        foreach (InternetAddress address in addresses)
        {
            yield return address;
            if (address is GroupAddress group)
                foreach (InternetAddress member in FlattenAddresses(group.Members))
                    yield return member;
        }
    }

    /// <summary>
    /// Reads the working-copy field that matches each mutable header, so baseline and candidate can
    /// be compared header by header.
    /// </summary>
    private static string GetHeader(EmailDocumentWorkingCopyState state, EmailMutableHeader header) => header switch
    {
        EmailMutableHeader.Subject => state.Subject,
        EmailMutableHeader.From => state.From,
        EmailMutableHeader.To => state.To,
        EmailMutableHeader.Cc => state.Cc,
        EmailMutableHeader.Bcc => state.Bcc,
        EmailMutableHeader.ReplyTo => state.ReplyTo,
        _ => throw new ArgumentOutOfRangeException(nameof(header))
    };
}
