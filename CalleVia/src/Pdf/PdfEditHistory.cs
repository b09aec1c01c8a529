/*
 * Keeps a linear undo/redo history of editor operations as one list plus a cursor. Entries before
 * _position are applied, entries after it can be redone, and a new edit discards those. For the
 * operation types it knows, FreezeOperation copies the mutable collections into read-only arrays
 * when an edit is stored and when MarkSaved records the saved list, so later changes to the
 * caller's lists do not reach the history. IsDirty compares the applied prefix with the saved list
 * field by field through OperationsEquivalent. Every state change raises Changed after the fields
 * are updated.
 */
namespace CalleVia.Pdf;
/// <summary>
/// Tracks ordered, reversible authored-PDF editor operations against one immutable source document.
/// </summary>
public sealed class PdfEditHistory
{
    /// <summary>
    /// Default cap on how many operations can be applied at once; TryApply checks it against
    /// _position, not against the stored list length.
    /// </summary>
    public const int DefaultMaximumEntries = 5000;
    /// <summary>
    /// Always positive, because the constructor rejects zero and negative values.
    /// </summary>
    private readonly int _maximumEntries;
    /// <summary>
    /// Holds both applied and redoable operations; indexes at or beyond _position form the redo
    /// tail.
    /// </summary>
    private readonly List<PdfEditorEditOperation> _entries = new();
    /// <summary>
    /// Number of applied operations, kept between 0 and _entries.Count by TryApply, Undo and Redo.
    /// </summary>
    private int _position;
    /// <summary>
    /// Frozen baseline from the last MarkSaved; it is empty at start and after Clear, so a history
    /// with no applied edits reports IsDirty as false.
    /// </summary>
    private IReadOnlyList<PdfEditorEditOperation> _savedOperations = Array.Empty<PdfEditorEditOperation>();

