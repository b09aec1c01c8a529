using System.Runtime.CompilerServices;
using Markdig;
using Markdig.Helpers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace CalleVia.Services;

// Keeps the displayed text and the original Markdown source side by side.
// Each piece holds both strings: source is written back as Markdown, text is
// displayed, and pieces outside an edited range keep their original bytes.
internal sealed class ReversibleMarkdownText
{
    private sealed record Edit(int Offset,
        string Removed,
        string Inserted,
        Piece Before,
        Piece After,
        int Cost);

    private static readonly MarkdownPipeline Pipeline =
        new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .UseYamlFrontMatter()
            .UsePreciseSourceLocation()
            .Build();

    // The undo history is capped by entry count and by total text cost.
    private const int MaxHistory = 100;
    private const long MaxHistoryCost = 8_000_000;
    private readonly Piece _original;
    private readonly List<Edit> _history = [];
    private Piece _root;
    private int _cursor;
    private long _historyCost;

    private ReversibleMarkdownText(string markdown)
    {
        OriginalMarkdown = markdown;
        var document = Markdown.Parse(markdown, Pipeline);
        var blocks = new List<Block>();
        foreach (Block block in document)
        {
            // Reference definitions are grouped by the parser. They are flattened so that each one
            // becomes its own piece, with no displayed text.
            if (block is LinkReferenceDefinitionGroup group)
                blocks.AddRange(group);
            else
                blocks.Add(block);
        }

        var pieces = new List<Piece>();
        int end = 0;
        foreach (Block block in blocks.OrderBy(block => block.Span.Start))
        {
            int start = block.Span.Start;
            // Span.End is inclusive, so the +1 turns it into an exclusive end that can be used in
            // slicing.
            int blockEnd = block.Span.End + 1;
            // Blocks that overlap an earlier block or fall outside the source are skipped. Their
            // characters then land in the next verbatim gap, so no source is lost.
            if (start < end || start < 0 || blockEnd <= start || blockEnd > markdown.Length)
                continue;
            // Source between blocks is kept verbatim.
            if (start > end)
                pieces.Add(Piece.Verbatim(markdown[end..start]));
            pieces.Add(ReadBlock(block, markdown));
            end = blockEnd;
        }

        if (end < markdown.Length)
            pieces.Add(Piece.Verbatim(markdown[end..]));

        // The root has no decoration, so its Length equals the displayed text length and edit
        // offsets line up with Text.
        _original = _root = Piece.Group("", pieces, "");
        OriginalText = _root.Render(markdown: false);
        Text = OriginalText;
    }

    internal static ReversibleMarkdownText Create(string markdown) => new(markdown);

    internal string OriginalMarkdown { get; }
    internal string OriginalText { get; }
    internal string Text { get; private set; }

    internal string ToMarkdown() =>
        ReferenceEquals(_original, _root)
            ? OriginalMarkdown
            : _root.Render(markdown: true);

    internal void ApplyEdit(int offset, int removedLength, string insertedText)
    {
        ArgumentNullException.ThrowIfNull(insertedText);
        // Written as a subtraction so that offset plus removedLength cannot overflow. An empty
        // removal at Text.Length is allowed, which makes it an append.
        if (offset < 0 || removedLength < 0 || offset > Text.Length - removedLength)
            throw new ArgumentOutOfRangeException(nameof(offset));

        string removed = Text[offset..(offset + removedLength)];
        // A no-op edit returns before anything is recorded, so it never takes a history slot.
        if (removed == insertedText)
            return;
        string next = Text[..offset] + insertedText + Text[(offset + removedLength)..];

        // An edit that exactly reverses the previous one, or repeats the next
        // one, moves through the stored history instead of rebuilding the
        // piece tree.
        Edit previous, nextEdit;
        // The undo test is symmetric. At the same offset, the text now being removed must equal
        // what the previous edit inserted, and the text being inserted must equal what it removed.
        // The stored Before tree is then reused, not rebuilt.
        if (_cursor > 0 && (previous = _history[_cursor - 1]).Offset == offset &&
            previous.Inserted == removed && previous.Removed == insertedText)
        {
            _root = previous.Before;
            _cursor--;
        }
        else if (_cursor < _history.Count && (nextEdit = _history[_cursor]).Offset == offset &&
            nextEdit.Removed == removed && nextEdit.Inserted == insertedText)
        {
            // Redo reuses the After tree that was built the first time, so re-applying an edit
            // keeps its earlier escaping.
            _root = nextEdit.After;
            _cursor++;
        }
        else
        {
            var after = _root.Replace(offset, removedLength, insertedText);
            // A fresh edit made after undoing drops every redo entry and takes back their cost
            // before the new edit is appended.
            if (_cursor < _history.Count)
            {
                foreach (var discarded in _history.Skip(_cursor))
                    _historyCost -= discarded.Cost;
                _history.RemoveRange(_cursor, _history.Count - _cursor);
            }
            // An edit is priced by the longer of the old and new text.
            int cost = Math.Max(Text.Length, next.Length) + 1;
            _history.Add(new Edit(offset, removed, insertedText, _root, after, cost));
            _historyCost += cost;
            _cursor++;
            // Oldest entries go first. The cursor moves down with them and stays equal to the
            // history count, because a fresh edit has just been appended.
            while (_history.Count > MaxHistory || _historyCost > MaxHistoryCost)
            {
                _historyCost -= _history[0].Cost;
                _history.RemoveAt(0);
                _cursor--;
            }
            _root = after;
        }
        Text = next;
        // Going back to the original text restores the original tree. ToMarkdown then returns
        // OriginalMarkdown byte for byte, through the reference check, even after edits that
        // happen to cancel out.
        if (next == OriginalText)
            _root = _original;
    }

