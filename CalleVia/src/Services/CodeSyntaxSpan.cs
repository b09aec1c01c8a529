#nullable enable

namespace CalleVia.Services;

/// <summary>A contiguous source range and the token kind it carries.</summary>
public readonly record struct CodeSyntaxSpan(
    int Start,
    int Length,
    CodeSyntaxTokenKind Kind);
