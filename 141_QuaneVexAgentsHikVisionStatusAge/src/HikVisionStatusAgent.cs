namespace QuaneVex.Agents.HikVisionStatusAgent
{
    using log4net;
    using QuaneVex.Agent.Generics;
    using QuaneVex.DataTypes.Agents;

    /// <summary>
    /// HIKVision recorder status through its ISAPI (HikVisionFuncs). Parameters are named as the
    /// funcs' arguments: ip, username, password, minFreeSpace (percent, -1 = off, the default),
    /// eventTimeAlertHours (default 24) and checkAllFull.
    /// </summary>
    public class HikVisionStatusAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HikVisionStatusAgent));
        private HikVisionFuncs funcs = new HikVisionFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            if (isAnyParameterEmpty("ip", "username", "password"))
            {
                result.State = ResultState.CONFIGURATIONERROR;
                return result;
            }
            int minFreeSpace = -1, eventTimeAlertHours = 24;
            bool checkAllFull = false;
            if (!isParameterEmpty("minFreeSpace")) int.TryParse(Parameter["minFreeSpace"], out minFreeSpace);
            if (!isParameterEmpty("eventTimeAlertHours")) int.TryParse(Parameter["eventTimeAlertHours"], out eventTimeAlertHours);
            if (!isParameterEmpty("checkAllFull")) bool.TryParse(Parameter["checkAllFull"], out checkAllFull);
            result = funcs.getHikVisionStatus(Parameter["ip"], Parameter["username"], Parameter["password"], minFreeSpace, eventTimeAlertHours, checkAllFull, result);
            log4.Debug("JSON: " + result.ToString());
            return result;
        }
    }
}
