namespace CalleVia.Services;

public static partial class CodeSyntaxHighlighter
{
    /// <summary>
    /// Colors Python and Mojo the way code editors do: on top of the words of Languages it tells
    /// import, storage, Mojo ownership and effect keywords, decorators, defined names, parameters,
    /// self, keyword arguments and docstrings apart.
    /// </summary>
    private static class StudioCodeSyntaxHighlighter
    {
        private static readonly HashSet<string> ImportKeywords = new(StringComparer.Ordinal) { "import", "from" };
        private static readonly HashSet<string> StorageKeywords = new(StringComparer.Ordinal) { "def", "class", "lambda", "fn", "struct", "trait", "var", "let", "alias", "comptime" };
        /// <summary>Mojo argument conventions; each is a keyword only where a name follows, as in "owned value".</summary>
        private static readonly HashSet<string> OwnershipKeywords = new(StringComparer.Ordinal) { "owned", "borrowed", "inout", "mut", "read", "ref", "out", "deinit" };
        /// <summary>Mojo function effects, written after a parameter list.</summary>
        private static readonly HashSet<string> EffectKeywords = new(StringComparer.Ordinal) { "raises", "capturing", "escaping" };

        /// <summary>
        /// Returns false for any language but Python and Mojo, which then goes to the general
        /// scanner. Spans are non-overlapping and in ascending start order.
        /// </summary>
        internal static bool TryHighlight(string code, string language, out IReadOnlyList<CodeSyntaxSpan> spans)
        {
            spans = System.Array.Empty<CodeSyntaxSpan>();
            if (language is not ("python" or "mojo")) return false;
            spans = Scan(code, Math.Min(code.Length, MaxAnalyzedCharacters), Languages[language], language == "mojo");
            return true;
        }

        private static List<CodeSyntaxSpan> Scan(string code, int limit, LanguageDefinition language, bool mojo)
        {
            var spans = new List<CodeSyntaxSpan>(Math.Min(512, limit / 4));
            // One entry per open bracket: the bracket and whether it holds a definition's parameters.
            var brackets = new Stack<(char Open, bool Parameters)>();
            string? previousWord = null;
            // Set by a def or fn name until its parameter list opens; expectParameter is set at the
            // start of that list and after each comma in it.
            bool definitionPending = false, expectParameter = false;
            int index = 0;
            while (index < limit && spans.Count < MaxSyntaxSpans)
            {
                char character = code[index];
                string? word = null;
                int quote = index;
                // String prefixes such as r, b, f and rb belong to the string that follows them.
                while (quote < limit && quote - index < 2 && code[quote] is 'r' or 'R' or 'b' or 'B' or 'f' or 'F' or 'u' or 'U') quote++;
                if (TryScanComment(code, limit, index, language, out int end))
                {
                    Add(spans, index, end - index, CodeSyntaxTokenKind.Comment);
                }
                else if (quote < limit && TryScanString(code, limit, quote, language, out end))
                {
                    // A triple-quoted string that opens its line stands alone as a docstring.
                    bool docString = IsLineStart(code, index) && StartsWith(code, quote, limit, new string(code[quote], 3));
                    Add(spans, index, end - index, docString ? CodeSyntaxTokenKind.DocComment : CodeSyntaxTokenKind.String);
                }
                else if (character == '@' && IsLineStart(code, index) && index + 1 < limit && IsIdentifierStart(code[index + 1]))
                {
                    end = ScanIdentifier(code, index + 1, limit, allowHyphen: false);
                    while (end + 1 < limit && code[end] == '.' && IsIdentifierStart(code[end + 1])) end = ScanIdentifier(code, end + 1, limit, allowHyphen: false);
                    Add(spans, index, end - index, CodeSyntaxTokenKind.Decorator);
                }
                else if (char.IsDigit(character) && IsNumberBoundary(code, index))
                {
                    end = ScanNumber(code, index, limit);
                    Add(spans, index, end - index, CodeSyntaxTokenKind.Number);
                }
                else if (IsIdentifierStart(character))
                {
                    end = ScanIdentifier(code, index, limit, allowHyphen: false);
                    word = code[index..end];
                    var kind = Classify(code, limit, language, mojo, word, index, end, previousWord, brackets, expectParameter);
                    if (kind is { } tokenKind) Add(spans, index, end - index, tokenKind);
                    definitionPending |= kind == CodeSyntaxTokenKind.FunctionDefinition;
                    expectParameter &= kind == CodeSyntaxTokenKind.OwnershipKeyword;
                }
                else if (IsOperator(character))
                {
                    end = index + 1;
                    while (end < limit && IsOperator(code[end])) end++;
                    Add(spans, index, end - index, CodeSyntaxTokenKind.Operator);
                }
                else
                {
                    end = index + 1;
                    if (character is '(' or '[')
                    {
                        brackets.Push((character, definitionPending));
                        expectParameter = definitionPending;
                        definitionPending = false;
                    }
                    else if (character == '{')
                    {
                        brackets.Push((character, false));
                    }
                    else if (character is ')' or ']' or '}' && brackets.Count > 0)
                    {
                        // A Mojo compile-time parameter list in brackets is followed by the
                        // argument list in parentheses.
                        definitionPending = brackets.Pop().Parameters && character == ']';
                    }
                    else if (character == ',' && brackets.Count > 0 && brackets.Peek().Parameters)
                    {
                        expectParameter = true;
                    }
                }
                // Only whitespace keeps the previous word, so "def" reaches just the name after it.
                if (word is not null || !char.IsWhiteSpace(character)) previousWord = word;
                index = end;
            }
            return spans;
        }

