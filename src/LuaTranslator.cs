/*
 * Translates a small, numbers-only subset of Lua into one C program. The constructor splits the
 * source into tokens, and Translate drives a recursive-descent parser over them with a shared
 * cursor. The parser builds statement records whose expressions are already C text. While parsing
 * it records calls, variable reads and declared names, and checks them only after the whole
 * program is read, so a function or global may be used before it appears. Translate then writes
 * the C globals, the function prototypes, the function definitions and a main that holds the
 * top-level statements. Errors are thrown as syntax exceptions carrying the offending token's line
 * and column.
 */
using System.Text;
using System.Text.RegularExpressions;
using LanguageCore;

namespace LuaCore;

/// <summary>
/// The supported Lua subset is a fail-fast numeric subset.
/// </summary>
internal sealed class LuaTranslator
{
    /// <summary>
    /// Precedence runs from 1 for "or" up to 5 for "*" and "/". A null C operator marks "and" and
    /// "or", which ParseExpression expands itself because they yield an operand. Lua's "~=" becomes
    /// C's "!=".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (int Precedence, string? Code)> BinaryOperators =
        new Dictionary<string, (int, string?)>(StringComparer.Ordinal)
        {
            ["or"] = (1, null), ["and"] = (2, null), ["=="] = (3, "=="), ["~="] = (3, "!="),
            ["<"] = (3, "<"), [">"] = (3, ">"), ["<="] = (3, "<="), [">="] = (3, ">="),
            ["+"] = (4, "+"), ["-"] = (4, "-"), ["*"] = (5, "*"), ["/"] = (5, "/"),
        };

    /// <summary>
    /// Built once by Lex and always ends with an End token, which Peek falls back to when looking
    /// past the last token.
    /// </summary>
    private readonly IReadOnlyList<LuaToken> _tokens;
    /// <summary>
    /// Kept in declaration order. Every function gets a prototype, so a function may call one
    /// declared later or call itself.
    /// </summary>
    private readonly List<LuaFunction> _functions = [];
    /// <summary>
    /// Calls are checked only in Translate, because the called function may be declared further
    /// down the source.
    /// </summary>
    private readonly List<(string Name, int Arity, LuaToken Token)> _calls = [];
    /// <summary>
    /// Each read keeps the C name, its token for the error position, and the variable set that was
    /// current where the read happened: a function's own set, or the globals.
    /// </summary>
    private readonly List<(string Name, LuaToken Token, HashSet<string> Variables)> _reads = [];
    /// <summary>
    /// Holds the global C names: top-level assignments and locals, names assigned inside functions
    /// that are not locals there, and generated names created in top-level code.
    /// </summary>
    private readonly HashSet<string> _variables = new(StringComparer.Ordinal);
    /// <summary>
    /// One map per open block, from a Lua name to the C name of the block's own local of that name.
    /// </summary>
    private readonly List<Dictionary<string, string>> _scopes = [];
    /// <summary>
    /// Points either at _variables, while parsing top-level code, or at the set of the function
    /// being parsed.
    /// </summary>
    private HashSet<string>? _currentVariables;
    private int _position;
    /// <summary>
    /// One counter serves both block locals and and/or temporaries, so every generated name is
    /// distinct across the whole program.
    /// </summary>
    private int _generatedNames;
    /// <summary>
    /// Counts the enclosing while and for bodies; break is accepted only while this is above zero.
    /// </summary>
    private int _loops;
    private bool _inFunction;

    /// <summary>
    /// Lexing happens here, so a bad character or an unterminated string is thrown by the
    /// constructor, not by Translate.
    /// </summary>
    public LuaTranslator(string source) => _tokens = Lex(source);

