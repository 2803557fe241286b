using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace QuaneVex.Agent.Common.SpecialFunctions
{
    /// <summary>
    /// Threshold expressions such as "5 &gt; 3 &amp;&amp; 2 &lt;= 2": GetPostFixNotation turns the infix
    /// text into postfix tokens (shunting-yard), EvaluateRPN computes them; comparisons and
    /// &amp;&amp;/|| give booleans, arithmetic gives numbers of the given type.
    /// </summary>
    public class RPNParser
    {
        private static readonly Dictionary<string, int> precedence = new Dictionary<string, int>
        {
            ["||"] = 1, ["&&"] = 2,
            ["=="] = 3, ["!="] = 3, ["<>"] = 3, ["="] = 3,
            ["<"] = 4, ["<="] = 4, [">"] = 4, [">="] = 4,
            ["+"] = 5, ["-"] = 5, ["*"] = 6, ["/"] = 6, ["%"] = 6,
        };

        private static readonly Regex tokenRx = new Regex(@"\s*(\d+(?:\.\d+)?|&&|\|\||==|!=|<>|<=|>=|[-+*/%()<>=]|[A-Za-z_""][^\s()<>=!&|+*/%-]*)");

        /// <summary>Numbers in the invariant format ("1,5" becomes "1.5").</summary>
        public string formatNumeric(string value) => (value ?? string.Empty).Replace(',', '.').Trim();

        public ArrayList GetPostFixNotation(string expression, Type type, bool strict)
        {
            var output = new ArrayList();
            var ops = new Stack<string>();
            foreach (Match m in tokenRx.Matches(expression ?? string.Empty))
            {
                var t = m.Groups[1].Value;
                if (precedence.ContainsKey(t))
                {
                    while (ops.Count > 0 && precedence.ContainsKey(ops.Peek()) && precedence[ops.Peek()] >= precedence[t])
                        output.Add(ops.Pop());
                    ops.Push(t);
                }
                else if (t == "(") ops.Push(t);
                else if (t == ")")
                {
                    while (ops.Count > 0 && ops.Peek() != "(") output.Add(ops.Pop());
                    if (ops.Count == 0) throw new FormatException("missing '('");
                    ops.Pop();
                }
                else output.Add(t);
            }
            while (ops.Count > 0)
            {
                var op = ops.Pop();
                if (op == "(") throw new FormatException("missing ')'");
                output.Add(op);
            }
            return output;
        }

        public object EvaluateRPN(ArrayList postfix, Type type, Hashtable variables)
        {
            var stack = new Stack<object>();
            foreach (string t in postfix)
            {
                if (!precedence.ContainsKey(t))
                {
                    double d;
                    if (variables != null && variables.ContainsKey(t)) stack.Push(variables[t]);
                    else if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) stack.Push(d);
                    else if (bool.TryParse(t, out var b)) stack.Push(b);
                    else stack.Push(t.Trim('"'));
                    continue;
                }
                var y = stack.Pop();
                var x = stack.Pop();
                stack.Push(apply(t, x, y));
            }
            var result = stack.Pop();
            if (result is double r && type != null && type != typeof(double) && type != typeof(string))
                return Convert.ChangeType(r, type, CultureInfo.InvariantCulture);
            return result;
        }

        private static object apply(string op, object x, object y)
        {
            switch (op)
            {
                case "&&": return Convert.ToBoolean(x) && Convert.ToBoolean(y);
                case "||": return Convert.ToBoolean(x) || Convert.ToBoolean(y);
            }
            if (x is double a && y is double b)
            {
                switch (op)
                {
                    case "+": return a + b;
                    case "-": return a - b;
                    case "*": return a * b;
                    case "/": return a / b;
                    case "%": return a % b;
                    case "<": return a < b;
                    case "<=": return a <= b;
                    case ">": return a > b;
                    case ">=": return a >= b;
                    case "!=": case "<>": return a != b;
                    default: return a == b;
                }
            }
            int c = string.CompareOrdinal(Convert.ToString(x, CultureInfo.InvariantCulture), Convert.ToString(y, CultureInfo.InvariantCulture));
            switch (op)
            {
                case "+": return Convert.ToString(x, CultureInfo.InvariantCulture) + Convert.ToString(y, CultureInfo.InvariantCulture);
                case "<": return c < 0;
                case "<=": return c <= 0;
                case ">": return c > 0;
                case ">=": return c >= 0;
                case "!=": case "<>": return c != 0;
                case "==": case "=": return c == 0;
                default: throw new FormatException("operator " + op + " needs numbers");
            }
        }
    }
}
