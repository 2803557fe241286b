/*
 * Bundles the pieces of an Acronis check outcome: a message builder, an error flag, an
 * AcronisOverviewState and count measurements.
 */
using System;
using System.Text;

namespace QuaneVex.Agents.AcronisBackupAndRecoveryAgent
{
    public class AcronisResult
    {
        private StringBuilder acroMessage;
        public StringBuilder AcroMessage
        {
            get { return acroMessage; }
            set { acroMessage = value; }
        }
        private Boolean acroError;
        public Boolean AcroError
        {
            get { return acroError; }
            set { acroError = value; }
        }
        /// <summary>
        /// This field is never assigned in the class, so it defaults to Healthy, the zero member.
        /// </summary>
        private AcronisOverviewState overviewState;
        public AcronisOverviewState OverviewState
        {
            get { return overviewState; }
            set { overviewState = value; }
        }
        private QuaneVex.DataTypes.Agents.MeasurementValues mValues;
        public QuaneVex.DataTypes.Agents.MeasurementValues MValues
        {
            get { return mValues; }
            set { mValues = value; }
        }
    }
}