    public string Translate()
    {
        // Must be set before parsing, because ParseStatement and ParseExpression dereference this
        // set.
        _currentVariables = _variables;
        var program = ParseBlock(topLevel: true);
        ExpectEnd();

        // ParseFunction already rejects a duplicate name, so building this dictionary does not hit
        // a repeated key.
        var functions = _functions.ToDictionary(function => function.Name, StringComparer.Ordinal);
        foreach (var (name, arity, token) in _calls)
        {
            if (!functions.TryGetValue(name, out var function))
            {
                Fail($"Call to undeclared Lua function '{name}'.", token);
            }
            else if (arity != function.Parameters.Count)
            {
                // For example, "f(1, 2)" against "function f(a)" fails here, because 2 is not the
                // 1 declared parameter.
                Fail($"Function '{name}' expects {function.Parameters.Count} argument(s).", token);
            }
        }
        // A name that is read must be declared where it is read, or be a global assigned anywhere.
        foreach (var (name, token, variables) in _reads)
        {
            // Checking the captured set first lets parameters and function locals pass; a name
            // missing there can still be a global assigned anywhere in the program.
            if (!variables.Contains(name) && !_variables.Contains(name))
            {
                Fail($"Undeclared Lua variable '{name}'.", token);
            }
        }

        var output = new StringBuilder();
        output.AppendLine("#include <stdio.h>");
        output.AppendLine();
        // Every top-level variable is a C global, so the top-level code and every function share
        // it, as they share Lua's globals.
        foreach (var name in _variables.Order(StringComparer.Ordinal))
        {
            // The lua_var_ prefix keeps Lua names from colliding with C keywords or library names.
            // A Lua variable named "int" becomes lua_var_int.
            output.Append("static double lua_var_").Append(name).AppendLine(" = 0.0;");
        }
        if (_variables.Count > 0)
        {
            output.AppendLine();
        }
        // Prototypes come before any definition, so the definitions can then appear in declaration
        // order.
        foreach (var function in _functions)
        {
            output.Append("static double lua_fn_").Append(function.Name).Append('(')
                .Append(ParameterList(function.Parameters)).AppendLine(");");
        }
        if (_functions.Count > 0)
        {
            output.AppendLine();
        }

        foreach (var function in _functions)
        {
            output.Append("static double lua_fn_").Append(function.Name).Append('(')
                .Append(ParameterList(function.Parameters)).AppendLine(")");
            output.AppendLine("{");
            // Parameters are already declared by the C signature, so only the function's other own
            // names get a zero-initialized local. Ordinal ordering keeps the output deterministic.
            foreach (var name in function.Variables.Except(function.Parameters, StringComparer.Ordinal)
                                         .Order(StringComparer.Ordinal))
            {
                // Locals start at 0.0, matching the globals' initial value.
                output.Append("    double lua_var_").Append(name).AppendLine(" = 0.0;");
            }
            Emit(output, function.Body, 1);
            // Only the last statement of the body counts. A body ending in an if that returns in
            // both branches still gets the trailing "return 0.0".
            if (function.Body.LastOrDefault() is not LuaReturn)
            {
                output.AppendLine("    return 0.0;");
            }
            output.AppendLine("}");
            output.AppendLine();
        }

        output.AppendLine("int main(void)");
        output.AppendLine("{");
        // The top-level statements become main's body. Top-level function declarations are not in
        // this list, because ParseBlock sends them to _functions.
        Emit(output, program, 1);
        output.AppendLine("    return 0;");
        output.AppendLine("}");

        return output.ToString();
    }

    /// <summary>
    /// The terminators are left unconsumed, so the caller can tell which one ended the block and
    /// Expect it.
    /// </summary>
    private IReadOnlyList<LuaStatement> ParseBlock(bool topLevel, params string[] terminators)
    {
        List<LuaStatement> statements = [];
        if (!topLevel)
        {
            // Every block except the top level opens a scope: function bodies and the bodies of
            // if, elseif, else, while and for.
            _scopes.Add([]);
        }
        SkipSeparators();
        // The loop also stops at End, so a missing "end" surfaces as the caller's Expect failure
        // at the end of input.
        while (Current.Kind != LuaTokenKind.End && !terminators.Contains(Current.Text, StringComparer.Ordinal))
        {
            var token = Current;
            // "&&" binds tighter than "||", so this reads as: "function", or "local" followed by
            // "function".
            if (Current.Text == "function" || Current.Text == "local" && Peek(1).Text == "function")
            {
                // A function body is itself a non-top-level block, so this also rejects a function
                // nested inside another function.
                if (!topLevel || _inFunction)
                {
                    Fail("Function declarations are supported only at the top level.", token);
                }
                ParseFunction();
            }
            else
            {
                statements.Add(ParseStatement());
            }

            // Statements on one line need a ";" between them, but a terminator may follow
            // directly, as in "if c then x = 1 end".
            if (Current.Kind != LuaTokenKind.Separator && Current.Kind != LuaTokenKind.End &&
                !terminators.Contains(Current.Text, StringComparer.Ordinal))
            {
                Fail("Expected a newline or semicolon after the statement.", Current);
            }
            SkipSeparators();
        }
        if (!topLevel)
        {
            _scopes.RemoveAt(_scopes.Count - 1);
        }
        return statements;
    }

