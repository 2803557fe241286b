/*
 * Normalises a condition string into the expression syntax of TinyExe, evaluates it once in the
 * constructor, and keeps either the result or the first parse error. After construction,
 * getConditionValue returns the value. It returns null when TinyExe reported errors, in which case
 * getErrorMessage holds the first message.
 */
using System.Text.RegularExpressions;
using TinyExe;

namespace QuaneVex.Agents.Helpers.RpnParser
{
    public class RpnParser
    {
        private object conditionValue;
        private string errorMessage;

        public object getConditionValue()
        {
            return conditionValue;
        }

        public string toString()
        {
            return conditionValue.ToString();
        }

        public string getErrorMessage()
        {
            return errorMessage;
        }

        public RpnParser(string condition)
        {
            this.conditionValue = rpnParser(condition);
        }

        private object rpnParser(string condition)
        {
            // The rewrites run in a fixed order. Single "&" and "|" are doubled before the word
            // forms are replaced, so "a & b and c" becomes "a && b && c". In the other order the
            // check would find "&&" and leave the single "&" alone.
            if (condition.Contains("=="))
            {
                condition = condition.Replace("==", "=");
            }

            //note: the & needs to be past to the tinyExe without whitespace chars. \t & \n won't be supported
            if (!condition.Contains("&&") && condition.Contains("&"))
            {
                condition = condition.Replace("&", "&&");
            }

            // Decimal commas become points, so "3,5>2" is evaluated as 3.5>2.
            if (condition.Contains(","))
                condition = condition.Replace(",", ".");

            if (!condition.Contains("||") && condition.Contains("|"))
            {
                condition = condition.Replace("|", "||");
            }

            if (condition.Contains("and"))
            {
                // Only "and" and "or" not joined to other letters are rewritten, so "order" stays as
                // written and "5>3and2<4" still reads as two conditions.
                condition = Regex.Replace(condition, @"(?<![A-Za-z])and(?![A-Za-z])", "&&");
            }

            if (condition.Contains("or"))
            {
                condition = Regex.Replace(condition, @"(?<![A-Za-z])or(?![A-Za-z])", "||");
            }

            // Single backslashes are stripped, but a string holding any double backslash keeps all
            // of its backslashes.
            if (!condition.Contains("\\\\") && condition.Contains("\\"))
            {
                condition = condition.Replace("\\", "");
            }

            if (condition.Contains(":"))
            {
                condition = condition.Replace(":", "");
            }

            TinyExe.Expression e = new TinyExe.Expression(condition);
            if (e.Errors.Count > 0)
            {
                this.errorMessage = e.Errors[0].Message;
            }
            else
            {
                conditionValue = e.Eval();
            }
            return conditionValue;
        }
    }
}
