/*
 * Bundles a format's display name, extensions, text flag, storage and editor kinds, and capability
 * flags.
 */
namespace CalleVia.Models;

public sealed record DocumentFormatDefinition(
    DocumentFormat Format,
    string DisplayName,
    string DefaultExtension,
    IReadOnlyList<string> Extensions,
    bool IsText,
    DocumentStorageKind StorageKind,
    DocumentEditorKind EditorKind,
    DocumentFormatCapabilities Capabilities);
