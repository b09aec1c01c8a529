using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using CalleVia.Models;
using CalleVia.Services;

namespace CalleVia;

/// <summary>
/// Chooses a built-in emoji by its character or name.
/// </summary>
internal partial class EmojiPickerDialog : Window
{
    /// <summary>Number of emojis across the picker.</summary>
    private const int Columns = 8;

    /// <summary>Caches shared emoji artwork for each app UI thread.</summary>
    private static readonly ConditionalWeakTable<Dispatcher, ArtworkCache> Artwork = new();

    /// <summary>Holds the currently visible choices.</summary>
    private EmojiChoice[] _choices = Array.Empty<EmojiChoice>();

    /// <summary>Initializes a new picker.</summary>
    internal EmojiPickerDialog()
    {
        InitializeComponent();
        RefreshResults();
        Loaded += (_, _) =>
        {
            ThemeManager.ApplyNativeChrome(this, SystemParameters.HighContrast ? ThemeVariant.Light : CaptionTheme);
            SearchBox.Focus();
        };
    }

    /// <summary>Gets the current application theme.</summary>
    internal ThemeVariant CaptionTheme { get; init; }

    /// <summary>Gets the selected emoji text.</summary>
    internal string? SelectedEmoji { get; private set; }

    /// <summary>Refreshes visible choices.</summary>
    private void Search_TextChanged(object sender, TextChangedEventArgs e) => RefreshResults();

    /// <summary>Shows choices matching every search term.</summary>
    private void RefreshResults()
    {
        // The first TextChanged can fire inside InitializeComponent before these named fields are
        // assigned.
        if (Results is null || EmptyResults is null)
        {
            return;
        }

        // A null separator array splits on any whitespace; an empty search gives no terms, and All
        // on no terms matches every entry.
        var terms = SearchBox.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        _choices = EmojiCatalog.Entries
            .Where(entry => terms.All(entry.Matches))
            .Select(entry => new EmojiChoice(entry.Text, entry.Name))
            .ToArray();
        // A fresh array each time keeps _choices and the displayed items identical, so index
        // lookups agree with the grid.
        Results.ItemsSource = _choices;
        EmptyResults.Visibility = _choices.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Moves from search into the first visible emoji.</summary>
    private void Search_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter on an empty list would index past the end, and Down would have nothing to focus.
        if (_choices.Length == 0)
        {
            return;
        }
        if (e.Key == Key.Down)
        {
            FocusChoice(0);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            Choose(_choices[0]);
            e.Handled = true;
        }
    }

    /// <summary>Moves with arrow keys or chooses from Enter.</summary>
    private void Emoji_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not Button { DataContext: EmojiChoice choice })
        {
            return;
        }
        if (e.Key == Key.Enter)
        {
            Choose(choice);
            e.Handled = true;
            return;
        }

        // EmojiChoice is a record, so IndexOf finds the first entry with equal Text and Name.
        var index = Array.IndexOf(_choices, choice);
        if (index < 0)
        {
            return;
        }
        // Any cell in the top row, indexes 0 to 7 with eight columns, returns focus to the search
        // box.
        if (e.Key == Key.Up && index < Columns)
        {
            SearchBox.Focus();
            e.Handled = true;
            return;
        }
        var offset = e.Key switch
        {
            Key.Left => -1,
            Key.Right => 1,
            Key.Up => -Columns,
            Key.Down => Columns,
            _ => 0
        };
        if (offset != 0)
        {
            // Clamping keeps moves inside the list; Down from index 20 of 25 choices goes to 24,
            // not 28.
            FocusChoice(int.Clamp(index + offset, 0, _choices.Length - 1));
            e.Handled = true;
        }
    }

    /// <summary>Focuses and reveals one visible emoji.</summary>
    private void FocusChoice(int index)
    {
        // Containers may not exist yet right after ItemsSource changes, so one layout pass is
        // forced before giving up.
        if (Results!.ItemContainerGenerator.ContainerFromIndex(index) is null)
        {
            Results.UpdateLayout();
        }
        if (Results.ItemContainerGenerator.ContainerFromIndex(index) is not ContentPresenter { } container)
        {
            return;
        }
        // FindName can only reach template parts after the template has been applied to the
        // presenter.
        container.ApplyTemplate();
        if (Results.ItemTemplate.FindName("EmojiButton", container) is not Button { } button)
        {
            return;
        }
        button.Focus();
        button.BringIntoView();
    }

    /// <summary>Chooses from a mouse click or device activation.</summary>
    private void Emoji_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: EmojiChoice choice })
        {
            Choose(choice);
        }
    }

    /// <summary>Completes the dialog with the selected emoji.</summary>
    private void Choose(EmojiChoice choice)
    {
        SelectedEmoji = choice.Text;
        DialogResult = true;
    }

    /// <summary>Represents one built-in emoji choice.</summary>
    private sealed record EmojiChoice(string Text, string Name)
    {
        /// <summary>Gets colored emoji artwork outside High Contrast.</summary>
        public ImageSource? Image
        {
            get
            {
                if (SystemParameters.HighContrast)
                {
                    return null;
                }
                // The cache is keyed by the calling thread's dispatcher, so frozen images are
                // built once per UI thread and dropped with it.
                var cache = Artwork.GetValue(Dispatcher.CurrentDispatcher, _ => new ArtworkCache());
                return cache.GetImage(Text);
            }
        }
    }

    /// <summary>Caches Segoe UI Emoji choice artwork for a UI thread.</summary>
    private sealed class ArtworkCache
    {
        /// <summary>Provides Segoe UI Emoji.</summary>
        private readonly GlyphTypeface? _face;

        /// <summary>Provides emoji with font gradients.</summary>
        private readonly EmojiGradientFont? _gradient;

        /// <summary>Provides emoji without font gradients.</summary>
        private readonly Lazy<EmojiColorFont?>? _fallback;

        /// <summary>Caches images by emoji text.</summary>
        private readonly Dictionary<string, DrawingImage?> _images = new(StringComparer.Ordinal);

        /// <summary>Initializes a thread-local emoji art cache.</summary>
        internal ArtworkCache()
        {
            // Without the font, every choice caches null and the template falls back to the text
            // glyph.
            if (!new Typeface("Segoe UI Emoji").TryGetGlyphTypeface(out var face))
            {
                return;
            }
            _face = face;
            _gradient = EmojiGradientFont.FromTypeface(face);
            // The fallback font is read only when a gradient drawing is unavailable.
            _fallback = new Lazy<EmojiColorFont?>(() =>
                EmojiColorFont.FromTypeface(face));
        }

        /// <summary>Gets or builds artwork for one emoji choice.</summary>
        internal DrawingImage? GetImage(string text)
        {
            // Null results are cached too, so a missing glyph is not looked up again.
            if (_images.TryGetValue(text, out var cached))
            {
                return cached;
            }

            DrawingImage? image = null;
            if (_face is not null)
            {
                // Only the first code point is mapped, so sequences draw as their leading glyph.
                var rune = System.Text.Rune.GetRuneAt(text, 0).Value;
                if (_face.CharacterToGlyphMap.TryGetValue(rune, out var glyph))
                {
                    var drawing = _gradient?.GetGlyphDrawing(glyph,
                            Brushes.Black) ??
                        _fallback?.Value?.GetGlyphDrawing(glyph, Brushes.Black);
                    if (drawing is not null)
                    {
                        image = new DrawingImage(drawing);
                        // Freezing makes the shared image immutable and cheap to reuse across
                        // bindings.
                        image.Freeze();
                    }
                }
            }
            _images.Add(text, image);
            return image;
        }
    }
}
