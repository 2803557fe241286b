/*
 * Turns two SunnyPortal JSON objects, the current values and the plant overview, into one flat
 * snapshot of readings, flags and health counts. The second constructor reads each key from the
 * values object. For PV, FeedIn, GridConsumption and DirectConsumption it falls back to the
 * overview object when the value is missing or renders as an empty string. It parses each number
 * and rounds it to 3, 2 or 1 decimals, depending on the field. It sets HasBat or HasWeather when
 * related fields are present, and ErrorDetected when the timestamp or PV reading is unusable. The
 * parameterless constructor and the plain properties let callers build or adjust a snapshot by
 * hand.
 */
using System;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.SunnyPortalAgent
{
    /// <summary>
    /// Holds all necessary information that will be gathered from SunnyPortal
    /// </summary>
    public class SunnyPortalInfo
    {
        /// <summary>
        /// Readings are stored already rounded by the constructor; a field whose source text was
        /// empty keeps 0.
        /// </summary>
        private double pv, feedIn, gridCons, directCons, selfCons, selfSup, totalCons, consQuote, selfConsQuote,
            autarkyQuote, batteryIn, batteryOut, batteryCharge, batteryHealth;

        private double modTemp, envTemp, windSpeed, insolation;

        /// <summary>
        /// Stays at MinValue unless the values object carried a non-empty Timestamp.DateTime.
        /// </summary>
        private DateTime timeStamp = DateTime.MinValue;

        private bool hasBat, hasWeather, hasErrorUseOld;
        /// <summary>
        /// Each count stays -1 until OperationHealth is parsed, so -1 means not read rather than
        /// zero devices.
        /// </summary>
        private int operHealth_OK = -1, operHealth_WARNING = -1, operHealth_ERROR = -1, operHealth_UNKNOWN = -1;

        /// <summary>
        /// Holds only the text before the first period of the first error message, or stays empty.
        /// </summary>
        private string lastKnownError = string.Empty;

        /// <summary>
        /// Leaves every reading at 0, TimeStamp at MinValue, all flags false and the health counts
        /// at -1.
        /// </summary>
        public SunnyPortalInfo()
        {
        }

        public SunnyPortalInfo(JObject rawDataValues, JObject rawDataPlantOverview)
        {
            // If the lookup throws, timeString stays empty, so the check further down sets the
            // error flag again and leaves TimeStamp unset.
            var timeString = string.Empty;
            //the DateTime sometimes seems not to be set, so a missing value marks the data as erroneous
            try
            {
                timeString = rawDataValues["Timestamp"]["DateTime"].ToString();
            }
            catch (Exception)
            {
                hasErrorUseOld = true;
            }

            var tmpPv = string.Empty;
            //if the PV-data is not available, we check in the PlantOverviewCurrent.PV
            try
            {
                // A missing key makes the indexer return null, and calling ToString on it throws;
                // the catch then reads the overview object instead. If the overview also lacks the
                // key, that second exception leaves the constructor.
                tmpPv = rawDataValues["PV"].ToString();
                if (string.IsNullOrEmpty(tmpPv))
                    tmpPv = rawDataPlantOverview["PV"].ToString();
            }
            catch (Exception)
            {
                tmpPv = rawDataPlantOverview["PV"].ToString();
            }

            var tmpFeedIn = string.Empty;
            //if the FeedIn-data is not available, we check in the PlantOverviewCurrent.FeedIn
            try
            {
                tmpFeedIn = rawDataValues["FeedIn"].ToString();
                if (string.IsNullOrEmpty(tmpFeedIn))
                    tmpFeedIn = rawDataPlantOverview["FeedIn"].ToString();
            }
            catch (Exception)
            {
                tmpFeedIn = rawDataPlantOverview["FeedIn"].ToString();
            }

            var tmpGridCons = string.Empty;
            //if the GridCons-data is not available, we check in the PlantOverviewCurrent.GridCons
            try
            {
                tmpGridCons = rawDataValues["GridConsumption"].ToString();
                if (string.IsNullOrEmpty(tmpGridCons))
                    tmpGridCons = rawDataPlantOverview["GridConsumption"].ToString();
            }
            catch (Exception)
            {
                tmpGridCons = rawDataPlantOverview["GridConsumption"].ToString();
            }

            var tmpDirectCons = string.Empty;
            //if the DirectCons-data is not available, we check in the PlantOverviewCurrent.DirectCons
            try
            {
                tmpDirectCons = rawDataValues["DirectConsumption"].ToString();
                if (string.IsNullOrEmpty(tmpDirectCons))
                    tmpDirectCons = rawDataPlantOverview["DirectConsumption"].ToString();
            }
            catch (Exception)
            {
                tmpDirectCons = rawDataPlantOverview["DirectConsumption"].ToString();
            }

            // These lookups are not guarded: a key absent from the values object throws out of the
            // constructor, while a present but empty token just yields an empty string that is
            // skipped below.
            var tmpSelfCons = rawDataValues["SelfConsumption"].ToString();
            var tmpSelfSup = rawDataValues["SelfSupply"].ToString();
            var tmpTotalCons = rawDataValues["TotalConsumption"].ToString();
            var tmpConsQuote = rawDataValues["DirectConsumptionQuote"].ToString();
            var tmpSelfConsQuote = rawDataValues["SelfConsumptionQuote"].ToString();
            var tmpAutarkyQuote = rawDataValues["AutarkyQuote"].ToString();
            var tmpBatteryIn = rawDataValues["BatteryIn"].ToString();
            var tmpBatteryOut = rawDataValues["BatteryOut"].ToString();
            var tmpBatteryCharge = rawDataValues["BatteryChargeStatus"].ToString();
            var tmpBatteryHealth = rawDataValues["BatteryStateOfHealth"].ToString();

            var tmpModTemp = rawDataValues["ModuleTemperature"].ToString();
            var tmpEnvTemp = rawDataValues["EnvironmentTemperature"].ToString();
            var tmpWindSpeed = rawDataValues["WindSpeed"].ToString();
            var tmpInsolLocal = rawDataValues["Insolation"].ToString();

            // DateTime.Parse is not guarded here, so an unparsable timestamp string throws out of
            // the constructor.
            if (!string.IsNullOrEmpty(timeString))
                TimeStamp = DateTime.Parse(timeString);
            else
            {
                hasErrorUseOld = true;
            }

            try
            {
                if (!string.IsNullOrEmpty(tmpPv))
                    Pv = Math.Round(Convert.ToDouble(tmpPv), 3);
            }
            catch (Exception)
            {
                hasErrorUseOld = true;
            }

            // Unlike Pv, these conversions are unguarded, so malformed text here throws out of the
            // constructor.
            if (!string.IsNullOrEmpty(tmpFeedIn))
                FeedIn = Math.Round(Convert.ToDouble(tmpFeedIn), 3);
            if (!string.IsNullOrEmpty(tmpGridCons))
                GridCons = Math.Round(Convert.ToDouble(tmpGridCons), 3);
            if (!string.IsNullOrEmpty(tmpDirectCons))
                DirectCons = Math.Round(Convert.ToDouble(tmpDirectCons), 3);
            if (!string.IsNullOrEmpty(tmpSelfCons))
                SelfCons = Math.Round(Convert.ToDouble(tmpSelfCons), 3);
            if (!string.IsNullOrEmpty(tmpSelfSup))
                SelfSup = Math.Round(Convert.ToDouble(tmpSelfSup), 3);
            if (!string.IsNullOrEmpty(tmpTotalCons))
                TotalCons = Math.Round(Convert.ToDouble(tmpTotalCons), 3);
            // A failed parse of the three quotes is swallowed and leaves the quote at 0, without
            // setting the error flag.
            try
            {
                if (!string.IsNullOrEmpty(tmpConsQuote))
                    ConsQuote = Math.Round(Convert.ToDouble(tmpConsQuote), 3);
            }
            catch (Exception)
            {
            }

            try
            {
                if (!string.IsNullOrEmpty(tmpSelfConsQuote))
                    SelfConsQuote = Math.Round(Convert.ToDouble(tmpSelfConsQuote), 2);
            }
            catch (Exception)
            {
            }

            try
            {
                if (!string.IsNullOrEmpty(tmpAutarkyQuote))
                    AutarkyQuote = Math.Round(Convert.ToDouble(tmpAutarkyQuote), 2);
            }
            catch (Exception)
            {
            }

            // Any one non-empty battery field is enough to mark the plant as having a battery.
            if (!string.IsNullOrEmpty(tmpBatteryIn))
            {
                BatteryIn = Math.Round(Convert.ToDouble(tmpBatteryIn), 3);
                hasBat = true;
            }

            if (!string.IsNullOrEmpty(tmpBatteryOut))
            {
                BatteryOut = Math.Round(Convert.ToDouble(tmpBatteryOut), 3);
                hasBat = true;
            }

            if (!string.IsNullOrEmpty(tmpBatteryCharge))
            {
                BatteryCharge = Math.Round(Convert.ToDouble(tmpBatteryCharge), 3);
                hasBat = true;
            }

            //extra treatment for operationhealth, because it contains multiple fields
            try
            {
                // If the key is absent, the cast yields null and the counts stay -1. A non-object
                // token makes the cast throw, which the catch absorbs. The counts are assigned in
                // order, so a failure on Warning keeps the parsed Ok value and leaves the rest at
                // -1.
                var operationHealth = (JObject) rawDataPlantOverview["OperationHealth"];
                if (operationHealth != null)
                {
                    OperHealth_OK = int.Parse(operationHealth["Ok"].ToString());
                    OperHealth_WARNING = int.Parse(operationHealth["Warning"].ToString());
                    OperHealth_ERROR = int.Parse(operationHealth["Error"].ToString());
                    OperHealth_UNKNOWN = int.Parse(operationHealth["Unknown"].ToString());
                }
            }
            catch (Exception)
            {
                //do nothing here
            }

            try
            {
                // On a parse failure HasBat is not set by this field, and BatteryHealth gets the
                // fixed value -9000 instead of the 0 that an empty field keeps.
                if (!string.IsNullOrEmpty(tmpBatteryHealth))
                {
                    BatteryHealth = Math.Round(Convert.ToDouble(tmpBatteryHealth), 2);
                    hasBat = true;
                }
            }
            catch (Exception)
            {
                BatteryHealth = -9000;
            }

            // Weather readings keep one decimal. As with the battery, any single non-empty field
            // sets HasWeather.
            if (!string.IsNullOrEmpty(tmpModTemp))
            {
                hasWeather = true;
                ModTemp = Math.Round(Convert.ToDouble(tmpModTemp), 1);
            }

            if (!string.IsNullOrEmpty(tmpEnvTemp))
            {
                hasWeather = true;
                EnvTemp = Math.Round(Convert.ToDouble(tmpEnvTemp), 1);
            }

            if (!string.IsNullOrEmpty(tmpWindSpeed))
            {
                hasWeather = true;
                WindSpeed = Math.Round(Convert.ToDouble(tmpWindSpeed), 1);
            }

            if (!string.IsNullOrEmpty(tmpInsolLocal))
            {
                hasWeather = true;
                Insolation = Math.Round(Convert.ToDouble(tmpInsolLocal), 1);
            }

            try
            {
                // Only the first array element is read, and it is cut at its first period. For
                // example, "Inverter offline. Retry later" gives "Inverter offline". Text without
                // a period makes IndexOf return -1, so Substring throws and LastKnownError stays
                // empty. An empty or absent array also ends in the catch.
                var errorMessages = ((JArray) rawDataValues["ErrorMessages"])[0].ToString();
                if (!string.IsNullOrEmpty(errorMessages))
                    LastKnownError = errorMessages.Substring(0, errorMessages.IndexOf("."));
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Writes one "name: value" line per reading plus the timestamp, formatted with the current
        /// culture. It leaves out the flags, health counts and last error.
        /// </summary>
        public override string ToString()
        {
            var b = new System.Text.StringBuilder();
            b.AppendLine("pv: " + Pv);
            b.AppendLine("feedIn: " + FeedIn);
            b.AppendLine("gridCons: " + GridCons);
            b.AppendLine("directCons: " + DirectCons);
            b.AppendLine("selfCons: " + SelfCons);
            b.AppendLine("selfSupply: " + SelfSup);
            b.AppendLine("totalCons: " + TotalCons);
            b.AppendLine("consQuote: " + ConsQuote);
            b.AppendLine("selfConsQuote: " + SelfConsQuote);
            b.AppendLine("autarkyQuote: " + AutarkyQuote);
            b.AppendLine("battIn: " + BatteryIn);
            b.AppendLine("battOut: " + BatteryOut);
            b.AppendLine("battChr: " + BatteryCharge);
            b.AppendLine("batHeal: " + BatteryHealth);
            b.AppendLine("modTemp: " + ModTemp);
            b.AppendLine("envTemp: " + EnvTemp);
            b.AppendLine("wind: " + WindSpeed);
            b.AppendLine("insol: " + Insolation);
            b.AppendLine("time: " + TimeStamp);
            return b.ToString();
        }

        #region getters and setters

        public double Pv
        {
            get { return pv; }
            set { pv = value; }
        }

        public double FeedIn
        {
            get { return feedIn; }
            set { feedIn = value; }
        }

        public double GridCons
        {
            get { return gridCons; }
            set { gridCons = value; }
        }

        public double DirectCons
        {
            get { return directCons; }
            set { directCons = value; }
        }

        public double SelfCons
        {
            get { return selfCons; }
            set { selfCons = value; }
        }

        public double SelfSup
        {
            get { return selfSup; }
            set { selfSup = value; }
        }

        public double TotalCons
        {
            get { return totalCons; }
            set { totalCons = value; }
        }

        public double ConsQuote
        {
            get { return consQuote; }
            set { consQuote = value; }
        }

        public double SelfConsQuote
        {
            get { return selfConsQuote; }
            set { selfConsQuote = value; }
        }

        public double AutarkyQuote
        {
            get { return autarkyQuote; }
            set { autarkyQuote = value; }
        }

        public double BatteryIn
        {
            get { return batteryIn; }
            set { batteryIn = value; }
        }

        public double BatteryOut
        {
            get { return batteryOut; }
            set { batteryOut = value; }
        }

        public double BatteryCharge
        {
            get { return batteryCharge; }
            set { batteryCharge = value; }
        }

        /// <summary>
        /// Besides a rounded reading or 0, this can hold -9000 when the constructor could not parse
        /// the source text.
        /// </summary>
        public double BatteryHealth
        {
            get { return batteryHealth; }
            set { batteryHealth = value; }
        }

        public double ModTemp
        {
            get { return modTemp; }
            set { modTemp = value; }
        }

        public double EnvTemp
        {
            get { return envTemp; }
            set { envTemp = value; }
        }

        public double WindSpeed
        {
            get { return windSpeed; }
            set { windSpeed = value; }
        }

        public double Insolation
        {
            get { return insolation; }
            set { insolation = value; }
        }

        public DateTime TimeStamp
        {
            get { return timeStamp; }
            set { timeStamp = value; }
        }

        /// <summary>
        /// Set by the constructor when any of BatteryIn, BatteryOut, BatteryChargeStatus or a
        /// parsable BatteryStateOfHealth is non-empty.
        /// </summary>
        public bool HasBat
        {
            get { return hasBat; }
            set { hasBat = value; }
        }

        /// <summary>
        /// Set by the constructor when any of the four weather fields is non-empty.
        /// </summary>
        public bool HasWeather
        {
            get { return hasWeather; }
            set { hasWeather = value; }
        }

        /// <summary>
        /// Exposes the internal flag that is raised for a missing or empty timestamp or an
        /// unparsable PV value; other parse failures do not raise it.
        /// </summary>
        public bool ErrorDetected
        {
            get { return hasErrorUseOld; }
            set { hasErrorUseOld = value; }
        }

        /// <summary>
        /// The four OperationHealth counts keep -1 when the overview carried no usable
        /// OperationHealth object.
        /// </summary>
        public int OperHealth_OK
        {
            get { return operHealth_OK; }
            set { operHealth_OK = value; }
        }

        public int OperHealth_WARNING
        {
            get { return operHealth_WARNING; }
            set { operHealth_WARNING = value; }
        }

        public int OperHealth_ERROR
        {
            get { return operHealth_ERROR; }
            set { operHealth_ERROR = value; }
        }

        public int OperHealth_UNKNOWN
        {
            get { return operHealth_UNKNOWN; }
            set { operHealth_UNKNOWN = value; }
        }

        public string LastKnownError
        {
            get { return lastKnownError; }
            set { lastKnownError = value; }
        }

        #endregion
    }
}
