using System.Collections.ObjectModel;
using CalleVia.Models;

namespace CalleVia.Services;

/// <summary>The open document tabs, in tab order, and which of them is active.</summary>
public sealed class DocumentSessionManager
{
    private DocumentSession? _active;

    public ObservableCollection<DocumentSession> Documents { get; } = [];

    /// <summary>The one spelling of a path that tabs, notes and recent files compare.</summary>
    public static string NormalizePath(string path) => Path.GetFullPath(path);

    public void Add(DocumentSession session, bool activate = true)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (!Documents.Contains(session))
            Documents.Add(session);
        if (activate)
            _active = session;
    }

    public void Activate(DocumentSession session)
    {
        if (!Documents.Contains(session))
            throw new InvalidOperationException("The document is not open in this window.");
        _active = session;
    }

    /// <summary>Removes the tab and returns the tab to show next: the active one, or for the active
    /// tab its right-hand neighbour (its left one when it was last); null when no tab is left.</summary>
    public DocumentSession? Remove(DocumentSession session)
    {
        int index = Documents.IndexOf(session);
        if (index < 0)
            return _active;
        Documents.RemoveAt(index);
        if (ReferenceEquals(_active, session) || _active is null)
            _active = Documents.Count == 0 ? null : Documents[Math.Min(index, Documents.Count - 1)];
        return _active;
    }

    /// <summary>Paths compare as tabs do: normalized and without regard to letter case.</summary>
    public DocumentSession? FindByPath(string path)
    {
        string normalized = NormalizePath(path);
        return Documents.FirstOrDefault(session =>
            session.Path is not null && string.Equals(NormalizePath(session.Path), normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>"Untitled", then "Untitled 2", "Untitled 3"… taking the first name no open tab uses.</summary>
    public string CreateUntitledName()
    {
        var names = Documents.Select(session => session.DisplayName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!names.Contains("Untitled"))
            return "Untitled";
        for (int number = 2; ; number++)
        {
            string candidate = $"Untitled {number}";
            if (!names.Contains(candidate))
                return candidate;
        }
    }
}
