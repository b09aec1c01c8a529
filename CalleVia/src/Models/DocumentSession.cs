/*
 * Tracks the changing state of one open document: path, display name, format, read-only and
 * compatibility status, text, encoding and editor mode. Each observable setter validates its
 * value, skips the update when nothing changed, and raises PropertyChanged with the property's
 * name, so bindings refresh only on real changes. All setters are internal, so only code in the
 * same assembly updates a session. While NeedsConversionSave is set, IsDirty cannot become false.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CalleVia.Models;

public sealed class DocumentSession : INotifyPropertyChanged
{
    private string? _path;
    private string _displayName;
    private bool _isDirty;
    private DocumentFormat _format;
    private bool _isReadOnly;
    private DocumentCompatibilityLevel _compatibilityLevel;
    private IReadOnlyList<string> _compatibilityWarnings = Array.Empty<string>();

    /// <summary>
    /// Defaults the format to Markdown, so the session starts at full fidelity.
    /// </summary>
    public DocumentSession(string displayName)
        : this(displayName, DocumentFormat.Markdown)
    {
    }

    public DocumentSession(string displayName, DocumentFormat format)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);

        // IsDefined rejects cast integers outside the enum, e.g. (DocumentFormat)99, which the
        // parameter type alone would accept.
        if (!Enum.IsDefined(format))
        {
            throw new ArgumentOutOfRangeException(nameof(format));
        }

        _displayName = displayName;
        _format = format;
        _isReadOnly = false;
        // Only plain text and Markdown map exactly; every other format is marked Limited.
        _compatibilityLevel = format is DocumentFormat.PlainText or DocumentFormat.Markdown
            ? DocumentCompatibilityLevel.FullFidelity
            : DocumentCompatibilityLevel.Limited;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Assigned once per instance, so two sessions opened on the same path still have distinct ids.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public string? Path
    {
        get => _path;
        internal set
        {
            // The case-insensitive comparison means a change of letter case only, e.g. "A.md" to
            // "a.md", keeps the old string and raises no event.
            if (string.Equals(_path, value, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _path = value;
            OnPropertyChanged();
        }
    }

    public string DisplayName
    {
        get => _displayName;
        internal set
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(value);

            // Unlike Path, the name compares case-sensitively, so renaming "notes" to "Notes" does
            // notify.
            if (string.Equals(_displayName, value, StringComparison.Ordinal))
            {
                return;
            }

            _displayName = value;
            OnPropertyChanged();
        }
    }

    public bool IsDirty
    {
        get => _isDirty;
        internal set
        {
            // Every assignment is ORed with NeedsConversionSave, so setting false after a save
            // leaves the session dirty unless that flag was cleared first.
            value |= NeedsConversionSave;

            if (_isDirty == value)
            {
                return;
            }

            _isDirty = value;
            OnPropertyChanged();
        }
    }

    public DocumentFormat Format
    {
        get => _format;
        internal set
        {
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            // CompatibilityLevel is not recomputed here; a format change leaves it as it was.
            if (_format == value)
            {
                return;
            }

            _format = value;
            OnPropertyChanged();
        }
    }

    public bool IsReadOnly
    {
        get => _isReadOnly;
        internal set
        {
            if (_isReadOnly == value)
            {
                return;
            }

            _isReadOnly = value;
            OnPropertyChanged();
        }
    }

    public DocumentCompatibilityLevel CompatibilityLevel
    {
        get => _compatibilityLevel;
        internal set
        {
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            if (_compatibilityLevel == value)
            {
                return;
            }

            _compatibilityLevel = value;
            OnPropertyChanged();
        }
    }

    public IReadOnlyList<string> CompatibilityWarnings
    {
        get => _compatibilityWarnings;
        internal set
        {
            // Nulls and blank entries are dropped, the rest trimmed and de-duplicated by exact
            // text in first-seen order; a null list becomes empty. Example: [" a", "a", "", "B"]
            // gives ["a", "B"].
            string[] normalizedWarnings = value?
                .Where(static warning => !string.IsNullOrWhiteSpace(warning))
                .Select(static warning => warning.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToArray() ?? Array.Empty<string>();

            // The comparison runs after normalization, so an equivalent list differing only in
            // spacing or blanks raises no event.
            if (_compatibilityWarnings.SequenceEqual(normalizedWarnings, StringComparer.Ordinal))
            {
                return;
            }

            _compatibilityWarnings = normalizedWarnings;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The properties from here on are plain auto-properties and raise no PropertyChanged.
    /// </summary>
    public bool IsWelcome { get; internal set; }

    internal bool NeedsConversionSave { get; set; }

    /// <summary>
    /// Keys compare case-insensitively, so keys differing only in letter case share one entry.
    /// </summary>
    internal Dictionary<string, string> MarkdownCopyFingerprints { get; } = new(StringComparer.OrdinalIgnoreCase);

    internal string? ConversionNote { get; set; }

    public string Markdown { get; internal set; } = string.Empty;

    public string LastSavedText { get; internal set; } = string.Empty;

    public string EncodingName { get; internal set; } = "utf-8";

    /// <summary>
    /// 65001 is the UTF-8 code page, matching the EncodingName default.
    /// </summary>
    public int EncodingCodePage { get; internal set; } = 65001;

    public DateTime? LastWriteTimeUtc { get; internal set; }

    public bool HasByteOrderMark { get; internal set; }

    public EditorMode Mode { get; internal set; } = EditorMode.Visual;

    public long Generation { get; internal set; }

    public MarkdownAnalysisResult? Analysis { get; internal set; }

    /// <summary>
    /// CallerMemberName supplies the calling setter's property name, so setters pass no argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