    // Reduces a whole-text change to one contiguous edit, so pieces outside
    // the changed region keep their original source.
    internal void Synchronize(string currentText)
    {
        ArgumentNullException.ThrowIfNull(currentText);
        if (Text == currentText)
            return;
        int start = 0;
        int oldEnd = Text.Length;
        int newEnd = currentText.Length;
        while (start < oldEnd && start < newEnd && Text[start] == currentText[start])
            start++;
        // The suffix scan stops at start, so characters already matched as prefix are not counted
        // twice. For example, "aa" to "aaa" gives start 2, oldEnd 2, newEnd 3, which is an
        // insertion of "a" at 2.
        while (oldEnd > start && newEnd > start && Text[oldEnd - 1] == currentText[newEnd - 1])
        {
            oldEnd--;
            newEnd--;
        }
        ApplyEdit(start, oldEnd - start, currentText[start..newEnd]);
    }

    private static Piece ReadBlock(Block block, string source)
    {
        string raw = source[block.Span.Start..(block.Span.End + 1)];
        if (block is LinkReferenceDefinition)
            return Piece.Opaque(raw, "");
        if (block is HeadingBlock or ParagraphBlock && block is LeafBlock leaf && leaf.Inline is { } inline)
            return ReadChildren(block.Span.Start, block.Span.End + 1, inline, source, block is HeadingBlock);
        if (block is ListBlock or ListItemBlock or QuoteBlock && block is ContainerBlock container)
        {
            var children = new List<Piece>();
            int cursor = block.Span.Start;
            foreach (Block child in container)
            {
                // A child that overlaps its predecessor or ends past the container makes the whole
                // block opaque. Gaps between children are kept verbatim.
                if (child.Span.Start < cursor || child.Span.End > block.Span.End)
                    return OpaqueBlock(raw);
                if (child.Span.Start > cursor)
                    children.Add(Piece.Verbatim(source[cursor..child.Span.Start]));
                children.Add(ReadBlock(child, source));
                cursor = child.Span.End + 1;
            }
            if (cursor <= block.Span.End)
                children.Add(Piece.Verbatim(source[cursor..(block.Span.End + 1)]));
            return Piece.Group("", children, "");
        }
        return OpaqueBlock(raw, block);
    }

    private static Piece OpaqueBlock(string raw, Block? block = null) =>
        // Plain-text rendering ends with a line break; trim it but keep the
        // block's own spaces.
        Piece.Opaque(raw, Markdown.ToPlainText(raw, Pipeline).TrimEnd('\r', '\n'), block is not null, block is CodeBlock);

    private static Piece ReadInline(Inline inline, string source)
    {
        int start = inline.Span.Start;
        int end = inline.Span.End + 1;
        string raw = source[start..end];
        if (inline is LiteralInline literal)
            return Piece.Opaque(raw, literal.Content.ToString());
        // The displayed break follows the source's own line ending.
        if (inline is LineBreakInline)
            return Piece.Opaque(raw, raw.Contains("\r\n") ? "\r\n" : "\n");
        if (inline is HtmlEntityInline entity)
            return Piece.Opaque(raw, entity.Transcoded.ToString());
        if (inline is (EmphasisInline or LinkInline { IsImage: false }) and ContainerInline container)
            return ReadChildren(start, end, container, source);
        if (inline is CodeInline code)
            return Piece.InlineCode(raw, code.Content);
        // Raw inline HTML keeps its source but shows no text.
        if (inline is HtmlInline)
            return Piece.Opaque(raw, "");
        return OpaqueBlock(raw);
    }

