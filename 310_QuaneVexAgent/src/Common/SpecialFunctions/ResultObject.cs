namespace QuaneVex.Agent.Common.SpecialFunctions
{
    /// <summary>A threshold expression split into key, comparison operator and value ("cpu >= 90").</summary>
    public class ResultObject
    {
        public string Key { get; set; } = string.Empty;
        public string CompOperator { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }

    /// <summary>An operand of the infix expression interfaces.</summary>
    public interface IOperand
    {
        object Value { get; }
    }
}
