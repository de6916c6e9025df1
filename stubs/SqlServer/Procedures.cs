// Stand-in for Microsoft SQL Server: splits T-SQL batches into statements and interprets them
// (batches, stored procedure bodies and dynamic SQL) on top of SQLite.
using System.Collections.Concurrent;

namespace SqlServerStandIn
{
    /// <summary>A statement: plain tokens, a BEGIN..END block, or an IF (Tokens = condition).</summary>
    internal sealed record Stmt(List<Token> Tokens, List<Stmt>? Block = null, Stmt? Then = null, Stmt? Else = null);

    internal sealed class Var(string type, object? value)
    {
        public string Type { get; } = type;
        public object? Value { get; set; } = value;
    }

    internal sealed record ProcParam(string Name, string Type, List<Token>? Default, bool Output);

    internal sealed class TsqlException(int number, string message) : Exception(message)
    {
        public int Number { get; } = number;
    }

    internal sealed class Parser(List<Token> t)
    {
        private static readonly string[] Starts =
        [
            "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE",
            "RETURN", "CREATE", "DROP", "ALTER", "USE", "PRINT", "TRUNCATE", "COMMIT", "ROLLBACK", "WHILE", "MERGE", "GRANT", "SAVE",
        ];

        private int p;
        public static List<Stmt> Parse(string sql) => new Parser(Translator.Tokenize(sql)).All();

        public List<Stmt> All()
        {
            var list = new List<Stmt>();
            while (Next() is { } s)
                list.Add(s);
            return list;
        }

        private Stmt? Next()
        {
            while (p < t.Count && t[p].IsSym(";"))
                p++;
            if (p >= t.Count || t[p].Is("END", "ELSE"))
                return null;
            if (t[p].Is("BEGIN") && !(p + 1 < t.Count && t[p + 1].Is("TRAN", "TRANSACTION", "DISTRIBUTED")))
            {
                p++;
                var body = new List<Stmt>();
                while (Next() is { } s)
                    body.Add(s);
                p++;
                return new Stmt([], body);
            }
            if (t[p].Is("IF"))
            {
                p++;
                var cond = Read(false);
                var then = Next() ?? throw new TsqlException(102, "Incorrect syntax near 'IF'.");
                while (p < t.Count && t[p].IsSym(";"))
                    p++;
                Stmt? otherwise = null;
                if (p < t.Count && t[p].Is("ELSE"))
                {
                    p++;
                    otherwise = Next();
                }
                return new Stmt(cond, null, then, otherwise);
            }
            int q = t[p + 1 < t.Count ? p + 1 : p].Is("OR") ? p + 3 : p + 1;
            if (t[p].Is("CREATE", "ALTER") && q < t.Count && t[q].Is("PROC", "PROCEDURE", "VIEW", "FUNCTION", "TRIGGER"))
            {
                var rest = t.GetRange(p, t.Count - p);
                p = t.Count;
                return new Stmt(rest);
            }
            return new Stmt(Read(true));
        }

        /// <summary>Reads up to the next statement start at the top level (a condition when head is false).</summary>
        private List<Token> Read(bool head)
        {
            int start = p;
            var first = t[p];
            if (head)
                p++;
            int depth = 0, cases = 0;
            bool insertOpen = first.Is("INSERT") && head, setSeen = false, cteOpen = first.Is("WITH") && head;
            for (; p < t.Count; p++)
            {
                var k = t[p];
                var prev = p > 0 ? t[p - 1] : k;
                depth += k.IsSym("(") ? 1 : k.IsSym(")") ? -1 : 0;
                if (k.Is("CASE"))
                    cases++;
                else if (k.Is("END") && cases > 0)
                {
                    cases--;
                    continue;
                }
                if (depth > 0 || cases > 0)
                    continue;
                if (k.IsSym(";"))
                    break;
                if (k.Is("VALUES") && insertOpen)
                    insertOpen = false;
                if (!k.Is(Starts) || (!head && p == start))
                    continue;
                if (k.Is("SELECT") && (insertOpen || prev.Is("UNION", "ALL", "EXCEPT", "INTERSECT") || prev.IsSym("(")))
                {
                    insertOpen = false;
                    continue;
                }
                if ((k.Is("SET") && first.Is("UPDATE") && !setSeen) || (k.Is("DELETE", "UPDATE", "SET") && prev.Is("ON", "DELETE", "UPDATE")))
                {
                    setSeen |= k.Is("SET");
                    continue;
                }
                if ((k.Is("IF") && prev.Is("TABLE", "PROCEDURE", "PROC", "VIEW", "INDEX", "DATABASE")) || (cteOpen && k.Is("SELECT", "INSERT", "UPDATE", "DELETE")))
                {
                    cteOpen = false;
                    continue;
                }
                break;
            }
            return t.GetRange(start, p - start);
        }
    }

