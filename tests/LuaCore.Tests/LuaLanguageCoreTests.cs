/*
 * Checks LuaLanguageCore through the same members the host uses: generated C is compiled with the
 * system C compiler and run, refused sources are matched against exact diagnostics, and the
 * highlighting rules and manual are compared with fixed expectations. Each test gets a new core
 * instance, and the tests share no other state.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using LanguageCore;

namespace LuaCore.Tests;

/// <summary>Uses <see cref="LuaLanguageCore"/> as the host does.</summary>
public sealed class LuaLanguageCoreTests
{
    private readonly LuaLanguageCore _core = new();

    [Fact]
    public void GeneratedCCompilesAndPrintsWhatTheLuaMeans()
    {
        // Expected output, traced: the countdown sums 3+2+1 = 6, half(fact(4)) = 24/2 = 12, the
        // loop stops when count is 5, 7/2 prints 3.5 rather than 3, bump raises count to 6, and
        // the inner local total leaves the outer 6 unchanged.
        const string source = """
            -- factorial, called before half is declared
            function fact(n)
                if n <= 1 then return 1 end
                return n * fact(n - 1)
            end
            local total = 0
            for i = 3, 1, -1 do total = total + i end
            print(total); print(half(fact(4)))
            count = 0
            while 1 do
                count = count + 1
                if count == 5 then break end
            end
            if count < 5 then print("small") elseif count == 5 then print("say \"five\"") else print("big") end
            print(7 / 2)
            bump(); print(count)
            if 1 then local total = 0 end
            print(total or 9)
            print("\72\105\x21")
            function half(x)
                return x / 2
            end
            function bump() count = count + 1 end
            """;
        var directory = Directory.CreateTempSubdirectory("luacore").FullName;
        File.WriteAllText(Path.Combine(directory, "program.c"), _core.GenerateC(source));

        // This needs a "cc" on the PATH; Run fails the test with the compiler's stderr if
        // compilation fails.
        Run("cc", "-o program program.c", directory);

        var output = Run(Path.Combine(directory, "program"), "", directory);
        Directory.Delete(directory, recursive: true);

        Assert.Equal("6\n12\nsay \"five\"\n3.5\n6\n6\nHi!\n", output);
    }

    /// <summary>
    /// Columns are 1-based and point at the refused token, e.g. 9 is the opening quote of "a" in
    /// print(x + "a").
    /// </summary>
    [Theory]
    [InlineData("x = 1\nprint(x + \"a\")", "Strings are supported only as direct print arguments.", 2, 9)]
    [InlineData("print(g(1))", "Call to undeclared Lua function 'g'.", 1, 7)]
    [InlineData("function f(a)\nend\nf(1, 2)", "Function 'f' expects 1 argument(s).", 3, 1)]
    [InlineData("x = 1\nreturn x", "return is supported only inside a function.", 2, 1)]
    [InlineData("print(\"abc", "Unterminated Lua string.", 1, 7)]
    [InlineData("print(\"\\q\")", "Invalid escape sequence in a Lua string.", 1, 7)]
    [InlineData("print(nil)", "Undeclared Lua variable 'nil'.", 1, 7)]
    [InlineData("if 1 then\n  function f() end\nend", "Function declarations are supported only at the top level.", 2, 3)]
    public void RejectedSourceReportsWhereAndWhy(string source, string message, int line, int column)
    {
        var exception = Assert.Throws<LanguageSyntaxException>(() => _core.GenerateC(source));

        Assert.Equal(new LanguageDiagnostic(message, line, column, "Error"), exception.Diagnostic);
    }

    [Fact]
    public void HighlightingRulesMatchEachCategory()
    {
        const string line = "if f(42) then print(\"hi\") end -- check";

        // ToDictionary throws on a repeated category, so this test also requires exactly one rule
        // for each category it indexes.
        var matches = _core.HighlightingRules.ToDictionary(
            rule => rule.Category,
            rule => Regex.Matches(line, rule.Pattern).Select(match => match.Value).ToArray());

        // Order matters: Regex.Matches returns matches from left to right along the line.
        Assert.Equal(["if", "then", "end"], matches[SyntaxTokenCategory.Keyword]);
        Assert.Equal(["f", "print"], matches[SyntaxTokenCategory.Function]);
        Assert.Equal(["42"], matches[SyntaxTokenCategory.Number]);
        Assert.Equal(["\"hi\""], matches[SyntaxTokenCategory.String]);
        Assert.Equal(["-- check"], matches[SyntaxTokenCategory.Comment]);
    }

    [Fact]
    public void ManualIsTheShippedMarkdown()
    {
        // Manual.md must be copied next to the test assembly for this to find it.
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Manual.md")), _core.GetManualMarkdown());
    }

    /// <summary>Runs a program to its end and returns its output; it must exit with 0.</summary>
    private static string Run(string fileName, string arguments, string directory)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            WorkingDirectory = directory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // stdout is read asynchronously while stderr is drained synchronously, so neither pipe can
        // fill and block the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        // Both streams have reached their end by now, so WaitForExit only collects the exit code.
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return output.Result;
    }
}
