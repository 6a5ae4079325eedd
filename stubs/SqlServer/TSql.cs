// Stand-in for SQL Server: rewrites the T-SQL forms that the Lists controller sends into
// PostgreSQL's SQL: [name] identifiers, aliases in their case, USE [db], db.schema.object,
// alias = expression in a select list, and (SELECT ... FOR XML PATH('')). The rest is PostgreSQL's.
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

static class TSql
{
    // Text to run, the database that USE switches the session to, the database of a three-part name.
    public static (string Text, string Use, string Database) Rewrite(string sql)
    {
        string use = null, db = null;
        var t = Lex(sql);
        var s = Significant(t);
        // USE is recognised only as the first word of a batch. SQL Server also allows it later in
        // a batch.
        if (s.Count > 1 && Is(t[s[0]], "USE"))
        {
            use = Unquote(t[s[1]]);
            t.RemoveRange(0, s[1] + 1);
        }
        for (int a = 1; a + 4 < t.Count; a++)
            if (t[a + 1] == "." && t[a + 3] == "." && IsName(t[a]) && IsName(t[a + 2]) && IsName(t[a + 4])
                && Significant(t).TakeWhile(i => i < a).LastOrDefault(-1) is int k && k >= 0 && (Is(t[k], "FROM") || Is(t[k], "JOIN")))
            {
                // The first database named sets the connection for the whole statement, while SQL
                // Server resolves each three-part name on its own.
                db ??= Unquote(t[a]);
                // Only dbo is dropped with the database name; another schema is kept as a two-part
                // name.
                t.RemoveRange(a, Is(t[a + 2], "dbo") ? 4 : 2);
            }
        return (QuoteAliases(SelectAliases(ForXmlPath(string.Concat(t)))), use, db);
    }

    static List<string> Lex(string sql)
    {
        var t = new List<string>();
        for (int i = 0, j; i < sql.Length; i = j)
        {
            char c = sql[i];
            j = i + 1;
            if (char.IsWhiteSpace(c)) while (j < sql.Length && char.IsWhiteSpace(sql[j])) j++;
            else if (IsWordStart(c)) while (j < sql.Length && (IsWordStart(sql[j]) || sql[j] == '$')) j++;
            else if (c == '\'' || c == '"' || c == '[') j = Close(sql, i, c == '[' ? ']' : c);
            else if (sql.AsSpan(i).StartsWith("--")) j = sql.IndexOf('\n', i) is int e && e >= 0 ? e : sql.Length;
            else if (sql.AsSpan(i).StartsWith("/*")) j = sql.IndexOf("*/", i + 2) is int e && e >= 0 ? e + 2 : sql.Length;
            else if (Regex.Match(sql[i..], @"^\$([A-Za-z_]\w*)?\$") is { Success: true } m)
                j = sql.IndexOf(m.Value, i + m.Length) is int e && e >= 0 ? e + m.Length : sql.Length;
            var token = sql[i..j];
            if (c == '[' && !(i > 0 && (IsWordStart(sql[i - 1]) || sql[i - 1] == ')' || sql[i - 1] == ']'))) // not a subscript
                token = "\"" + token[1..^1].Replace("]]", "]").Replace("\"", "\"\"") + "\"";
            t.Add(token);
        }
        return t;
    }

    static int Close(string s, int i, char end)
    {
        for (int j = i + 1; j < s.Length; j++)
            if (s[j] == end)
            {
                if (j + 1 < s.Length && s[j + 1] == end) j++;
                else return j + 1;
            }
        return s.Length;
    }

