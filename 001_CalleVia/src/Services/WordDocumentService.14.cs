namespace CalleVia.Services;

public sealed partial class WordDocumentService
{
}
