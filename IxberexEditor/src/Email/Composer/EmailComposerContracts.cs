/*
 * Internal enums naming body editing modes, formatting commands and the text a formatting command
 * targets.
 */
namespace Ixberex.Editor.Email.Composer;

internal enum EmailComposerBodyMode { Visual, Html, PlainText }
internal enum EmailComposerFormattingCommand { Bold, Italic, Link, BulletedList, NumberedList }
internal enum EmailComposerFormattingTarget { EmailNote, GeneratedDocument }
