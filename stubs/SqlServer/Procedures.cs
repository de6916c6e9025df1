// Stand-in for Microsoft SQL Server: splits T-SQL batches into statements and interprets them
// (batches, stored procedure bodies and dynamic SQL) on top of SQLite.
using System.Collections.Concurrent;

namespace SqlServerStandIn
{
    /// <summary>A statement: plain tokens, a BEGIN..END block, or an IF (Tokens = condition).</summary>
    internal sealed record Stmt(List<Token> Tokens, List<Stmt>? Block = null, Stmt? Then = null, Stmt? Else = null);

    internal sealed record ProcParam(string Name, string Type, List<Token>? Default);

    internal sealed class TsqlException(int number, string message) : Exception(message)
    {
        public int Number { get; } = number;
    }

    internal sealed class Parser(List<Token> t)
    {
        private static readonly string[] Starts =
        [
            "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE", "RETURN", "CREATE", "ALTER", "USE",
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
            if (t[p].Is("BEGIN"))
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
            if (t[p].Is("CREATE") && p + 1 < t.Count && t[p + 1].Is("PROC", "PROCEDURE"))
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
            bool setSeen = false;
            for (; p < t.Count; p++)
            {
                var k = t[p];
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
                if (!k.Is(Starts) || (!head && p == start))
                    continue;
                if (k.Is("SET") && first.Is("UPDATE") && !setSeen)
                {
                    setSeen = true;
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
        /// <summary>Variables and parameters by name (@name), holding SQLite values.</summary>
        public Dictionary<string, object?> Vars { get; } = new(StringComparer.OrdinalIgnoreCase);

        public int? Returned { get; private set; }

        public void Run(List<Stmt> statements)
        {
            foreach (var st in statements)
            {
                if (Returned != null)
                    return;
                Execute(st);
            }
        }

        public object? Eval(List<Token> expr) => expr.Count == 1 && expr[0].Kind == Tk.Var
            ? (Vars.TryGetValue(expr[0].Text, out var v) ? v : throw Undeclared(expr[0].Text))
            : s.Query([new(Tk.Word, "SELECT"), .. expr], this).Rows.FirstOrDefault()?[0];

        public static TsqlException Undeclared(string name) => new(137, $"Must declare the scalar variable \"{name}\".");

        private void Assign(string name, object? value) => Vars[name] = Vars.ContainsKey(name) ? value : throw Undeclared(name);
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
            // DECLARE here takes only the first variable after the keyword and sets it to null,
            // dropping its type and any initializer, where SQL Server declares every variable of a
            // comma list and assigns a value written as DECLARE @x int = 5. SET statements that
            // name no variable, such as SET NOCOUNT ON, and ALTER statements fall through this
            // chain and are skipped, while SQL Server applies them.
            if (h.Is("DECLARE"))
                Vars[second.Text] = null;
            else if (h.Is("SET") && second.Kind == Tk.Var)
                Assign(second.Text, Eval(t.GetRange(3, t.Count - 3)));
            else if (h.Is("SELECT") && second.Kind == Tk.Var && t.Count > 2 && t[2].IsSym("="))
            {
                // SELECT @v = expr FROM ...: @v takes the last row's value and keeps its own when there is none.
                if (s.Query([h, .. t.Skip(3)], this).Rows.LastOrDefault() is { } row)
                    Assign(second.Text, row[0]);
            }
            else if (h.Is("RETURN"))
                Returned = t.Count > 1 ? Convert.ToInt32(Eval(t.Skip(1).ToList())) : 0;
            else if (h.Is("EXEC", "EXECUTE"))
                Exec(t);
            else if (h.Is("USE"))
                s.Use(second.Bare);
            else if (h.Is("CREATE") && second.Is("DATABASE"))
                s.CreateDatabase(t[2].Bare);
            else if (h.Is("CREATE") && second.Is("PROC", "PROCEDURE"))
                s.SaveProcedure(t[2].Bare, Translator.Join(t.Skip(3)));
            else if (!h.Is("SET", "ALTER"))
                s.RunSql(t, this);
        }

        private void Exec(List<Token> t)
        {
            if (t[1].IsSym("("))
            {
                RunDynamic(Eval(t.GetRange(2, Translator.Close(t, 1) - 2)), []);
                return;
            }
            // EXEC [@result =] name [@param = value, ...]
            bool assign = t[1].Kind == Tk.Var && t.Count > 2 && t[2].IsSym("=");
            int at = assign ? 3 : 1;
            string name = t[at].Bare;
            // Arguments: sp_executesql's statement and definitions by position (the definitions go unused), the rest as @name = value.
            var args = new List<(string Name, object? Value)>();
            foreach (var arg in at + 1 < t.Count ? Translator.SplitCommas(t, at + 1, t.Count) : [])
            {
                bool named = arg.Count > 2 && arg[0].Kind == Tk.Var && arg[1].IsSym("=");
                args.Add((named ? arg[0].Text : "", Eval(named ? arg.GetRange(2, arg.Count - 2) : arg)));
            }
            // Passed values become variables of the inner scope whether or not the definition
            // string declares them; SQL Server rejects a parameter the definitions do not declare.
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                RunDynamic(args[0].Value, args.Skip(2));
            else
            {
                int ret = Call(s, name, args).Return;
                if (assign)
                    Assign(t[1].Text, (long)ret);
            }
        }

        /// <summary>Runs dynamic SQL in its own scope, whose variables are the parameters passed (sp_executesql's definitions are not needed).</summary>
        public Interpreter RunDynamic(object? sql, IEnumerable<(string Name, object? Value)> args)
        {
            var inner = new Interpreter(s);
            foreach (var (name, value) in args)
                inner.Vars[name] = value;
            inner.Run(Parser.Parse(Convert.ToString(sql) ?? ""));
            return inner;
        }

        /// <summary>Calls a stored procedure with named arguments.</summary>
        public static (int Return, Interpreter Scope) Call(Session s, string name, List<(string Name, object? Value)> args)
        {
            var scope = new Interpreter(s);
            // These two return 0 here without taking or releasing any lock, so concurrent callers
            // are not serialized; SQL Server grants, waits for or refuses a real application lock.
            if (name.ToLowerInvariant() is "sp_getapplock" or "sp_releaseapplock")
                return (0, scope);
            string source = s.FindProcedure(name) ?? throw new TsqlException(2812, $"Could not find stored procedure '{name}'.");
            var (parameters, body) = Cache.GetOrAdd(source, ParseProcedure);
            // A parameter without a default that the caller leaves out stays null here, while SQL
            // Server fails the call with error 201 saying the procedure expects that parameter.
            foreach (var prm in parameters)
                scope.Vars[prm.Name] = prm.Default == null ? null : scope.Eval(prm.Default);
            foreach (var (key, value) in args)
            {
                if (!scope.Vars.ContainsKey(key))
                    throw new TsqlException(8145, $"{key} is not a parameter for procedure {name}.");
                scope.Vars[key] = value;
            }
            scope.Run(body);
            return (scope.Returned ?? 0, scope);
        }

        public static List<ProcParam> ParametersOf(string source) => Cache.GetOrAdd(source, ParseProcedure).Item1;

        private static (List<ProcParam>, List<Stmt>) ParseProcedure(string source)
        {
            var t = Translator.Tokenize(source);
            int @as = Translator.TopLevel(t, 0, x => x.Is("AS"));
            var list = new List<ProcParam>();
            foreach (var p in Translator.SplitCommas(t, 0, @as).Where(p => p.Count > 0))
            {
                var rest = p.Where(x => !x.Is("OUTPUT", "OUT")).ToList();
                int eq = rest.FindIndex(x => x.IsSym("="));
                list.Add(new(p[0].Text, Translator.Join(rest.GetRange(1, (eq < 0 ? rest.Count : eq) - 1)), eq < 0 ? null : rest.GetRange(eq + 1, rest.Count - eq - 1)));
            }
            var body = new Parser(t.GetRange(@as + 1, t.Count - @as - 1)).All();
            return (list, body);
        }
    }
}
