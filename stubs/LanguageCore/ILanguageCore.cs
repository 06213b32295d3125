// Stand-in for the host editor's contract: only the members that LuaCore uses.
namespace LanguageCore;

/// <summary>A language core that the host editor loads.</summary>
public interface ILanguageCore
{
    /// <summary>A stable identifier of the core.</summary>
    string Id { get; }

    /// <summary>The language's display name.</summary>
    string Name { get; }

    /// <summary>The file extensions, with their dot, that the core handles.</summary>
    IReadOnlyList<string> SourceExtensions { get; }

    /// <summary>The words offered for completion.</summary>
    IReadOnlyList<string> CompletionWords { get; }

    /// <summary>The rules that colour source text.</summary>
    IReadOnlyList<SyntaxHighlightingRule> HighlightingRules { get; }

    /// <summary>Turns source into C, or throws <see cref="LanguageSyntaxException"/>.</summary>
    string GenerateC(string source);
}

/// <summary>A regular expression whose matches are coloured as its category.</summary>
public sealed record SyntaxHighlightingRule(string Pattern, SyntaxTokenCategory Category);

/// <summary>What a highlighted piece of text is.</summary>
public enum SyntaxTokenCategory { Keyword, Function, Number, String, Comment }