    private void ParseFunction()
    {
        // "local function" is accepted and then treated exactly like a global function.
        if (Current.Text == "local")
        {
            _position++;
        }
        Expect("function");
        var name = ExpectKind(LuaTokenKind.Identifier, "Expected a function name.").Text;
        if (_functions.Any(function => function.Name == name))
        {
            Fail($"Duplicate function '{name}'.", Previous);
        }
        Expect("(");
        List<string> parameters = [];
        if (!Match(")"))
        {
            do
            {
                parameters.Add(ExpectKind(LuaTokenKind.Identifier, "Expected a parameter name.").Text);
            } while (Match(","));
            Expect(")");
        }
        // Two parameters with the same name would produce two C parameters with the same name.
        if (parameters.Distinct(StringComparer.Ordinal).Count() != parameters.Count)
        {
            Fail("Duplicate function parameter.", Previous);
        }
        SkipSeparators();

        // Function bodies collect their own variables in a fresh set seeded with the parameters. The
        // enclosing set is restored after "end", so the function's names do not become globals.
        var enclosingVariables = _currentVariables!;
        _currentVariables = new HashSet<string>(StringComparer.Ordinal);
        foreach (var parameter in parameters)
        {
            _currentVariables.Add(parameter);
        }
        _inFunction = true;
        var body = ParseBlock(false, "end");
        Expect("end");
        // Functions cannot nest, so after "end" the parser is always back at the top level.
        _inFunction = false;
        // Sorted so that the emitted local declarations come out in a stable order.
        var variables = _currentVariables.Order(StringComparer.Ordinal).ToArray();
        _currentVariables = enclosingVariables;

        _functions.Add(new LuaFunction(name, parameters, body, variables));
    }

