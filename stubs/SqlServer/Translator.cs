// Stand-in for Microsoft SQL Server: tokenizes T-SQL and rewrites the subset the project sends into SQLite SQL.
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal enum Tk
    {
        Word, Str, Num, Var, Sym
    }

    internal sealed record Token(Tk Kind, string Text, int Start = 0, int End = 0)
    {
        public bool Is(params string[] words) => Kind == Tk.Word && words.Any(w => string.Equals(Bare, w, StringComparison.OrdinalIgnoreCase));
        public bool IsSym(string s) => Kind == Tk.Sym && Text == s;
        public string Bare => Text.StartsWith('[') ? Text[1..^1] : Text;
        public string Sql => Kind == Tk.Str ? "'" + Text.Replace("'", "''") + "'" : Text;
    }

    /// <summary>What a statement became: the SQLite text, result type hints and identity columns to remember.</summary>
    internal sealed record Translated(string Sql, List<ColumnType?> Hints, List<(string Schema, string Table, string Column, string Type)> Identities);

    internal static class Translator
    {
        private static readonly string[] Hints = ["NOLOCK", "ROWLOCK", "UPDLOCK", "READPAST", "HOLDLOCK", "READUNCOMMITTED", "PAGLOCK", "TABLOCK"];
        private static readonly string[] DateTypes = ["date", "datetime", "datetime2", "smalldatetime", "time", "datetimeoffset", "uniqueidentifier"];
        private static readonly string[] TextTypes = ["char", "nchar", "varchar", "nvarchar", "text", "ntext", "sysname", "uniqueidentifier", "xml"];

        private static readonly Regex Lexer = new(
            @"\s+|--[^\n]*|/\*.*?\*/|(?<s>[Nn]?'(?:[^']|'')*')|(?<b>\[[^\]]*\]|""[^""]*"")|(?<v>@@?[\w@#$]+)|(?<w>[\p{L}_#][\w#$]*)|(?<n>\d+(?:\.\d*)?|\.\d+)|(?<o><>|<=|>=|!=|\|\||\+=|.)",
            RegexOptions.Singleline);

        public static List<Token> Tokenize(string s)
        {
            var list = new List<Token>();
            foreach (Match m in Lexer.Matches(s))
            {
                int start = m.Index, end = m.Index + m.Length;
                if (m.Groups["s"].Success)
                    list.Add(new(Tk.Str, m.Value[(m.Value.IndexOf('\'') + 1)..^1].Replace("''", "'"), start, end));
                else if (m.Groups["b"].Success)
                    list.Add(new(Tk.Word, "[" + m.Value[1..^1] + "]", start, end));
                else if (m.Groups["v"].Success || m.Groups["w"].Success || m.Groups["n"].Success || m.Groups["o"].Success)
                    list.Add(new(m.Groups["v"].Success ? Tk.Var : m.Groups["w"].Success ? Tk.Word : m.Groups["n"].Success ? Tk.Num : Tk.Sym, m.Value, start, end));
            }
            return list;
        }

        public static int Close(List<Token> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                depth += t[i].IsSym("(") ? 1 : t[i].IsSym(")") ? -1 : 0;
                if (depth == 0)
                    return i;
            }
            return t.Count - 1;
        }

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

        public static Translated Translate(List<Token> source, Session s, Func<string, bool> isStringVar)
        {
            var t = new List<Token>(source);
            var identities = new List<(string, string, string, string)>();
            for (int i = 0; i < t.Count; i++)
            {
                var k = t[i];
                Token? next = i + 1 < t.Count ? t[i + 1] : null;
                if (k.Is("WITH") && next != null && next.IsSym("(") && i + 2 < t.Count && t[i + 2].Is(Hints))
                {
                    t.RemoveRange(i, Close(t, i + 1) - i + 1);
                    i--;
                }
                else if (k.Is("dbo") && next != null && next.IsSym("."))
                {
                    t.RemoveRange(i, 2);
                    i--;
                }
                else if (k.IsSym(".") && next != null && next.IsSym("."))
                {
                    t.RemoveAt(i);
                    i--;
                }
                else if (k.Kind == Tk.Word && next != null && next.IsSym(".") && s.DatabaseExists(k.Bare))
                    t[i] = new(Tk.Word, s.SchemaFor(k.Bare));
                else if (k.Is("isnull") && next != null && next.IsSym("("))
                    t[i] = new(Tk.Word, "ifnull");
                else if (k.Is("OBJECT_ID", "DB_ID") && next != null && next.IsSym("(") && i + 2 < t.Count && t[i + 2].Kind == Tk.Str)
                {
                    bool found = k.Is("DB_ID") ? s.DatabaseExists(t[i + 2].Text) : s.ObjectExists(t[i + 2].Text);
                    t.RemoveRange(i, Close(t, i + 1) - i + 1);
                    t.Insert(i, new(found ? Tk.Num : Tk.Word, found ? "1" : "NULL"));
                }
                else if (k.Kind == Tk.Var && k.Text.StartsWith("@@"))
                {
                    string v = k.Text.ToUpperInvariant() switch
                    {
                        "@@ROWCOUNT" => "changes()", "@@IDENTITY" => "last_insert_rowid()", "@@TRANCOUNT" => s.TranCount.ToString(),
                        "@@SPID" => "51", "@@VERSION" => "'Microsoft SQL Server 2022 (stand-in)'", _ => "NULL",
                    };
                    t[i] = new(Tk.Word, v);
                }
                else if (k.Kind == Tk.Var)
                    t[i] = k with { Text = k.Text.ToLowerInvariant() };
                else if (k.Is("SCOPE_IDENTITY", "IDENT_CURRENT") && next != null && next.IsSym("("))
                {
                    t.RemoveRange(i, Close(t, i + 1) - i + 1);
                    t.Insert(i, new(Tk.Word, "last_insert_rowid()"));
                }
                else if (k.Is("MAX") && i > 1 && t[i - 1].IsSym("(") && t[i - 2].Is("varchar", "nvarchar", "varbinary"))
                    t[i] = new(Tk.Num, "-1");
                else if (k.Is("DATEADD", "DATEDIFF", "DATEPART", "DATENAME") && next != null && next.IsSym("(") && i + 2 < t.Count && t[i + 2].Kind == Tk.Word)
                    t[i + 2] = new(Tk.Str, t[i + 2].Bare.ToLowerInvariant());
                else if (k.Is("CONVERT") && next != null && next.IsSym("("))
                {
                    int close = Close(t, i + 1);
                    var args = SplitCommas(t, i + 2, close);
                    var rebuilt = new List<Token> { new(Tk.Word, "CAST"), new(Tk.Sym, "(") };
                    rebuilt.AddRange(args[1]);
                    rebuilt.Add(new(Tk.Word, "AS"));
                    rebuilt.AddRange(args[0]);
                    rebuilt.Add(new(Tk.Sym, ")"));
                    t.RemoveRange(i, close - i + 1);
                    t.InsertRange(i, rebuilt);
                    i--;
                }
                else if (k.IsSym("+") && i > 0 && next != null && (IsString(t[i - 1], isStringVar) || IsString(next, isStringVar)))
                    t[i] = new(Tk.Sym, "||");
            }
            var hints = SelectHints(t);
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Is("AS") && i + 1 < t.Count && t[i + 1].Is(DateTypes) && !t[i + 1].Text.StartsWith('[') && t.Take(i).Any(x => x.Is("CAST")))
                {
                    t[i + 1] = new(Tk.Word, "TEXT");
                    if (i + 2 < t.Count && t[i + 2].IsSym("("))
                        t.RemoveRange(i + 2, Close(t, i + 2) - i - 1);
                }
                else if (t[i].Is("TOP") && i > 0 && t[i - 1].Is("SELECT", "DISTINCT"))
                {
                    int end = t[i + 1].IsSym("(") ? Close(t, i + 1) : i + 1;
                    var limit = t.GetRange(i + 1, end - i);
                    t.RemoveRange(i, end - i + 1);
                    if (i < t.Count && t[i].Is("PERCENT"))
                    {
                        t.RemoveAt(i);
                        continue;
                    }
                    int depth = 0, at = t.Count;
                    for (int j = i; j < t.Count && at == t.Count; j++)
                    {
                        depth += t[j].IsSym("(") ? 1 : t[j].IsSym(")") ? -1 : 0;
                        at = depth < 0 ? j : at;
                    }
                    t.Insert(at, new(Tk.Word, "LIMIT " + Join(limit)));
                }
                else if (t[i].Is("OFFSET") && i > 0 && !t[i - 1].Is("LIMIT"))
                {
                    int rows = t.FindIndex(i, x => x.Is("ROWS", "ROW"));
                    var offset = t.GetRange(i + 1, rows - i - 1);
                    string limit = "-1";
                    int end = rows;
                    if (rows + 2 < t.Count && t[rows + 1].Is("FETCH"))
                    {
                        int rows2 = t.FindIndex(rows + 3, x => x.Is("ROWS", "ROW"));
                        limit = Join(t.GetRange(rows + 3, rows2 - rows - 3));
                        end = rows2 + 1;
                    }
                    t.RemoveRange(i, end - i + 1);
                    t.Insert(i, new(Tk.Word, $"LIMIT {limit} OFFSET {Join(offset)}"));
                }
                else if (t[i].Is("OUTPUT") && t.Count > 0 && t[0].Is("INSERT", "UPDATE", "DELETE"))
                {
                    string[] stops = t[0].Is("INSERT") ? ["VALUES", "SELECT", "DEFAULT"] : ["WHERE", "FROM"];
                    int end = i + 1, depth = 0;
                    while (end < t.Count && !(depth == 0 && t[end].Is(stops)))
                    {
                        depth += t[end].IsSym("(") ? 1 : t[end].IsSym(")") ? -1 : 0;
                        end++;
                    }
                    var clause = t.GetRange(i + 1, end - i - 1);
                    clause.RemoveAll(x => x.Is("INSERTED", "DELETED") || x.IsSym("."));
                    t.RemoveRange(i, end - i);
                    t.Add(new(Tk.Word, "RETURNING " + Join(clause)));
                }
                else if (t[i].Is("CLUSTERED", "NONCLUSTERED"))
                    t.RemoveAt(i--);
                else if (t[i].Is("ADD") && i > 2 && t[0].Is("ALTER") && t[1].Is("TABLE") && !t[i + 1].Is("COLUMN", "CONSTRAINT"))
                    t.Insert(i + 1, new(Tk.Word, "COLUMN"));
            }
            if (t.Count > 2 && t[0].Is("CREATE") && t[1].Is("TABLE"))
                t = CreateTable(t, s, identities);
            return new Translated(Join(t), hints, identities);
        }

        private static bool IsString(Token k, Func<string, bool> isStringVar) => k.Kind == Tk.Str || (k.Kind == Tk.Var && isStringVar(k.Text));

        /// <summary>For a SELECT, the type each top-level column is CAST to (so CAST(1 AS bit) comes back as bit).</summary>
        private static List<ColumnType?> SelectHints(List<Token> t)
        {
            var hints = new List<ColumnType?>();
            if (t.Count == 0 || !t[0].Is("SELECT"))
                return hints;
            int depth = 0, end = 1;
            for (; end < t.Count; end++)
            {
                depth += t[end].IsSym("(") ? 1 : t[end].IsSym(")") ? -1 : 0;
                if (depth == 0 && t[end].Is("FROM", "WHERE", "UNION", "ORDER", "GROUP"))
                    break;
            }
            foreach (var item in SplitCommas(t, 1, end))
            {
                int cast = item.FindIndex(x => x.Is("CAST"));
                int close = cast >= 0 ? Close(item, cast + 1) : -1;
                int @as = cast >= 0 ? item.FindLastIndex(close, close - cast, x => x.Is("AS")) : -1;
                hints.Add(@as >= 0 ? ColumnType.FromName(item[@as + 1].Bare) : null);
            }
            return hints;
        }

        private static List<Token> CreateTable(List<Token> t, Session s, List<(string, string, string, string)> identities)
        {
            int open = t.FindIndex(x => x.IsSym("("));
            int close = Close(t, open);
            string table = t[open - 1].Bare;
            string schema = open >= 4 && t[open - 2].IsSym(".") ? t[open - 3].Bare : "main";
            var items = SplitCommas(t, open + 1, close);
            bool hasIdentity = items.Any(item => item.Any(x => x.Is("IDENTITY")));
            var result = t.GetRange(0, open + 1);
            foreach (var item in items)
            {
                if (item.Count == 0)
                    continue;
                if (item[0].Is("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "INDEX"))
                {
                    if (hasIdentity && item.Any(x => x.Is("PRIMARY")) || item[0].Is("INDEX"))
                        continue;
                    int with = item.FindIndex(x => x.Is("WITH"));
                    result.AddRange(with > 0 ? item.GetRange(0, with) : item);
                }
                else if (item.Any(x => x.Is("IDENTITY")))
                {
                    identities.Add((schema, table, item[0].Bare, item[1].Bare.ToLowerInvariant()));
                    result.AddRange([item[0], new(Tk.Word, "INTEGER PRIMARY KEY AUTOINCREMENT")]);
                }
                else
                {
                    int collate = item.FindIndex(x => x.Is("COLLATE"));
                    if (collate > 0)
                        item.RemoveRange(collate, 2);
                    int typeEnd = item.Count > 2 && item[2].IsSym("(") ? Close(item, 2) + 1 : 2;
                    item.RemoveAll(x => x.Is("ROWGUIDCOL", "SPARSE"));
                    if (item[1].Is(TextTypes))
                        item.Insert(Math.Min(typeEnd, item.Count), new(Tk.Word, "COLLATE NOCASE"));
                    result.AddRange(item);
                }
                result.Add(new(Tk.Sym, ","));
            }
            result[^1] = new(Tk.Sym, ")");
            return result;
        }
    }
}
