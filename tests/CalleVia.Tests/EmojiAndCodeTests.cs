/*
 * Checks emoji search and code highlighting. Search mirrors the picker: it splits the box into
 * terms and keeps catalog entries matching all of them. KindOf finds the nth occurrence of a token
 * in the code and returns the kind of a span that starts exactly there with the token's length, or
 * null. The highlight tests cover Python and Mojo with their own rules, a fallback scanner for
 * other languages, and no spans for unknown ones.
 */
using CalleVia.Services;

namespace CalleVia.Tests;

public sealed class EmojiAndCodeTests
{
    /// <summary>The picker's search: the box split on whitespace, every term must match.</summary>
    private static string[] Search(string box)
    {
        // A null separator splits on whitespace, and RemoveEmptyEntries drops the blanks left by
        // extra spaces. An empty box yields no terms, and All over no terms is true, so every
        // entry matches.
        var terms = box.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return EmojiCatalog.Entries.Where(entry => terms.All(entry.Matches)).Select(entry => entry.Text).ToArray();
    }

    [Fact]
    public void EmojiSearchFindsByNamePartOfNameOrCharacterAndNothingForNonsense()
    {
        Assert.Contains("\U0001F600", Search("grinning face"));
        // Matching ignores case and accepts part of a name.
        Assert.Contains("\U0001F600", Search("  GRIN "));
        Assert.Contains("\U0001F431", Search("cat face"));
        // Both terms must match, so an entry matching only "face" is excluded.
        Assert.DoesNotContain("\U0001F600", Search("cat face"));
        // Searching by the character itself finds only that entry.
        Assert.Equal(["\U0001F431"], Search("\U0001F431"));
        Assert.Empty(Search("grinning qzxv"));
        Assert.Equal(EmojiCatalog.Entries.Count, Search("").Length);
    }

    private static CodeSyntaxTokenKind? KindOf(IReadOnlyList<CodeSyntaxSpan> spans, string code, string token, int occurrence = 0)
    {
        int start = -1;
        // Start begins at -1, and each pass searches from one past the last hit, so occurrence 0
        // finds the first hit and 1 finds the second.
        for (int i = 0; i <= occurrence; i++) start = code.IndexOf(token, start + 1, StringComparison.Ordinal);
        return spans.Where(span => span.Start == start && span.Length == token.Length).Select(span => (CodeSyntaxTokenKind?)span.Kind).FirstOrDefault();
    }

    [Fact]
    public void PythonIsHighlightedWithDefinitionsParametersAndDocstrings()
    {
        const string code = "from os import path\n@cache.wrap\ndef area(self, width: int, *rest, depth=2):\n    \"\"\"Area.\"\"\"\n    # note\n    return f\"{width}\" * 3.5 + call(key=width) + self.size\n";
        var spans = CodeSyntaxHighlighter.Highlight(code, "py");

        Assert.Equal(CodeSyntaxTokenKind.ImportKeyword, KindOf(spans, code, "from"));
        Assert.Equal(CodeSyntaxTokenKind.ImportKeyword, KindOf(spans, code, "import"));
        Assert.Equal(CodeSyntaxTokenKind.Decorator, KindOf(spans, code, "@cache.wrap"));
        Assert.Equal(CodeSyntaxTokenKind.StorageKeyword, KindOf(spans, code, "def"));
        // After def, the name is a FunctionDefinition, and later calls such as call are Function.
        Assert.Equal(CodeSyntaxTokenKind.FunctionDefinition, KindOf(spans, code, "area"));
        Assert.Equal(CodeSyntaxTokenKind.SelfParameter, KindOf(spans, code, "self"));
        Assert.Equal(CodeSyntaxTokenKind.Parameter, KindOf(spans, code, "width"));
        Assert.Equal(CodeSyntaxTokenKind.Type, KindOf(spans, code, "int"));
        Assert.Equal(CodeSyntaxTokenKind.Parameter, KindOf(spans, code, "rest"));
        Assert.Equal(CodeSyntaxTokenKind.Parameter, KindOf(spans, code, "depth"));
        Assert.Equal(CodeSyntaxTokenKind.Number, KindOf(spans, code, "2"));
        // A triple-quoted string opening a function body counts as a DocComment, not a String.
        Assert.Equal(CodeSyntaxTokenKind.DocComment, KindOf(spans, code, "\"\"\"Area.\"\"\""));
        Assert.Equal(CodeSyntaxTokenKind.Comment, KindOf(spans, code, "# note"));
        Assert.Equal(CodeSyntaxTokenKind.Keyword, KindOf(spans, code, "return"));
        Assert.Equal(CodeSyntaxTokenKind.String, KindOf(spans, code, "f\"{width}\""));
        Assert.Equal(CodeSyntaxTokenKind.Number, KindOf(spans, code, "3.5"));
        Assert.Equal(CodeSyntaxTokenKind.Function, KindOf(spans, code, "call"));
        // The name before '=' inside a call's parentheses is a KeywordArgument.
        Assert.Equal(CodeSyntaxTokenKind.KeywordArgument, KindOf(spans, code, "key"));
        Assert.Null(KindOf(spans, code, "width", 3));
        // A name after "self." is a Property.
        Assert.Equal(CodeSyntaxTokenKind.Property, KindOf(spans, code, "size"));
        // Spans come sorted by start and never overlap: each one ends at or before the next one
        // begins.
        Assert.Equal(spans.OrderBy(span => span.Start), spans);
        Assert.All(spans.Zip(spans.Skip(1)), pair => Assert.True(pair.First.Start + pair.First.Length <= pair.Second.Start));
    }

