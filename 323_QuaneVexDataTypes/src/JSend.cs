namespace QuaneVex.DataTypes
{
    /// <summary>
    /// A JSend "success" answer: {"status":"success","data":...}.
    /// </summary>
    public class JSend<T>
    {
        public JSend(T data)
        {
            this.data = data;
        }

        public string status { get; } = "success";
        public T data { get; }
    }
}