    private static Piece ReadChildren(int start, int end, ContainerInline parent, string source,
        bool heading = false)
    {
        if (parent.FirstChild is null)
            return OpaqueBlock(source[start..end]);
        var children = new List<Piece>();
        int cursor = parent.FirstChild.Span.Start;
        // A first child outside the parent's range cannot be mapped to source, so the parent
        // becomes a single opaque piece.
        if (cursor < start || cursor > end)
            return OpaqueBlock(source[start..end]);
        // Source before the first child, such as a heading marker, becomes the
        // group's prefix; source after the last child becomes its suffix.
        string head = source[start..cursor];
        foreach (Inline child in parent)
        {
            if (child.Span.Start < cursor || child.Span.End < child.Span.Start || child.Span.End >= end)
                return OpaqueBlock(source[start..end]);
            if (child.Span.Start > cursor)
                children.Add(Piece.Verbatim(source[cursor..child.Span.Start]));
            children.Add(ReadInline(child, source));
            cursor = child.Span.End + 1;
        }
        // Whatever follows the last child, such as closing delimiters, becomes the suffix and is
        // not displayed.
        return Piece.Group(head, children, source[cursor..end], heading);
    }

    private sealed class Piece
    {
        // Characters escaped with a backslash when edited text is written as Markdown.
        private const string MarkdownPunctuation = "\\`*_{}[]<>#&!|~+-=.)";
        private readonly string _prefix, _suffix, _source, _text;
        private readonly Piece[]? _children;
        private readonly bool _editedEmphasis;
        private readonly bool _heading;
        private readonly bool _code;
        // An opaque block, such as a fenced code block or a table, is edited inside its source.
        private readonly bool _block, _codeBlock;
        internal int Length { get; }

        private Piece(string source, string text, bool code = false, bool block = false, bool codeBlock = false)
        {
            _source = source;
            _text = text;
            _prefix = _suffix = "";
            Length = text.Length;
            _code = code;
            _block = block;
            _codeBlock = codeBlock;
        }

        private Piece(string prefix, Piece[] children, string suffix, bool heading,
            bool editedEmphasis = false)
        {
            _prefix = prefix;
            _suffix = suffix;
            _children = children;
            // Groups keep source decoration out of visible WYSIWYG text and its
            // offsets. Their children are positionally discoverable instead.
            _text = _source = "";
            // A group's length is only the sum of its children's lengths, because prefix and
            // suffix are never displayed.
            Length = children.Sum(piece => piece.Length);
            _editedEmphasis = editedEmphasis;
            _heading = heading;
        }

        // Source and displayed text are identical.
        internal static Piece Verbatim(string text) => new(text, text);

        internal static Piece Opaque(string source, string text, bool block = false, bool codeBlock = false) =>
            new(source, text, block: block, codeBlock: codeBlock);

        internal static Piece Group(string prefix, IEnumerable<Piece> children, string suffix,
            bool heading = false) =>
            new(prefix, children.ToArray(), suffix, heading);

        internal static Piece InlineCode(string raw, string text) => new(raw, text, code: true);

        // Original inline-code source is opaque, but its contents stay editable
        // WYSIWYG. Parsed inline code is atomic in Markdig, so re-encode edited
        // spans without treating Markdown punctuation inside backticks as live.
        private static Piece EditedCode(string text)
        {
            if (text.Length == 0)
                return Verbatim("");
            int run = 0, longest = 0;
            foreach (char c in text)
            {
                run = c == '`' ? run + 1 : 0;
                longest = Math.Max(longest, run);
            }
            // The fence is one backtick longer than the longest backtick run in the content. For
            // example, "a``b" has a run of 2 and gets the fence "```".
            string fence = new('`', longest + 1);
            // CommonMark strips one space from each side unless the content is
            // all spaces; pad so such spaces and edge backticks survive.
            string padding = text is ['`', ..] || text[^1] == '`' ||
                (text[0] == ' ' && text[^1] == ' ' && text.Any(c => c != ' '))
                ? " " : "";
            return InlineCode($"{fence}{padding}{text}{padding}{fence}", text);
        }

        private static Piece Literal(string text)
        {
            var result = new System.Text.StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (MarkdownPunctuation.Contains(c))
                    result.Append('\\');
                result.Append(c);
            }
            return new Piece(result.ToString(), text);
        }

        internal string Render(bool markdown)
        {
            var result = new System.Text.StringBuilder(Length);
            Append(result, markdown);
            return result.ToString();
        }