    /// <summary>Runs statements with one scope of variables.</summary>
    internal sealed class Interpreter(Session s)
    {
        private static readonly ConcurrentDictionary<string, (List<ProcParam>, List<Stmt>)> Cache = new();
        public Dictionary<string, Var> Vars { get; } = new(StringComparer.OrdinalIgnoreCase);

        public int? Returned { get; private set; }

        public bool IsStringVar(string name) => Vars.TryGetValue(name, out var v) && v.Type.ToLowerInvariant() is var x && (x.Contains("char") || x.Contains("text") || x == "sysname");

        public void Run(List<Stmt> statements)
        {
            foreach (var st in statements)
            {
                if (Returned != null)
                    return;
                Execute(st);
            }
        }

        public object? Eval(List<Token> expr) => expr.Count == 1 && expr[0].Kind == Tk.Var && !expr[0].Text.StartsWith("@@")
            ? (Vars.TryGetValue(expr[0].Text, out var v) ? v.Value : throw Undeclared(expr[0].Text))
            : s.Query([new(Tk.Word, "SELECT"), .. expr], this).Rows.FirstOrDefault()?[0];

        public static TsqlException Undeclared(string name) => new(137, $"Must declare the scalar variable \"{name}\".");
        private bool Cond(List<Token> cond) => Convert.ToInt64(Eval([new(Tk.Word, "CASE"), new(Tk.Word, "WHEN"), .. cond, new(Tk.Word, "THEN 1 ELSE 0 END")])) == 1;

