namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model
{
    /// <summary>
    /// {"success": false} until set.
    /// </summary>
    public class BasicSuccessResponseModel
    {
        public bool Success { get; set; }
    }

    public class SuccessResponseModel<T>
    {
        public SuccessResponseModel(T success)
        {
            Success = success;
        }

        public T Success { get; }
    }

    public class DataResponseModel<TSuccess, TData> : SuccessResponseModel<TSuccess>
    {
        public DataResponseModel(TSuccess success, TData data) : base(success)
        {
            Data = data;
        }

        public TData Data { get; }
    }
}
