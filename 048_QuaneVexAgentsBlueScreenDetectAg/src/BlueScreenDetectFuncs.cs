/*
 * Scans the Windows minidump folder, counts every dump file, and adds each one written within the
 * last given number of days as an error entry on the passed-in result. The number of recent dumps
 * is compared with the critical limit to set the result's state and a "blueSum" value. A readable
 * report is built alongside and stored as the result's message. The same result object that came
 * in is modified and returned, and failures are logged and marked as errors instead of being
 * thrown.
 */
using System;
using System.IO;
using log4net;
using QuaneVex.DataTypes.Agents;
using System.Text;

namespace QuaneVex.Agents.BlueScreenDetectAgent
{
    public class BlueScreenDetectFuncs
    {
        private static readonly log4net.ILog log4 = LogManager.GetLogger(typeof(BlueScreenDetectAgent));

        public Result getBlueScreenOverview(int days, int errorCount, Result result)
        {
            StringBuilder rText = new StringBuilder();
            rText.AppendLine("Bluescreen Detection Overview");
            rText.AppendLine("------------------------------------");
            try
            {
                //get windows dump dir
                string fDir = System.IO.Path.Combine(Environment.GetEnvironmentVariable("windir"), "minidump");

                int countDumps = 0;
                int countDay = 0;
                ResultValue rValue = null;
                DateTime dateValue = DateTime.MinValue;
                StringBuilder strValue = new StringBuilder();

                // A missing folder leaves every count at zero and no last date, which still gives
                // an Ok summary for any limit above zero.
                if (Directory.Exists(fDir))
                {
                    //get Directory info
                    DirectoryInfo dirInf = new DirectoryInfo(fDir);
                    //get relevant files
                    FileInfo[] files = dirInf.GetFiles();
                    countDumps = files.Length;
                    foreach (FileInfo fil in files)
                    {
                        //checking files in limited timespan
                        if (fil.LastWriteTime > DateTime.Now.AddDays(-days))
                        {
                            //add Error to result
                            ResultValue rFile = new ResultValue(ResultState.Error);
                            rFile.addValue("date", fil.LastWriteTime.ToString());
                            rFile.addValue("file", fil.FullName);
                            result.addValue("blueList", rFile);
                            strValue.AppendLine("----occured on " + fil.LastWriteTime.ToString());
                            strValue.AppendLine("----File       " + fil.FullName);
                            countDay++;
                        }
                        //single out youngest file
                        if (fil.LastWriteTime > dateValue)
                        {
                            dateValue = fil.LastWriteTime;
                        }
                    }
                }
                rText.AppendLine(countDumps.ToString() + " bluescreens found! (in total)");
                // Example: with errorCount = 2 and one recent dump, countDay is 1, so result.State
                // is left unchanged and blueSum is Ok. A limit of 0 or less always reports Error.
                if (countDay >= errorCount)
                {
                    result.State = ResultState.Error;
                    rValue = new ResultValue(ResultState.Error);
                }
                else
                {
                    rValue = new ResultValue(ResultState.Ok);
                }
                //save values

                rValue.addValue("count", countDumps);
                rValue.addValue("countDay", countDay);
                rValue.addValue("days", days);
                //save last error
                if (dateValue != DateTime.MinValue)
                {
                    rValue.addValue("lastBlue", dateValue.ToString());
                    rText.AppendLine("--Last bluescreen was at " +dateValue.ToString());
                }
                result.addValue("blueSum", rValue);
                //save single bluescreens
                if (strValue.ToString() != string.Empty)
                {
                    rText.AppendLine();
                    rText.AppendLine("Bluescreens detected in the last " + days.ToString() + "  days (Error!)");
                    rText.AppendLine(strValue.ToString());
                }
                else
                {
                    rText.AppendLine("No bluescreen occured in the last " + days.ToString() + "  days");
                    ResultValue rVal = new ResultValue(ResultState.Ok);
                    rVal.addValue("days", days);
                    result.addValue("noBlue", rVal);
                }
            }
            catch (Exception x)
            {
                log4.Error("BlueScreenDetectAgent execute" ,x);
                result.State = ResultState.Error;
                result.Message = "No Bluescreen detection made. Analysis failed!";
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
            }
            result.Message = rText.ToString();
            return result;
        }

    }
}