        private void Execute(Stmt st)
        {
            if (st.Block != null)
            {
                Run(st.Block);
                return;
            }
            if (st.Then != null)
            {
                if (Cond(st.Tokens))
                    Execute(st.Then);
                else if (st.Else != null)
                    Execute(st.Else);
                return;
            }
            var t = st.Tokens;
            var h = t[0];
            var second = t.Count > 1 ? t[1] : h;
            if (h.Is("DECLARE"))
            {
                foreach (var item in Translator.SplitCommas(t, 1, t.Count))
                {
                    int eq = item.FindIndex(x => x.IsSym("="));
                    var type = item.GetRange(1, (eq < 0 ? item.Count : eq) - 1).Where(x => !x.Is("AS"));
                    Vars[item[0].Text] = new Var(Translator.Join(type), null);
                    Vars[item[0].Text].Value = eq < 0 ? null : Eval(item.GetRange(eq + 1, item.Count - eq - 1));
                }
            }
            else if (h.Is("SET") && second.Kind == Tk.Var)
            {
                var target = Vars.TryGetValue(second.Text, out var v) ? v : throw Undeclared(second.Text);
                var expr = t.GetRange(3, t.Count - 3);
                target.Value = Eval(t[2].IsSym("+=") ? [second, new(Tk.Sym, "+"), new(Tk.Sym, "("), .. expr, new(Tk.Sym, ")")] : expr);
            }
            else if (h.Is("SELECT") && second.Kind == Tk.Var && t.Count > 2 && t[2].IsSym("="))
            {
                int depth = 0, from = 1;
                for (; from < t.Count && !(depth == 0 && t[from].Is("FROM", "WHERE", "ORDER", "GROUP")); from++)
                    depth += t[from].IsSym("(") ? 1 : t[from].IsSym(")") ? -1 : 0;
                var items = Translator.SplitCommas(t, 1, from);
                var query = new List<Token> { h };
                foreach (var item in items)
                    query.AddRange(item.Skip(2).Append(new Token(Tk.Sym, ",")));
                query.RemoveAt(query.Count - 1);
                query.AddRange(t.Skip(from));
                var last = s.Query(query, this).Rows.LastOrDefault();
                for (int i = 0; last != null && i < items.Count; i++)
                    (Vars.TryGetValue(items[i][0].Text, out var target) ? target : throw Undeclared(items[i][0].Text)).Value = last[i];
            }
            else if (h.Is("RETURN"))
                Returned = t.Count > 1 ? Convert.ToInt32(Eval(t.Skip(1).ToList())) : 0;
            else if (h.Is("EXEC", "EXECUTE"))
                Exec(t);
            else if (h.Is("USE"))
                s.Use(second.Bare);
            else if (h.Is("CREATE") && second.Is("DATABASE"))
                s.CreateDatabase(t[2].Bare);
            else if (h.Is("CREATE", "ALTER") && t.Any(x => x.Is("PROC", "PROCEDURE")))
            {
                int name = t.FindIndex(x => x.Is("PROC", "PROCEDURE")) + 1;
                int end = name;
                while (end + 1 < t.Count && t[end + 1].IsSym("."))
                    end += 2;
                s.SaveProcedure(t[end].Bare, s.SourceOf(t[end + 1].Start));
            }
            else if (h.Is("DROP") && second.Is("PROC", "PROCEDURE"))
                s.DropProcedure(t[^1].Bare);
            else if (h.Is("SAVE", "ROLLBACK") && t.Count == 3)
                s.Savepoint(h.Is("SAVE"), t[2].Bare);
            else if (h.Is("BEGIN", "COMMIT", "ROLLBACK") && (t.Count == 1 || second.Is("TRAN", "TRANSACTION", "WORK")))
                s.Transaction(h.Is("BEGIN") ? 5 : h.Is("COMMIT") ? 7 : 8, false);
            else if (h.Is("WHILE", "MERGE") || (h.Is("DECLARE") && t.Any(x => x.Is("CURSOR", "TABLE"))))
                throw new TsqlException(50000, $"The SQL Server stand-in does not support {h.Text.ToUpperInvariant()} statements.");
            else if (!h.Is("SET", "PRINT", "GRANT", "ALTER") || (h.Is("ALTER") && second.Is("TABLE")))
                s.RunSql(t, this);
        }

        private void Exec(List<Token> t)
        {
            if (t[1].IsSym("("))
            {
                RunDynamic(Eval(t.GetRange(2, Translator.Close(t, 1) - 2)), null, []);
                return;
            }
            int at = 1;
            Var? result = null;
            if (t[1].Kind == Tk.Var && t.Count > 2 && t[2].IsSym("="))
            {
                result = Vars.TryGetValue(t[1].Text, out var r) ? r : throw Undeclared(t[1].Text);
                at = 3;
            }
            while (at + 1 < t.Count && t[at + 1].IsSym("."))
                at += 2;
            string name = t[at].Bare;
            var args = new List<(string? Name, object? Value, Var? Target)>();
            foreach (var arg in at + 1 < t.Count ? Translator.SplitCommas(t, at + 1, t.Count) : [])
            {
                bool output = arg[^1].Is("OUTPUT", "OUT");
                bool named = arg.Count > 2 && arg[0].Kind == Tk.Var && arg[1].IsSym("=");
                var expr = arg.GetRange(named ? 2 : 0, arg.Count - (named ? 2 : 0) - (output ? 1 : 0));
                var target = output && expr[0].Kind == Tk.Var ? Vars[expr[0].Text] : null;
                args.Add((named ? arg[0].Text : null, Eval(expr), target));
            }
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var outs = RunDynamic(args[0].Value, args.Count > 1 ? args[1].Value as string : null, args.Skip(2).Select(a => (a.Name!, a.Value)));
                foreach (var a in args.Skip(2).Where(a => a.Target != null))
                    a.Target!.Value = outs.Vars[a.Name!].Value;
                return;
            }
            var (ret, vars) = Call(s, name, args.Select(a => (a.Name, a.Value)).ToList());
            result?.Value = (long)ret;
            foreach (var (argName, _, target) in args.Where(a => a.Target != null))
                target!.Value = vars.Vars[argName ?? ""].Value;
        }