        private void Append(System.Text.StringBuilder result, bool markdown)
        {
            if (_children is null)
            {
                result.Append(markdown ? _source : _text);
                return;
            }
            // Edited emphasis places its delimiters around the trimmed content,
            // since delimiters next to whitespace do not open or close emphasis.
            if (markdown && _editedEmphasis)
            {
                // Children are written first, and the delimiters are then inserted around the
                // non-whitespace core. If the content is all whitespace, no delimiters are
                // written.
                int first = result.Length;
                foreach (Piece child in _children)
                    child.Append(result, true);
                int last = result.Length;
                while (first < last && char.IsWhiteSpace(result[first]))
                    first++;
                while (last > first && char.IsWhiteSpace(result[last - 1]))
                    last--;
                if (first < last)
                {
                    // The suffix is inserted before the prefix, so the index first is still valid
                    // when the prefix goes in.
                    result.Insert(last, _suffix);
                    result.Insert(first, _prefix);
                }
                return;
            }
            if (markdown)
                result.Append(_prefix);
            foreach (Piece child in _children)
                child.Append(result, markdown);
            if (markdown)
                result.Append(_suffix);
        }

        private Piece Slice(int start, int length)
        {
            // Asking for the whole piece returns the same instance, so its original source is kept
            // exactly.
            if (start == 0 && length == Length)
                return this;
            // A slice of a leaf whose source differs from its text cannot reuse
            // that source, so it is re-encoded.
            if (_children is null)
            {
                string text = _text[start..(start + length)];
                if (_code)
                    return EditedCode(text);
                // A leaf whose source equals its text can be cut safely. Any other leaf is
                // re-escaped from its displayed text.
                return _text == _source
                    ? Verbatim(text)
                    : Literal(text);
            }
            // Slice each overlapping child; the group keeps its own decoration.
            var result = new List<Piece>();
            int childStart = 0;
            foreach (Piece piece in _children)
            {
                // This is the overlap of the child's range with the requested range in parent
                // coordinates. For example, a child at 5..9 against a slice of 7..12 gives 7..9,
                // which becomes a local slice from 2 of length 2.
                int overlapStart = Math.Max(childStart, start), end = Math.Min(childStart + piece.Length, start + length);
                if (overlapStart < end)
                    result.Add(piece.Slice(overlapStart - childStart, end - overlapStart));
                childStart += piece.Length;
            }
            return WithChildren(result, clipped: true);
        }

        private Piece WithChildren(List<Piece> children, bool clipped = false)
        {
            // Only a group with identical, recognised emphasis delimiters on both sides becomes
            // edited emphasis. Other groups are rebuilt with their decoration unchanged.
            if (_prefix != _suffix || _prefix is not ("*" or "**" or "***" or "_" or "__" or "___"))
                return Group(_prefix, children, _suffix, _heading);
            // Emphasis groups become edited emphasis; clipped ones use asterisk
            // delimiters, while others keep their original delimiters.
            string prefix = clipped ? _prefix.Replace('_', '*') : _prefix;
            return new Piece(prefix, children.ToArray(), prefix, false, true);
        }

