// The SQL side of SqlServerStandIn: a T-SQL subset translated to SQLite and run on one
// database file, with stored procedures kept in a table __procs(name, params, body).
// SQLite is called directly (libsqlite3) so that values come back untouched with their
// declared column types; Mono.Data.Sqlite would convert or reject them on the way.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>An error reported to the client as a SQL Server error (number, class 16).</summary>
    class SqlError : Exception
    {
        public readonly int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    /// <summary>A buffered result set; values are long, double, string, byte[] or null.</summary>
    class ResultSet
    {
        public string[] Names, DeclTypes;
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>What one statement produced: rows, a row count (-1: none), or nothing.</summary>
    class StatementResult
    {
        public ResultSet Rows;
        public long Count = -1;
        public ushort CurCmd;
        public bool InProc;
    }

    static class Native
    {
        const string Lib = "libsqlite3.so.0";
        public const int Row = 100, Done = 101;
        public static readonly IntPtr Transient = new IntPtr(-1);
        [DllImport(Lib)] public static extern int sqlite3_open_v2(byte[] path, out IntPtr db, int flags, IntPtr vfs);
        [DllImport(Lib)] public static extern int sqlite3_close_v2(IntPtr db);
        [DllImport(Lib)] public static extern int sqlite3_busy_timeout(IntPtr db, int ms);
        [DllImport(Lib)] public static extern IntPtr sqlite3_errmsg16(IntPtr db);
        [DllImport(Lib)] public static extern int sqlite3_changes(IntPtr db);
        [DllImport(Lib)] public static extern int sqlite3_prepare16_v2(IntPtr db, IntPtr sql, int bytes, out IntPtr stmt, out IntPtr tail);
        [DllImport(Lib)] public static extern int sqlite3_step(IntPtr stmt);
        [DllImport(Lib)] public static extern int sqlite3_finalize(IntPtr stmt);
        [DllImport(Lib)] public static extern int sqlite3_column_count(IntPtr stmt);
        [DllImport(Lib)] public static extern IntPtr sqlite3_column_name16(IntPtr stmt, int i);
        [DllImport(Lib)] public static extern IntPtr sqlite3_column_decltype16(IntPtr stmt, int i);
        [DllImport(Lib)] public static extern int sqlite3_column_type(IntPtr stmt, int i);
        [DllImport(Lib)] public static extern long sqlite3_column_int64(IntPtr stmt, int i);
        [DllImport(Lib)] public static extern double sqlite3_column_double(IntPtr stmt, int i);
        [DllImport(Lib)] public static extern IntPtr sqlite3_column_text16(IntPtr stmt, int i);
        [DllImport(Lib)] public static extern int sqlite3_column_bytes16(IntPtr stmt, int i);
        [DllImport(Lib)] public static extern IntPtr sqlite3_column_blob(IntPtr stmt, int i);
        [DllImport(Lib)] public static extern int sqlite3_column_bytes(IntPtr stmt, int i);
        [DllImport(Lib)] public static extern int sqlite3_bind_parameter_count(IntPtr stmt);
        [DllImport(Lib)] public static extern IntPtr sqlite3_bind_parameter_name(IntPtr stmt, int i);
        [DllImport(Lib)] public static extern int sqlite3_bind_null(IntPtr stmt, int i);
        [DllImport(Lib)] public static extern int sqlite3_bind_int64(IntPtr stmt, int i, long v);
        [DllImport(Lib)] public static extern int sqlite3_bind_double(IntPtr stmt, int i, double v);
        [DllImport(Lib, CharSet = CharSet.Unicode)] public static extern int sqlite3_bind_text16(IntPtr stmt, int i, string v, int bytes, IntPtr free);
        [DllImport(Lib)] public static extern int sqlite3_bind_blob(IntPtr stmt, int i, byte[] v, int bytes, IntPtr free);
    }

    /// <summary>A T-SQL token. Kind: w word, v @variable, q [quoted] name, s 'string', n number, p punctuation.</summary>
    class Tok
    {
        public string Text;
        public char Kind;
        public bool Space;
        public string Upper { get { return Kind == 'w' || Kind == 'v' ? Text.ToUpperInvariant() : Text; } }
        public bool Is(string word) { return Kind == 'w' && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase); }
        public static Tok Raw(string text) { return new Tok { Text = text, Kind = 'w', Space = true }; }
    }

    static class Lexer
    {
        static readonly string[] TwoCharOps = { "<=", ">=", "<>", "!=", "||", "==", "!<", "!>" };

        public static List<Tok> Tokenize(string s)
        {
            var list = new List<Tok>();
            bool space = false;
            for (int i = 0; i < s.Length;)
            {
                char c = s[i];
                int start = i;
                char kind;
                if (char.IsWhiteSpace(c)) { space = true; i++; continue; }
                if (c == '-' && At(s, i + 1) == '-') { i = s.IndexOf('\n', i); if (i < 0) i = s.Length; space = true; continue; }
                if (c == '/' && At(s, i + 1) == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? s.Length : e + 2; space = true; continue; }
                if ((c == 'N' || c == 'n') && At(s, i + 1) == '\'') { start = ++i; c = '\''; }
                if (c == '\'' || c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : c;
                    for (i++; i < s.Length; i++)
                        if (s[i] == close) { if (At(s, i + 1) == close) i++; else { i++; break; } }
                    kind = c == '\'' ? 's' : 'q';
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(s, i + 1))))
                {
                    for (i++; i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.'
                        || ((s[i] == '+' || s[i] == '-') && (s[i - 1] == 'e' || s[i - 1] == 'E'))); i++) { }
                    kind = 'n';
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    for (i++; i < s.Length && (char.IsLetterOrDigit(s[i]) || "_@#$".IndexOf(s[i]) >= 0); i++) { }
                    kind = c == '@' ? 'v' : 'w';
                }
                else
                {
                    i += i + 1 < s.Length && TwoCharOps.Contains(s.Substring(i, 2)) ? 2 : 1;
                    kind = 'p';
                }
                list.Add(new Tok { Text = s.Substring(start, i - start), Kind = kind, Space = space });
                space = false;
            }
            return list;
        }

        static char At(string s, int i) { return i < s.Length ? s[i] : '\0'; }

        public static string Join(IEnumerable<Tok> toks)
        {
            var sb = new StringBuilder();
            foreach (var t in toks)
            {
                if (sb.Length > 0 && (t.Space || (IsWordChar(sb[sb.Length - 1]) && IsWordChar(t.Text[0])))) sb.Append(' ');
                sb.Append(t.Text);
            }
            return sb.ToString();
        }

        static bool IsWordChar(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#'; }

        /// <summary>The unquoted text of a 'string' token or a [name]/"name" token.</summary>
        public static string Unquote(Tok t)
        {
            if (t.Kind != 's' && t.Kind != 'q') return t.Text;
            string close = t.Text[0] == '[' ? "]" : t.Text.Substring(0, 1);
            string inner = t.Text.Length >= 2 && t.Text.EndsWith(close) ? t.Text.Substring(1, t.Text.Length - 2) : t.Text.Substring(1);
            return inner.Replace(close + close, close);
        }

        /// <summary>Index of the ')' matching the '(' at open (or the last index).</summary>
        public static int Close(List<Tok> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].Text == "(") depth++;
                else if (t[i].Text == ")" && --depth == 0) return i;
            }
            return t.Count - 1;
        }

        public static List<List<Tok>> SplitCommas(List<Tok> t, int from)
        {
            var parts = new List<List<Tok>>();
            var cur = new List<Tok>();
            int depth = 0;
            for (int i = from; i < t.Count; i++)
            {
                if (t[i].Text == "(") depth++;
                else if (t[i].Text == ")") depth--;
                if (depth == 0 && t[i].Text == ",") { parts.Add(cur); cur = new List<Tok>(); }
                else cur.Add(t[i]);
            }
            if (cur.Count > 0 || parts.Count > 0) parts.Add(cur);
            return parts;
        }

        /// <summary>Splits a batch into statements at ';' and where a statement keyword starts a new one.</summary>
        public static List<List<Tok>> SplitStatements(List<Tok> toks)
        {
            var result = new List<List<Tok>>();
            var cur = new List<Tok>();
            int depth = 0;
            foreach (var t in toks)
            {
                if (t.Text == "(") depth++;
                else if (t.Text == ")") depth--;
                bool split = depth == 0 && (t.Text == ";" || (cur.Count > 0 && t.Kind == 'w' && StartsStatement(cur, t.Upper)));
                if (split && cur.Count > 0) { result.Add(cur); cur = new List<Tok>(); }
                if (t.Text != ";" || depth != 0) cur.Add(t);
            }
            if (cur.Count > 0) result.Add(cur);
            return result;
        }

        static bool StartsStatement(List<Tok> cur, string word)
        {
            string first = cur[0].Upper, prev = cur[cur.Count - 1].Upper;
            if (prev == "ON" || prev == "," || prev == "GRANT" || prev == "DENY" || prev == "REVOKE") return false;
            switch (word)
            {
                case "INSERT": case "DELETE": case "EXEC": case "EXECUTE": case "CREATE": case "USE": case "PRINT":
                case "BEGIN": case "COMMIT": case "ROLLBACK": case "GRANT": case "DENY": case "REVOKE":
                    return true;
                case "UPDATE": return prev != "FOR";
                case "DROP": return first != "ALTER";
                case "ALTER": return first != "ALTER";
                case "SET": return first != "UPDATE" && prev != "DELETE" && prev != "UPDATE";
                case "SELECT":
                    return first != "INSERT" && first != "CREATE" && first != "WITH"
                        && prev != "UNION" && prev != "ALL" && prev != "EXCEPT" && prev != "INTERSECT";
                default: return false;
            }
        }
    }

    class ProcParam
    {
        public string Name, Type;
        public object Default;
    }

    /// <summary>One open SQLite database; runs T-SQL batches and stored procedures on it.</summary>
    class Engine : IDisposable
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly object Missing = new object();
        static readonly string[] DateFormats = {
            "yyyy-M-d H:m:s.FFFFFFF", "yyyy/M/d H:m:s.FFFFFFF", "yyyy-M-dTH:m:s.FFFFFFF", "yyyy-M-d H:m", "yyyy/M/d H:m",
            "yyyy-M-d", "yyyy/M/d", "yyyyMMdd", "yyyyMMdd H:m:s.FFFFFFF" };
        const string ProcTable = "CREATE TABLE IF NOT EXISTS __procs(name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT)";
        IntPtr db;

        public Engine(string path)
        {
            if (Native.sqlite3_open_v2(Encoding.UTF8.GetBytes(path + "\0"), out db, 0x06, IntPtr.Zero) != 0)
                throw new SqlError(4060, "Cannot open database file " + path);
            Native.sqlite3_busy_timeout(db, 30000);
            Exec("PRAGMA journal_mode=WAL", null);
        }

        public void Dispose()
        {
            if (db != IntPtr.Zero) Native.sqlite3_close_v2(db);
            db = IntPtr.Zero;
        }

        /// <summary>Runs a T-SQL batch; every statement's outcome goes to sink.</summary>
        public void RunBatch(string text, IDictionary<string, object> prm, bool inProc, Action<StatementResult> sink)
        {
            var toks = Lexer.Tokenize(text);
            if (toks.Count == 0) return;
            if (IsCreateProc(toks)) { CreateProc(toks); sink(new StatementResult { InProc = inProc }); return; }
            foreach (var st in Lexer.SplitStatements(toks)) RunStatement(st, prm, inProc, sink);
        }

        void RunStatement(List<Tok> st, IDictionary<string, object> prm, bool inProc, Action<StatementResult> sink)
        {
            string verb = st[0].Upper;
            // SET options, USE, PRINT and GRANT, DENY and REVOKE are dropped without sending any
            // result. SQL Server would apply them, and it would send the PRINT text to the client
            // as a message.
            if ((verb == "SET" && st.Count > 1 && st[1].Kind == 'w') || verb == "USE" || verb == "PRINT"
                || verb == "GRANT" || verb == "DENY" || verb == "REVOKE")
                return;
            if (verb == "EXEC" || verb == "EXECUTE")
            {
                int i = 1;
                string name = ReadName(st, ref i);
                var args = new List<KeyValuePair<string, object>>();
                foreach (var a in Lexer.SplitCommas(st, i))
                {
                    bool named = a.Count >= 3 && a[0].Kind == 'v' && a[1].Text == "=";
                    args.Add(new KeyValuePair<string, object>(named ? a[0].Text : null, Literal(a, named ? 2 : 0, prm)));
                }
                CallProc(name, args, sink);
                sink(new StatementResult { InProc = inProc });
                return;
            }
            if (verb == "DROP" && st.Count > 2 && (st[1].Is("PROC") || st[1].Is("PROCEDURE")))
            {
                bool ifExists = st.Count > 3 && st[2].Is("IF") && st[3].Is("EXISTS");
                int i = ifExists ? 4 : 2;
                string name = ReadName(st, ref i);
                Exec(ProcTable, null);
                Exec("DELETE FROM __procs WHERE name = @n", Args("@n", name));
                if (Native.sqlite3_changes(db) == 0 && !ifExists)
                    throw new SqlError(3701, "Cannot drop the procedure '" + name + "', because it does not exist or you do not have permission.");
                sink(new StatementResult { InProc = inProc });
                return;
            }
            // Every other statement goes to SQLite after Translate. T-SQL that Translate leaves as
            // it is, such as DECLARE, IF, WHILE or TRY...CATCH, therefore fails with a SQLite
            // error here instead of running as it would in SQL Server.
            var rs = Exec(Translate(st), prm);
            var r = new StatementResult { InProc = inProc };
            if (rs != null) { r.Rows = rs; r.Count = rs.Rows.Count; r.CurCmd = 0xC1; }
            else if (verb == "INSERT" || verb == "UPDATE" || verb == "DELETE")
            {
                r.Count = Native.sqlite3_changes(db);
                r.CurCmd = (ushort)(verb == "INSERT" ? 0xC3 : verb == "UPDATE" ? 0xC5 : 0xC4);
            }
            sink(r);
        }

        /// <summary>Rewrites the T-SQL of one statement into SQLite's dialect.</summary>
        static string Translate(List<Tok> src)
        {
            var t = new List<Tok>(src);
            for (int i = 0; i < t.Count; i++)
            {
                bool quoted = t[i].Kind == 'q';
                string u = quoted ? Lexer.Unquote(t[i]).ToUpperInvariant() : t[i].Upper, next = i + 1 < t.Count ? t[i + 1].Upper : "";
                if (quoted ? u != "DBO" && !u.StartsWith("VAR") && u != "NVARCHAR" : t[i].Kind != 'w' && t[i].Kind != 'v') continue;
                if (u == "ISNULL" && next == "(") t[i] = Tok.Raw("IFNULL");
                else if (u == "LEN" && next == "(") t[i] = Tok.Raw("LENGTH");
                else if ((u == "GETDATE" || u == "SCOPE_IDENTITY") && next == "(" && i + 2 < t.Count && t[i + 2].Text == ")")
                {
                    // datetime('now','localtime') gives text accurate only to the second. GETDATE
                    // here therefore has no fractional seconds and is a string, while SQL Server
                    // returns a datetime value.
                    t[i] = Tok.Raw(u == "GETDATE" ? "(datetime('now','localtime'))" : "last_insert_rowid()");
                    t.RemoveRange(i + 1, 2);
                }
                else if (u == "@@IDENTITY") t[i] = Tok.Raw("last_insert_rowid()");
                else if (u == "DBO" && next == ".") t.RemoveRange(i--, 2);
                else if (u == "CLUSTERED" || u == "NONCLUSTERED") t.RemoveAt(i--);
                else if (u == "ON" && i + 1 < t.Count && Lexer.Unquote(t[i + 1]).Equals("PRIMARY", StringComparison.OrdinalIgnoreCase)
                    && (i + 2 == t.Count || !t[i + 2].Is("KEY")))
                    t.RemoveRange(i--, 2);
                else if (u == "WITH" && next == "(" && i + 3 < t.Count && t[i + 2].Is("NOLOCK") && t[i + 3].Text == ")")
                    t.RemoveRange(i--, 4);
                else if (u == "TRAN" && i > 0 && (t[i - 1].Is("BEGIN") || t[i - 1].Is("COMMIT") || t[i - 1].Is("ROLLBACK")))
                    t[i] = Tok.Raw("TRANSACTION");
                else if ((u == "NVARCHAR" || u == "VARCHAR" || u == "VARBINARY") && next == "(" && i + 3 < t.Count
                    && t[i + 2].Is("MAX") && t[i + 3].Text == ")")
                    t.RemoveRange(i + 1, 3);
                else if (u == "IDENTITY") TranslateIdentity(t, i);
                else if (u == "TOP" && i > 0 && (t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT")) && i + 1 < t.Count)
                    TranslateTop(t, i--);
            }
            return Lexer.Join(t);
        }

        /// <summary>int IDENTITY(1,1) [PRIMARY KEY] -> INTEGER PRIMARY KEY AUTOINCREMENT.</summary>
        static void TranslateIdentity(List<Tok> t, int i)
        {
            int end = i + 1 < t.Count && t[i + 1].Text == "(" ? Lexer.Close(t, i + 1) + 1 : i + 1;
            t.RemoveRange(i, end - i);
            t.Insert(i, Tok.Raw("PRIMARY KEY AUTOINCREMENT"));
            for (int j = i - 1; j >= 0 && t[j].Text != "," && t[j].Text != "("; j--)
                if ((t[j].Kind == 'w' || t[j].Kind == 'q') && Lexer.Unquote(t[j]).ToUpperInvariant().EndsWith("INT")) { t[j] = Tok.Raw("INTEGER"); break; }
            for (int j = i + 1, depth = 0; j < t.Count; j++)
            {
                if (t[j].Text == "(") depth++;
                else if (t[j].Text == ")" && depth-- == 0) break;
                else if (depth == 0 && t[j].Text == ",") break;
                else if (depth == 0 && t[j].Is("PRIMARY") && j + 1 < t.Count && t[j + 1].Is("KEY")) t.RemoveRange(j--, 2);
            }
        }

        /// <summary>SELECT TOP n|(n) ... -> SELECT ... LIMIT n, at the end of that SELECT.</summary>
        static void TranslateTop(List<Tok> t, int i)
        {
            List<Tok> limit;
            if (t[i + 1].Text == "(")
            {
                int close = Lexer.Close(t, i + 1);
                limit = t.GetRange(i + 2, close - i - 2);
                t.RemoveRange(i, close - i + 1);
            }
            else
            {
                limit = new List<Tok> { t[i + 1] };
                t.RemoveRange(i, 2);
            }
            int k = i;
            for (int depth = 0; k < t.Count; k++)
            {
                if (t[k].Text == "(") depth++;
                else if (t[k].Text == ")" && depth-- == 0) break;
            }
            t.Insert(k, Tok.Raw("LIMIT"));
            t.InsertRange(k + 1, limit.Select(x => new Tok { Text = x.Text, Kind = x.Kind, Space = true }));
        }

        static bool IsCreateProc(List<Tok> t)
        {
            int i = t[0].Is("CREATE") && t.Count > 2 && t[1].Is("OR") && t[2].Is("ALTER") ? 3
                : t[0].Is("CREATE") || t[0].Is("ALTER") ? 1 : -1;
            return i > 0 && i < t.Count && (t[i].Is("PROC") || t[i].Is("PROCEDURE"));
        }

        /// <summary>CREATE|ALTER [OR ALTER] PROC[EDURE] name params AS [BEGIN] body [END]: stored in __procs.</summary>
        void CreateProc(List<Tok> t)
        {
            int i = t.FindIndex(x => x.Is("PROC") || x.Is("PROCEDURE")) + 1;
            string name = ReadName(t, ref i);
            int asAt = -1;
            for (int j = i, depth = 0; j < t.Count && asAt < 0; j++)
            {
                if (t[j].Text == "(") depth++;
                else if (t[j].Text == ")") depth--;
                else if (depth == 0 && t[j].Is("AS")) asAt = j;
            }
            if (asAt < 0) throw new SqlError(102, "Incorrect syntax near '" + name + "': AS expected after the procedure parameters.");
            var decl = t.GetRange(i, asAt - i);
            if (decl.Count > 0 && decl[0].Text == "(" && Lexer.Close(decl, 0) == decl.Count - 1) decl = decl.GetRange(1, decl.Count - 2);
            var body = t.GetRange(asAt + 1, t.Count - asAt - 1);
            while (body.Count > 0 && body[body.Count - 1].Text == ";") body.RemoveAt(body.Count - 1);
            if (body.Count >= 2 && body[0].Is("BEGIN") && !body[1].Is("TRAN") && !body[1].Is("TRANSACTION") && body[body.Count - 1].Is("END"))
                body = body.GetRange(1, body.Count - 2);
            ParseParams(decl);
            Exec(ProcTable, null);
            var prm = new Dictionary<string, object> { { "@n", name }, { "@p", Lexer.Join(decl) }, { "@b", Lexer.Join(body) } };
            // INSERT OR REPLACE writes the procedure whether or not that name already exists.
            // CREATE on an existing name therefore replaces it, and ALTER on a missing name
            // creates it, where SQL Server rejects both with an error.
            Exec("INSERT OR REPLACE INTO __procs(name, params, body) VALUES (@n, @p, @b)", prm);
        }

        static List<ProcParam> ParseParams(List<Tok> decl)
        {
            var list = new List<ProcParam>();
            foreach (var part in Lexer.SplitCommas(decl, 0))
            {
                int j = part.Count > 1 && part[1].Is("AS") ? 2 : 1;
                if (part.Count <= j || part[0].Kind != 'v')
                    throw new SqlError(102, "Incorrect syntax in procedure parameters near '" + Lexer.Join(part) + "'.");
                var p = new ProcParam { Name = part[0].Text, Type = Lexer.Unquote(part[j]).ToLowerInvariant() };
                int eq = part.FindIndex(x => x.Text == "=");
                if (eq > 0) p.Default = Literal(part, eq + 1, null);
                list.Add(p);
            }
            return list;
        }

        /// <summary>Runs a stored procedure; args are positional (null key) or named (@name).</summary>
        public void CallProc(string name, List<KeyValuePair<string, object>> args, Action<StatementResult> sink)
        {
            ResultSet rs = null;
            try { rs = Exec("SELECT name, params, body FROM __procs WHERE name = @n", Args("@n", name)); }
            catch (SqlError e) { if (e.Number != 208) throw; }
            if (rs == null || rs.Rows.Count == 0) throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            name = (string)rs.Rows[0][0];
            var decls = ParseParams(Lexer.Tokenize((string)rs.Rows[0][1]));
            if (args.Count(a => a.Key == null) > decls.Count)
                throw new SqlError(8144, "Procedure or function " + name + " has too many arguments specified.");
            foreach (var a in args)
                if (a.Key != null && !decls.Any(d => string.Equals(d.Name, a.Key, StringComparison.OrdinalIgnoreCase)))
                    throw new SqlError(8145, a.Key + " is not a parameter for procedure " + name + ".");
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < decls.Count; i++)
            {
                var p = decls[i];
                object v = i < args.Count && args[i].Key == null ? args[i].Value : Missing;
                foreach (var a in args)
                    if (string.Equals(a.Key, p.Name, StringComparison.OrdinalIgnoreCase)) v = a.Value;
                // A parameter that was not passed and has no declared default gets null here. SQL
                // Server instead fails the call with error 201, saying the parameter was expected
                // but not supplied.
                values[p.Name] = Coerce(v == Missing ? p.Default : v, p.Type);
            }
            bool seenRows = false;
            RunBatch((string)rs.Rows[0][2], values, true, r =>
            {
                // Only the first result set of a procedure keeps its rows; each later one reaches
                // the sink with Rows null and only its count. SQL Server sends every result set to
                // the client.
                if (r.Rows != null) { if (seenRows) r.Rows = null; seenRows = true; }
                sink(r);
            });
        }

        /// <summary>A literal argument: 'text', number, NULL, DEFAULT or an @parameter.</summary>
        static object Literal(List<Tok> t, int i, IDictionary<string, object> prm)
        {
            bool negative = i + 1 < t.Count && t[i].Text == "-" && t[i + 1].Kind == 'n';
            if (negative) i++;
            if (i >= t.Count) throw new SqlError(102, "Incorrect syntax near ','.");
            var k = t[i];
            object v;
            if (k.Kind == 's') return Lexer.Unquote(k);
            if (k.Is("NULL")) return null;
            if (k.Is("DEFAULT")) return Missing;
            if (k.Kind == 'v')
            {
                if (prm == null || !prm.TryGetValue(k.Text, out v)) throw new SqlError(137, "Must declare the scalar variable \"" + k.Text + "\".");
                return v;
            }
            long l;
            double d;
            if (k.Kind == 'n' && long.TryParse(k.Text, NumberStyles.Integer, Inv, out l)) return negative ? -l : l;
            if (k.Kind == 'n' && double.TryParse(k.Text, NumberStyles.Float, Inv, out d)) return negative ? -d : d;
            throw new SqlError(102, "Incorrect syntax near '" + k.Text + "'.");
        }

        static string ReadName(List<Tok> t, ref int i)
        {
            string name = null;
            while (i < t.Count && (t[i].Kind == 'w' || t[i].Kind == 'q'))
            {
                name = Lexer.Unquote(t[i++]);
                if (i < t.Count && t[i].Text == ".") i++; else break;
            }
            if (name == null) throw new SqlError(102, "Incorrect syntax near '" + (i < t.Count ? t[i].Text : "end of batch") + "'.");
            return name;
        }

        /// <summary>Converts a procedure argument to the parameter's declared type, as SQL Server would.</summary>
        static object Coerce(object v, string type)
        {
            if (v == null || v == Missing) return null;
            string s = v as string;
            bool blank = s != null && s.Trim().Length == 0;
            long l;
            double d;
            DateTime dt;
            if (type.Contains("int") || type == "bit")
            {
                if (blank) return 0L;
                if (TryLong(v, out l)) return l;
                throw new SqlError(245, "Conversion failed when converting the nvarchar value '" + Text(v) + "' to data type " + type + ".");
            }
            if (type.Contains("date"))
            {
                if (blank) dt = new DateTime(1900, 1, 1);
                else if (!TryDate(v, out dt)) throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
                // Date parameters become text here rather than a date type, in the two fixed
                // formats that FormatDate and this line give.
                return type == "date" ? dt.ToString("yyyy-MM-dd", Inv) : FormatDate(dt);
            }
            if (new[] { "float", "real", "decimal", "numeric", "money" }.Any(type.Contains))
            {
                if (TryDouble(v, out d)) return d;
                throw new SqlError(8114, "Error converting data type nvarchar to " + type + ".");
            }
            // Character values are not cut to the declared length, so an nvarchar(10) parameter
            // keeps a longer string. SQL Server truncates a parameter value to its declared length
            // without raising an error.
            return type.Contains("binary") || type == "image" ? v : Text(v);
        }

        public static string FormatDate(DateTime d)
        {
            return d.ToString(d.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", Inv);
        }

        public static bool TryDate(object v, out DateTime d)
        {
            d = default(DateTime);
            var s = v as string;
            return s != null && DateTime.TryParseExact(s.Trim(), DateFormats, Inv, DateTimeStyles.None, out d);
        }

        public static bool TryLong(object v, out long l)
        {
            l = 0;
            if (v is long) { l = (long)v; return true; }
            if (v is double) { double d = (double)v; l = (long)d; return d == Math.Floor(d) && Math.Abs(d) < 9e18; }
            return v is string && long.TryParse(((string)v).Trim(), NumberStyles.Integer, Inv, out l);
        }

        public static bool TryDouble(object v, out double d)
        {
            d = 0;
            if (v is long) { d = (long)v; return true; }
            if (v is double) { d = (double)v; return true; }
            return v is string && double.TryParse(((string)v).Trim(), NumberStyles.Float, Inv, out d);
        }

        public static string Text(object v)
        {
            if (v is double) return ((double)v).ToString("R", Inv);
            if (v is byte[]) return "0x" + BitConverter.ToString((byte[])v).Replace("-", "");
            return Convert.ToString(v, Inv);
        }

        static Dictionary<string, object> Args(string name, object value)
        {
            return new Dictionary<string, object> { { name, value } };
        }

        /// <summary>Runs SQLite SQL; returns the first result set (null if the SQL returns no columns).</summary>
        public ResultSet Exec(string sql, IDictionary<string, object> prm)
        {
            IntPtr text = Marshal.StringToHGlobalUni(sql);
            try
            {
                ResultSet first = null;
                for (IntPtr pos = text; Marshal.ReadInt16(pos) != 0;)
                {
                    IntPtr stmt;
                    if (Native.sqlite3_prepare16_v2(db, pos, -1, out stmt, out pos) != 0) throw Error();
                    if (stmt == IntPtr.Zero) break;
                    try
                    {
                        var rs = Step(stmt, prm);
                        if (first == null) first = rs;
                    }
                    finally { Native.sqlite3_finalize(stmt); }
                }
                return first;
            }
            finally { Marshal.FreeHGlobal(text); }
        }

        ResultSet Step(IntPtr stmt, IDictionary<string, object> prm)
        {
            for (int i = 1; i <= Native.sqlite3_bind_parameter_count(stmt); i++)
            {
                string name = Marshal.PtrToStringAnsi(Native.sqlite3_bind_parameter_name(stmt, i));
                object v = null;
                if (name == null || prm == null || !prm.TryGetValue(name, out v))
                    throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
                if (v == null) Native.sqlite3_bind_null(stmt, i);
                else if (v is long) Native.sqlite3_bind_int64(stmt, i, (long)v);
                else if (v is double) Native.sqlite3_bind_double(stmt, i, (double)v);
                else if (v is byte[]) Native.sqlite3_bind_blob(stmt, i, (byte[])v, ((byte[])v).Length, Native.Transient);
                else { string s = Text(v); Native.sqlite3_bind_text16(stmt, i, s, s.Length * 2, Native.Transient); }
            }
            int n = Native.sqlite3_column_count(stmt);
            ResultSet rs = n == 0 ? null : new ResultSet { Names = new string[n], DeclTypes = new string[n] };
            for (int c = 0; c < n; c++)
            {
                rs.Names[c] = Marshal.PtrToStringUni(Native.sqlite3_column_name16(stmt, c));
                rs.DeclTypes[c] = Marshal.PtrToStringUni(Native.sqlite3_column_decltype16(stmt, c));
            }
            while (true)
            {
                int rc = Native.sqlite3_step(stmt);
                if (rc == Native.Done) return rs;
                if (rc != Native.Row) throw Error();
                if (rs == null) continue;
                var row = new object[n];
                for (int c = 0; c < n; c++)
                {
                    switch (Native.sqlite3_column_type(stmt, c))
                    {
                        case 1: row[c] = Native.sqlite3_column_int64(stmt, c); break;
                        case 2: row[c] = Native.sqlite3_column_double(stmt, c); break;
                        case 3:
                            IntPtr p = Native.sqlite3_column_text16(stmt, c);
                            row[c] = p == IntPtr.Zero ? "" : Marshal.PtrToStringUni(p, Native.sqlite3_column_bytes16(stmt, c) / 2);
                            break;
                        case 4:
                            var blob = new byte[Native.sqlite3_column_bytes(stmt, c)];
                            if (blob.Length > 0) Marshal.Copy(Native.sqlite3_column_blob(stmt, c), blob, 0, blob.Length);
                            row[c] = blob;
                            break;
                    }
                }
                rs.Rows.Add(row);
            }
        }

        /// <summary>SQLite's last error, phrased like SQL Server's where that is easy.</summary>
        SqlError Error()
        {
            string m = Marshal.PtrToStringUni(Native.sqlite3_errmsg16(db));
            Match x;
            if ((x = Regex.Match(m, @"^no such table: (?:main\.)?(.+)$")).Success) return new SqlError(208, "Invalid object name '" + x.Groups[1].Value + "'.");
            if ((x = Regex.Match(m, @"^no such column: (.+)$")).Success) return new SqlError(207, "Invalid column name '" + x.Groups[1].Value + "'.");
            if ((x = Regex.Match(m, "^near \"(.*)\": syntax error$")).Success) return new SqlError(102, "Incorrect syntax near '" + x.Groups[1].Value + "'.");
            if ((x = Regex.Match(m, @"^table (.+) already exists$")).Success) return new SqlError(2714, "There is already an object named '" + x.Groups[1].Value + "' in the database.");
            // Every SQLite UNIQUE failure is reported as 2627. SQL Server reports violations of a
            // unique index that is not a constraint as 2601 instead.
            if (m.StartsWith("UNIQUE constraint failed")) return new SqlError(2627, "Violation of UNIQUE KEY constraint: " + m + ".");
            return new SqlError(50000, m);
        }
    }
}