    /// <summary>
    /// Keywords are lexed as identifiers, so the order of these checks decides the meaning. "print
    /// = 1" matches the assignment test before the print test and assigns a variable named print.
    /// </summary>
    private LuaStatement ParseStatement()
    {
        if (Match("local"))
        {
            var name = ExpectKind(LuaTokenKind.Identifier, "Expected a local variable name.");
            Expect("=");
            // The value is parsed before the name is registered, so in "local x = x + 1" the
            // right-hand x still resolves to the outer variable.
            var value = ParseExpression();
            RequireNumeric(value, name);
            // A local inside a block or a function gets a C name of its own, which no Lua name can
            // spell, so it hides an outer variable of the same name only until its block ends.
            var variable = name.Text;
            if (_scopes.Count > 0)
            {
                // If this is the third generated name and the local is x, the C name is "3_x" and
                // the C variable is lua_var_3_x.
                variable = $"{++_generatedNames}_{name.Text}";
                _scopes[^1][name.Text] = variable;
            }
            // Inside a function this adds to the function's set. In a top-level block the current
            // set is _variables, so the block local becomes a C static global.
            _currentVariables!.Add(variable);
            return new LuaAssignment(variable, value.C);
        }
        if (Current.Kind == LuaTokenKind.Identifier && Peek(1).Text == "=")
        {
            var name = Current;
            // Skips the name and the "=" that the Peek check above already confirmed.
            _position += 2;
            var value = ParseExpression();
            RequireNumeric(value, name);
            // Without "local", a name that is not a local or parameter here is a global.
            var variable = Resolve(name.Text);
            // At top level the current set is _variables itself, so a new name is simply added to
            // the globals.
            if (!_currentVariables!.Contains(variable))
            {
                _variables.Add(variable);
            }
            return new LuaAssignment(variable, value.C);
        }
        if (Match("print"))
        {
            // Both "print(x)" and "print x" are accepted. With parentheses, only the expression up
            // to the closing ")" is printed.
            var parenthesized = Match("(");
            var value = ParseExpression();
            if (parenthesized)
            {
                Expect(")");
            }
            // The whole value is kept, not just its C text, so Emit can tell a string from a
            // number.
            return new LuaPrint(value);
        }
        if (Match("if"))
        {
            var condition = ParseExpression();
            RequireNumeric(condition, Previous);
            Expect("then");
            SkipSeparators();
            var yes = ParseBlock(false, "elseif", "else", "end");
            IReadOnlyList<LuaStatement> no = [];
            if (Match("elseif"))
            {
                var token = Previous;
                var elseCondition = ParseExpression();
                RequireNumeric(elseCondition, token);
                Expect("then");
                SkipSeparators();
                var elseYes = ParseBlock(false, "elseif", "else", "end");
                // An elseif chain becomes nested LuaIf records in the else branch. ParseElseChain
                // never consumes "end", so the single Expect below closes the whole chain.
                no = [new LuaIf(elseCondition.C, elseYes, ParseElseChain())];
            }
            else if (Match("else"))
            {
                SkipSeparators();
                no = ParseBlock(false, "end");
            }
            Expect("end");
            return new LuaIf(condition.C, yes, no);
        }
        if (Match("while"))
        {
            var token = Previous;
            var condition = ParseExpression();
            RequireNumeric(condition, token);
            Expect("do");
            SkipSeparators();
            // The counter is raised only around the body, so a break in the condition or bounds is
            // not counted as inside the loop.
            _loops++;
            var body = ParseBlock(false, "end");
            _loops--;
            Expect("end");
            return new LuaWhile(condition.C, body);
        }
        if (Match("for"))
        {
            var name = ExpectKind(LuaTokenKind.Identifier, "Expected numeric-for variable.");
            Expect("=");
            var start = ParseExpression();
            Expect(",");
            var finish = ParseExpression();
            // Without a step the loop counts up by 1.0, as in Lua.
            var step = Match(",") ? ParseExpression() : new LuaValue("1.0", false);
            RequireNumeric(start, name);
            RequireNumeric(finish, name);
            RequireNumeric(step, name);
            Expect("do");
            SkipSeparators();
            // The loop variable is the variable that the name means here, else a new one of the
            // current scope. It keeps its final value after the loop, unlike Lua's loop-local
            // control variable.
            var variable = Resolve(name.Text);
            // Registering the name makes a loop variable inside a function a function local;
            // otherwise it would not appear in that function's set.
            _currentVariables!.Add(variable);
            _loops++;
            var body = ParseBlock(false, "end");
            _loops--;
            Expect("end");
            return new LuaFor(variable, start.C, finish.C, step.C, body);
        }
        if (Match("return"))
        {
            if (!_inFunction)
            {
                Fail("return is supported only inside a function.", Previous);
            }
            // A bare "return" is recognised when a statement end or a block keyword follows it,
            // and becomes "return 0.0" in the C output.
            if (Current.Kind == LuaTokenKind.Separator || Current.Kind == LuaTokenKind.End ||
                Current.Text is "end" or "else" or "elseif")
            {
                return new LuaReturn(null);
            }
            var value = ParseExpression();
            RequireNumeric(value, Previous);
            return new LuaReturn(value.C);
        }
        if (Match("break"))
        {
            if (_loops == 0)
            {
                Fail("break is supported only inside a loop.", Previous);
            }
            return new LuaBreak();
        }
        // Only calls can start an expression statement. ParseExpression still consumes any binary
        // operators that follow, such as "f(1) + 2".
        if (Current.Kind == LuaTokenKind.Identifier && Peek(1).Text == "(")
        {
            var call = ParseExpression();
            if (call.IsString)
            {
                Fail("String expressions are not callable.", Previous);
            }
            return new LuaCallStatement(call.C);
        }
        Fail($"Unsupported Lua statement '{Current.Text}'.", Current);
        // Fail always throws. Because Fail returns void, this throw is what gives the method an
        // exit on every path; it is never reached.
        throw new InvalidOperationException();
    }

