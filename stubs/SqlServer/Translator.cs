// Stand-in for Microsoft SQL Server: tokenizes T-SQL and rewrites the subset the project sends into SQLite SQL.
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal enum Tk
    {
        Word, Str, Num, Var, Sym
    }

    internal sealed record Token(Tk Kind, string Text)
    {
        public bool Is(params string[] words) => Kind == Tk.Word && words.Any(w => string.Equals(Bare, w, StringComparison.OrdinalIgnoreCase));
        public bool IsSym(string s) => Kind == Tk.Sym && Text == s;
        public string Bare => Text.StartsWith('[') ? Text[1..^1] : Text;
        public string Sql => Kind == Tk.Str ? "'" + Text.Replace("'", "''") + "'" : Text;
    }

    /// <summary>What a statement became: the SQLite text, result type hints and identity columns to remember.</summary>
    internal sealed record Translated(string Sql, List<SqlType?> Hints, List<(string Column, string Type)> Identities);

    internal static class Translator
    {
        private static readonly string[] TextTypes = ["char", "nchar", "varchar", "nvarchar"];

        private static readonly Regex Lexer = new(
            @"\s+|--[^\n]*|/\*.*?\*/|(?<s>[Nn]?'(?:[^']|'')*')|(?<w>\[[^\]]*\]|[\p{L}_#][\w#$]*)|(?<v>@[\w#$]+)|(?<n>\d+(?:\.\d*)?|\.\d+)|(?<o><>|<=|>=|!=|\|\||.)",
            RegexOptions.Singleline);

        public static List<Token> Tokenize(string s)
        {
            var list = new List<Token>();
            foreach (Match m in Lexer.Matches(s))
            {
                if (m.Groups["s"].Success)
                    list.Add(new(Tk.Str, m.Value[(m.Value.IndexOf('\'') + 1)..^1].Replace("''", "'")));
                else if (m.Groups["v"].Success || m.Groups["w"].Success || m.Groups["n"].Success || m.Groups["o"].Success)
                    list.Add(new(m.Groups["v"].Success ? Tk.Var : m.Groups["w"].Success ? Tk.Word : m.Groups["n"].Success ? Tk.Num : Tk.Sym, m.Value));
            }
            return list;
        }

        /// <summary>The first index at or after `from` whose token matches at parenthesis depth 0 (counted from `from`), else t.Count.</summary>
        public static int TopLevel(List<Token> t, int from, Func<Token, bool> match)
        {
            int depth = 0;
            for (int i = from; i < t.Count; i++)
            {
                if (depth == 0 && match(t[i]))
                    return i;
                depth += t[i].IsSym("(") ? 1 : t[i].IsSym(")") ? -1 : 0;
            }
            return t.Count;
        }

        /// <summary>The index of the parenthesis that closes the one at `open`.</summary>
        public static int Close(List<Token> t, int open) => Math.Min(TopLevel(t, open + 1, x => x.IsSym(")")), t.Count - 1);

        /// <summary>Splits tokens [from, to) at commas outside parentheses.</summary>
        public static List<List<Token>> SplitCommas(List<Token> t, int from, int to)
        {
            var parts = new List<List<Token>> { new() };
            int depth = 0;
            for (int i = from; i < to; i++)
            {
                depth += t[i].IsSym("(") ? 1 : t[i].IsSym(")") ? -1 : 0;
                if (depth == 0 && t[i].IsSym(","))
                    parts.Add(new());
                else
                    parts[^1].Add(t[i]);
            }
            return parts;
        }

        public static string Join(IEnumerable<Token> t) => string.Join(" ", t.Select(x => x.Sql));

        public static Translated Translate(List<Token> source, Session s)
        {
            var t = new List<Token>(source);
            var identities = new List<(string, string)>();
            for (int i = 0; i < t.Count; i++)
            {
                // + becomes || only next to a string literal, so adding two text columns stays
                // arithmetic in SQLite, whereas SQL Server chooses concatenation by the operand
                // types.
                var k = t[i];
                Token? next = i + 1 < t.Count ? t[i + 1] : null;
                if (k.Is("WITH") && next != null && next.IsSym("(") && i + 2 < t.Count && t[i + 2].Is("NOLOCK"))
                {
                    // Table hints such as NOLOCK are dropped, so reads here never see uncommitted
                    // rows as they can under NOLOCK in SQL Server.
                    t.RemoveRange(i, Close(t, i + 1) - i + 1);
                    i--;
                }
                else if (k.Is("dbo") && next != null && next.IsSym("."))
                {
                    t.RemoveRange(i, 2);
                    i--;
                }
                else if (k.Kind == Tk.Word && next != null && next.IsSym(".") && s.DatabaseExists(k.Bare))
                    t[i] = new(Tk.Word, s.SchemaFor(k.Bare));
                else if (k.Is("isnull") && next != null && next.IsSym("("))
                    t[i] = new(Tk.Word, "ifnull");
                else if (k.Is("OBJECT_ID") && next != null && next.IsSym("(") && i + 2 < t.Count && t[i + 2].Kind == Tk.Str)
                {
                    // OBJECT_ID becomes 1 for a known object and NULL otherwise, not the object's
                    // real ID as SQL Server returns it.
                    bool found = s.ObjectExists(t[i + 2].Text);
                    t.RemoveRange(i, Close(t, i + 1) - i + 1);
                    t.Insert(i, new(found ? Tk.Num : Tk.Word, found ? "1" : "NULL"));
                }
                else if (k.Kind == Tk.Var)
                    t[i] = k with { Text = k.Text.ToLowerInvariant() };
                else if (k.Is("MAX") && i > 1 && t[i - 1].IsSym("(") && t[i - 2].Is("varchar", "nvarchar"))
                    t[i] = new(Tk.Num, "-1");
                else if (k.IsSym("+") && i > 0 && next != null && (t[i - 1].Kind == Tk.Str || next.Kind == Tk.Str))
                    t[i] = new(Tk.Sym, "||");
            }
            var hints = SelectHints(t);
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Is("TOP") && i > 0 && t[i - 1].Is("SELECT", "DISTINCT"))
                {
                    int end = t[i + 1].IsSym("(") ? Close(t, i + 1) : i + 1;
                    var limit = t.GetRange(i + 1, end - i);
                    t.RemoveRange(i, end - i + 1);
                    t.Insert(TopLevel(t, i, x => x.IsSym(")")), new(Tk.Word, "LIMIT " + Join(limit)));
                }
                else if (t[i].Is("OFFSET") && i > 0 && !t[i - 1].Is("LIMIT"))
                {
                    // OFFSET n ROWS FETCH NEXT m ROWS ONLY
                    int rows = t.FindIndex(i, x => x.Is("ROWS"));
                    int rows2 = t.FindIndex(rows + 3, x => x.Is("ROWS"));
                    var offset = t.GetRange(i + 1, rows - i - 1);
                    var limit = t.GetRange(rows + 3, rows2 - rows - 3);
                    t.RemoveRange(i, rows2 - i + 2);
                    t.Insert(i, new(Tk.Word, $"LIMIT {Join(limit)} OFFSET {Join(offset)}"));
                }
                else if (t[i].Is("OUTPUT") && t[0].Is("INSERT", "UPDATE", "DELETE"))
                {
                    string[] stops = t[0].Is("INSERT") ? ["VALUES", "SELECT"] : ["WHERE"];
                    int end = TopLevel(t, i + 1, x => x.Is(stops));
                    var clause = t.GetRange(i + 1, end - i - 1);
                    clause.RemoveAll(x => x.Is("INSERTED") || x.IsSym("."));
                    t.RemoveRange(i, end - i);
                    t.Add(new(Tk.Word, "RETURNING " + Join(clause)));
                }
            }
            // EF's ExecuteDelete: DELETE FROM [m] FROM [Table] AS [m] WHERE ... (SQLite: DELETE FROM [Table] AS [m] WHERE ...)
            if (t.Count > 3 && t[0].Is("DELETE") && t[1].Is("FROM") && t[3].Is("FROM"))
                t.RemoveRange(2, 2);
            if (t.Count > 2 && t[0].Is("CREATE") && t[1].Is("TABLE"))
                t = CreateTable(t, identities);
            return new Translated(Join(t), hints, identities);
        }

        /// <summary>For a SELECT, the type each top-level column is CAST to (so CAST(1 AS bit) comes back as bit).</summary>
        private static List<SqlType?> SelectHints(List<Token> t)
        {
            var hints = new List<SqlType?>();
            if (t.Count == 0 || !t[0].Is("SELECT"))
                return hints;
            foreach (var item in SplitCommas(t, 1, TopLevel(t, 1, x => x.Is("FROM", "WHERE", "ORDER", "GROUP"))))
            {
                int cast = item.FindIndex(x => x.Is("CAST"));
                int close = cast >= 0 ? Close(item, cast + 1) : -1;
                int @as = cast >= 0 ? item.FindLastIndex(close, close - cast, x => x.Is("AS")) : -1;
                hints.Add(@as >= 0 ? ColumnType.FromName(item[@as + 1].Bare) : null);
            }
            return hints;
        }

        private static List<Token> CreateTable(List<Token> t, List<(string, string)> identities)
        {
            int open = t.FindIndex(x => x.IsSym("("));
            int close = Close(t, open);
            string table = t[open - 1].Bare;
            var items = SplitCommas(t, open + 1, close);
            bool hasIdentity = items.Any(item => item.Any(x => x.Is("IDENTITY")));
            var result = t.GetRange(0, open + 1);
            foreach (var item in items)
            {
                if (item[0].Is("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK"))
                {
                    // When any column has IDENTITY, primary key constraints are dropped because
                    // that column becomes the SQLite key, whereas SQL Server keeps a key declared
                    // on other columns.
                    if (hasIdentity && item.Any(x => x.Is("PRIMARY")))
                        continue;
                    result.AddRange(item);
                }
                else if (item.Any(x => x.Is("IDENTITY")))
                {
                    identities.Add((table + "." + item[0].Bare, item[1].Bare.ToLowerInvariant()));
                    result.AddRange([item[0], new(Tk.Word, "INTEGER PRIMARY KEY AUTOINCREMENT")]);
                }
                else
                {
                    int typeEnd = item.Count > 2 && item[2].IsSym("(") ? Close(item, 2) + 1 : 2;
                    // Character columns get COLLATE NOCASE, which in SQLite folds only ASCII
                    // letters, while a case-insensitive SQL Server collation also folds other
                    // letters.
                    if (item[1].Is(TextTypes))
                        item.Insert(typeEnd, new(Tk.Word, "COLLATE NOCASE"));
                    result.AddRange(item);
                }
                result.Add(new(Tk.Sym, ","));
            }
            result[^1] = new(Tk.Sym, ")");
            return result;
        }
    }
}
