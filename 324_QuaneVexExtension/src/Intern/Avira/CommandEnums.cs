namespace QuaneVex.Extension.Intern.Avira
{
    /// <summary>
    /// Enum which contains the different Commands of the IPC command/method interface.
    /// </summary>
    internal enum Commands
        {
            /* 
             *  method and numeric command assignment HAS TO BE EXACTLY THE SAME IN C#/MESSAGECONSUMERIPC AND C++/AVIIPCMESSAGEHANDLERIMPL
             */

            /// <summary>
            /// Id of method WriteString.
            /// </summary>
            WriteString,
            /// <summary>
            /// Id of method ReadString.
            /// </summary>
            ReadString,
            /// <summary>
            /// Id of method WriteStringToActiveConfig.
            /// </summary>
            WriteStringToActiveConfig,
            /// <summary>
            /// Id of method ReadStringFromActiveConfig.
            /// </summary>
            ReadStringFromActiveConfig,
            /// <summary>
            /// Id of method GetActiveConfig.
            /// </summary>
            GetActiveConfig,
            /// <summary>
            /// Id of method SetActiveConfig.
            /// </summary>
            SetActiveConfig,
            /// <summary>
            /// Id of method StartScan.
            /// </summary>
            StartScan
        }

    /// <summary>
    /// Parameter names of the WMI and IPC calls.
    /// </summary>
    internal enum Parameters
    {
        /// <summary>
        /// Member names are sent as parameter names, so renaming one changes what the call sends;
        /// the str prefix must stay.
        /// </summary>
        strSection,
        strKey,
        strValue,
        strDefaultValue,
        identifier,
        path,
        strCfgIdentifier,
        strProfile
    }
}
