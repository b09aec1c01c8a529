// Stand-in for the AvalonEdit editor component, written for this project.
// The program imports these namespaces without using a type from them; a namespace only exists
// in the assembly if it holds a type, so each holds this empty marker.
namespace ICSharpCode.AvalonEdit.Folding { internal static class NamespaceMarker { } }
namespace ICSharpCode.AvalonEdit.CodeCompletion { internal static class NamespaceMarker { } }
namespace ICSharpCode.AvalonEdit.Search { internal static class NamespaceMarker { } }
namespace ICSharpCode.AvalonEdit.Highlighting.Xshd { internal static class NamespaceMarker { } }
