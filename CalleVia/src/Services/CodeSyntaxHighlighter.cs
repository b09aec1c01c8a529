/*
 * Turns a code block's text and its fence info string into a list of highlighted spans, each a
 * start, a length and a token kind. NormalizeLanguage maps the first word of the info string
 * through an alias table to a canonical name, and Highlight uses that name to pick a
 * LanguageDefinition from the Languages table. Python and Mojo are first offered to
 * StudioCodeSyntaxHighlighter. Otherwise markup goes to a tag scanner, and every other language
 * goes to a single-pass lexer driven by the definition's word sets, comment delimiters and flags.
 * Both scanners read at most MaxAnalyzedCharacters characters, emit at most MaxSyntaxSpans spans
 * through Add, and give unclassified text no span.
 */
using System.Collections.Generic;

namespace CalleVia.Services;
public static partial class CodeSyntaxHighlighter
{
    /// <summary>
    /// ScanGeneral and ScanMarkup scan only the first 200,000 characters of a block. Text past this
    /// stays unhighlighted, and every terminator search and lookahead is bounded by the same limit.
    /// </summary>
    internal const int MaxAnalyzedCharacters = 200_000;
    /// <summary>
    /// Upper bound on spans per call. Both scan loops stop once it is reached, and Add drops any
    /// span beyond it, so a huge block returns a truncated but still ordered list.
    /// </summary>
    internal const int MaxSyntaxSpans = 20_000;
    /// <summary>
    /// NormalizeLanguage reads only this many characters of the info string, so a long fence line
    /// costs bounded work.
    /// </summary>
    private const int MaxInfoLength = 128;
    /// <summary>
    /// Maps each accepted spelling to a canonical name that keys the Languages table. Lookup
    /// ignores case, so "CS", "C#" and "cs" all give "csharp". Related dialects share one
    /// definition, such as Objective-C with C++, SCSS and LESS with CSS, and HTML, XML, SVG and
    /// Razor with the markup scanner.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LanguageAliases = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["csharp"] = "csharp", ["cs"] = "csharp", ["c#"] = "csharp", ["dotnet"] = "csharp",
        ["c"] = "c", ["h"] = "c", ["cpp"] = "cpp", ["c++"] = "cpp", ["cc"] = "cpp", ["cxx"] = "cpp", ["hpp"] = "cpp", ["hxx"] = "cpp", ["objc"] = "cpp", ["objective-c"] = "cpp",
        ["java"] = "java", ["kotlin"] = "kotlin", ["kt"] = "kotlin", ["kts"] = "kotlin", ["swift"] = "swift",
        ["rust"] = "rust", ["rs"] = "rust", ["go"] = "go", ["golang"] = "go",
        ["javascript"] = "javascript", ["js"] = "javascript", ["jsx"] = "javascript", ["mjs"] = "javascript", ["cjs"] = "javascript",
        ["typescript"] = "typescript", ["ts"] = "typescript", ["tsx"] = "typescript", ["mts"] = "typescript", ["cts"] = "typescript",
        ["python"] = "python", ["py"] = "python", ["py3"] = "python", ["python3"] = "python", ["mojo"] = "mojo",
        ["powershell"] = "powershell", ["ps1"] = "powershell", ["pwsh"] = "powershell",
        ["shell"] = "shell", ["sh"] = "shell", ["bash"] = "shell", ["zsh"] = "shell", ["fish"] = "shell",
        ["sql"] = "sql", ["tsql"] = "sql", ["pgsql"] = "sql", ["postgresql"] = "sql", ["mysql"] = "sql", ["sqlite"] = "sql",
        ["json"] = "json", ["jsonc"] = "json", ["json5"] = "json", ["yaml"] = "yaml", ["yml"] = "yaml",
        ["html"] = "markup", ["htm"] = "markup", ["xml"] = "markup", ["xaml"] = "markup", ["svg"] = "markup", ["razor"] = "markup",
        ["css"] = "css", ["scss"] = "css", ["sass"] = "css", ["less"] = "css",
        ["ruby"] = "ruby", ["rb"] = "ruby", ["php"] = "php", ["php8"] = "php"
    };
    /// <summary>
    /// Returns the canonical language for an info string, or null when it is null, blank, or its
    /// first word is not in the alias table.
    /// </summary>
    public static string? NormalizeLanguage(string? info)
    {
        if (string.IsNullOrWhiteSpace(info)) return null;
        // The 128-character cap is applied before trimming, so leading whitespace counts against
        // the window.
        var span = info.AsSpan(0, Math.Min(info.Length, MaxInfoLength)).TrimStart();
        int tokenEnd = 0;
        // The token ends at the first whitespace, so "python title=x" yields "python".
        while (tokenEnd < span.Length && !char.IsWhiteSpace(span[tokenEnd]))
        {
            tokenEnd++;
        }

        // Strips backticks, braces and dots from both ends so decorated forms still match. For
        // example, "  {.language-TS} extra" yields the token "{.language-TS}", which is trimmed to
        // "language-TS", cut below to "TS", and mapped to "typescript".
        var token = span[..tokenEnd].Trim("`{}.");
        if (token.StartsWith("language-", System.StringComparison.OrdinalIgnoreCase))
        {
            // Only one "language-" prefix is removed, and the remainder is not trimmed again.
            token = token["language-".Length..];
        }
        // An empty token, as from "```" or a bare "language-", returns null without consulting the
        // dictionary.
        return !token.IsEmpty && LanguageAliases.TryGetValue(token.ToString(), out var language) ? language : null;
    }
    public static IReadOnlyList<CodeSyntaxSpan> Highlight(string? code, string? info)
    {
        // Null code throws, while a null or unrecognized info string simply yields an empty array.
        ArgumentNullException.ThrowIfNull(code);

        var language = NormalizeLanguage(info);
        // Empty code also returns no spans, before either scanner is chosen.
        if (language is null || code.Length == 0 || !Languages.TryGetValue(language, out var definition))
        {
            return System.Array.Empty<CodeSyntaxSpan>();
        }

        // This limit bounds only the two built-in scanners below.
        int limit = Math.Min(code.Length, MaxAnalyzedCharacters);
        // Python and Mojo are handed to StudioCodeSyntaxHighlighter with the full text first. Only
        // when TryHighlight returns false does control fall through to ScanGeneral.
        if ((language is "python" or "mojo") && StudioCodeSyntaxHighlighter.TryHighlight(code, language, out var studioSpans))
        {
            return studioSpans;
        }

        // Both scanners return spans in ascending start order without overlap, because each step
        // adds a span at the current index and then moves the index to its end.
        return definition.Markup
            ? ScanMarkup(code, limit)
            : ScanGeneral(code, limit, definition);
    }
    /// <summary>
    /// Makes one left-to-right pass. At each position it tries, in order, a comment, a Rust
    /// lifetime, a string, a number, an identifier and an operator run, and otherwise skips one
    /// character. Order matters: comments come first so "//" is not read as an operator run, and
    /// lifetimes precede strings so 'a is not taken as an unclosed quoted string.
    /// </summary>
    private static IReadOnlyList<CodeSyntaxSpan> ScanGeneral(string code, int limit, LanguageDefinition language)
    {
        // Sets only the initial capacity, capped at 512. A block under four characters starts at
        // zero and grows as needed.
        var spans = new List<CodeSyntaxSpan>(Math.Min(512, limit / 4));
        // Holds the last identifier seen, used to spot declarations such as "class Foo" or "def
        // run". Comments, strings, numbers and punctuation clear it, but operator runs and
        // whitespace leave it unchanged.
        string? previousWord = null;
        int index = 0;
        // The loop also ends once the span cap is reached, even if text remains.
        while (index < limit && spans.Count < MaxSyntaxSpans)
        {
            if (TryScanComment(code, limit, index, language, out int commentEnd))
            {
                Add(spans, index, commentEnd - index, CodeSyntaxTokenKind.Comment);
                index = commentEnd;
                previousWord = null;
                continue;
            }

            // Only the Rust definition enables lifetimes, so elsewhere a leading quote goes
            // straight to string scanning.
            if (language.RustLifetimes && TryScanRustLifetime(code, limit, index, out int lifetimeEnd))
            {
                Add(spans, index, lifetimeEnd - index, CodeSyntaxTokenKind.Type);
                index = lifetimeEnd;
                previousWord = null;
                continue;
            }

            char character = code[index];
            if (TryScanString(code, limit, index, language, out int stringEnd))
            {
                // A string followed, after optional whitespace, by ':' is a key in JSON and YAML,
                // so in "name": 1 the "name" token is Property rather than String.
                var kind = language.JsonProperties && NextNonWhitespaceIs(code, stringEnd, limit, ':')
                    || language.YamlProperties && NextNonWhitespaceIs(code, stringEnd, limit, ':')
                    ? CodeSyntaxTokenKind.Property : CodeSyntaxTokenKind.String;
                Add(spans, index, stringEnd - index, kind);
                index = stringEnd;
                previousWord = null;
                continue;
            }

            // Digits count as a number only when they are not glued to a preceding letter, digit,
            // '_' or '$'. Otherwise they fall through and are skipped one at a time with no span.
            if (char.IsDigit(character) && IsNumberBoundary(code, index))
            {
                int numberEnd = ScanNumber(code, index, limit);
                Add(spans, index, numberEnd - index, CodeSyntaxTokenKind.Number);
                index = numberEnd;
                previousWord = null;
                continue;
            }

            if (IsIdentifierStart(character))
            {
                // Hyphenated languages (PowerShell, YAML, CSS) read "Get-ChildItem" or "font-size"
                // as one word. Elsewhere "a-b" is a word, an operator and a word.
                int wordEnd = ScanIdentifier(code, index, limit, language.HyphenatedIdentifiers);
                string word = code[index..wordEnd];
                // Lookahead and lookbehind skip whitespace, so "foo (" still counts as a call and
                // "obj . prop" still counts as member access. The lookahead stops at limit, and
                // the lookbehind stops at the start of the text.
                char next = NextNonWhitespace(code, wordEnd, limit);
                char previous = PreviousNonWhitespace(code, index);
                var kind = ClassifyIdentifier(language, word, previousWord, previous, next);
                if (kind is { } tokenKind)
                {
                    Add(spans, index, wordEnd - index, tokenKind);
                }

                // Words that match no rule get no span but still become previousWord, so the next
                // word can see them.
                previousWord = word;
                index = wordEnd;
                continue;
            }

            // Consecutive operator characters merge into one span, so "=>", "!==" and "+=-" each
            // give a single Operator token.
            if (IsOperator(character))
            {
                int operatorEnd = index + 1;
                while (operatorEnd < limit && IsOperator(code[operatorEnd])) operatorEnd++;
                Add(spans, index, operatorEnd - index, CodeSyntaxTokenKind.Operator);
                index = operatorEnd;
                continue;
            }

            // Any other visible character, such as a bracket, comma or semicolon, ends the
            // declaration context. Whitespace does not, so "class   Foo" still marks Foo.
            if (!char.IsWhiteSpace(character) && character is not '.' and not '@')
            {
                previousWord = null;
            }
            index++;
        }
        return spans;
    }
    /// <summary>
    /// Highlights only tags and "&lt;!--" comments; text between tags is skipped character by
    /// character with no span. Inside a tag, the '&lt;' plus an optional '!', '/' or '?' forms one
    /// Operator span, and the element name is a Type. Attribute names are Property, quoted values
    /// String, bare digits Number, and '/', '=', '?', '!' and the closing '&gt;' single-character
    /// Operator spans.
    /// </summary>
    private static IReadOnlyList<CodeSyntaxSpan> ScanMarkup(string code, int limit)
    {
        var spans = new List<CodeSyntaxSpan>(Math.Min(256, limit / 4));
        int index = 0;
        while (index < limit && spans.Count < MaxSyntaxSpans)
        {
            if (StartsWith(code, index, limit, "<!--"))
            {
                // An unclosed comment runs to limit, covering the rest of the analyzed text.
                int end = FindTerminator(code, index + 4, limit, "-->");
                Add(spans, index, end - index, CodeSyntaxTokenKind.Comment);
                index = end;
                continue;
            }
            if (code[index] != '<')
            {
                index++;
                continue;
            }

            int tagStart = index + 1;
            // For example, "</div>" gives "</" as one Operator span, "div" as a Type and ">" as an
            // Operator.
            if (tagStart < limit && code[tagStart] is '!' or '/' or '?')
            {
                tagStart++;
            }
            Add(spans, index, tagStart - index, CodeSyntaxTokenKind.Operator);
            index = tagStart;
            while (index < limit && char.IsWhiteSpace(code[index]))
            {
                index++;
            }
            // Whitespace after the opener is skipped, so "< div" still marks the name. A '<' not
            // followed by a name start, as in "a < 3", still gets an Operator span, and the text
            // up to the next '>' is then scanned as tag content.
            if (index < limit && IsMarkupNameStart(code[index]))
            {
                int end = ScanMarkupName(code, index, limit);
                Add(spans, index, end - index, CodeSyntaxTokenKind.Type);
                index = end;
            }

            while (index < limit && code[index] != '>' && spans.Count < MaxSyntaxSpans)
            {
                if (char.IsWhiteSpace(code[index]))
                {
                    index++;
                    continue;
                }
                if (code[index] is '"' or '\'')
                {
                    // Attribute values may not span lines. An unclosed value stops before the line
                    // break, and scanning resumes there.
                    int end = ScanQuotedString(code, index, limit, code[index], allowNewlines: false);
                    Add(spans, index, end - index, CodeSyntaxTokenKind.String);
                    index = end;
                    continue;
                }
                if (IsMarkupNameStart(code[index]))
                {
                    int end = ScanMarkupName(code, index, limit);
                    Add(spans, index, end - index, CodeSyntaxTokenKind.Property);
                    index = end;
                    continue;
                }
                if (char.IsDigit(code[index]))
                {
                    int end = ScanNumber(code, index, limit);
                    Add(spans, index, end - index, CodeSyntaxTokenKind.Number);
                    index = end;
                    continue;
                }
                // Other characters inside a tag, such as ',' or ';', are skipped with no span.
                if (code[index] is '/' or '=' or '?' or '!')
                {
                    Add(spans, index, 1, CodeSyntaxTokenKind.Operator);
                }
                index++;
            }
            // If limit is reached before '>', the tag stays open and the outer loop ends.
            if (index < limit && code[index] == '>')
            {
                Add(spans, index, 1, CodeSyntaxTokenKind.Operator);
                index++;
            }
        }
        return spans;
    }
    /// <summary>
    /// The first matching rule wins: type set or a preceding type-declaration word, then keyword
    /// set, then a CSS or YAML key before ':', then a call or declared function, then a member
    /// after '.' or '@'. Because types come first, words in both C# sets, such as "string" and
    /// "void", become Type. Because keywords beat the key rule, a YAML key "on:" stays a Keyword.
    /// </summary>
    private static CodeSyntaxTokenKind? ClassifyIdentifier(LanguageDefinition language, string word, string? previousWord, char previous, char next)
    {
        if (language.Types.Contains(word) || IsTypeDeclarationKeyword(previousWord)) return CodeSyntaxTokenKind.Type;
        if (language.Keywords.Contains(word)) return CodeSyntaxTokenKind.Keyword;
        if ((language.CssProperties || language.YamlProperties) && next == ':') return CodeSyntaxTokenKind.Property;
        // The call check runs before the member check, so in "obj.run(" run is Function, while in
        // "obj.count" count is Property.
        if (next == '(' || IsFunctionDeclarationKeyword(previousWord)) return CodeSyntaxTokenKind.Function;
        if (previous is '.' or '@') return CodeSyntaxTokenKind.Property;
        return null;
    }
    /// <summary>
    /// Tries each line-comment prefix, then each block pair, in array order, and returns the first
    /// match with end as the exclusive end of the comment. PHP therefore accepts both "//" and "#".
    /// </summary>
    private static bool TryScanComment(string code, int limit, int index, LanguageDefinition language, out int end)
    {
        foreach (string prefix in language.LineComments)
        {
            if (!StartsWith(code, index, limit, prefix)) continue;
            // A line comment stops before '\r' or '\n', leaving the line break outside the span.
            end = index + prefix.Length;
            while (end < limit && code[end] is not '\r' and not '\n') end++;
            return true;
        }
        foreach (var pair in language.BlockComments)
        {
            if (!StartsWith(code, index, limit, pair.Start)) continue;
            // An unterminated block comment extends to limit.
            end = FindTerminator(code, index + pair.Start.Length, limit, pair.End);
            return true;
        }
        end = index;
        return false;
    }
    /// <summary>
    /// Returns true, with end just past the closing delimiter, for single and double quotes and,
    /// where enabled, backtick or triple quotes. Any other character returns false with end equal
    /// to index.
    /// </summary>
    private static bool TryScanString(string code, int limit, int index, LanguageDefinition language, out int end)
    {
        char quote = code[index];
        // A triple quote is checked before a single one, so """ opens one string rather than an
        // empty string followed by a quote. Its body may span lines, has no escapes, and ends at
        // the next identical triple.
        if (language.TripleQuotedStrings && quote is '"' or '\'' && index + 2 < limit && code[index + 1] == quote && code[index + 2] == quote)
        {
            string terminator = new(quote, 3);
            end = FindTerminator(code, index + 3, limit, terminator);
            return true;
        }
        if (quote is '"' or '\'' || language.BacktickStrings && quote is '`')
        {
            // PowerShell (BacktickEscapes) uses '`' as the escape inside double quotes and none
            // inside single quotes, where '\0' turns escaping off. Every other language escapes
            // with '\\'.
            char escape = language.BacktickEscapes ? quote == '"' ? '`' : '\0' : '\\';
            // Only backtick strings may cross line breaks. Other quoted strings stop at the end of
            // their line when unclosed.
            end = ScanQuotedString(code, index, limit, quote, allowNewlines: language.BacktickStrings && quote == '`', escapeCharacter: escape);
            return true;
        }
        end = index;
        return false;
    }
    /// <summary>
    /// Recognizes a quote followed by an identifier, such as 'static or 'a, and ends the span after
    /// the identifier.
    /// </summary>
    private static bool TryScanRustLifetime(string code, int limit, int index, out int end)
    {
        end = index;
        if (code[index] != '\'' || index + 1 >= limit || !IsIdentifierStart(code[index + 1])) return false;
        int wordEnd = ScanIdentifier(code, index + 1, limit, allowHyphen: false);
        // A closing quote right after the word means a character literal, as in 'a', which is left
        // for TryScanString.
        if (wordEnd < limit && code[wordEnd] == '\'') return false;
        end = wordEnd;
        return true;
    }
    /// <summary>
    /// Returns the exclusive end of a string opened at start. An escape skips itself and the next
    /// character, clamped to limit, and a doubled quote, as in 'it''s', stays inside the string. An
    /// unclosed single-line string ends before the line break, and running out of text returns
    /// limit.
    /// </summary>
    private static int ScanQuotedString(string code, int start, int limit, char quote, bool allowNewlines, char escapeCharacter = '\\')
    {
        int index = start + 1;
        while (index < limit)
        {
            if (escapeCharacter != '\0' && code[index] == escapeCharacter)
            {
                index = Math.Min(index + 2, limit);
            }
            else if (code[index] == quote)
            {
                if (index + 1 < limit && code[index + 1] == quote)
                {
                    index += 2;
                }
                else
                {
                    return index + 1;
                }
            }
            else if (!allowNewlines && code[index] is '\r' or '\n')
            {
                return index;
            }
            else
            {
                index++;
            }
        }
        return limit;
    }
    /// <summary>
    /// Scans a numeric literal. After 0x, 0b or 0o it takes every following letter, digit and '_'.
    /// Otherwise it takes digits with '_' separators, an optional fraction, an optional exponent
    /// and trailing suffix letters. For example, "3.14e-2f" reads 3, .14, e-2 and f, so the span
    /// covers all eight characters.
    /// </summary>
    private static int ScanNumber(string code, int start, int limit)
    {
        int index = start;
        if (index + 1 < limit && code[index] == '0' && code[index + 1] is 'B' or 'b' or 'O' or 'o' or 'X' or 'x')
        {
            index += 2;
            while (index < limit && (char.IsLetterOrDigit(code[index]) || code[index] == '_')) index++;
            return index;
        }
        while (index < limit && (char.IsDigit(code[index]) || code[index] == '_')) index++;
        // A fraction needs a digit after the '.', so "1..5" and "1.ToString()" end the number at
        // the dot.
        if (index < limit && code[index] == '.' && index + 1 < limit && char.IsDigit(code[index + 1]))
        {
            index++;
            while (index < limit && (char.IsDigit(code[index]) || code[index] == '_')) index++;
        }
        if (index < limit && code[index] is 'E' or 'e')
        {
            int exponent = index;
            index++;
            if (index < limit && code[index] is '+' or '-') index++;
            int digits = index;
            while (index < limit && (char.IsDigit(code[index]) || code[index] == '_')) index++;
            // An 'e' with no digits after it is given back. In "2em", index returns to the 'e', so
            // the number is just "2" and "em" is scanned as an identifier.
            if (index == digits) index = exponent;
        }
        while (index < limit && code[index] is 'u' or 'U' or 'l' or 'L' or 'f' or 'F' or 'd' or 'D' or 'm' or 'M') index++;
        return index;
    }
    /// <summary>
    /// Assumes start already holds an identifier start checked by the caller. It continues over
    /// letters, digits, '_', '$' and, when allowed, '-'.
    /// </summary>
    private static int ScanIdentifier(string code, int start, int limit, bool allowHyphen)
    {
        int index = start + 1;
        while (index < limit)
        {
            char character = code[index];
            if (!char.IsLetterOrDigit(character) && character is not '_' and not '$' && (!allowHyphen || character != '-'))
            {
                break;
            }
            index++;
        }
        return index;
    }
    /// <summary>
    /// Markup names may contain '-', '_', ':' and '.', so "xmlns:x" and "data-id" are each one
    /// name.
    /// </summary>
    private static int ScanMarkupName(string code, int start, int limit)
    {
        int index = start + 1;
        while (index < limit && (char.IsLetterOrDigit(code[index]) || code[index] is '-' or '_' or ':' or '.')) index++;
        return index;
    }
    /// <summary>
    /// Returns the index just past the first ordinal match within [start, limit), or limit when
    /// there is none. Callers reach it only after matching an opener that lies wholly inside limit,
    /// so start never exceeds limit.
    /// </summary>
    private static int FindTerminator(string code, int start, int limit, string terminator)
    {
        int found = code.IndexOf(terminator, start, limit - start, System.StringComparison.Ordinal);
        return found < 0 ? limit : Math.Min(found + terminator.Length, limit);
    }
    /// <summary>
    /// Performs an ordinal, case-sensitive prefix test that fails when the prefix would cross
    /// limit.
    /// </summary>
    private static bool StartsWith(string code, int index, int limit, string value)
    {
        return index + value.Length <= limit && code.AsSpan(index, value.Length).SequenceEqual(value.AsSpan());
    }
    /// <summary>
    /// Returns '\0' when only whitespace remains before limit.
    /// </summary>
    private static char NextNonWhitespace(string code, int index, int limit)
    {
        while (index < limit && char.IsWhiteSpace(code[index])) index++;
        return index < limit ? code[index] : '\0';
    }
    private static bool NextNonWhitespaceIs(string code, int index, int limit, char expected)
    {
        return NextNonWhitespace(code, index, limit) == expected;
    }
    /// <summary>
    /// Searches backward to the start of the text, ignoring limit. Returns '\0' when only
    /// whitespace precedes index.
    /// </summary>
    private static char PreviousNonWhitespace(string code, int index)
    {
        index--;
        while (index >= 0 && char.IsWhiteSpace(code[index])) index--;
        return index >= 0 ? code[index] : '\0';
    }
    private static bool IsNumberBoundary(string code, int index)
    {
        return index == 0 || !IsIdentifierPart(code[index - 1]);
    }
    private static bool IsIdentifierStart(char character)
    {
        return char.IsLetter(character) || character is '_' or '$';
    }
    private static bool IsIdentifierPart(char character)
    {
        return char.IsLetterOrDigit(character) || character is '_' or '$';
    }
    /// <summary>
    /// Markup names may begin with a letter, '_' or ':', but not with a digit.
    /// </summary>
    private static bool IsMarkupNameStart(char character)
    {
        return char.IsLetter(character) || character is '_' or ':';
    }
    /// <summary>
    /// '.', ':' and '@' count as operators, so member-access dots get Operator spans. Brackets,
    /// commas and semicolons do not.
    /// </summary>
    private static bool IsOperator(char character)
    {
        return character switch
        {
            '!' or '%' or '&' or '*' or '+' or '-' or '.' or '/' or ':' or '<' or '=' or '>' or '?' or '@' or '^' or '|' or '~' => true,
            _ => false,
        };
    }
    /// <summary>
    /// Marks the next identifier as Function after these words, compared ignoring case in every
    /// language.
    /// </summary>
    private static bool IsFunctionDeclarationKeyword(string? word)
    {
        return word is not null && (word.Equals("def", System.StringComparison.OrdinalIgnoreCase) || word.Equals("fn", System.StringComparison.OrdinalIgnoreCase)
            || word.Equals("func", System.StringComparison.OrdinalIgnoreCase) || word.Equals("function", System.StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Marks the next identifier as Type after these words, ignoring case. Including "new" means
    /// "new Widget" marks Widget as a Type.
    /// </summary>
    private static bool IsTypeDeclarationKeyword(string? word)
    {
        return word is not null && (word.Equals("class", System.StringComparison.OrdinalIgnoreCase) || word.Equals("struct", System.StringComparison.OrdinalIgnoreCase)
            || word.Equals("interface", System.StringComparison.OrdinalIgnoreCase) || word.Equals("enum", System.StringComparison.OrdinalIgnoreCase)
            || word.Equals("trait", System.StringComparison.OrdinalIgnoreCase) || word.Equals("protocol", System.StringComparison.OrdinalIgnoreCase)
            || word.Equals("type", System.StringComparison.OrdinalIgnoreCase) || word.Equals("new", System.StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Acts as the single guard for every span: empty spans are dropped, and nothing is added once
    /// MaxSyntaxSpans is reached, so inner loops need not check the cap themselves.
    /// </summary>
    private static void Add(ICollection<CodeSyntaxSpan> spans, int start, int length, CodeSyntaxTokenKind kind)
    {
        if (length > 0 && spans.Count < MaxSyntaxSpans) spans.Add(new CodeSyntaxSpan(start, length, kind));
    }
    /// <summary>
    /// Builds a definition from space-separated word lists. caseInsensitive affects only keyword
    /// and type matching, not comment prefixes or string delimiters. Null comment arrays become
    /// empty so the scanners can loop over them unconditionally.
    /// </summary>
    private static LanguageDefinition Define(string keywords, string types, string[]? lineComments = null,
        CommentPair[]? blockComments = null, bool backtickStrings = false, bool backtickEscapes = false, bool tripleQuotedStrings = false,
        bool hyphenatedIdentifiers = false, bool caseInsensitive = false, bool jsonProperties = false, bool yamlProperties = false,
        bool cssProperties = false, bool markup = false, bool rustLifetimes = false)
    {
        var comparer = caseInsensitive ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        return new LanguageDefinition(ToWordSet(keywords, comparer), ToWordSet(types, comparer),
            lineComments ?? System.Array.Empty<string>(), blockComments ?? System.Array.Empty<CommentPair>(), backtickStrings,
            backtickEscapes, tripleQuotedStrings, hyphenatedIdentifiers, jsonProperties, yamlProperties, cssProperties, markup, rustLifetimes);
    }
    /// <summary>
    /// Splitting on spaces with empty entries removed turns string.Empty into an empty set and
    /// collapses repeated words.
    /// </summary>
    private static HashSet<string> ToWordSet(string words, StringComparer comparer)
    {
        return new HashSet<string>(words.Split(' ', System.StringSplitOptions.RemoveEmptyEntries), comparer);
    }
    /// <summary>
    /// Holds the opening and closing delimiters of one block-comment style.
    /// </summary>
    private readonly record struct CommentPair(string Start, string End);
    /// <summary>
    /// Stores immutable per-language settings read by the scanners. Each bool turns one lexing rule
    /// on, and Markup routes the language to ScanMarkup instead of ScanGeneral.
    /// </summary>
    private sealed record LanguageDefinition(HashSet<string> Keywords, HashSet<string> Types, string[] LineComments, CommentPair[] BlockComments,
        bool BacktickStrings, bool BacktickEscapes, bool TripleQuotedStrings, bool HyphenatedIdentifiers, bool JsonProperties,
        bool YamlProperties, bool CssProperties, bool Markup, bool RustLifetimes);
    /// <summary>
    /// Keyed by the canonical names from LanguageAliases, and each name that table produces has an
    /// entry here. Lookups are ordinal because NormalizeLanguage already returns the exact
    /// spelling. Since '$' starts identifiers, PowerShell keywords such as "$true" match as whole
    /// words.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LanguageDefinition> Languages = new Dictionary<string, LanguageDefinition>(System.StringComparer.Ordinal)
    {
        ["csharp"] = Define("abstract as async await base break case catch checked class const continue default delegate do else enum event explicit extern false finally fixed for foreach from get global goto if implicit in init interface internal into is join let lock namespace new not null object on operator orderby out override params partial private protected public readonly record ref remove required return scoped sealed select set sizeof stackalloc static string struct switch this throw true try typeof unchecked unsafe using value var virtual void volatile when where while with yield",
            "bool byte char decimal double dynamic float int long nint nuint object sbyte short string uint ulong ushort void DateTime DateOnly TimeOnly Guid Task ValueTask CancellationToken IEnumerable ICollection IList IDictionary Span ReadOnlySpan Memory ReadOnlyMemory",
            new[] { "//" }, new[] { new CommentPair("/*", "*/") }),
        ["c"] = Define("auto break case const continue default do else enum extern for goto if inline register restrict return sizeof static struct switch typedef union volatile while _Alignas _Alignof _Atomic _Bool _Complex _Generic _Imaginary _Noreturn _Static_assert _Thread_local",
            "char double float int long short signed unsigned void size_t ptrdiff_t int8_t int16_t int32_t int64_t uint8_t uint16_t uint32_t uint64_t",
            new[] { "//" }, new[] { new CommentPair("/*", "*/") }),
        ["cpp"] = Define("alignas alignof and and_eq asm atomic_cancel atomic_commit atomic_noexcept auto bitand bitor break case catch class compl concept const consteval constexpr constinit const_cast continue co_await co_return co_yield decltype default delete do dynamic_cast else enum explicit export extern false for friend goto if inline mutable namespace new noexcept not not_eq nullptr operator or or_eq private protected public reflexpr register reinterpret_cast requires return sizeof static static_assert static_cast struct switch synchronized template this thread_local throw true try typedef typeid typename union using virtual volatile while xor xor_eq",
            "bool char char8_t char16_t char32_t double float int long short signed unsigned void wchar_t size_t ptrdiff_t string vector array map unordered_map set optional variant tuple unique_ptr shared_ptr weak_ptr",
            new[] { "//" }, new[] { new CommentPair("/*", "*/") }),
        ["java"] = Define("abstract assert boolean break byte case catch char class const continue default do double else enum exports extends final finally float for goto if implements import instanceof int interface long module native new non-sealed null open opens package permits private protected provides public record requires return sealed short static strictfp super switch synchronized this throw throws to transient transitive true try uses var void volatile while with yield false",
            "boolean byte char double float int long short void String Object Integer Long Double Float Boolean Character Byte Short BigDecimal BigInteger List ArrayList Map HashMap Set HashSet Optional Stream LocalDate LocalDateTime Instant",
            new[] { "//" }, new[] { new CommentPair("/*", "*/") }),
        ["kotlin"] = Define("as break by catch class companion const constructor continue crossinline data delegate do dynamic else enum expect external false field file final finally for fun get if import in infix init inline inner interface internal is lateinit noinline null object open operator out override package param private property protected public receiver reified return sealed set setparam super suspend tailrec this throw true try typealias typeof val var vararg when where while actual annotation",
            "Any Boolean Byte Char Double Float Int Long Nothing Number Short String UInt ULong UByte UShort Unit List MutableList Map MutableMap Set MutableSet Sequence Flow",
            new[] { "//" }, new[] { new CommentPair("/*", "*/") }),
        ["swift"] = Define("associatedtype break case catch class continue convenience default defer deinit didSet do dynamic else enum extension fallthrough false fileprivate final for func get guard if import in indirect infix init inout internal is lazy let mutating nil nonmutating open operator optional override precedence private protocol public repeat required rethrows return self Self set some static struct subscript super switch throw throws true try typealias unowned var weak where while willSet",
            "Any AnyObject Bool Character Double Float Int String UInt Array Dictionary Set Optional Result Date Data URL UUID",
            new[] { "//" }, new[] { new CommentPair("/*", "*/") }),
        ["rust"] = Define("as async await break const continue crate dyn else enum extern false fn for if impl in let loop match mod move mut pub ref return self Self static struct super trait true type union unsafe use where while abstract become box do final macro override priv typeof unsized virtual yield try",
            "bool char f32 f64 i8 i16 i32 i64 i128 isize str u8 u16 u32 u64 u128 usize String Vec Option Result Box Rc Arc HashMap HashSet Path PathBuf",
            new[] { "//" }, new[] { new CommentPair("/*", "*/") }, rustLifetimes: true),
        ["go"] = Define("break case chan const continue default defer else fallthrough for func go goto if import interface map package range return select struct switch type var true false nil",
            "bool byte complex64 complex128 error float32 float64 int int8 int16 int32 int64 rune string uint uint8 uint16 uint32 uint64 uintptr any comparable",
            new[] { "//" }, new[] { new CommentPair("/*", "*/") }, backtickStrings: true),
        ["javascript"] = Define("as async await break case catch class const continue debugger default delete do else export extends false finally for from function get if implements import in instanceof interface let new null of package private protected public return set static super switch this throw true try typeof undefined var void while with yield",
            "Array ArrayBuffer BigInt Boolean Date Error Function JSON Map Math Number Object Promise Proxy Reflect RegExp Set String Symbol Uint8Array WeakMap WeakSet",
            new[] { "//" }, new[] { new CommentPair("/*", "*/") }, backtickStrings: true),
        ["typescript"] = Define("abstract any as asserts async await bigint boolean break case catch class const constructor continue debugger declare default delete do else enum export extends false finally for from function get global if implements import in infer instanceof interface intrinsic is keyof let module namespace never new null number object of override package private protected public readonly require return set static string super switch symbol this throw true try type typeof undefined unique unknown var void while with yield",
            "any bigint boolean never number object string symbol undefined unknown void Array ArrayBuffer BigInt Boolean Date Error Function JSON Map Math Number Object Promise Proxy ReadonlyArray Record RegExp Set String Symbol Tuple Uint8Array WeakMap WeakSet",
            new[] { "//" }, new[] { new CommentPair("/*", "*/") }, backtickStrings: true),
        ["python"] = Define("and as assert async await break class continue def del elif else except False finally for from global if import in is lambda None nonlocal not or pass raise return True try while with yield match case",
            "bool bytearray bytes classmethod complex dict enumerate filter float frozenset int list map memoryview object property range reversed set slice staticmethod str super tuple type zip Exception BaseException Path datetime timedelta",
            new[] { "#" }, tripleQuotedStrings: true),
        ["mojo"] = Define("alias and as async await break class comptime const continue def elif else fn for from if import in is lambda let not or owned param pass raise return self Self struct trait try var while with yield True False None",
            "Bool DType Float16 Float32 Float64 Int Int8 Int16 Int32 Int64 List LiteralPtr SIMD String StringLiteral UInt UInt8 UInt16 UInt32 UInt64",
            new[] { "#" }, tripleQuotedStrings: true),
        ["powershell"] = Define("begin break catch class continue data define do dynamicparam else elseif end enum exit filter finally for foreach from function hidden if in inlineScript parallel param process return sequence static switch throw trap try until using var while workflow true false null $true $false $null",
            "array bool byte char datetime decimal double float guid hashtable int int16 int32 int64 long object psobject regex scriptblock single string timespan type uint uint16 uint32 uint64 version void xml",
            new[] { "#" }, new[] { new CommentPair("<#", "#>") }, backtickEscapes: true, hyphenatedIdentifiers: true, caseInsensitive: true),
        ["shell"] = Define("alias bg bind break builtin caller case cd command compgen complete continue coproc declare dirs disown do done elif else enable esac eval exec exit export false fc fg fi for function getopts hash help history if in jobs kill let local logout mapfile popd printf pushd pwd read readarray readonly return select set shift shopt source suspend test then time times trap true type typeset ulimit umask unalias unset until wait while",
            string.Empty, new[] { "#" }, backtickStrings: true),
        ["sql"] = Define("add all alter analyze and any as asc authorization backup begin between bigint binary bit boolean both by cascade case cast check collate column commit constraint create cross current_date current_time current_timestamp database default delete desc distinct drop else end escape except exists explain false fetch first for foreign from full function grant group having if in index inner insert intersect into is join key last left like limit merge natural not null offset on only or order outer over partition primary procedure references replace return returning revoke right rollback row rows schema select set table temporary then top transaction trigger true truncate union unique update using values view when where window with",
            "bigint binary bit blob boolean char character clob date datetime decimal double float int integer interval json jsonb money numeric real smallint text time timestamp tinyint uuid varchar nvarchar xml",
            new[] { "--" }, new[] { new CommentPair("/*", "*/") }, tripleQuotedStrings: false, caseInsensitive: true),
        ["json"] = Define("true false null Infinity NaN", string.Empty, new[] { "//" }, new[] { new CommentPair("/*", "*/") }, jsonProperties: true),
        ["yaml"] = Define("true false null yes no on off", string.Empty, new[] { "#" }, yamlProperties: true, hyphenatedIdentifiers: true, caseInsensitive: true),
        ["markup"] = Define(string.Empty, string.Empty, markup: true),
        ["css"] = Define("and from important not only or screen to var supports media keyframes charset import namespace page font-face layer container true false",
            "inherit initial revert revert-layer unset auto none block inline flex grid absolute relative fixed sticky transparent currentColor",
            blockComments: new[] { new CommentPair("/*", "*/") }, hyphenatedIdentifiers: true, caseInsensitive: true, cssProperties: true),
        ["ruby"] = Define("alias and begin break case class def defined do else elsif end ensure false for if in module next nil not or redo rescue retry return self super then true undef unless until when while yield BEGIN END",
            "Array BasicObject Binding Class Dir Encoding Enumerator Exception FalseClass File Float Hash Integer IO MatchData Method Module NilClass Numeric Object Proc Range Regexp Set String Struct Symbol Time TrueClass",
            new[] { "#" }),
        ["php"] = Define("abstract and array as break callable case catch class clone const continue declare default do echo else elseif empty enddeclare endfor endforeach endif endswitch endwhile enum eval exit extends final finally fn for foreach function global goto if implements include include_once instanceof insteadof interface isset list match namespace new null or print private protected public readonly require require_once return static switch throw trait true try unset use var while xor yield from false",
            "bool boolean int integer float double real string array object iterable mixed never void resource numeric",
            new[] { "//", "#" }, new[] { new CommentPair("/*", "*/") }, jsonProperties: false, caseInsensitive: true),
    };
}
