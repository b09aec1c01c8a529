using System;
using CalleVia.Models;

namespace CalleVia.Email;

/// <summary>One reversible message-content working-copy state transition.</summary>
internal sealed record EmailEditHistoryEntry(
    EmailDocumentWorkingCopyState Before,
    EmailDocumentWorkingCopyState After,
    string CoalescingKey,
    DateTime TimestampUtc);
