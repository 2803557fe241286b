using System;
using System.Data.Common;

namespace QuaneVex.Agent.Common.Infratec
{
    /// <summary>
    /// Enum of different Infratec Categories
    /// </summary>
    public enum InfratecCategory
    {
        /// <summary>
        /// Category for Temperature Infratec objects
        /// </summary>
        TEMPERATURE,

        /// <summary>
        /// Category for Humidity Infratec objects
        /// </summary>
        HUMIDITY,

        /// <summary>
        /// Category for Digital Input Infratec objects
        /// </summary>
        DIGITAL_INPUT,

        /// <summary>
        /// Category for UPS Input Infratec objects
        /// </summary>
        UPS_INPUT,

        /// <summary>
        /// Category for Mains Monitoring Infratec objects
        /// </summary>
        MAINS_MONITORING,

        /// <summary>
        /// Category for the ala ARM Alert Input.
        /// It's like the digital input states with ON and OFF, but the graph is different
        /// it's red inside when ON
        /// </summary>
        ALERT_INPUT
    }
}
