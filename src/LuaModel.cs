/*
 * Immutable records model Lua tokens with their line and column, and the parsed statements.
 * Conditions and values are held as C text, and LuaValue flags whether its text is a string.
 */
namespace LuaCore;

internal sealed record LuaToken(string Text, LuaTokenKind Kind, int Line, int Column);
internal sealed record LuaValue(string C, bool IsString = false);
internal abstract record LuaStatement;
internal sealed record LuaAssignment(string Name, string Value) : LuaStatement;
internal sealed record LuaPrint(LuaValue Value) : LuaStatement;
internal sealed record LuaIf(string Condition, IReadOnlyList<LuaStatement> Yes, IReadOnlyList<LuaStatement> No) : LuaStatement;
internal sealed record LuaWhile(string Condition, IReadOnlyList<LuaStatement> Body) : LuaStatement;
