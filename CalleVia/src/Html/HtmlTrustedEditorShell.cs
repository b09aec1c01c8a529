/*
 * Builds a complete HTML page, as UTF-8 bytes, that hosts a rich-text editor for a document body
 * and exchanges messages with the native host through the WebView message channel. Create draws a
 * fresh nonce, builds a Content-Security-Policy around it, and fills each placeholder token in
 * ShellTemplate with a JSON-encoded or validated value. It then wraps the bytes, the policy text
 * and the projection in an HtmlTrustedShellDocument. Inside the page, the script renders the body
 * in a closed shadow root and reports edits as draft, dirty and commit messages. It hands undo,
 * redo, save, find and clipboard work to the host, whose replies must carry the same session and
 * generation.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CalleVia.Html;

/// <summary>
/// Each Create call builds an independent page, and the page and host are linked only by the
/// message protocol in the template. Every message the script posts carries protocol 1, the session
/// token and the generation, and the script ignores any incoming message whose three values differ.
/// A cut runs in two steps: the page posts a clipboard message with a random requestId and keeps a
/// cloned range under that id. It deletes that range only when the host's clipboardResult for that
/// id reports success and the range still lies inside the editor.
/// </summary>
internal static class HtmlTrustedEditorShell
{
    /// <summary>
    /// Placeholders of the form __NAME__ are filled by Create. On each input event, queueChange
    /// posts the whole body as a draft, or posts visualLimitExceeded once the body passes
    /// maxBodyCharacters. It posts dirty only for the first edit since the last commit, then
    /// restarts a 180 ms timer whose expiry posts commit. flushPendingChange forces that commit
    /// early and runs before undo, redo, save, openReplace, flush replies and blur, so the host
    /// holds the latest body before it acts. While the limit is exceeded, undo and redo are left to
    /// the browser. findHighlights joins visible text with a newline between blocks, so paragraphs
    /// "ab" and "cd" give "ab\ncd", and a match "b\nc" spans offset 1 of each node.
    /// </summary>
    private const string ShellTemplate = """
        <!doctype html>
        <html lang="en">
        <head>
          <meta charset="utf-8">
          <meta name="viewport" content="width=device-width, initial-scale=1">
          <meta http-equiv="Content-Security-Policy" content="__CSP_ATTRIBUTE__">
          <title>CalleVia HTML editor</title>
          <style nonce="__NONCE__">
            html, body { margin: 0; min-height: 100%; background: __CANVAS__; color: __FOREGROUND__; }
            body { overflow: auto; }
            #ixberex-editor-host { display: block; min-height: 100vh; }
          </style>
        </head>
        <body>
          <div id="ixberex-editor-host"></div>
          <script nonce="__NONCE__">
          (() => {
            'use strict';
            const protocol = 1;
            const session = __SESSION__;
            const generation = __GENERATION__;
            const initialBody = __BODY__;
            const authorCss = __AUTHOR_CSS__;
            const htmlAttributes = __HTML_ATTRIBUTES__;
            const bodyAttributes = __BODY_ATTRIBUTES__;
            const initialEditable = __EDITABLE__;
            const allowStyledPaste = __STYLED_PASTE__;
            const maxBodyCharacters = __MAX_BODY_CHARACTERS__;
            const host = document.getElementById('ixberex-editor-host');
            const shadow = host.attachShadow({ mode: 'closed', delegatesFocus: true });
            const baseStyle = document.createElement('style');
            baseStyle.textContent = `
              :host { display:block; min-height:100vh; color-scheme:light dark;
                      font-family:__DEFAULT_FONT_FAMILY__;
                      font-size:__DEFAULT_FONT_SIZE__; line-height:__DEFAULT_LINE_HEIGHT__; }
              [data-ixberex-editor-root] { box-sizing:border-box; min-height:100vh; padding:36px max(32px, calc((100vw - 980px)/2));
                        outline:none; overflow-wrap:anywhere; white-space:normal; background:__CANVAS__; color:__FOREGROUND__; }
              [data-ixberex-editor-root]:focus-visible { outline:2px solid Highlight; outline-offset:-2px; }
              [data-ixberex-editor-root] img { max-width:100%; height:auto; }
              [data-ixberex-editor-root] a[data-ixberex-href] { color:LinkText; text-decoration:underline; cursor:text; }
              [data-ixberex-editor-root] form[data-ixberex-inert-form] { pointer-events:none; }
              [data-ixberex-editor-root] [data-ixberex-blocked-resource] { min-width:2rem; min-height:1rem; }
              ::selection { background:__SELECTION__; color:__SELECTION_FOREGROUND__; }
              ::highlight(ixberex-find) { background-color:rgba(247,178,39,0.52); }
              @media (forced-colors:active) { [data-ixberex-editor-root] { forced-color-adjust:auto; } }
            `;
            const documentStyle = document.createElement('style');
            documentStyle.textContent = authorCss;
            const documentRoot = document.createElement('html');
            const editor = document.createElement('body');
            const applyAttributes = (element, attributes) => {
              for (const [name, value] of Object.entries(attributes || {})) {
                if (['class','id','style','dir','lang','title'].includes(name.toLowerCase()) && typeof value === 'string') {
                  element.setAttribute(name, value);
                }
              }
            };
            applyAttributes(documentRoot, htmlAttributes);
            applyAttributes(editor, bodyAttributes);
            editor.setAttribute('data-ixberex-editor-root', '');
            editor.setAttribute('role', 'textbox');
            editor.setAttribute('aria-label', __ACCESSIBLE_NAME__);
            editor.setAttribute('aria-multiline', 'true');
            editor.setAttribute('aria-readonly', initialEditable ? 'false' : 'true');
            if (!editor.hasAttribute('dir')) editor.setAttribute('dir', 'auto');
            editor.setAttribute('spellcheck', 'false');
            editor.setAttribute('tabindex', '0');
            editor.contentEditable = initialEditable ? 'true' : 'false';
            editor.innerHTML = initialBody;
            documentRoot.append(editor);
            const safetyStyle = document.createElement('style');
            safetyStyle.textContent = `
              [data-ixberex-editor-root], [data-ixberex-editor-root] * {
                animation:none !important; transition:none !important; scroll-behavior:auto !important;
                filter:none !important; backdrop-filter:none !important;
              }
              __FORCED_COLOR_DESCENDANTS__
            `;
            shadow.append(baseStyle, documentStyle, documentRoot, safetyStyle);

            let inputTimer = 0;
            let lastInputType = 'insertText';
            let isPendingDirty = false;
            let visualLimitExceeded = false;
            let changeSequence = 0;
            const pendingCuts = new Map();
            const post = (type, payload = null) => window.chrome.webview.postMessage({
              protocol, session, generation, type, payload
            });
            const postChange = () => {
              inputTimer = 0;
              post('commit');
              if (!visualLimitExceeded) isPendingDirty = false;
            };
            const queueChange = inputType => {
              changeSequence++;
              lastInputType = typeof inputType === 'string' && inputType.length <= 80 ? inputType : 'edit';
              const bodyHtml = editor.innerHTML;
              visualLimitExceeded = bodyHtml.length > maxBodyCharacters;
              if (visualLimitExceeded) {
                post('visualLimitExceeded', { bodyCharacters: bodyHtml.length });
              } else {
                post('draft', { bodyHtml, inputType: lastInputType });
              }
              if (!isPendingDirty) { isPendingDirty = true; post('dirty', { value: true }); }
              clearTimeout(inputTimer);
              inputTimer = setTimeout(postChange, 180);
            };
            const flushPendingChange = () => {
              if (inputTimer) { clearTimeout(inputTimer); postChange(); }
            };
            const insertPlainText = text => {
              if (!editor.isContentEditable) return;
              const selection = shadow.getSelection ? shadow.getSelection() : window.getSelection();
              if (!selection || selection.rangeCount === 0) return;
              const range = selection.getRangeAt(0);
              range.deleteContents();
              const node = document.createTextNode(text);
              range.insertNode(node);
              range.setStartAfter(node);
              range.collapse(true);
              selection.removeAllRanges();
              selection.addRange(range);
              queueChange('insertFromPaste');
            };
            const insertStyledText = encoded => {
              if (!allowStyledPaste || !editor.isContentEditable || typeof encoded !== 'string' ||
                  encoded.length === 0 || encoded.length > 350000) return false;
              let packet;
              try {
                const bytes = Uint8Array.from(atob(encoded), c => c.charCodeAt(0));
                packet = JSON.parse(new TextDecoder('utf-8', { fatal: true }).decode(bytes));
              } catch { return false; }
              if (!Array.isArray(packet) || packet.length !== 2 || packet[0] !== 1) return false;
              const blocks = packet[1];
              if (!Array.isArray(blocks) || !blocks.length || blocks.length > 512) return false;
              const selection = shadow.getSelection ? shadow.getSelection() : window.getSelection();
              if (!selection || selection.rangeCount !== 1) return false;
              const range = selection.getRangeAt(0);
              if (!editor.contains(range.commonAncestorContainer)) return false;
              // Only insert block nodes at a root boundary or in place of a single empty paragraph.
              // In running text a single paragraph contributes just its inline contents.
              const parent = range.startContainer.nodeType === 1 ? range.startContainer : range.startContainer.parentElement;
              const empty = parent?.closest('p,div');
              const replaceEmpty = range.collapsed && empty?.parentNode === editor &&
                !empty.textContent && Array.from(empty.children).every(child => child.tagName === 'BR');
              const atRoot = replaceEmpty || (range.startContainer === editor && range.endContainer === editor);
              const holder = document.createElement('div');
              let count = 0, length = 0, list = null;
              for (const block of blocks) {
                if (!Array.isArray(block) || block.length !== 2) return false;
                const [tag, runs] = block;
                if (typeof tag !== 'string' || !/^(?:p|h[1-6]|ul|ol)$/.test(tag) || !Array.isArray(runs)) return false;
                if (!atRoot && (tag !== 'p' || blocks.length !== 1)) return false;
                count += runs.length;
                if (count > 2048) return false;
                const item = tag === 'ol' || tag === 'ul';
                const element = atRoot ? document.createElement(item ? 'li' : tag) : holder;
                if (item) {
                  if (!list || list.localName !== tag) { list = document.createElement(tag); holder.append(list); }
                  list.append(element);
                } else {
                  list = null;
                  if (atRoot) holder.append(element);
                }
                for (const run of runs) {
                  if (!Array.isArray(run) || run.length !== 2) return false;
                  const [flags, value] = run;
                  if (!Number.isInteger(flags) || flags < 0 || flags > 7 || typeof value !== 'string') return false;
                  length += value.length;
                  if (length > 65536) return false;
                  let styled = document.createDocumentFragment();
                  const lines = value.split(/\r\n|\n|\r/);
                  lines.forEach((line, i) => { if (i) styled.append(document.createElement('br')); styled.append(document.createTextNode(line)); });
                  for (const [mask, name] of [[4, 'u'], [2, 'em'], [1, 'strong']]) {
                    if (flags & mask) { const span = document.createElement(name); span.append(styled); styled = span; }
                  }
                  element.append(styled);
                }
              }
              if (!length || holder.innerHTML.length + editor.innerHTML.length > maxBodyCharacters) return false;
              const fragment = document.createDocumentFragment();
              while (holder.firstChild) fragment.append(holder.firstChild);
              const last = fragment.lastChild;
              if (replaceEmpty) range.selectNode(empty);
              range.deleteContents();
              range.insertNode(fragment);
              range.setStartAfter(last); range.collapse(true);
              selection.removeAllRanges(); selection.addRange(range);
              queueChange('insertFromPaste');
              return true;
            };
            const requestClipboardWrite = operation => {
              const selection = shadow.getSelection ? shadow.getSelection() : window.getSelection();
              if (!selection || selection.rangeCount === 0 || selection.isCollapsed) return;
              const requestId = crypto.randomUUID().replaceAll('-', '');
              if (operation === 'cut' && editor.isContentEditable) pendingCuts.set(requestId, selection.getRangeAt(0).cloneRange());
              post('clipboard', { requestId, operation, text: selection.toString() });
            };
            const selectAll = () => {
              const range = document.createRange(); range.selectNodeContents(editor);
              const selection = shadow.getSelection ? shadow.getSelection() : window.getSelection();
              selection.removeAllRanges(); selection.addRange(range);
            };
            const executeFormat = (command, value) => {
              if (!editor.isContentEditable) return;
              const allowed = ['bold', 'italic', 'insertUnorderedList', 'insertOrderedList', 'createLink'];
              if (!allowed.includes(command)) return;
              if (command === 'createLink') {
                if (typeof value !== 'string' || value.length > 2048) return;
                if (/[\u0000-\u001f\u007f\u2028\u2029]/.test(value)) return;
                if (/%0d|%0a/i.test(value)) return;
                try {
                  const link = new URL(value);
                  if (!['https:', 'http:', 'mailto:'].includes(link.protocol)) return;
                  value = link.href;
                } catch { return; }
              } else {
                value = null;
              }
              editor.focus();
              const sequenceBeforeCommand = changeSequence;
              const changed = document.execCommand(command, false, value);
              if (changed && changeSequence === sequenceBeforeCommand) queueChange('format-' + command);
            };

            editor.addEventListener('beforeinput', event => {
              if (!editor.isContentEditable) { event.preventDefault(); return; }
              if (event.inputType === 'historyUndo' || event.inputType === 'historyRedo') {
                if (visualLimitExceeded) return;
                event.preventDefault();
                flushPendingChange();
                post(event.inputType === 'historyUndo' ? 'undo' : 'redo');
              }
            });
            editor.addEventListener('input', event => {
              if (!editor.isContentEditable) return;
              queueChange(event.inputType);
            });
            editor.addEventListener('paste', event => {
              event.preventDefault();
              if (!editor.isContentEditable || !event.clipboardData) return;
              let text = event.clipboardData.getData('text/plain');
              const html = event.clipboardData.getData('text/html');
              // CF_HTML carries visible text for Visual copies whose Unicode flavor
              // contains Markdown source. Decode only data; insertPlainText builds a text node.
              const marker = html.length <= 4000000 && html.match(/\bdata-ixberex-rendered="([A-Za-z0-9+/=]{1,1400000})"/);
              if (marker) {
                try {
                  const bytes = Uint8Array.from(atob(marker[1]), c => c.charCodeAt(0));
                  text = new TextDecoder('utf-8', { fatal: true }).decode(bytes);
                } catch { /* Use the standard Unicode clipboard flavor. */ }
                const styles = html.match(/\bdata-ixberex-styles="([A-Za-z0-9+/=]{1,350000})"/);
                if (styles && insertStyledText(styles[1])) return;
              }
              if (text.length) insertPlainText(text);
            });
            editor.addEventListener('drop', event => event.preventDefault());
            editor.addEventListener('dragover', event => event.preventDefault());
            editor.addEventListener('submit', event => event.preventDefault(), true);
            editor.addEventListener('click', event => {
              if (event.target && event.target.closest && event.target.closest('a,button,input,select,textarea,form')) {
                event.preventDefault();
              }
            }, true);
            editor.addEventListener('focus', () => post('focus', { hasFocus: true }));
            editor.addEventListener('blur', () => {
              flushPendingChange();
              post('focus', { hasFocus: false });
            });
            editor.addEventListener('keydown', event => {
              if (!event.ctrlKey || event.altKey) return;
              const key = event.key.toLowerCase();
              if (key === 'z') {
                if (visualLimitExceeded) return;
                event.preventDefault(); flushPendingChange(); post(event.shiftKey ? 'redo' : 'undo');
              }
              else if (key === 'y') {
                if (visualLimitExceeded) return;
                event.preventDefault(); flushPendingChange(); post('redo');
              }
              else if (key === 'f') { event.preventDefault(); post('find'); }
              else if (key === 'h' && !event.shiftKey) { event.preventDefault(); flushPendingChange(); post('openReplace'); }
              else if (key === 'c') { event.preventDefault(); requestClipboardWrite('copy'); }
              else if (key === 'x') { event.preventDefault(); requestClipboardWrite('cut'); }
              else if (key === 'a') { event.preventDefault(); selectAll(); }
              else if (key === 's') {
                event.preventDefault();
                flushPendingChange();
                post('save');
              }
            });

            const findHighlights = query => {
              if (!globalThis.CSS?.highlights || typeof Highlight !== 'function') return;
              CSS.highlights.delete('ixberex-find');
              if (!query.trim() || query.length > 4096) return;
              const walker = document.createTreeWalker(editor, NodeFilter.SHOW_TEXT);
              const nodes = [];
              const chunks = [];
              let previousBlock = null;
              let length = 0;
              for (let node = walker.nextNode(); node; node = walker.nextNode()) {
                if (!node.length || node.parentElement?.closest('[hidden]')) continue;
                const block = node.parentElement?.closest('p,div,li,h1,h2,h3,h4,h5,h6,blockquote,pre,td,th');
                if (nodes.length && previousBlock !== block) {
                  chunks.push('\n');
                  length++;
                }
                previousBlock = block;
                nodes.push({ node, start: length });
                chunks.push(node.data);
                length += node.length;
              }
              const needle = Array.from(query, ch => '\\^$.*+?()[]{}|'.includes(ch) ? '\\' + ch : ch).join('');
              const pattern = new RegExp(needle, 'giu');
              const marks = new Highlight();
              let first = 0;
              let last = 0;
              for (const match of chunks.join('').matchAll(pattern)) {
                const start = match.index;
                const end = start + match[0].length;
                while (first + 1 < nodes.length && nodes[first].start + nodes[first].node.length <= start) first++;
                last = Math.max(last, first);
                while (last + 1 < nodes.length && nodes[last].start + nodes[last].node.length < end) last++;
                if (start < nodes[first].start || end > nodes[last].start + nodes[last].node.length) continue;
                const range = document.createRange();
                range.setStart(nodes[first].node, start - nodes[first].start);
                range.setEnd(nodes[last].node, end - nodes[last].start);
                marks.add(range);
                if (marks.size >= 20000) break;
              }
              CSS.highlights.set('ixberex-find', marks);
            };

            window.chrome.webview.addEventListener('message', event => {
              const message = event.data;
              if (!message || message.protocol !== protocol || message.session !== session ||
                  message.generation !== generation || typeof message.type !== 'string') return;
              const payload = message.payload || {};
              if (message.type === 'focus') editor.focus();
              else if (message.type === 'replaceBody' && typeof payload.bodyHtml === 'string') editor.innerHTML = payload.bodyHtml;
              else if (message.type === 'readOnly') {
                editor.contentEditable = payload.value ? 'false' : 'true';
                editor.setAttribute('aria-readonly', payload.value ? 'true' : 'false');
              }
              else if (message.type === 'selectAll') selectAll();
              else if (message.type === 'requestClipboard' && (payload.operation === 'copy' || payload.operation === 'cut')) requestClipboardWrite(payload.operation);
              else if (message.type === 'clipboardResult' && typeof payload.requestId === 'string') {
                const range = pendingCuts.get(payload.requestId);
                pendingCuts.delete(payload.requestId);
                if (payload.success && range && editor.contains(range.commonAncestorContainer)) {
                  range.deleteContents(); queueChange('deleteByCut');
                }
              }
              else if (message.type === 'pasteText' && editor.isContentEditable && typeof payload.text === 'string') {
                if (!insertStyledText(payload.styles) && payload.text.length) insertPlainText(payload.text);
              }
              else if (message.type === 'format' && typeof payload.command === 'string') executeFormat(payload.command, payload.value);
              else if (message.type === 'find' && typeof payload.query === 'string') window.find(payload.query, false, !!payload.backwards, true, false, true, false);
              else if (message.type === 'findHighlights' && typeof payload.query === 'string') findHighlights(payload.query);
              else if (message.type === 'flush' && typeof payload.requestId === 'string') {
                flushPendingChange();
                post('flushed', { requestId: payload.requestId });
              }
            });

            post('ready');
          })();
          </script>
        </body>
        </html>
        """;

    /// <summary>
    /// Checks its arguments, then returns a shell for one page. allowDataImages adds data: to
    /// img-src, and forceAutoColorsForDescendants adds a forced-colors rule that sets
    /// forced-color-adjust:auto on every element inside the editor. allowStyledPaste lets the page
    /// accept a base64 UTF-8 JSON packet [1, [[tag, [[flags, text], ...]], ...]] whose tags are p,
    /// h1–h6, ul or ol and whose flags run from 0 to 7. Flag 4 wraps a run in u, then 2 in em, then
    /// 1 in strong, so flags 5 on "hi" yields &lt;strong&gt;&lt;u&gt;hi&lt;/u&gt;&lt;/strong&gt;.
    /// The editor starts editable only when projection.CanPersistVisualEdits is true.
    /// </summary>
    public static HtmlTrustedShellDocument Create(
        Uri uri,
        HtmlSanitizedProjection projection,
        string sessionToken,
        long generation,
        HtmlEditorTheme? theme = null,
        string accessibleName = "HTML document",
        bool allowDataImages = true,
        bool forceAutoColorsForDescendants = false,
        bool allowStyledPaste = false)
    {
        // A null URI or projection, or a blank session token or accessible name, throws before any
        // random bytes are drawn or any text is built.
        ArgumentNullException.ThrowIfNull(uri);
        ArgumentNullException.ThrowIfNull(projection);
        // The page compares this token with the session of every incoming message, so it must be a
        // non-blank string.
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessibleName);
        // Caps the aria-label that the editor element receives, so a 129-character name throws
        // while a 128-character name passes.
        if (accessibleName.Length > 128)
        {
            throw new ArgumentOutOfRangeException(nameof(accessibleName));
        }

        // A relative URI throws, and so does a generation of zero or below. The generation is
        // written into the script as a decimal number and must equal the generation on every
        // incoming message.
        if (!uri.IsAbsoluteUri || generation <= 0)
        {
            throw new ArgumentException("The trusted shell requires an absolute URI and positive generation.");
        }

        // A null theme falls back to HtmlEditorTheme.Light, whose four colors still pass through
        // ValidateCssColor below.
        theme ??= HtmlEditorTheme.Light;
        // 24 random bytes encode to a 32-character base64 nonce with no padding, drawn anew on
        // each call. It goes into script-src and onto the inline style and script tags, so under
        // the policy the template's script runs and any script without the nonce does not.
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        const char Semicolon = ';';
        // Each entry ends in a semicolon, and some entries hold several directives. With
        // default-src 'none', every fetch type not listed is blocked, and images are the only
        // resource allowed from the page's own origin, plus data: URLs when allowDataImages is
        // true.
        string[] policyDirectives =
        {
            "default-src 'none'" + Semicolon,
            "script-src 'nonce-" + nonce + "'" + Semicolon,
            "style-src 'unsafe-inline'" + Semicolon,
            allowDataImages ? "img-src 'self' data:" + Semicolon : "img-src 'self'" + Semicolon,
            "font-src 'none'; media-src 'none'; connect-src 'none'" + Semicolon,
            "object-src 'none'; frame-src 'none'; child-src 'none'; worker-src 'none'" + Semicolon,
            "base-uri 'none'; form-action 'none'; manifest-src 'none'" + Semicolon,
        };
        // Joined with spaces, the result reads as "default-src 'none'; script-src 'nonce-…'; …;"
        // and ends in a semicolon. This same text is attribute-encoded into the meta tag and also
        // handed to the returned document.
        var contentSecurityPolicy = string.Join(' ', policyDirectives);
        var serializerOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.Default
        };
        // Each token is replaced by ordinal match across the whole template, so every occurrence
        // gets filled: __NONCE__ sits on both the style and script tags, and __CANVAS__ and
        // __FOREGROUND__ appear in both the page and shadow styles. Strings reach the script as
        // JSON string literals and the attribute maps as JSON objects, from which the page copies
        // only class, id, style, dir, lang and title with string values. The body cap is 524288
        // characters, or 512 × 1024. Beyond it the page posts visualLimitExceeded instead of
        // drafts, and it refuses a styled paste that would pass the cap.
        var html = ShellTemplate
            .Replace("__NONCE__", nonce, StringComparison.Ordinal)
            .Replace("__CSP_ATTRIBUTE__", EncodeAttribute(contentSecurityPolicy), StringComparison.Ordinal)
            .Replace("__SESSION__", JsonSerializer.Serialize(sessionToken, serializerOptions), StringComparison.Ordinal)
            .Replace("__ACCESSIBLE_NAME__", JsonSerializer.Serialize(accessibleName, serializerOptions), StringComparison.Ordinal)
            .Replace(
                "__FORCED_COLOR_DESCENDANTS__",
                forceAutoColorsForDescendants ? "@media (forced-colors:active) { [data-ixberex-editor-root], [data-ixberex-editor-root] * { forced-color-adjust:auto !important; } }" : string.Empty,
                StringComparison.Ordinal)
            .Replace("__GENERATION__", generation.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("__BODY__", JsonSerializer.Serialize(projection.BodyHtml, serializerOptions), StringComparison.Ordinal)
            .Replace("__AUTHOR_CSS__", JsonSerializer.Serialize(projection.StyleSheet, serializerOptions), StringComparison.Ordinal)
            .Replace("__HTML_ATTRIBUTES__", JsonSerializer.Serialize(projection.HtmlAttributes, serializerOptions), StringComparison.Ordinal)
            .Replace("__BODY_ATTRIBUTES__", JsonSerializer.Serialize(projection.BodyAttributes, serializerOptions), StringComparison.Ordinal)
            .Replace("__EDITABLE__", projection.CanPersistVisualEdits ? "true" : "false", StringComparison.Ordinal)
            .Replace("__STYLED_PASTE__", allowStyledPaste ? "true" : "false", StringComparison.Ordinal)
            .Replace("__MAX_BODY_CHARACTERS__", 524288.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("__DEFAULT_FONT_FAMILY__", "\"Segoe UI Variable Text\", \"Segoe UI\", sans-serif", StringComparison.Ordinal)
            .Replace("__DEFAULT_FONT_SIZE__", "16px", StringComparison.Ordinal)
            .Replace("__DEFAULT_LINE_HEIGHT__", "1.6", StringComparison.Ordinal)
            .Replace("__CANVAS__", ValidateCssColor(theme.CanvasColor), StringComparison.Ordinal)
            .Replace("__FOREGROUND__", ValidateCssColor(theme.ForegroundColor), StringComparison.Ordinal)
            .Replace("__SELECTION__", ValidateCssColor(theme.SelectionColor), StringComparison.Ordinal)
            .Replace("__SELECTION_FOREGROUND__", ValidateCssColor(theme.SelectionForegroundColor), StringComparison.Ordinal);
        // The html text is encoded as UTF-8 to match the page's meta charset, and the projection
        // goes along with the bytes and policy.
        return new HtmlTrustedShellDocument(uri, contentSecurityPolicy, Encoding.UTF8.GetBytes(html), projection);
    }

    /// <summary>
    /// Used for the policy text placed in the double-quoted meta content attribute. A base64 nonce
    /// holds only letters, digits, '+', '/' and '=', so it passes through unchanged.
    /// </summary>
    private static string EncodeAttribute(string value)
    {
        // The ampersand must be replaced first. Otherwise the entities added by the later
        // replacements would be escaped again, so "<" would become "&amp;lt;" instead of "&lt;".
        // Only the characters that matter inside a double-quoted attribute value are handled.
        return value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts only #rgb, #rrggbb or #rrggbbaa hexadecimal notation and returns the input as given,
    /// because the result is pasted raw into CSS declarations in two style blocks. Any other form,
    /// such as "red" or "rgb(0,0,0)", throws.
    /// </summary>
    private static string ValidateCssColor(string value)
    {
        // A null, empty or whitespace-only color throws here, before value[0] is read below.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // The pattern binds as Length is (4 or 7 or 9), and the && chain stops at that test, so
        // value[0] is read only for those lengths. "#fff" and "#1e1e1eff" pass, "#12345" fails on
        // length 6, and "#ggg" fails the hex check, which accepts upper- and lowercase digits.
        var valid = value.Length is 4 or 7 or 9 && value[0] == '#' && value[1..].All(Uri.IsHexDigit);
        if (!valid)
        {
            throw new ArgumentException("Editor theme colors must use hexadecimal CSS notation.", nameof(value));
        }
        return value;
    }
}