    [Fact]
    public void MojoIsHighlightedWithOwnershipStorageAndEffectKeywords()
    {
        const string code = "fn scale[T: Int](owned value: T, out self) raises -> Int:\n    var n = 'x'  # c\n    return 10\n";
        var spans = CodeSyntaxHighlighter.Highlight(code, "mojo");

        Assert.Equal(CodeSyntaxTokenKind.StorageKeyword, KindOf(spans, code, "fn"));
        Assert.Equal(CodeSyntaxTokenKind.FunctionDefinition, KindOf(spans, code, "scale"));
        // T inside the square brackets counts as a Parameter, like the names in the parentheses.
        Assert.Equal(CodeSyntaxTokenKind.Parameter, KindOf(spans, code, "T"));
        Assert.Equal(CodeSyntaxTokenKind.OwnershipKeyword, KindOf(spans, code, "owned"));
        Assert.Equal(CodeSyntaxTokenKind.Parameter, KindOf(spans, code, "value"));
        Assert.Equal(CodeSyntaxTokenKind.OwnershipKeyword, KindOf(spans, code, "out"));
        Assert.Equal(CodeSyntaxTokenKind.SelfParameter, KindOf(spans, code, "self"));
        // raises sits between the parameter list and the arrow, and is its own TechKeyword kind.
        Assert.Equal(CodeSyntaxTokenKind.TechKeyword, KindOf(spans, code, "raises"));
        Assert.Equal(CodeSyntaxTokenKind.StorageKeyword, KindOf(spans, code, "var"));
        Assert.Equal(CodeSyntaxTokenKind.String, KindOf(spans, code, "'x'"));
        Assert.Equal(CodeSyntaxTokenKind.Comment, KindOf(spans, code, "# c"));
        Assert.Equal(CodeSyntaxTokenKind.Keyword, KindOf(spans, code, "return"));
        Assert.Equal(CodeSyntaxTokenKind.Number, KindOf(spans, code, "10"));
    }

    [Fact]
    public void OtherLanguagesFallBackToTheGeneralScannerAndUnknownOnesGetNoSpans()
    {
        const string code = "def area(self): return 'x' # c";
        var spans = CodeSyntaxHighlighter.Highlight(code, "ruby");
        // Without Python's rules, def is a plain Keyword, area is only a Function, and self is a
        // Keyword.
        Assert.Equal(CodeSyntaxTokenKind.Keyword, KindOf(spans, code, "def"));
        Assert.Equal(CodeSyntaxTokenKind.Function, KindOf(spans, code, "area"));
        Assert.Equal(CodeSyntaxTokenKind.Keyword, KindOf(spans, code, "self"));
        Assert.Equal(CodeSyntaxTokenKind.String, KindOf(spans, code, "'x'"));
        Assert.Equal(CodeSyntaxTokenKind.Comment, KindOf(spans, code, "# c"));
        // An unknown language name returns an empty list rather than throwing.
        Assert.Empty(CodeSyntaxHighlighter.Highlight(code, "klingon"));
    }
}
