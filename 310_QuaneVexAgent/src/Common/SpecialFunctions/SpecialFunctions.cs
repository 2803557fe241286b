/*
 * Parses textual comparison conditions into a ResultObject holding a key, an operator and a value.
 * Both public methods first get the operator from findOperator and rethrow its failure. They then
 * cut the expression around the first occurrence of that operator: getResultExpression keeps the
 * text before it as the key, and getOperatorCondition leaves the key empty.
 */
using System;

namespace QuaneVex.Agent.Common.SpecialFunctions
{
    public class SpecialFunctions
    {
        private const string OP_EQUAL = "==";
        private const string OP_EQUAL_OTHER = "=";

        private const string OP_NOT_EQUAL = "!=";
        private const string OP_NOT_EQUAL_OTHER = "<>";

        private const string OP_GREATER_THAN = ">";
        private const string OP_GREATER_EQ_THAN = ">=";

        private const string OP_LESS_THAN = "<";
        private const string OP_LESS_EQ_THAN = "<=";

        /// <summary>
        /// Length of the two-character operators: for these the value starts two characters past
        /// the operator's position, and for any other operator one character past it.
        /// </summary>
        private const int OP_MAX_LENGTH = 2;

        public static ResultObject getResultExpression(string expression)
        {
            ResultObject result = new ResultObject();
            try
            {
                result.CompOperator = findOperator(expression);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            try
            {
                // For "Money >= 30" (length 11) the operator is at 6, so Key is "Money " and Value
                // is Substring(8, 3), which is " 30"; the trimming below turns these into "Money"
                // and "30".
                result.Key = expression.Substring(0, expression.IndexOf(result.CompOperator));
                if (result.CompOperator.Length == OP_MAX_LENGTH)
                {
                    result.Value = expression.Substring(expression.IndexOf(result.CompOperator) + OP_MAX_LENGTH, expression.Length - expression.IndexOf(result.CompOperator) - OP_MAX_LENGTH);
                }
                else
                {
                    result.Value = expression.Substring(expression.IndexOf(result.CompOperator) + 1, expression.Length - expression.IndexOf(result.CompOperator) - 1);
                }
                // Only one leading space of the value and one trailing space of the key are
                // removed, so "x  > 5" keeps the key "x ".
                if (result.Value.StartsWith(" "))
                {
                    result.Value = result.Value.Remove(0, 1);
                }
                if (result.Key.EndsWith(" "))
                {
                    result.Key = result.Key.Remove((result.Key.Length - 1), 1);
                }
            }
            catch (Exception ex)
            {
                // Any failure while cutting the expression is replaced by an exception whose
                // message names the expected format.
                throw new Exception("Something went wrong by parsing The ResultExpression: Please use the Format ({key} {Operator} {value}, for example Money > 30");
            }
            return result;
        }

        /// <summary>
        /// Like getResultExpression but with no key: Key is set empty and any text before the
        /// operator is ignored, so "&gt; 30" gives the value "30".
        /// </summary>
        public static ResultObject getOperatorCondition(string expression)
        {
            ResultObject result = new ResultObject();

            try
            {
                result.CompOperator = findOperator(expression);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            try
            {
                result.Key = string.Empty;
                if (result.CompOperator.Length == OP_MAX_LENGTH)
                {
                    result.Value = expression.Substring(expression.IndexOf(result.CompOperator) + OP_MAX_LENGTH, expression.Length - expression.IndexOf(result.CompOperator) - OP_MAX_LENGTH);
                }
                else
                {
                    result.Value = expression.Substring(expression.IndexOf(result.CompOperator) + 1, expression.Length - expression.IndexOf(result.CompOperator) - 1);
                }

                if (result.Value.StartsWith(" "))
                {
                    result.Value = result.Value.Remove(0, 1);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Something went wrong by parsing The OperatorCondition: Please use the Format ({Operator} {value}, for example > 30");
            }
            return result;
        }

        /// <summary>
        /// The order of the checks matters, because "&gt;" and "&lt;" are prefixes of "&gt;=" and
        /// "&lt;=", and "=" is part of "==". Testing the longer forms first means "a &gt;= 1"
        /// yields "&gt;=" rather than "&gt;". A null expression fails here with the exception
        /// raised by Contains, which the callers rethrow unchanged.
        /// </summary>
        private static string findOperator(string expression)
        {
            if (expression.Contains(OP_NOT_EQUAL_OTHER))
            {
                return OP_NOT_EQUAL_OTHER;
            }
            else if (expression.Contains(OP_GREATER_EQ_THAN))
            {
                return OP_GREATER_EQ_THAN;
            }
            else if (expression.Contains(OP_LESS_EQ_THAN))
            {
                return OP_LESS_EQ_THAN;
            }
            else if (expression.Contains(OP_NOT_EQUAL))
            {
                return OP_NOT_EQUAL;
            }
            else if (expression.Contains(OP_GREATER_THAN))
            {
                return OP_GREATER_THAN;
            }
            else if (expression.Contains(OP_LESS_THAN))
            {
                return OP_LESS_THAN;
            }
            else if (expression.Contains(OP_EQUAL))
            {
                return OP_EQUAL;
            }
            else if (expression.Contains(OP_EQUAL_OTHER))
            {
                return OP_EQUAL_OTHER;
            }

            throw new Exception("No suitable Operator found: Use equal(== or =), notEqual(!= or <>),greater(>),less(<),greaterEqual(>=) or lessEqual(<=)!");
        }
    }
}
