/*
 * Rewrites a condition string into the syntax the TinyExe Expression accepts and evaluates it
 * once, in the constructor. The result is then read with getConditionValue. When parsing fails,
 * getErrorMessage returns the first error's text and the value stays null.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TinyExe;
using log4net;


namespace QuaneVex.Agents.PerformanceCounterAgent
{
    class RpnParser
    {
        private object conditionValue = null;
        private string errorMessage = null;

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
            conditionValue = rpnParser(condition);
        }

        private object rpnParser(string condition)
        {
            // The replacements run in order, and a later one sees the output of the earlier ones.
            // "and" and "or" are matched only where no letter joins them; the other replacements are plain
            // substring replacements.
            if (condition.Contains("=="))
            {
                // Equality written as == becomes =, e.g. "5.00==5" turns into "5.00=5".
                condition = condition.Replace("==", "=");
            }

            // A condition that already holds && keeps any single & unchanged; otherwise every & is
            // doubled.
            if (!condition.Contains("&&"))
            {
                if (condition.Contains("&"))
                {
                    condition = condition.Replace("&", "&&");
                }
            }
            if(condition.Contains(","))
            {
                // Commas become points, so a value formatted as "21,00" reads as 21.00.
                condition = condition.Replace(",", ".");
            }
            if (!condition.Contains("||"))
            {
                if (condition.Contains("|"))
                {
                    condition = condition.Replace("|", "||");
                }
            }
            if (condition.Contains("and"))
            {
                // Example: "5.00>3 and 5.00<9" becomes "5.00>3 && 5.00<9".
                condition = Regex.Replace(condition, @"(?<![A-Za-z])and(?![A-Za-z])", "&&");
            }
            if (condition.Contains("or"))
            {
                condition = Regex.Replace(condition, @"(?<![A-Za-z])or(?![A-Za-z])", "||");
            }

            if (!condition.Contains("\\\\"))
            {
                // Single backslashes are removed only when no double backslash is present.
                if (condition.Contains("\\"))
                {
                    condition = condition.Replace("\\", "");
                }
            }
            if (condition.Contains(":"))
            {
                condition = condition.Replace(":", "");
            }


            Expression eq = new Expression(condition);

            if (eq.Errors.Count > 0)
            {
                // Only the first error is kept, and conditionValue stays null in that case.
                errorMessage = eq.Errors[0].Message;
            }
            else
            {
                conditionValue = eq.Eval();
            }

            return conditionValue;
        }
    }
}
