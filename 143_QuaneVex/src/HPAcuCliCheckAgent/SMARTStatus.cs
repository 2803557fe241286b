/*
 * Three SMART states with explicit numeric values starting at one.
 */
using QuaneVex.DataTypes;

namespace HPAcuCliCheckAgent
{
    public enum SMARTStatus
    {
        /// <summary>
        /// default(SMARTStatus) is 0, which names no member.
        /// </summary>
        OTHER = 1,
        OK = 2,
        REPLACE_DRIVE = 3
    }
}
