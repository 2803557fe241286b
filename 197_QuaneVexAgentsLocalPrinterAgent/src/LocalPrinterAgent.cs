/*
 * Checks one printer named by the "printer" parameter and lists the machine's local printers so
 * one can be picked remotely. execute validates the parameter, hands the spooler lookup to the
 * shared LocalPrinterFuncs instance and then adds a summary value. getRemoteData turns the
 * enumerated printer names into key/value pairs.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;

namespace QuaneVex.Agents.LocalPrinterAgent
{
    [Agent("LocalPrinterAgent", "8B4ADEF7-2F57-4689-82FE-8E1F2F07C7C9", true, Author = "Jordan Miller", Version = "1.0", CreateDate = "20.08.2013", Category = "Network")]
    public class LocalPrinterAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(LocalPrinterAgent));
        private LocalPrinterFuncs funcs = new LocalPrinterFuncs();

        /// <summary>
        /// This function is being executed by the Agent.
        /// It returns a Result containing the state and the message.
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {
            //Init
            Result result = new Result("main", 100, this.Guid);

            //Only if arguments are given, let's check
            if (this.no_arguments())
            {
                // Without a printer name nothing is queried, and the result is returned as Invalid
                // without the summary value the other paths add.
                result.State = ResultState.Invalid;
                return result;
            }

            string printerName = string.Empty;
            try
            {
                // Reading the parameter sits inside the try so that a failed lookup is reported
                // like any other initialisation error.
                printerName = Parameter["printer"];
                result = funcs.getLocalPrinterStatus(printerName, result);
            }
            catch (Exception ex)
            {
                log4.Error("Local Printer , execute ", ex);
                result.Message = "An unknown error occured during the initialisation of our Local Printer check.";
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }
            // Added after both the success path and the catch, so summary mirrors whatever state
            // was left; e.g. a printer whose Status is 0x80 yields summary Critical.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        private bool no_arguments()
        {
            return this.isParameterEmpty("printer");
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData remotedata = new RemoteData();

            try
            {
                //get the names of all local printers
                string[] printerNames = funcs.getPrinterNames();

                funcs.getPrinterList();

                foreach (string element in printerNames)
                {
                    // Each name serves as both key and value.
                    remotedata.addValue(element, element);
                }

                // No printers is not an exception here: it is reported through setError while the
                // empty data object is still returned.
                if (printerNames.Length == 0)
                {
                    log4.Debug("No printers has been found on this machine");
                    remotedata.setError("No printers has been found on this machine");
                }
            }
            catch (Exception ex)
            {
                log4.Error("An unknown Error has occured" + ex.ToString());
                remotedata.setError("unknown Error");
            }
            return remotedata;
        }
    }
}
