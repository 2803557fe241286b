// Stands in for TinyExe.Expression (no registry serves TinyExe). Called members only: the
// constructor parses, Errors lists parse errors (Message), Eval() evaluates. Grammar: numbers,
// "strings", true/false, ( ), unary - and !, * / %, + -, < <= > >= = == != <>, && ||.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TinyExe
{
    public class ParseError
    {
        public ParseError(string message) { Message = message; }
        public string Message { get; }
    }

    public class Expression
    {
        private readonly List<string> tokens = new List<string>();
        private int pos;
        private readonly Func<object> root;

        public List<ParseError> Errors { get; } = new List<ParseError>();

        public Expression(string text)
        {
            try
            {
                tokenize(text ?? string.Empty);
                root = parseOr();
                if (pos < tokens.Count)
                    throw new FormatException("unexpected '" + tokens[pos] + "'");
            }
            catch (Exception e)
            {
                Errors.Add(new ParseError(e.Message));
            }
        }

        public object Eval() => root == null ? null : root();

        private void tokenize(string s)
        {
            for (int i = 0; i < s.Length;)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    int j = i;
                    while (j < s.Length && (char.IsDigit(s[j]) || s[j] == '.')) j++;
                    tokens.Add(s.Substring(i, j - i)); i = j; continue;
                }
                if (c == '"')
                {
                    int j = s.IndexOf('"', i + 1);
                    if (j < 0) throw new FormatException("unterminated string");
                    tokens.Add(s.Substring(i, j - i + 1)); i = j + 1; continue;
                }
                if (char.IsLetter(c))
                {
                    int j = i;
                    while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_')) j++;
                    tokens.Add(s.Substring(i, j - i)); i = j; continue;
                }
                string two = i + 1 < s.Length ? s.Substring(i, 2) : null;
                if (two == "&&" || two == "||" || two == "<=" || two == ">=" || two == "==" || two == "!=" || two == "<>")
                {
                    tokens.Add(two); i += 2; continue;
                }
                if ("+-*/%()<>=!".IndexOf(c) >= 0) { tokens.Add(c.ToString()); i++; continue; }
                throw new FormatException("unexpected character '" + c + "'");
            }
        }

        private bool accept(string t)
        {
            if (pos < tokens.Count && tokens[pos] == t) { pos++; return true; }
            return false;
        }

        private Func<object> parseOr()
        {
            var l = parseAnd();
            while (accept("||")) { var a = l; var b = parseAnd(); l = () => toBool(a()) || toBool(b()); }
            return l;
        }

        private Func<object> parseAnd()
        {
            var l = parseCompare();
            while (accept("&&")) { var a = l; var b = parseCompare(); l = () => toBool(a()) && toBool(b()); }
            return l;
        }

        private Func<object> parseCompare()
        {
            var l = parseAdd();
            while (pos < tokens.Count)
            {
                var op = tokens[pos];
                if (op != "<" && op != "<=" && op != ">" && op != ">=" && op != "=" && op != "==" && op != "!=" && op != "<>") break;
                pos++;
                var a = l; var b = parseAdd();
                l = () => compare(op, a(), b());
            }
            return l;
        }

        private Func<object> parseAdd()
        {
            var l = parseMul();
            while (pos < tokens.Count && (tokens[pos] == "+" || tokens[pos] == "-"))
            {
                var op = tokens[pos++]; var a = l; var b = parseMul();
                l = () =>
                {
                    object x = a(), y = b();
                    if (op == "+" && (x is string || y is string)) return Convert.ToString(x, CultureInfo.InvariantCulture) + Convert.ToString(y, CultureInfo.InvariantCulture);
                    return op == "+" ? toNum(x) + toNum(y) : toNum(x) - toNum(y);
                };
            }
            return l;
        }

        private Func<object> parseMul()
        {
            var l = parseUnary();
            while (pos < tokens.Count && (tokens[pos] == "*" || tokens[pos] == "/" || tokens[pos] == "%"))
            {
                var op = tokens[pos++]; var a = l; var b = parseUnary();
                l = () => op == "*" ? toNum(a()) * toNum(b()) : op == "/" ? toNum(a()) / toNum(b()) : toNum(a()) % toNum(b());
            }
            return l;
        }

        private Func<object> parseUnary()
        {
            if (accept("-")) { var a = parseUnary(); return () => -toNum(a()); }
            if (accept("!")) { var a = parseUnary(); return () => !toBool(a()); }
            if (accept("("))
            {
                var e = parseOr();
                if (!accept(")")) throw new FormatException("missing ')'");
                return e;
            }
            if (pos >= tokens.Count) throw new FormatException("unexpected end of expression");
            var t = tokens[pos++];
            if (t.StartsWith("\"")) { var s = t.Substring(1, t.Length - 2); return () => s; }
            if (string.Equals(t, "true", StringComparison.OrdinalIgnoreCase)) return () => true;
            if (string.Equals(t, "false", StringComparison.OrdinalIgnoreCase)) return () => false;
            double d;
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return () => d;
            throw new FormatException("unknown name '" + t + "'");
        }

        private static object compare(string op, object x, object y)
        {
            int c;
            if (x is string || y is string)
                c = string.CompareOrdinal(Convert.ToString(x, CultureInfo.InvariantCulture), Convert.ToString(y, CultureInfo.InvariantCulture));
            else if (x is bool || y is bool)
                c = toBool(x) == toBool(y) ? 0 : 1;
            else
                c = toNum(x).CompareTo(toNum(y));
            switch (op)
            {
                case "<": return c < 0;
                case "<=": return c <= 0;
                case ">": return c > 0;
                case ">=": return c >= 0;
                case "!=": case "<>": return c != 0;
                default: return c == 0;
            }
        }

        private static double toNum(object o) => o is bool b ? (b ? 1 : 0) : Convert.ToDouble(o, CultureInfo.InvariantCulture);

        private static bool toBool(object o) => o is bool b ? b : toNum(o) != 0;
    }
}
