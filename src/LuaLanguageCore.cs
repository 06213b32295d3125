/*
 * Exposes a bounded Lua subset to the language host through its id, name, .lua extension,
 * completion words and regex highlighting rules. Source text is handed to a fresh LuaTranslator to
 * produce C, and the Markdown manual is read from an embedded resource.
 */
using System.Reflection;
using System.Text;
using LanguageCore;

namespace LuaCore;

/// <summary>The bounded procedural Lua language core.</summary>
public sealed class LuaLanguageCore : ILanguageCore
{
    /// <summary>
    /// Unlike the keyword highlighting rule below, this completion list also includes print.
    /// </summary>
    private static readonly string[] Words =
    {
        "local","function","return","if","then","elseif","else","end","while","do","for","break",
        "print","and","or","not"
    };

    /// <summary>
    /// The number pattern accepts forms such as 3, 3., 3.25 and 1e-5, but not hex or a leading dot;
    /// the comment pattern takes -- and all text after it.
    /// </summary>
    private static readonly SyntaxHighlightingRule[] Rules =
    {
        new(@"\b(local|function|return|if|then|elseif|else|end|while|do|for|break|and|or|not)\b", SyntaxTokenCategory.Keyword),
        new(@"\b[A-Za-z_][A-Za-z0-9_]*\s*(?=\()", SyntaxTokenCategory.Function),
        new(@"\b\d+(?:\.\d*)?(?:[eE][+-]?\d+)?", SyntaxTokenCategory.Number),
        new(@"(?:""(?:\\.|[^""\\])*""|'(?:\\.|[^'\\])*')", SyntaxTokenCategory.String),
        new(@"--.*$", SyntaxTokenCategory.Comment),
    };

    /// <inheritdoc />
    public string Id => "lua-procedural-c11";

    /// <inheritdoc />
    public string Name => "Lua (bounded procedural subset)";

    /// <inheritdoc />
    public IReadOnlyList<string> SourceExtensions => [".lua"];

    /// <inheritdoc />
    public IReadOnlyList<string> CompletionWords => Words;

    /// <inheritdoc />
    public IReadOnlyList<SyntaxHighlightingRule> HighlightingRules => Rules;

    /// <inheritdoc />
    public string GenerateC(string source)
    {
        // A null source throws before translation starts, and each call builds its own translator,
        // so calls share no state.
        ArgumentNullException.ThrowIfNull(source);
        return new LuaTranslator(source).Translate();
    }

    /// <summary>Returns the packaged Markdown manual.</summary>
    public string GetManualMarkdown()
    {
        // The name must match the embedded Manual.md under the LuaCore namespace; a missing
        // resource raises InvalidOperationException instead of yielding null.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LuaCore.Manual.md")
            ?? throw new InvalidOperationException("The Lua language manual resource is missing.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
