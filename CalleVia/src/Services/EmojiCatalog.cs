using NeoSmart.Unicode;

namespace CalleVia.Services;

/// <summary>Lists the built-in emoji from the Unicode emoji data that Unicode.net carries.</summary>
internal static class EmojiCatalog
{
    /// <summary>Gets the emoji without skin-tone variants, in Unicode's order.</summary>
    internal static IReadOnlyList<EmojiCatalogEntry> Entries { get; } =
        Emoji.Basic.Select(emoji => new EmojiCatalogEntry(emoji.ToString(), emoji.Name)).ToArray();
}

/// <summary>One emoji and its Unicode name.</summary>
internal sealed record EmojiCatalogEntry(string Text, string Name)
{
    /// <summary>Tells whether a search term is the emoji itself or a part of its name, ignoring case.</summary>
    internal bool Matches(string term) =>
        Text == term || Name.Contains(term, StringComparison.OrdinalIgnoreCase);
}