        internal Piece Replace(int offset, int count, string text)
        {
            var result = new List<Piece>();
            if (_children is null)
            {
                // Inline code is re-encoded whole unless the edit adds a line
                // break. An unescaped leaf stays unescaped for insertions without
                // punctuation, unless the result then contains Markdown syntax.
                if (_code && text.IndexOfAny(['\r', '\n']) < 0)
                    return EditedCode(_text[..offset] + text + _text[(offset + count)..]);
                // An edit inside an opaque block is made in the block's own source, so its fence or
                // table syntax stays. Inserted text is escaped unless the block is code.
                if (_block && SourceRange(offset, count) is (int from, int to))
                    return new Piece(_source[..from] + (_codeBlock ? text : Literal(text)._source) + _source[to..],
                        _text[..offset] + text + _text[(offset + count)..], block: true, codeBlock: _codeBlock);
                // This is the fast path for plain leaves: an insertion with no punctuation keeps
                // the leaf unescaped, unless the combined text now looks like Markdown syntax.
                if (_source == _text && text.IndexOfAny(MarkdownPunctuation.ToCharArray()) < 0)
                {
                    string editedLiteral = _text[..offset] + text + _text[(offset + count)..];
                    // If any of these characters appears anywhere in the result, the whole leaf is
                    // escaped. This is broader than the insertion test, because surrounding text
                    // may now combine with the insertion.
                    if (editedLiteral.IndexOfAny(['#', '*', '_', '[', ']', '<', '>', '~', '=', '-', '+', '|', '\\', '`', '&']) >= 0 ||
                        BeginsNumberedList(editedLiteral) ||
                        editedLiteral.Split('\n').Skip(1).Any(line => BeginsNumberedList(line.TrimStart(' '))))
                        return Literal(editedLiteral);
                    return Verbatim(editedLiteral);
                }
                // A leaf with escaped source is split around the edit. The untouched sides are
                // re-encoded by Slice, and the inserted text is escaped as a literal.
                if (offset > 0)
                    result.Add(Slice(0, offset));
                if (text.Length > 0)
                    result.Add(Literal(text));
                if (offset + count < Length)
                    result.Add(Slice(offset + count, Length - offset - count));
                // A single resulting piece is returned directly, with no wrapping group.
                return result.Count == 1 ? result[0] : Group("", result, "");
            }
            int childStart = 0;
            bool done = false;
            bool multiline = text.IndexOfAny(['\r', '\n']) >= 0;
            foreach (Piece piece in _children)
            {
                int childEnd = childStart + piece.Length;
                if (!done && piece.Length > 0 && offset >= childStart && offset + count <= childEnd)
                {
                    // An edit inside one child is passed to it, unless it is a
                    // caret at the edge of a child other than a heading or an opaque block, or a
                    // line break into a decorated child.
                    if ((count > 0 || (offset > childStart && offset < childEnd) ||
                            _children.Length == 1 || piece._heading || piece._block) &&
                        !(multiline &&
                            (piece._prefix.Length > 0 || piece._suffix.Length > 0)))
                    {
                        Piece replacement = piece.Replace(offset - childStart, count, text);
                        if (replacement.Length > 0)
                            result.Add(replacement);
                        done = true;
                        childStart = childEnd;
                        continue;
                    }
                }
                // Children wholly before the edit, and empty children, are kept as they are.
                if (childEnd <= offset || piece.Length == 0)
                {
                    result.Add(piece);
                }
                else if (childStart >= offset + count)
                {
                    // The first child wholly after the edit receives the inserted text in front of
                    // it, once only.
                    if (!done && text.Length > 0)
                        result.Add(Literal(text));
                    done = true;
                    result.Add(piece);
                }
                else
                {
                    // A child that partly overlaps the edit keeps only its slices outside the
                    // removed range.
                    if (offset > childStart)
                        result.Add(piece.Slice(0, offset - childStart));
                    if (!done && text.Length > 0)
                        result.Add(Literal(text));
                    done = true;
                    // After an inserted line break, the rest of a heading is no
                    // longer a heading and loses its decoration.
                    if (childEnd > offset + count)
                    {
                        Piece suffix = piece.Slice(offset + count - childStart, childEnd - offset - count);
                        // Stripping the heading marker happens only on the part after the break.
                        // The part before it still holds the marker, in its own slice.
                        if (multiline && suffix._heading && suffix._children is not null)
                            suffix = Group("", suffix._children, "");
                        result.Add(suffix);
                    }
                }
                childStart = childEnd;
            }
            // The edit is at the very end, or fell on no child, so the insertion is appended.
            if (!done && text.Length > 0)
                result.Add(Literal(text));
            // A rebuilt emphasis group keeps its original delimiter style here, because it was not
            // clipped.
            return WithChildren(result);
        }

        // Maps displayed characters to source by matching the displayed text from its end to the
        // last equal source characters, so a block's opening syntax takes none of them. An
        // insertion goes right after the displayed character before it. Null when a character
        // cannot be found.
        private (int From, int To)? SourceRange(int offset, int count)
        {
            if (_text.Length == 0)
                return null;
            var starts = new int[_text.Length];
            var ends = new int[_text.Length];
            int next = _source.Length;
            for (int i = _text.Length - 1; i >= 0; i--)
            {
                next = next == 0 ? -1 : _source.LastIndexOf(_text[i], next - 1);
                if (next < 0)
                    return null;
                ends[i] = next + 1;
                // A displayed line break stands for a whole CRLF in the source.
                starts[i] = next > 0 && _text[i] == '\n' && _source[next - 1] == '\r' ? --next : next;
            }
            if (count > 0)
                return (starts[offset], ends[offset + count - 1]);
            int at = offset > 0 ? ends[offset - 1] : starts[0];
            return (at, at);
        }

        private static bool BeginsNumberedList(string text)
        {
            int digits = 0;
            while (digits < text.Length && char.IsAsciiDigit(text[digits]))
                digits++;
            // A run of one to nine digits followed by ')' or '.' at the start would be read as an
            // ordered-list marker, so such text is escaped.
            return digits > 0 && digits <= 9 && digits < text.Length &&
                text[digits] is ')' or '.';
        }
    }
}
