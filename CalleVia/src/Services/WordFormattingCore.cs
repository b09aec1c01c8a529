/*
 * Two immutable result records for formatting operations: one reports an operation's current state
 * and whether it can be applied, the other reports the outcome of applying it. Each takes every
 * value through its constructor and returns them through Deconstruct in that same order.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace CalleVia.Services;

/// <summary>
/// As a record, two results with equal property values compare equal, and a with expression copies
/// one while changing a property through its init accessor.
/// </summary>
public sealed record WordFormattingQueryResult
{
    public WordFormattingOperation Operation { get; init; }

    public WordFormattingState State { get; init; }

    public bool CanApply { get; init; }

    public string AccessibleReason { get; init; }

    public WordFormattingQueryResult(
        WordFormattingOperation Operation,
        WordFormattingState State,
        bool CanApply,
        string AccessibleReason)
    {
        this.Operation = Operation;
        this.State = State;
        this.CanApply = CanApply;
        this.AccessibleReason = AccessibleReason;
    }

    /// <summary>
    /// Enables var (op, state, canApply, reason) = result; the out parameters follow constructor
    /// order.
    /// </summary>
    public void Deconstruct(
        out WordFormattingOperation Operation,
        out WordFormattingState State,
        out bool CanApply,
        out string AccessibleReason)
    {
        Operation = this.Operation;
        State = this.State;
        CanApply = this.CanApply;
        AccessibleReason = this.AccessibleReason;
    }
}

public sealed record WordFormattingApplyResult
{
    public WordFormattingOperation Operation { get; init; }

    public WordFormattingApplyStatus Status { get; init; }

    public WordFormattingRefusalReason RefusalReason { get; init; }

    public string AccessibleReason { get; init; }

    /// <summary>
    /// Computed from Status rather than stored: only Applied counts as success, so any other status
    /// reads false whatever RefusalReason holds.
    /// </summary>
    public bool Succeeded => Status == WordFormattingApplyStatus.Applied;

    public WordFormattingApplyResult(
        WordFormattingOperation Operation,
        WordFormattingApplyStatus Status,
        WordFormattingRefusalReason RefusalReason,
        string AccessibleReason)
    {
        this.Operation = Operation;
        this.Status = Status;
        this.RefusalReason = RefusalReason;
        this.AccessibleReason = AccessibleReason;
    }

    public void Deconstruct(
        out WordFormattingOperation Operation,
        out WordFormattingApplyStatus Status,
        out WordFormattingRefusalReason RefusalReason,
        out string AccessibleReason)
    {
        Operation = this.Operation;
        Status = this.Status;
        RefusalReason = this.RefusalReason;
        AccessibleReason = this.AccessibleReason;
    }
}
