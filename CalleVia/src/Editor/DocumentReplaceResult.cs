namespace CalleVia.Editor;

/// <summary>Immutable count of replacements.</summary>
internal sealed record DocumentReplaceResult(int Replaced, int Skipped = 0, string? Notice = null);