    private IReadOnlyList<LuaStatement> ParseElseChain()
    {
        // Each elseif recurses, so "elseif a ... elseif b ... else" nests as if (a) {...} else {
        // if (b) {...} else {...} }.
        if (Match("elseif"))
        {
            var token = Previous;
            var condition = ParseExpression();
            RequireNumeric(condition, token);
            Expect("then");
            SkipSeparators();
            var yes = ParseBlock(false, "elseif", "else", "end");
            var no = ParseElseChain();
            return [new LuaIf(condition.C, yes, no)];
        }
        if (Match("else"))
        {
            SkipSeparators();
            return ParseBlock(false, "end");
        }
        // With neither elseif nor else, the else branch is empty and Emit writes no else.
        return [];
    }

    /// <summary>
    /// Precedence climbing: parse one operand, then fold in binary operators whose precedence is at
    /// least minimumPrecedence.
    /// </summary>
    private LuaValue ParseExpression(int minimumPrecedence = 1)
    {
        LuaValue left;
        if (Match("not") || Match("-"))
        {
            var op = Previous.Text == "not" ? "!" : "-";
            // 6 is above every binary precedence, so the operand is a single primary. "-a * b"
            // becomes ((-a) * b), and "not a == b" compares (!a) with b.
            var operand = ParseExpression(6);
            RequireNumeric(operand, Previous);
            left = new LuaValue($"({op}{operand.C})", false);
        }
        else if (Match("("))
        {
            // A parenthesized expression restarts at the lowest precedence. Its string flag is
            // kept, so print(("hi")) still prints a string.
            left = ParseExpression();
            Expect(")");
        }
        else if (Current.Kind == LuaTokenKind.Number)
        {
            var token = Current;
            _position++;
            // Every value is a C double, so a literal without a dot or exponent gets ".0".
            left = new LuaValue(token.Text.All(char.IsDigit) ? token.Text + ".0" : token.Text, false);
        }
        else if (Current.Kind == LuaTokenKind.String)
        {
            var token = Current;
            _position++;
            // The raw token keeps Lua escapes. They are decoded first and then re-escaped for a C
            // string literal.
            left = new LuaValue(CQuote(Unescape(token)), true);
        }
        else if (Current.Kind == LuaTokenKind.Identifier)
        {
            var token = Current;
            _position++;
            if (Match("("))
            {
                List<LuaValue> arguments = [];
                if (!Match(")"))
                {
                    do
                    {
                        var argument = ParseExpression();
                        RequireNumeric(argument, token);
                        arguments.Add(argument);
                    } while (Match(","));
                    Expect(")");
                }
                // Each call is recorded with its argument count, so Translate can check it against
                // the declaration.
                _calls.Add((token.Text, arguments.Count, token));
                left = new LuaValue($"lua_fn_{token.Text}({string.Join(", ", arguments.Select(argument => argument.C))})", false);
            }
            else
            {
                // Whether the name is declared is checked in Translate, once every global is known.
                var variable = Resolve(token.Text);
                // The current set is captured now, because _currentVariables changes once the
                // function being parsed ends.
                _reads.Add((variable, token, _currentVariables!));
                left = new LuaValue($"lua_var_{variable}", false);
            }
        }
        else
        {
            Fail("Expected a Lua expression.", Current);
            throw new InvalidOperationException();
        }

        while (BinaryOperators.TryGetValue(Current.Text, out var info) && info.Precedence >= minimumPrecedence)
        {
            var op = Current;
            _position++;
            // Parsing the right side one level higher makes operators left-associative: "1 - 2 -
            // 3" becomes ((1.0 - 2.0) - 3.0). "a or b and c" groups as a or (b and c).
            var right = ParseExpression(info.Precedence + 1);
            if (left.IsString || right.IsString)
            {
                Fail("Strings are supported only as direct print arguments.", op);
            }
            if (info.Code is null)
            {
                // "and" and "or" give one of their operands, as in Lua. The left one is kept in a
                // variable of the current scope, so it is evaluated once.
                var temporary = $"{++_generatedNames}_{op.Text}";
                // Adding the temporary to the current set makes Translate declare it, as a global
                // at top level or as a local of the function.
                _currentVariables!.Add(temporary);
                left = new LuaValue(op.Text == "or"
                    ? $"((lua_var_{temporary} = {left.C}) ? lua_var_{temporary} : {right.C})"
                    : $"((lua_var_{temporary} = {left.C}) ? {right.C} : lua_var_{temporary})", false);
            }
            else
            {
                left = new LuaValue($"({left.C} {info.Code} {right.C})", false);
            }
        }
        return left;
    }