    static bool IsWordStart(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#';

    static bool IsName(string token) => char.IsLetter(token[0]) || token[0] == '_' || token[0] == '"';

    static bool Is(string token, string word) => string.Equals(token, word, StringComparison.OrdinalIgnoreCase);

    static string Unquote(string name) => name[0] == '"' ? name[1..^1].Replace("\"\"", "\"") : name;

    static List<int> Significant(List<string> t) =>
        Enumerable.Range(0, t.Count).Where(i => !char.IsWhiteSpace(t[i][0]) && !t[i].StartsWith("--") && !t[i].StartsWith("/*")).ToList();

    // (SELECT expr FROM ... ORDER BY o FOR XML PATH('')) -> (SELECT string_agg((expr)::text, '' ORDER BY o) FROM ...)
    static string ForXmlPath(string sql)
    {
        var t = Lex(sql);
        var s = Significant(t);
        string Span(int a, int b) => string.Concat(t.GetRange(s[a], s[b] - s[a]));
        for (int m = 1; m + 5 < s.Count; m++)
        {
            if (!(Is(t[s[m]], "FOR") && Is(t[s[m + 1]], "XML") && Is(t[s[m + 2]], "PATH") && t[s[m + 3]] == "(" && t[s[m + 4]] == "''" && t[s[m + 5]] == ")"))
                continue;
            int open = m - 1, depth = 0, from = -1, order = -1;
            for (; open > 0; open--)
                if (t[s[open]] == ")") depth++;
                else if (t[s[open]] == "(" && depth-- == 0) break;
            depth = 0;
            for (int q = open + 2; q < m; q++)
                if (t[s[q]] == "(") depth++;
                else if (t[s[q]] == ")") depth--;
                else if (depth == 0 && from < 0 && Is(t[s[q]], "FROM")) from = q;
                else if (depth == 0 && Is(t[s[q]], "ORDER")) order = q;
            if (from < 0) continue;
            var ordering = order < 0 ? "" : " ORDER BY " + Span(order + 2, m).Trim();
            var select = $"SELECT string_agg(({Span(open + 2, from).Trim()})::text, ''{ordering}) {Span(from, order < 0 ? m : order)}";
            t.RemoveRange(s[open + 1], s[m + 5] - s[open + 1] + 1);
            t.Insert(s[open + 1], select);
            return ForXmlPath(string.Concat(t));
        }
        return sql;
    }

    // SELECT alias = expression, ... -> SELECT expression AS "alias", ...
    static string SelectAliases(string sql)
    {
        var t = Lex(sql);
        var s = Significant(t);
        var lists = new HashSet<int>(); // paren depths now in a select list
        for (int m = 0, depth = 0; m < s.Count; m++)
        {
            var x = t[s[m]];
            bool start = false;
            if (x == "(") lists.Remove(++depth);
            else if (x == ")") depth--;
            else if (Is(x, "SELECT"))
            {
                lists.Add(depth);
                start = true;
            }
            else if (x == "," && lists.Contains(depth)) start = true;
            else if (Is(x, "FROM") || Is(x, "INTO") || Is(x, "WHERE")) lists.Remove(depth);
            if (start && m + 1 < s.Count && Is(t[s[m + 1]], "DISTINCT")) m++;
            if (!start || m + 3 >= s.Count || !IsName(t[s[m + 1]]) || t[s[m + 2]] != "=") continue;
            int end = m + 3;
            for (int d = 0; end < s.Count; end++)
            {
                var y = t[s[end]];
                if (y == "(") d++;
                else if (y == ")" && d-- == 0) break;
                else if (d == 0 && (y == "," || Is(y, "FROM"))) break;
            }
            t.Insert(s[end - 1] + 1, $" AS \"{Unquote(t[s[m + 1]])}\"");
            t.RemoveRange(s[m + 1], s[m + 3] - s[m + 1]);
            return SelectAliases(string.Concat(t));
        }
        return sql;
    }

    // AS aEntityName -> AS "aEntityName": SQL Server returns an alias in the case it is written.
    static string QuoteAliases(string sql)
    {
        var t = Lex(sql);
        var s = Significant(t);
        for (int m = 0; m + 1 < s.Count; m++)
        {
            var alias = t[s[m + 1]];
            if (Is(t[s[m]], "AS") && IsName(alias) && alias.Any(char.IsUpper) && alias.Any(char.IsLower) && alias[0] != '"')
                t[s[m + 1]] = $"\"{alias}\"";
        }
        return string.Concat(t);
    }
}
