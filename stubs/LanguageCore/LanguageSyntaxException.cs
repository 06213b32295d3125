// Stand-in for the host editor's contract: only the members that LuaCore uses.
namespace LanguageCore;

/// <summary>A message about the source at a 1-based line and column.</summary>
public sealed record LanguageDiagnostic(string Message, int Line, int Column, string Severity);

/// <summary>Thrown when source can't be translated; its message is the diagnostic's.</summary>
public sealed class LanguageSyntaxException(LanguageDiagnostic diagnostic) : Exception(diagnostic.Message)
{
    /// <summary>Where and why the source was refused.</summary>
    public LanguageDiagnostic Diagnostic { get; } = diagnostic;
}
