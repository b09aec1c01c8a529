namespace CalleVia.Services;
/// <summary>
/// Token kinds that the highlighter can assign to spans of code inside code blocks.
/// </summary>
public enum CodeSyntaxTokenKind
{
    Keyword,
    Type,
    String,
    Number,
    Comment,
    Function,
    Operator,
    Property,
    ImportKeyword,
    Decorator,
    FunctionDefinition,
    Parameter,
    SelfParameter,
    KeywordArgument,
    DocComment,
    OwnershipKeyword,
    StorageKeyword,
    TechKeyword
}
