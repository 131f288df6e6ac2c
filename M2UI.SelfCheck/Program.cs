/*
 * Runs a console self-check. Main prints section headers, runs the Lua table-reader checks, then
 * calls Checks. Every result goes through Check into the shared Pass and Fail counters, and Main
 * returns exit code 0 only when no check failed.
 */
using System.Buffers.Binary;
using M2UI.Core.Lua;
using M2UI.Core.Packs;
using M2UI.Core.Render;
using M2UI.Core.Scene;

internal partial class Program
{
    static int Pass, Fail;

    static int Main()
    {
        Console.WriteLine("Lua");
        // The source also holds mycfg and a bare cfg before the real local, so the expected "hp"
        // shows the reader matched the exact local name.
        var t = LuaTableReader.ReadLocalTable(
            "local mycfg = { name = 'mp' }\nif cfg == nil then end\nlocal cfg = { name = 'hp', size = { 180; 120 } }", "cfg");
        Check("ReadLocalTable reads a field and a nested item", t.Field("name")?.AsString() == "hp"
            && t.Field("size")?.Items.Count == 2 && Near(t.Field("size")!.Items[1].AsNumber() ?? 0, 120), t.ToLua());
        // A C# raw string literal wraps the Lua table.
        var cs = "const string Cfg = \"\"\"\n{ name = 'mp' }\n\"\"\";";
        Check("ReadLocalTable reads a const Lua string of C# source", LuaTableReader.ReadLocalTable(cs, "Cfg").Field("name")?.AsString() == "mp");
        Checks();

        Console.WriteLine($"{Pass} passed, {Fail} failed");
        return Fail == 0 ? 0 : 1;
    }

    static partial void Checks();

    /// <summary>
    /// A failing check appends extra, when given, after "=&gt;" to help diagnose.
    /// </summary>
    static void Check(string name, bool cond, string? extra = null)
    {
        if (cond) { Pass++; Console.WriteLine("  ok   " + name); }
        else { Fail++; Console.WriteLine("  FAIL " + name + (extra == null ? "" : "  => " + extra)); }
    }
    internal static bool Near(double a, double b, double eps = 0.01) => Math.Abs(a - b) <= eps;
    /// <summary>
    /// Counts CR LF pairs, so "\r\n\r\n" gives 2.
    /// </summary>
    internal static int CrLfCount(byte[] b) { int n=0; for (int i=0;i+1<b.Length;i++) if (b[i]==13&&b[i+1]==10) n++; return n; }
    internal static int CrLfCount(string s) { int n=0; for (int i=0;i+1<s.Length;i++) if (s[i]=='\r'&&s[i+1]=='\n')n++; return n; }
/// <summary>
/// Writes four little-endian bytes at the stream's current position.
/// </summary>
static void WriteUInt32(uint v, FileStream fs){Span<byte> b=stackalloc byte[4];BinaryPrimitives.WriteUInt32LittleEndian(b,v);fs.Write(b);}
    static void WriteInt16(short v, FileStream fs){Span<byte> b=stackalloc byte[2];BinaryPrimitives.WriteInt16LittleEndian(b,v);fs.Write(b);}
}