    private void Emit(StringBuilder output, IReadOnlyList<LuaStatement> statements, int indent)
    {
        // Four spaces per nesting level.
        var prefix = new string(' ', indent * 4);
        foreach (var statement in statements)
        {
            switch (statement)
            {
                case LuaAssignment assignment:
                    output.Append(prefix).Append("lua_var_").Append(assignment.Name).Append(" = ").Append(assignment.Value).AppendLine(";");
                    break;
                // This case must come before the general LuaPrint case, since a string literal
                // goes to puts, which adds the newline itself.
                case LuaPrint print when print.Value.IsString:
                    output.Append(prefix).Append("puts(").Append(print.Value.C).AppendLine(");");
                    break;
                case LuaPrint print:
                    // The cast makes a comparison's int result print as a number too. %.15g prints
                    // 3.0 as "3" and 0.5 as "0.5".
                    output.Append(prefix).Append("printf(\"%.15g\\n\", (double)(").Append(print.Value.C).AppendLine("));");
                    break;
                case LuaIf branch:
                    output.Append(prefix).Append("if (").Append(branch.Condition).AppendLine(")");
                    output.Append(prefix).AppendLine("{");
                    Emit(output, branch.Yes, indent + 1);
                    output.Append(prefix).AppendLine("}");
                    // An if without else (or with an empty else) emits no else block.
                    if (branch.No.Count > 0)
                    {
                        output.Append(prefix).AppendLine("else");
                        output.Append(prefix).AppendLine("{");
                        Emit(output, branch.No, indent + 1);
                        output.Append(prefix).AppendLine("}");
                    }
                    break;
                case LuaWhile loop:
                    output.Append(prefix).Append("while (").Append(loop.Condition).AppendLine(")");
                    output.Append(prefix).AppendLine("{");
                    Emit(output, loop.Body, indent + 1);
                    output.Append(prefix).AppendLine("}");
                    break;
                case LuaFor loop:
                    // The sign of the step picks the test. For "for i = 3, 1, -1" the header tests
                    // -1.0 >= 0, takes lua_var_i >= 1.0, and the body runs for 3, 2 and 1. The
                    // finish and step texts sit in the header, so C evaluates them at every test
                    // and increment.
                    output.Append(prefix).Append("for (lua_var_").Append(loop.Name).Append(" = ").Append(loop.Start).Append("; ")
                        .Append(loop.Step).Append(" >= 0 ? lua_var_").Append(loop.Name).Append(" <= ").Append(loop.Finish)
                        .Append(" : lua_var_").Append(loop.Name).Append(" >= ").Append(loop.Finish)
                        .Append("; lua_var_").Append(loop.Name).Append(" += ").Append(loop.Step).AppendLine(")");
                    output.Append(prefix).AppendLine("{");
                    Emit(output, loop.Body, indent + 1);
                    output.Append(prefix).AppendLine("}");
                    break;
                case LuaReturn returnStatement:
                    // A LuaReturn without a value returns 0.0.
                    output.Append(prefix).Append("return ").Append(returnStatement.Value ?? "0.0").AppendLine(";");
                    break;
                case LuaBreak:
                    output.Append(prefix).AppendLine("break;");
                    break;
                case LuaCallStatement call:
                    output.Append(prefix).Append(call.Call).AppendLine(";");
                    break;
            }
        }
    }

