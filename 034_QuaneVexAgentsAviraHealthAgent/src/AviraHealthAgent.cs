/*
 * Runs one health check per execute call: it builds a Result, reads three optional parameters as
 * thresholds, passes them to AviraAntiVirusFuncs.getAviraUpdateInfo and adds a summary value
 * holding the final state.
 */
using log4net;
using System;
using System.Linq;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using System.Net.NetworkInformation;
using QuaneVex.Agent.Generics;
using System.Net.Sockets;
namespace QuaneVex.Agents.AviraHealthAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("AviraHealthAgent", "45AEC9E6-14EF-4E74-89B3-DB559B8B70A2", true, Author = "Alex Example", CreateDate = "06.02.2014", Version = "1.0", Category = "Operating System")]
    public class AviraHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(AviraHealthAgent));

        private AviraAntiVirusFuncs funcs = new AviraAntiVirusFuncs();
        public AviraHealthAgent()
        {
        }

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            try
            {
                // Defaults are a 30-day licence warning, a 3-day pattern age and virus reporting
                // on. A present but unparsable parameter is not ignored, because TryParse writes 0
                // or false: updateDays "abc" fails any pattern older than 0.05 days, and
                // reportVirus "yes" turns the virus check off.
                int licenseDaysExpireAlert = 30;
                int updateDaysOld = 3;
                bool reportVirus = true;
                if (!isParameterEmpty("expireLicense"))
                {
                    int.TryParse(Parameter["expireLicense"], out licenseDaysExpireAlert);
                }
                if (!isParameterEmpty("updateDays"))
                {
                    int.TryParse(Parameter["updateDays"], out updateDaysOld);
                }
                if (!isParameterEmpty("reportVirus"))
                {
                    bool.TryParse(Parameter["reportVirus"], out reportVirus);
                }
                log4.Debug("entered daysLicenseExpiration: " + licenseDaysExpireAlert);
                result = funcs.getAviraUpdateInfo(licenseDaysExpireAlert, updateDaysOld,reportVirus, result);
            }
            catch (Exception e)
            {
                // An exception escaping the check replaces any message already built with a fixed
                // text.
                log4.Error("Avira Health, main", e );
                result.State = ResultState.CriticalState;
                result.addValue("unknownInitErr", new ResultValue(ResultState.CriticalState));  
                result.Message = "Could not read status from Avira AntiVir!";
            }
            // summary mirrors result.State as it stands after all the checks or after the error
            // above.
            ResultValue rvalSum = new ResultValue(result.State);

            result.addValue("summary", rvalSum);
            return result;
        }
    }
}