        /// <summary>Returns null for a name that keeps the default color.</summary>
        private static CodeSyntaxTokenKind? Classify(string code, int limit, LanguageDefinition language, bool mojo, string word, int start, int end,
            string? previousWord, Stack<(char Open, bool Parameters)> brackets, bool expectParameter)
        {
            if (previousWord is "def" or "fn") return CodeSyntaxTokenKind.FunctionDefinition;
            if (previousWord is "class" or "struct" or "trait") return CodeSyntaxTokenKind.Type;
            if (word is "self" or "cls") return CodeSyntaxTokenKind.SelfParameter;
            char next = NextNonWhitespace(code, end, limit);
            if (mojo && OwnershipKeywords.Contains(word) && IsIdentifierStart(next)) return CodeSyntaxTokenKind.OwnershipKeyword;
            if (mojo && EffectKeywords.Contains(word)) return CodeSyntaxTokenKind.TechKeyword;
            if (language.Keywords.Contains(word))
            {
                return ImportKeywords.Contains(word) ? CodeSyntaxTokenKind.ImportKeyword
                    : StorageKeywords.Contains(word) ? CodeSyntaxTokenKind.StorageKeyword : CodeSyntaxTokenKind.Keyword;
            }
            bool inParameters = brackets.Count > 0 && brackets.Peek().Parameters;
            if (inParameters && expectParameter) return CodeSyntaxTokenKind.Parameter;
            if (language.Types.Contains(word)) return CodeSyntaxTokenKind.Type;
            // name= inside a call's parentheses, but not name==.
            int after = end;
            while (after < limit && code[after] is ' ' or '\t') after++;
            if (!inParameters && brackets.Count > 0 && brackets.Peek().Open == '(' && after < limit && code[after] == '='
                && (after + 1 >= limit || code[after + 1] != '='))
                return CodeSyntaxTokenKind.KeywordArgument;
            if (next == '(') return CodeSyntaxTokenKind.Function;
            return PreviousNonWhitespace(code, start) == '.' ? CodeSyntaxTokenKind.Property : null;
        }

        private static bool IsLineStart(string code, int index)
        {
            while (index > 0 && code[index - 1] is ' ' or '\t') index--;
            return index == 0 || code[index - 1] is '\n' or '\r';
        }
    }
}
