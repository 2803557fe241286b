/*
 * Declares the building blocks of an expression evaluator: token and expression kinds, plus
 * interfaces through which operands perform arithmetic, comparison and logical operations, each
 * returning an operand.
 */
using System;

namespace QuaneVex.Agent.Common.SpecialFunctions
{
    #region enums

    /// <summary>
    /// The flag values are distinct powers of two, so kinds combine: ET_ARITHMETIC | ET_COMPARISON
    /// is 3.
    /// </summary>
    [Flags]
    public enum ExpressionType
    {
        ET_ARITHMETIC = 1,
        ET_COMPARISON = 2,
        ET_LOGICAL = 4
    }

    public enum TokenType
    {
        TT_OPERATOR,
        TT_OPERAND
    }

    #endregion enums

    #region Interfaces

    public interface IArithmeticOperations
    {
        IOperand Plus(IOperand rhs);

        IOperand Minus(IOperand rhs);

        IOperand Negate();

        IOperand Multiply(IOperand rhs);

        IOperand Divide(IOperand rhs);

        IOperand Modulo(IOperand rhs);
    }

    public interface IComparisonOperations
    {
        IOperand EqualTo(IOperand rhs);

        IOperand NotEqualTo(IOperand rhs);

        IOperand LessThan(IOperand rhs);

        IOperand LessThanOrEqualTo(IOperand rhs);

        IOperand GreaterThan(IOperand rhs);

        IOperand GreaterThanOrEqualTo(IOperand rhs);
    }

    public interface ILogicalOperations
    {
        IOperand OR(IOperand rhs);

        IOperand AND(IOperand rhs);
    }

    public interface IOperator
    {
        /// <summary>
        /// Binary form; the single-operand overload below serves unary operators.
        /// </summary>
        IOperand Eval(IOperand lhs, IOperand rhs);

        IOperand Eval(IOperand lhs);
    }

    #endregion Interfaces
}
