// Stands in for the host editor, which can't be had here: it loads the Lua core and uses it as
// the host would, from the command line.
using System.Text.RegularExpressions;
using LanguageCore;

namespace LuaCore.Example;

/// <summary>Translates, highlights and completes Lua with <see cref="LuaLanguageCore"/>.</summary>
internal static class Program
{
    private static readonly LuaLanguageCore Core = new();

    private static int Main(string[] args)
    {
        switch (args)
        {
            case ["--manual"]:
                Console.Write(Core.GetManualMarkdown());
                return 0;
            case ["--complete", var prefix]:
                foreach (var word in Core.CompletionWords.Where(word => word.StartsWith(prefix, StringComparison.Ordinal)))
                {
                    Console.WriteLine(word);
                }
                return 0;
            case ["--highlight", var file]:
                return Highlight(file);
            case [var file] when !file.StartsWith("--", StringComparison.Ordinal):
                return Translate(file);
            default:
                Console.Error.WriteLine("usage: FILE.lua | --manual | --highlight FILE.lua | --complete PREFIX");
                return 1;
        }
    }

    /// <summary>Writes the C for a source file, or its diagnostic.</summary>
    private static int Translate(string file)
    {
        if (!IsSource(file))
        {
            return 1;
        }
        try
        {
            Console.Write(Core.GenerateC(File.ReadAllText(file)));
            return 0;
        }
        catch (LanguageSyntaxException exception)
        {
            var diagnostic = exception.Diagnostic;
            Console.Error.WriteLine($"{file}:{diagnostic.Line}:{diagnostic.Column}: {diagnostic.Severity}: {diagnostic.Message}");
            return 1;
        }
    }

    /// <summary>Writes each match of each highlighting rule, line by line.</summary>
    private static int Highlight(string file)
    {
        if (!IsSource(file))
        {
            return 1;
        }
        var lines = File.ReadAllLines(file);
        for (var index = 0; index < lines.Length; index++)
        {
            foreach (var rule in Core.HighlightingRules)
            {
                foreach (Match match in Regex.Matches(lines[index], rule.Pattern))
                {
                    Console.WriteLine($"{index + 1}:{match.Index + 1} {rule.Category} {match.Value}");
                }
            }
        }
        return 0;
    }

    /// <summary>The core is used only for files with one of its extensions.</summary>
    private static bool IsSource(string file)
    {
        if (Core.SourceExtensions.Contains(Path.GetExtension(file)))
        {
            return true;
        }
        Console.Error.WriteLine($"{file} is not a {Core.Name} file.");
        return false;
    }
}
