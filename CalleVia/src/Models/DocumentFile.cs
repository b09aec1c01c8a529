using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace CalleVia.Models;

/// <summary>
/// A decoded Markdown source and the filesystem metadata needed for
/// background I/O.
/// </summary>
public sealed record DocumentFile(
    string Path,
    string Text,
    DateTime LastWriteTimeUtc,
    string EncodingName,
    int EncodingCodePage,
    bool HasByteOrderMark);

/// <summary>
/// Observable collection that supports replacing every item behind one coherent
/// notification.
/// </summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Replaces all items and emits one reset notification only after the new
    /// collection state is complete.
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Throws if a collection-changed handler is modifying the collection during its own
        // notification.
        CheckReentrancy();
        // Items is changed directly so no per-item notifications fire; the count, indexer and
        // reset notices follow once at the end.
        Items.Clear();
        foreach (T item in items)
            Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