    /// <summary>
    /// Tracks line and column for diagnostics. Keywords come out as Identifier tokens; only "and",
    /// "or" and "not" are marked as Symbol.
    /// </summary>
    private static IReadOnlyList<LuaToken> Lex(string source)
    {
        List<LuaToken> tokens = [];
        var line = 1;
        var column = 1;
        for (var position = 0; position < source.Length;)
        {
            var character = source[position];
            if (character is ' ' or '\t' or '\r')
            {
                position++;
                column++;
                continue;
            }
            // A newline and a ";" both end a statement, so both become Separator tokens.
            if (character is '\n' or ';')
            {
                tokens.Add(new LuaToken(character.ToString(), LuaTokenKind.Separator, line, column));
                if (character == '\n')
                {
                    line++;
                    column = 1;
                }
                else
                {
                    column++;
                }
                position++;
                continue;
            }
            // The comment is skipped up to, but not including, the newline, so the newline still
            // ends the statement.
            if (character == '-' && position + 1 < source.Length && source[position + 1] == '-')
            {
                while (position < source.Length && source[position] != '\n')
                {
                    position++;
                    column++;
                }
                continue;
            }

            var start = position;
            var startColumn = column;
            if (char.IsLetter(character) || character == '_')
            {
                position++;
                column++;
                while (position < source.Length && (char.IsLetterOrDigit(source[position]) || source[position] == '_'))
                {
                    position++;
                    column++;
                }
                var text = source[start..position];
                tokens.Add(new LuaToken(text, text is "and" or "or" or "not" ? LuaTokenKind.Symbol : LuaTokenKind.Identifier, line, startColumn));
            }
            else if (char.IsDigit(character) || character == '.' && position + 1 < source.Length && char.IsDigit(source[position + 1]))
            {
                // Matches forms such as "42", "3.", ".5" and "1.5e-3". Each of these is also a
                // valid C double literal.
                var match = Regex.Match(source[position..], @"^(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?");
                tokens.Add(new LuaToken(match.Value, LuaTokenKind.Number, line, startColumn));
                position += match.Value.Length;
                column += match.Value.Length;
            }
            else if (character is '"' or '\'')
            {
                var quote = character;
                position++;
                column++;
                StringBuilder text = new();
                var closed = false;
                while (position < source.Length)
                {
                    character = source[position++];
                    column++;
                    if (character == quote)
                    {
                        closed = true;
                        break;
                    }
                    // An escape is copied raw, backslash included, for Unescape to decode. An
                    // escaped quote therefore does not close the string, and a backslash-newline
                    // is allowed.
                    if (character == '\\' && position < source.Length)
                    {
                        text.Append(character).Append(source[position++]);
                        column++;
                    }
                    else
                    {
                        if (character == '\n')
                        {
                            // Only a raw newline is rejected; the escaped form was handled above.
                            Fail("Newline in a quoted Lua string.", new LuaToken(string.Empty, LuaTokenKind.String, line, startColumn));
                        }
                        text.Append(character);
                    }
                }
                if (!closed)
                {
                    Fail("Unterminated Lua string.", new LuaToken(string.Empty, LuaTokenKind.String, line, startColumn));
                }
                // The token text keeps its quotes; Unescape strips them with [1..^1].
                tokens.Add(new LuaToken($"{quote}{text}{quote}", LuaTokenKind.String, line, startColumn));
            }
            else
            {
                // Two-character operators are tried first, so "<=" is one token rather than "<"
                // followed by "=".
                var symbol = position + 1 < source.Length && source.Substring(position, 2) is "==" or "~=" or "<=" or ">="
                    ? source.Substring(position, 2) : character.ToString();
                // A lone character outside this list is rejected. That includes "~" on its own,
                // which is only valid as part of "~=".
                if ("+-*/=<>(),".Contains(character) is false && symbol.Length == 1)
                {
                    Fail($"Unsupported Lua character '{character}'.", new LuaToken(character.ToString(), LuaTokenKind.Symbol, line, column));
                }
                tokens.Add(new LuaToken(symbol, LuaTokenKind.Symbol, line, startColumn));
                position += symbol.Length;
                column += symbol.Length;
            }
        }
        // The End sentinel records the final position, so errors at the end of input point at the
        // last line.
        tokens.Add(new LuaToken("<end>", LuaTokenKind.End, line, column));
        return tokens;
    }