    public PdfEditHistory(int maximumEntries = DefaultMaximumEntries)
    {
        // A cap of zero or less would make every TryApply fail, so it is rejected up front.
        if (maximumEntries <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumEntries));
        }

        _maximumEntries = maximumEntries;
    }

    public event EventHandler? Changed;

    public bool CanUndo => _position > 0;
    public bool CanRedo => _position < _entries.Count;
    public bool IsDirty => !OperationsEquivalent(CurrentOperations, _savedOperations);
    /// <summary>
    /// Counts applied operations only; after three applies and one undo, Count is 2 while _entries
    /// still holds 3.
    /// </summary>
    public int Count => _position;
    public int MaximumEntries => _maximumEntries;
    /// <summary>
    /// Builds a new array on each read, so a caller's list is not changed by a later Apply or Undo.
    /// </summary>
    public IReadOnlyList<PdfEditorEditOperation> CurrentOperations => Array.AsReadOnly(_entries.Take(_position).ToArray());

    public void Apply(PdfEditorEditOperation operation)
    {
        if (!TryApply(operation))
        {
            // Apply reports the cap as an exception where TryApply returns false.
            throw new InvalidOperationException($"A PDF working copy supports at most {_maximumEntries:N0} edit transactions.");
        }
    }

    public bool TryApply(PdfEditorEditOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // With a cap of 2 and entries [a,b] after one undo (_position 1), applying c passes this
        // check: b is dropped and c takes its place.
        if (_position >= _maximumEntries)
        {
            return false;
        }

        // Applying after an undo discards the redo tail; entries [a,b,c] at position 1 become [a],
        // then [a,d].
        if (_position < _entries.Count)
        {
            _entries.RemoveRange(_position, _entries.Count - _position);
        }

        _entries.Add(FreezeOperation(operation));
        _position++;
        // Raised after the cursor moves, so handlers see the updated CanUndo, CanRedo and IsDirty.
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool Undo()
    {
        if (!CanUndo)
        {
            return false;
        }

        // Only the cursor moves; the entry stays in _entries so Redo can restore it.
        _position--;
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool Redo()
    {
        if (!CanRedo)
        {
            return false;
        }

        _position++;
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void MarkSaved()
    {
        // Uses the applied prefix as it stands now as the saved baseline.
        MarkSaved(CreateSnapshot());
    }

    public void MarkSaved(PdfEditorEditSnapshot savedSnapshot)
    {
        ArgumentNullException.ThrowIfNull(savedSnapshot);
        // The snapshot may hold any list, such as one taken before later edits; its operations are
        // frozen again so the baseline does not depend on the snapshot's own collections.
        _savedOperations = Array.AsReadOnly(savedSnapshot.Operations.Select(FreezeOperation).ToArray());
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        // Drops the saved baseline as well as the entries, so the cleared history is not dirty.
        _entries.Clear();
        _position = 0;
        _savedOperations = Array.Empty<PdfEditorEditOperation>();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public PdfEditorEditSnapshot CreateSnapshot()
    {
        // Takes a copy of the applied prefix and stamps it with the UTC time of the call.
        return new PdfEditorEditSnapshot(Array.AsReadOnly(CurrentOperations.ToArray()), DateTime.UtcNow);
    }

    /// <summary>
    /// Each known operation type is copied with a with-expression that replaces its collection
    /// members with read-only array copies; any other type is stored as given.
    /// </summary>
    private static PdfEditorEditOperation FreezeOperation(PdfEditorEditOperation operation)
    {
        return operation switch
        {
            PdfReplaceTextBlockOperation replace => replace with { SourceBlock = CalleVia.Models.PdfTextBlockSnapshot.Freeze(replace.SourceBlock) },
            PdfReplaceOcrTextBlockOperation replaceOcr => replaceOcr with { ReplacementLines = Array.AsReadOnly(replaceOcr.ReplacementLines.Select(FreezeLine).ToArray()) },
            PdfReplaceTextGroupOperation replaceGroup => replaceGroup with { FragmentLocators = Array.AsReadOnly(replaceGroup.FragmentLocators.ToArray()) },
            PdfDeleteTextGroupOperation delete => delete with { FragmentLocators = Array.AsReadOnly(delete.FragmentLocators.ToArray()) },
            PdfMoveTextGroupOperation move => move with { FragmentLocators = Array.AsReadOnly(move.FragmentLocators.ToArray()) },
            _ => operation
        };
    }

    /// <summary>
    /// Copies Words (with each word's Glyphs), Glyphs and Runs; a null Runs stays null rather than
    /// becoming empty.
    /// </summary>
    private static PdfEditorTextLine FreezeLine(PdfEditorTextLine line)
    {
        return line with
        {
            Words = Array.AsReadOnly(line.Words.Select(word => word with { Glyphs = Array.AsReadOnly(word.Glyphs.ToArray()) }).ToArray()),
            Glyphs = Array.AsReadOnly(line.Glyphs.ToArray()),
            Runs = line.Runs is null ? null : Array.AsReadOnly(line.Runs.ToArray())
        };
    }

    /// <summary>
    /// Compares the lists position by position. For the five listed operation types, the listed
    /// fields are compared directly and their collections by element through SequenceEqual, so
    /// separately frozen copies with equal contents still match; a frozen baseline can therefore
    /// equal the current operations.
    /// </summary>
    private static bool OperationsEquivalent(
        IReadOnlyList<PdfEditorEditOperation> first,
        IReadOnlyList<PdfEditorEditOperation> second)
    {
        if (first.Count != second.Count)
        {
            return false;
        }

        for (var index = 0; index < first.Count; index++)
        {
            // The source block is compared only by its Fingerprint, using an ordinal string match.
            if (first[index] is PdfReplaceTextBlockOperation firstReplace &&
                second[index] is PdfReplaceTextBlockOperation secondReplace)
            {
                if (firstReplace.OperationId != secondReplace.OperationId ||
                    firstReplace.PageIndex != secondReplace.PageIndex ||
                    firstReplace.TargetBlockId != secondReplace.TargetBlockId ||
                    !string.Equals(firstReplace.SourceBlock.Fingerprint, secondReplace.SourceBlock.Fingerprint, StringComparison.Ordinal) ||
                    !string.Equals(firstReplace.ReplacementText, secondReplace.ReplacementText, StringComparison.Ordinal) ||
                    firstReplace.Bounds != secondReplace.Bounds ||
                    firstReplace.Style != secondReplace.Style ||
                    firstReplace.PreviewBackgroundArgb != secondReplace.PreviewBackgroundArgb ||
                    firstReplace.HasUniformPreviewBackground != secondReplace.HasUniformPreviewBackground)
                {
                    return false;
                }

                continue;
            }

            if (first[index] is PdfReplaceTextGroupOperation firstReplaceGroup &&
                second[index] is PdfReplaceTextGroupOperation secondReplaceGroup)
            {
                if (firstReplaceGroup.OperationId != secondReplaceGroup.OperationId ||
                    firstReplaceGroup.PageIndex != secondReplaceGroup.PageIndex ||
                    firstReplaceGroup.TargetObjectId != secondReplaceGroup.TargetObjectId ||
                    firstReplaceGroup.AddOperationId != secondReplaceGroup.AddOperationId ||
                    firstReplaceGroup.AddedObjectId != secondReplaceGroup.AddedObjectId ||
                    !string.Equals(firstReplaceGroup.ReplacementText, secondReplaceGroup.ReplacementText, StringComparison.Ordinal) ||
                    firstReplaceGroup.Origin != secondReplaceGroup.Origin ||
                    firstReplaceGroup.OriginalBounds != secondReplaceGroup.OriginalBounds ||
                    firstReplaceGroup.Bounds != secondReplaceGroup.Bounds ||
                    firstReplaceGroup.Style != secondReplaceGroup.Style ||
                    firstReplaceGroup.PreviewBackgroundArgb != secondReplaceGroup.PreviewBackgroundArgb ||
                    !firstReplaceGroup.FragmentLocators.SequenceEqual(secondReplaceGroup.FragmentLocators))
                {
                    return false;
                }

                continue;
            }

            if (first[index] is PdfReplaceOcrTextBlockOperation firstReplaceOcr &&
                second[index] is PdfReplaceOcrTextBlockOperation secondReplaceOcr)
            {
                if (firstReplaceOcr.OperationId != secondReplaceOcr.OperationId ||
                    firstReplaceOcr.PageIndex != secondReplaceOcr.PageIndex ||
                    firstReplaceOcr.TargetBlockId != secondReplaceOcr.TargetBlockId ||
                    firstReplaceOcr.SourceObject != secondReplaceOcr.SourceObject ||
                    !string.Equals(firstReplaceOcr.ReplacementText, secondReplaceOcr.ReplacementText, StringComparison.Ordinal) ||
                    firstReplaceOcr.Bounds != secondReplaceOcr.Bounds ||
                    firstReplaceOcr.Style != secondReplaceOcr.Style ||
                    firstReplaceOcr.BackgroundArgb != secondReplaceOcr.BackgroundArgb ||
                    !EditorLinesEquivalent(firstReplaceOcr.ReplacementLines, secondReplaceOcr.ReplacementLines))
                {
                    return false;
                }

                continue;
            }

            if (first[index] is PdfDeleteTextGroupOperation firstDelete &&
                second[index] is PdfDeleteTextGroupOperation secondDelete)
            {
                if (firstDelete.OperationId != secondDelete.OperationId ||
                    firstDelete.PageIndex != secondDelete.PageIndex ||
                    firstDelete.TargetObjectId != secondDelete.TargetObjectId ||
                    firstDelete.Bounds != secondDelete.Bounds ||
                    firstDelete.PreviewBackgroundArgb != secondDelete.PreviewBackgroundArgb ||
                    !firstDelete.FragmentLocators.SequenceEqual(secondDelete.FragmentLocators))
                {
                    return false;
                }

                continue;
            }

            if (first[index] is PdfMoveTextGroupOperation firstMove &&
                second[index] is PdfMoveTextGroupOperation secondMove)
            {
                if (firstMove.OperationId != secondMove.OperationId ||
                    firstMove.PageIndex != secondMove.PageIndex ||
                    firstMove.TargetObjectId != secondMove.TargetObjectId ||
                    firstMove.Bounds != secondMove.Bounds ||
                    firstMove.Delta != secondMove.Delta ||
                    firstMove.PreviewBackgroundArgb != secondMove.PreviewBackgroundArgb ||
                    !firstMove.FragmentLocators.SequenceEqual(secondMove.FragmentLocators))
                {
                    return false;
                }

                continue;
            }

            // Pairs not matched above, including a pair of two different operation types, fall
            // back to Equals.
            if (!Equals(first[index], second[index]))
            {
                return false;
            }
        }

        return true;
    }

    private static bool EditorLinesEquivalent(
        IReadOnlyList<PdfEditorTextLine> first,
        IReadOnlyList<PdfEditorTextLine> second)
    {
        if (first.Count != second.Count)
        {
            return false;
        }

        for (var index = 0; index < first.Count; index++)
        {
            // Words are not part of this comparison; Glyphs are compared by element and Runs
            // through NullableSequenceEqual.
            if (first[index].Id != second[index].Id ||
                first[index].Start != second[index].Start ||
                first[index].Length != second[index].Length ||
                !string.Equals(first[index].Text, second[index].Text, StringComparison.Ordinal) ||
                first[index].Bounds != second[index].Bounds ||
                first[index].Baseline != second[index].Baseline ||
                !first[index].Glyphs.SequenceEqual(second[index].Glyphs) ||
                !NullableSequenceEqual(first[index].Runs, second[index].Runs))
            {
                return false;
            }
        }

        return true;
    }

    private static bool NullableSequenceEqual<T>(IReadOnlyList<T>? first, IReadOnlyList<T>? second)
    {
        // Two nulls, or the same instance, count as equal; a single null against a list does not.
        return ReferenceEquals(first, second) ||
               first is not null && second is not null && first.SequenceEqual(second);
    }
}
