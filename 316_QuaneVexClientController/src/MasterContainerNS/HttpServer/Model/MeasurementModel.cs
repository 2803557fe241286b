/*
 * Request body carrying one measurement string.
 */
namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model
{
    public class MeasurementModel
    {
        public string Data { get; set; }
    }
}
