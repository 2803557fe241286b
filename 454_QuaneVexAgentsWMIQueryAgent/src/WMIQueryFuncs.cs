/*
 * Performs the actual check for the WMI query agent: it validates the condition, runs the query,
 * and evaluates the condition once per returned row. getWMIQueryData works on the Result passed in
 * and only moves past each stage while its State is still Success, so an earlier error skips the
 * rest. For each row, the property value is substituted for the [v] token, and RPNParser turns the
 * expression into postfix form and evaluates it. Each evaluated row adds a Success or Error value.
 * A readable report is built up and written to Result.Message at the end whatever the outcome, and
 * when exactly one row came back, a numeric measurement is also recorded.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;
using System.Management;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.Agent.Common.SpecialFunctions;
using log4net;

namespace QuaneVex.Agents.WMIQueryAgent
{
    /// <summary>
    /// Functions including detailed execute for WMIqueryagent
    /// </summary>
    class WMIQueryFuncs
    {
        /// <summary>
        /// Logs under the agent type, so entries from this helper appear with the agent's logger.
        /// </summary>
        private static readonly log4net.ILog log4 = LogManager.GetLogger(typeof(WMIQueryAgent));

        /// <summary>
        /// queries the wmiNamespace with the queryString and the corresponding parameter (wmiParameter)
        /// and processes the result of the query which should at least constain one object and performs
        /// the corresponding wmiExpression on the parameter of the object
        /// </summary>
        /// 
        /// <param name="wmiMachineName">the machinename of the machine the query should be executed on</param>
        /// <param name="wmiNamespace">the namespace the query is executed in</param>
        /// <param name="wmiParameter">the property of the returned objects that is checked</param>
        /// <param name="wmiExpression">the expression in which the special token [v] is replaced with the query result e.g "[v]==1"</param>
        /// <param name="wmiQuery">query to be executed</param>
        /// <param name="successMsg">custom agent success message, empty if not configured</param>
        /// <param name="failMsg">custom agent error message, empty if not configured</param>
        /// <param name="result">result object to be filled</param>
        public Result getWMIQueryData(string wmiMachineName, string wmiNamespace, string wmiParameter, string wmiExpression, string wmiQuery, string successMsg, string failMsg, Result result)
        {
            // Collects the report lines; assigned to result.Message at the very end, including
            // after an unexpected exception.
            StringBuilder resultMsg = new StringBuilder();
            try
            {   
                //check if query results are passing success condition
                resultMsg.AppendLine("WMI Query Overview");
                resultMsg.AppendLine("---------------------------");

                //check if WMI Expression is valid
                if (!wmiExpression.Contains("[v]"))
                {
                    //not valid condition
                    ResultValue noExprVal = new ResultValue(ResultState.Error);
                    // Without the [v] token no row value could be substituted, so the check is
                    // rejected before any query runs; the Error state set here makes the Success
                    // test below skip all later stages.
                    result.addValue("noExprVal", noExprVal);
                    resultMsg.AppendLine("--Error: Token [v] for parameter could not be found!");
                    result.State = ResultState.Error;
                }


                //subfuncs results are valid here

                if (result.State == ResultState.Success)
                {
                    // rowCounter numbers rows from 1 in the report; failed records whether any row
                    // broke the condition, which decides the fallback measurement.
                    int rowCounter = 0;
                    bool failed = false;
                    ConnectionOptions options = new ConnectionOptions();
                    options.Impersonation = ImpersonationLevel.Impersonate;
                    RPNParser parser = new RPNParser();
                    // Becomes true only when exactly one row is returned; only then is a
                    // measurement recorded.
                    bool isSimpleQuery = false;
                    ArrayList finalQuery = new ArrayList();
                    result.MeasurementValues = new DataTypes.Agents.MeasurementValues(DataTypes.Enums.MeasurementUnit.Numeral);

                    // Strips a "root\" prefix, e.g. "root\cimv2" becomes "cimv2", so both
                    // spellings of the namespace parameter reach the WMI wrapper as the same
                    // value.
                    if (wmiNamespace.Contains("root\\"))
                        wmiNamespace = wmiNamespace.Replace("root\\","");

                    QuaneVex.Agent.Common.WMI.WMI WMIquery = new QuaneVex.Agent.Common.WMI.WMI(wmiMachineName, wmiNamespace);
                    ManagementObjectCollection instances = null;
                    try
                    {
                        // An empty collection is treated as a failed check rather than a pass.
                        instances =  WMIquery.query(wmiQuery);
                        
                        //if no lines are returned the agent has failed
                        if (instances.Count == 0)
                        {
                            ResultValue noVal = new ResultValue(ResultState.Error);
                            result.addValue("noVal", noVal);
                            resultMsg.AppendLine("--Error: Query returned no results.");
                            result.State = ResultState.Error;
                        }
                    }
                    catch (Exception ex)
                    {
                        ResultValue queryExVal = new ResultValue(ResultState.Error);
                        queryExVal.addValue("wrongQuery", wmiQuery);
                        // The exception message is matched against fixed text fragments, each in
                        // two spellings, to file the failure as a bad class, bad query syntax or
                        // bad namespace; any other message is stored verbatim under msg.
                        if (ex.Message.Contains("ltige Klasse") || ex.Message.Contains("Invalid class"))
                        {
                            log4.Debug("Entered WMI Query (table) not valid: " + wmiQuery, ex);
                            queryExVal.addValue("tableErr", 1);
                            resultMsg.AppendLine("--Error: The entered table in query is not valid: '" + wmiQuery + "'");
                            
                        }
                        else  if (ex.Message.Contains("Die Anfrage ist ung") || ex.Message.Contains("Invalid Query"))
                        {
                            log4.Debug("Entered WMI Query (parameter or syntax) not valid: " + wmiQuery,ex);
                            queryExVal.addValue("paramErr", 1);
                            resultMsg.AppendLine("--Error: The entered parameter or syntax is not valid: '" + wmiQuery + "'");
                        }
                        else if (ex.Message.Contains("Der Parameter ist ung") || ex.Message.Contains("Invalid Parameter"))
                        {
                            queryExVal.addValue("naspErr", 1);
                            log4.Debug("Entered WMI Query (namespace) not valid: " + wmiQuery,ex);
                            resultMsg.AppendLine("--Error: The entered namespace is not valid: '" + wmiQuery + "'");
                        }
                        else
                        {
                            queryExVal.addValue("msg", ex.Message);
                            resultMsg.AppendLine("--Error: The entered query is not valid: '" + wmiQuery + "'");
                            log4.Debug("(EE)Entered WMI Query not valid: " + wmiQuery,ex);
                        }
                        // Every query error is reported through a single queryExVal entry and sets
                        // Error, which skips row evaluation.
                        result.addValue("queryExVal", queryExVal);
                        result.State = ResultState.Error;
                    }
                    if (result.State == ResultState.Success)
                    {
                        resultMsg.AppendLine("--Info: Query: '" + wmiQuery + "'");
                        // The condition is shown with the property name in place of [v], e.g.
                        // "[v]>0" with property FreeSpace prints "FreeSpace>0".
                        resultMsg.AppendLine("------- Condition: '" + wmiExpression.Replace("[v]", wmiParameter) + "' .");
                        //check if there is only one row returned
                        if (instances.Count == 1)
                            isSimpleQuery = true;

                        //go through every wmiObject (result row)
                        foreach (ManagementObject wmiObj in instances)
                        {
                            // Counting before the null check means skipped rows still use up a
                            // number, so row numbers follow the query's row order.
                            rowCounter++;
                            //check if parameter is existing
                            try
                            {
                                // Rows where the property is null are skipped; an exception on
                                // access means the property does not exist, which ends the loop
                                // with Error.
                                if (wmiObj[wmiParameter] == null)
                                    continue;
                            }
                            catch (Exception)
                            {
                                ResultValue noParamVal = new ResultValue(ResultState.Error);
                                resultMsg.AppendLine("--Error: Parameter '" + wmiParameter + "' not found");
                                noParamVal.addValue("param", wmiParameter);
                                result.addValue("noParamVal", noParamVal);
                                result.State = ResultState.Error;
                                break;
                            }
                            //wmi query returned a valid object at [rowCounter] matching the expression
                            string value = wmiObj[wmiParameter].ToString();
                            // The formatted value replaces every [v] in the condition, e.g. a
                            // value of 5 turns "[v]>3" into "5>3".
                            value = parser.formatNumeric(value);
                            //make boolean expression: replace wmiparameter with found result
                            string currentQuery = wmiExpression.Replace("[v]", value);

                            //parse boolean expression
                            ArrayList postfixQuery = null;
                            try 
                            {
                                // Parsed with Int64 as the operand type; a FormatException means
                                // the condition itself is malformed, so the loop stops with an
                                // Error naming the condition.
                                postfixQuery = parser.GetPostFixNotation(currentQuery, System.Type.GetType("System.Int64"), false);
                            }
                            catch (FormatException)
                            {
                                ResultValue invalRegexVal = new ResultValue(ResultState.Error);
                                resultMsg.AppendLine("--Error: Condition not valid: '" + wmiExpression.Replace("[v]", wmiParameter) + "'.");
                                invalRegexVal.addValue("expr", wmiExpression.Replace("[v]", wmiParameter));
                                result.addValue("invalRegexVal", invalRegexVal);
                                result.State = ResultState.Error;
                                break;
                            }
                            //set the last postfix query to be the valid one
                            if (isSimpleQuery)
                                finalQuery = postfixQuery;

                            ResultValue resVal;
                            //calculate the result of the exprssion
                            if (!(Boolean.Parse(parser.EvaluateRPN(postfixQuery, System.Type.GetType("System.Int64"), null).ToString())))
                            {
                                // One failing row sets the whole result to Error, and later
                                // passing rows do not reset it.
                                result.State = ResultState.Error;
                                failed = true;
                                resultMsg.AppendLine(string.Format("--Error: Failed on Row {0} with Value {1},",rowCounter,value));
                                
                                //result values
                                resVal = new ResultValue(ResultState.Error);
                                // The configured failure text is attached to the row's value and
                                // repeated in the report only when it is non-empty.
                                if (!String.IsNullOrEmpty(failMsg))
                                {
                                    resVal.addValue("msg", failMsg);
                                    resultMsg.AppendLine("------" + failMsg);
                                }
                            }
                            else
                            {
                                resultMsg.AppendLine(string.Format("--OK: Success on Row {0} with Value {1},", rowCounter, value));
                                //result values
                                resVal = new ResultValue(ResultState.Success);
                                if (!String.IsNullOrEmpty(successMsg))
                                {
                                    resVal.addValue("msg", successMsg);
                                    resultMsg.AppendLine("------" + successMsg);
                                }
                            }
                            // Every evaluated row, passing or failing, adds a resVal entry with
                            // its row number and value.
                            resVal.addValue("rowCount", rowCounter);
                            resVal.addValue("value", value);
                            result.addValue("resVal", resVal);
                           
                        }

                        //set Measurement 
                        if (isSimpleQuery)
                        {
                            double resValue=0;
                            // If the first postfix token parses as a number, that number becomes
                            // the measurement, e.g. a first token "5" stores 5.0; otherwise 1 is
                            // stored for a pass and 0 for a fail.
                            if (!double.TryParse(finalQuery[0].ToString(), out resValue))
                            {
                                if (!failed)
                                {
                                    resValue = 1;
                                }
                                else
                                {
                                    resValue = 0;
                                }
                            }

                            // Stored under the property name, so the measurement is labelled by
                            // the checked WMI property.
                            result.MeasurementValues.setValue(wmiParameter, resValue);    
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception not handled above, including one from Boolean.Parse or the row
                // loop, lands here and marks the result Error with an unknownError value.
                log4.Error("unknown Exception",ex);
                resultMsg.AppendLine("An error has occured while getting WMI information.");
                result.State = ResultState.Error;
                result.addValue("unknownError", new ResultValue(ResultState.Error));
            }
            // The report is written on every path, so Message shows how far the check got before
            // it passed or failed.
            result.Message = resultMsg.ToString();
            return result;
        }
		 

    }
}
