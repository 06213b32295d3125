namespace LuaCore;

/// <summary>
/// A 'for' loop in form of: <code>for name = start, finish, step do</code>
/// </summary>
/// <param name="Name">The name of the variable.</param>
/// <param name="Start">The start of the range.</param>
/// <param name="Finish">The end of the range.</param>
/// <param name="Step">The amount to move by every loop.</param>
/// <param name="Body">The statements to be ran.</param>
internal sealed record LuaFor(string Name, string Start, string Finish, string Step, IReadOnlyList<LuaStatement> Body) : LuaStatement;

/// <summary>
/// Value holds the returned expression as text, so equality is plain string comparison and two
/// returns of the same expression spelled differently are not equal.
/// </summary>
internal sealed record LuaReturn(string? Value) : LuaStatement;

/// <summary>
/// A record with no members, so every LuaBreak compares equal to every other and prints the same
/// text; code matching on statements can test for any break without checking the instance.
/// </summary>
internal sealed record LuaBreak() : LuaStatement;

/// <summary>
/// A call in form of: <code>call(13, 2)</code>
/// </summary>
internal sealed record LuaCallStatement(string Call) : LuaStatement;

/// <summary>
/// A user defined function.
/// </summary>
/// <param name="Name">The name of the function.</param>
/// <param name="Parameters">The arguments the function can have.</param>
/// <param name="Body">The statements to be ran in the function.</param>
/// <param name="Variables">The function's own variables, its parameters among them.</param>
internal sealed record LuaFunction(string Name, IReadOnlyList<string> Parameters, IReadOnlyList<LuaStatement> Body, IReadOnlyList<string> Variables);