        /// <summary>Runs dynamic SQL in its own scope, with parameters declared as sp_executesql declares them.</summary>
        public Interpreter RunDynamic(object? sql, string? definitions, IEnumerable<(string Name, object? Value)> args)
        {
            var inner = new Interpreter(s);
            if (!string.IsNullOrWhiteSpace(definitions))
            {
                var defs = Translator.Tokenize(definitions);
                foreach (var d in Translator.SplitCommas(defs, 0, defs.Count))
                    inner.Vars[d[0].Text] = new Var(Translator.Join(d.Skip(1).Where(x => !x.Is("OUTPUT", "OUT"))), null);
            }
            foreach (var (name, value) in args)
                inner.Vars[name] = new Var(inner.Vars.TryGetValue(name, out var v) ? v.Type : "sql_variant", value);
            s.RunBatch(Convert.ToString(sql) ?? "", inner);
            return inner;
        }

        /// <summary>Calls a stored procedure; arguments are positional (Name null) or named.</summary>
        public static (int Return, Interpreter Scope) Call(Session s, string name, List<(string? Name, object? Value)> args)
        {
            var scope = new Interpreter(s);
            if (name.ToLowerInvariant() is "sp_getapplock" or "sp_releaseapplock")
                return (0, scope);
            string source = s.FindProcedure(name) ?? throw new TsqlException(2812, $"Could not find stored procedure '{name}'.");
            var (parameters, body) = Cache.GetOrAdd(source, ParseProcedure);
            for (int i = 0; i < parameters.Count; i++)
            {
                var prm = parameters[i];
                scope.Vars[prm.Name] = new Var(prm.Type, prm.Default == null ? null : scope.Eval(prm.Default));
            }
            for (int i = 0; i < args.Count; i++)
            {
                string key = args[i].Name ?? (i < parameters.Count ? parameters[i].Name : "");
                if (!scope.Vars.TryGetValue(key, out var v))
                    throw new TsqlException(8145, $"{key} is not a parameter for procedure {name}.");
                v.Value = args[i].Value;
            }
            string saved = s.Source;
            s.Source = source;
            scope.Run(body);
            s.Source = saved;
            return (scope.Returned ?? 0, scope);
        }

        public static List<ProcParam> ParametersOf(string source) => Cache.GetOrAdd(source, ParseProcedure).Item1;

        private static (List<ProcParam>, List<Stmt>) ParseProcedure(string source)
        {
            var t = Translator.Tokenize(source);
            int depth = 0, @as = 0;
            for (; @as < t.Count && !(depth == 0 && t[@as].Is("AS")); @as++)
                depth += t[@as].IsSym("(") ? 1 : t[@as].IsSym(")") ? -1 : 0;
            var list = new List<ProcParam>();
            foreach (var p in Translator.SplitCommas(t, 0, @as).Where(p => p.Count > 0 && !p[0].IsSym("(")).Concat(
                t.Count > 0 && t[0].IsSym("(") ? Translator.SplitCommas(t, 1, Translator.Close(t, 0)) : []))
            {
                if (p.Count == 0 || p[0].Kind != Tk.Var)
                    continue;
                bool output = p.Any(x => x.Is("OUTPUT", "OUT"));
                var rest = p.Where(x => !x.Is("OUTPUT", "OUT", "READONLY", "AS")).ToList();
                int eq = rest.FindIndex(x => x.IsSym("="));
                list.Add(new(p[0].Text, Translator.Join(rest.GetRange(1, (eq < 0 ? rest.Count : eq) - 1)), eq < 0 ? null : rest.GetRange(eq + 1, rest.Count - eq - 1), output));
            }
            var body = new Parser(t.GetRange(@as + 1, t.Count - @as - 1)).All();
            return (list, body);
        }
    }
}
