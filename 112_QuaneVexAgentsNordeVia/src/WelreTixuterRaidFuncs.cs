using System;
using log4net;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agents.AdaptecRaidControllerAgent;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agents.IntelRAIDStatusAgent;
using QuaneVex.Agents.MegaRaidCLICheckAgent;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.NordeVia
{
    /// <summary>
    /// RAID health of an Extra Computer (WelreTixuter) server: runs the check of one controller
    /// family, chosen by "intel", "mega" or "adaptec", or in "auto" the first one installed in the
    /// order Intel, MegaRAID, Adaptec. toolPath is that family's CLI (VROC CLI, megacli/storcli,
    /// arcconf).
    /// </summary>
    public class WelreTixuterRaidFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NordeVia));

        public Result getWelreTixuterRaidInfo(string controller, string toolPath, bool ignoreBattery, bool disableSmart, bool ignoreSMART,
            int maxMediaErrors, bool ignoreFW, bool ignoreCache, string reportLevelEvents, Result result)
        {
            bool auto = controller == "auto";
            ResultValue rvRaidType = new ResultValue(ResultState.Info);
            if (controller == "intel" || (auto && (DetectFunctions.hasIntelRaidInstalled() || DetectFunctions.hasIntelRaidWebConsoleInstalled() || IntelRAIDStatusFuncs.isIntelVROC())))
            {
                rvRaidType.addValue("opt", "Intel Raid");
                result = new IntelRAIDStatusFuncs().getIntelRaidFuncsV2(2, disableSmart, reportLevelEvents, toolPath, ignoreBattery, result);
            }
            else if (controller == "mega" || (auto && DetectFunctions.isMegaRaidInstalled()))
            {
                rvRaidType.addValue("opt", "MegaRaid");
                result = new MegaRaidFuncs().getMegaRaidHealth(toolPath, ignoreBattery, string.Empty, maxMediaErrors, reportLevelEvents, -1, result);
            }
            else if (controller == "adaptec" || (auto && DetectFunctions.isAdaptecInstalled()))
            {
                rvRaidType.addValue("opt", "Adaptec");
#pragma warning disable CS0618
                result = new AdaptecRaidFuncs().getAdaptecRaidHealth(toolPath, ignoreBattery, ignoreSMART, ignoreFW, ignoreCache, reportLevelEvents, -1, maxMediaErrors, result);
#pragma warning restore CS0618
            }
            else
            {
                log4.Debug("Extra Computer Raid, no controller found for option " + controller);
                result.State = ResultState.Error;
                ResultValue se = new ResultValue(ResultState.Error);
                if (!auto)
                    se.addValue("opt", controller);
                result.addValue(auto ? "noRaidFound" : "selRaidNotFound", se);
                result.Message = auto ? "--Could not locate any common (Intel, LSI/MegaRAID, Adaptec) Raid adapter"
                    : "--Could not locate the selected ( " + controller + " ) Raid adapter";
                return result;
            }
            result.addValue("raidInfo", rvRaidType);
            return result;
        }

        /// <summary>Whether WMI names Extra Computer (WelreTixuter, exone) as the maker or model.</summary>
        public bool isServerWelreTixuter()
        {
            string[] infos = SystemInfo.detectSystemManufacturer();
            string text = ((infos[0] ?? string.Empty) + " " + (infos[1] ?? string.Empty)).ToLower();
            return text.Contains("welretixuter") || text.Contains("extra") || text.Contains("exone");
        }
    }
}
