/*
 * Rewrites a free-form condition into the operator syntax of TinyExe's Expression and evaluates it
 * once, inside the constructor, after which callers read the outcome through the getters. When the
 * expression reports errors, only the first message is kept and conditionValue stays null, so a
 * non-null getErrorMessage() is the failure signal.
 */
using System;
using System.Text.RegularExpressions;

using log4net;

using TinyExe;

namespace QuaneVex.Agents.SNMPAgent
{
    internal class RpnParser
    {
        /// <summary>
        /// Null until Eval succeeds, and still null after a parse error.
        /// </summary>
        object conditionValue;
        private string errorMessage;

        public object getConditionValue() => conditionValue;

        public string toString() => conditionValue.ToString();

        public string getErrorMessage() => errorMessage;

        public RpnParser(string condition) => conditionValue = rpnParser(condition);


        private object rpnParser(string condition)
        {
            if (condition.Contains("=="))
            {
                condition = condition.Replace("==", "=");
            }
            // A single & is doubled only when no && is present, so "a && b & c" keeps its lone &.
            if (!condition.Contains("&&") && condition.Contains("&"))
            {
                condition = condition.Replace("&", "&&");
            }

            // Every comma becomes a point, e.g. "3,5 > 2" becomes "3.5 > 2", including commas
            // inside quoted text.
            if (condition.Contains(","))
            {
                condition = condition.Replace(",", ".");
            }
            if (!condition.Contains("||") && condition.Contains("|"))
            {
                condition = condition.Replace("|", "||");
            }
            // Only "and" and "or" not joined to other letters are rewritten, so "error" stays as
            // written.
            if (condition.Contains("and"))
            {
                condition = Regex.Replace(condition, @"(?<![A-Za-z])and(?![A-Za-z])", "&&");
            }
            if (condition.Contains("or"))
            {
                condition = Regex.Replace(condition, @"(?<![A-Za-z])or(?![A-Za-z])", "||");
            }
            if (!condition.Contains("\\\\") && condition.Contains("\\"))
            {
                condition = condition.Replace("\\", "");
            }
            // Colons are dropped everywhere, so "12:30" reaches Eval as "1230".
            if (condition.Contains(":"))
            {
                condition = condition.Replace(":", "");
            }
            Expression expression = new Expression(condition);
            if (expression.Errors.Count > 0)
            {
                errorMessage = expression.Errors[0].Message;
            }
            else
            {
                conditionValue = expression.Eval();
            }
            return conditionValue;
        }
    }
}