    /// <summary>
    /// Decodes Lua's escapes: \ddd is decimal, \xXX hexadecimal, \u{XXX} a code point, \z skips
    /// the spaces after it, and a backslash keeps a quote, a backslash or a newline.
    /// </summary>
    private static string Unescape(LuaToken token) =>
        Regex.Replace(token.Text[1..^1], @"\\(\d{1,3}|x[0-9A-Fa-f]{2}|u\{[0-9A-Fa-f]{1,8}\}|z\s*|.)", match =>
            match.Groups[1].Value switch
            {
                [>= '0' and <= '9', ..] digits when int.Parse(digits) <= 255 => ((char)int.Parse(digits)).ToString(),
                ['x', .. var hex] => ((char)Convert.ToInt32(hex, 16)).ToString(),
                ['u', '{', .. var hex, '}'] when Rune.IsValid(Convert.ToInt32(hex, 16)) => char.ConvertFromUtf32(Convert.ToInt32(hex, 16)),
                ['z', ..] => string.Empty,
                "a" => "\a", "b" => "\b", "f" => "\f", "n" or "\n" => "\n", "r" => "\r", "t" => "\t", "v" => "\v",
                "\\" or "\"" or "'" => match.Groups[1].Value,
                _ => throw new LanguageSyntaxException(new LanguageDiagnostic("Invalid escape sequence in a Lua string.", token.Line, token.Column, "Error")),
            }, RegexOptions.Singleline);

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added for quotes and control characters
    /// are not doubled again.
    /// </summary>
    private static string CQuote(string text) =>
        '"' + text.Replace(@"\", @"\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal).Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\t", "\\t", StringComparison.Ordinal) + '"';

    /// <summary>
    /// An empty list becomes "void", so the C prototype declares that the function takes no
    /// arguments.
    /// </summary>
    private static string ParameterList(IReadOnlyList<string> parameters) =>
        parameters.Count == 0 ? "void" : string.Join(", ", parameters.Select(name => "double lua_var_" + name));

    /// <summary>
    /// Strings may appear only as a direct print argument, so every other use of an expression
    /// calls this first.
    /// </summary>
    private static void RequireNumeric(LuaValue value, LuaToken token)
    {
        if (value.IsString)
        {
            Fail("Strings are supported only as direct print arguments.", token);
        }
    }

    /// <summary>
    /// Every parse and check error leaves through this throw, carrying the offending token's line
    /// and column.
    /// </summary>
    private static void Fail(string message, LuaToken token) =>
        throw new LanguageSyntaxException(new LanguageDiagnostic(message, token.Line, token.Column, "Error"));

    /// <summary>
    /// The C name of a Lua name: the innermost block local of that name, else the name itself.
    /// </summary>
    private string Resolve(string name) =>
        _scopes.LastOrDefault(scope => scope.ContainsKey(name))?[name] ?? name;

    private LuaToken Current => _tokens[_position];
    /// <summary>
    /// Clamped at 0, so an error on the very first token can still report a position.
    /// </summary>
    private LuaToken Previous => _tokens[Math.Max(0, _position - 1)];
    /// <summary>
    /// Clamped to the last token, the End sentinel, so looking past the end reads End instead of
    /// going out of range.
    /// </summary>
    private LuaToken Peek(int offset) => _tokens[Math.Min(_position + offset, _tokens.Count - 1)];

    /// <summary>
    /// Compares token text only, whatever the token's kind.
    /// </summary>
    private bool Match(string text)
    {
        if (Current.Text != text)
        {
            return false;
        }
        _position++;
        return true;
    }

    private void Expect(string text)
    {
        if (!Match(text))
        {
            Fail($"Expected '{text}'.", Current);
        }
    }

    /// <summary>
    /// Returns the matched token and advances past it, so callers can use its text and position.
    /// </summary>
    private LuaToken ExpectKind(LuaTokenKind kind, string message)
    {
        if (Current.Kind != kind)
        {
            Fail(message, Current);
        }
        return _tokens[_position++];
    }

    /// <summary>
    /// Blank lines and runs of ";" are allowed between statements.
    /// </summary>
    private void SkipSeparators()
    {
        while (Current.Kind == LuaTokenKind.Separator)
        {
            _position++;
        }
    }

    /// <summary>
    /// Confirms that the whole token list was consumed.
    /// </summary>
    private void ExpectEnd()
    {
        if (Current.Kind != LuaTokenKind.End)
        {
            Fail($"Unexpected token '{Current.Text}'.", Current);
        }
    }
}

/// <summary>
/// Separator covers both newline and ";". End is the sentinel token that Lex appends after the last
/// real token.
/// </summary>
internal enum LuaTokenKind { Identifier, Number, String, Symbol, Separator, End }
