/*
 * Runs one Modbus TCP check: the agent reads its connection, operation, address range and
 * conversion settings from its parameters, then hands them to GenericModbusFuncs. That helper
 * validates the inputs, connects, reads coils, discrete inputs, holding registers or input
 * registers, and builds an address-to-value map. It substitutes those values into each bracketed
 * condition, such as '[101] > 200', evaluates the result with RpnParser, and records per-condition
 * and summary states on the Result. It also keeps a JSON list of ModbusItem entries in a shared
 * file under the common application data folder. The JSON file is created on each check, and
 * AddOrUpdateValueChatT can add to it.
 */
using log4net;
using log4net.Layout;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.RpnParser;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using EasyModbus;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.GenericModbusAgent
{
    /// <summary>
    /// Agent entry point: execute collects and parses parameters, and all Modbus work is delegated
    /// to the funcs helper. Any exception the helper lets escape becomes a Critical result here.
    /// </summary>
    [QuaneVex.DataTypes.Agents.Agent("GenericModbusAgent", "085BF37B-422B-4587-B3F0-E63DB9F07354", true, Author = "Jane Example", Version = "6.0.0.0", CreateDate ="01.08.2022", Category="Network")]
    public class GenericModbusAgent : GenericAgent
    {
        /// <summary>
        /// One helper per agent instance; it holds no per-check state apart from the fixed file
        /// path.
        /// </summary>
        private GenericModbusFuncs funcs = new GenericModbusFuncs();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(GenericModbusAgent));
        /// <summary>
        /// Returns Unknown without touching the network when a required parameter is missing.
        /// Otherwise it returns the Result filled by getGenericModbusResult, plus a final "summary"
        /// value mirroring the overall state.
        /// </summary>
        public override Result execute()
        {
            // This object is passed into the helper and returned by it, so every value added
            // during the check lands on this same Result.
            Result mainResult = new Result("main", 100, this.Guid);

            if (no_arguments())
            {
                mainResult.State = ResultState.Unknown;
                return mainResult;
            }

            //get params
            string ipStr = Parameter["ip"];
            // The required numeric parameters are parsed outside any try, so a non-numeric port,
            // startAddress or numberOfValues throws out of execute instead of producing a Critical
            // result.
            int port = int.Parse(Parameter["port"]);
            // Defaults to unit 1 when the optional unitIdentifier parameter is empty.
            int unitIdentifier = 1;

            if (!isParameterEmpty("unitIdentifier"))
            {
                unitIdentifier = int.Parse(Parameter["unitIdentifier"]);
            }

            string selectedOP = Parameter["selectedOP"];
            int startAddress = int.Parse(Parameter["startAddress"]);
            int numberOfValues = int.Parse(Parameter["numberOfValues"]);
            string convertMethod = String.Empty;
            string bitshift = String.Empty;
            string dataType = String.Empty;
            int registerIntervall = 0;
            // Reads the optional conversion settings in order. If one read or parse throws, the
            // ones after it keep their empty or zero defaults while earlier ones keep their read
            // values. For example, a missing bitshift leaves bitshift and dataType empty but
            // convertMethod set.
            try
            {
                convertMethod = Parameter["convertMethod"];
                bitshift = Parameter["bitshift"];
                dataType = Parameter["dataType"];
                registerIntervall = int.Parse(Parameter["registerinterval"]);
                int wordsToConvert = int.Parse(Parameter["wordsToConvert"]);
            }
            catch(Exception e) { }
            string rpnListRAW = Parameter["rpnList"];

            // Catches failures the helper does not handle itself, such as a malformed JSON file
            // from initializeIni or a parse error in the remote list.
            try
            {
                mainResult = funcs.getGenericModbusResult(ipStr, port, unitIdentifier, selectedOP, startAddress, numberOfValues, rpnListRAW, convertMethod, bitshift, dataType, registerIntervall, mainResult);
            }
            catch (Exception e)
            {
                log4.Debug("GenericModbus - inititialisation failed", e);
                mainResult.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                mainResult.State = ResultState.Critical;
                mainResult.Message = "--Error: An unknown error has occured during the initialisation of our Generic Modbus check!";
            }

            //summary
            mainResult.addValue("summary", new ResultValue(mainResult.State));

            return mainResult;
        }

        /// <summary>
        /// True when any of the six required parameters is empty. The conversion parameters and
        /// unitIdentifier are optional and are not checked here.
        /// </summary>
        private bool no_arguments()
        {
            return
                isParameterEmpty("ip") ||
                isParameterEmpty("port") ||
                isParameterEmpty("selectedOP") ||
                isParameterEmpty("startAddress") ||
                isParameterEmpty("numberOfValues") ||
                isParameterEmpty("rpnList");
        }
    }

    /// <summary>
    /// Does the actual check in two phases. Validation and connection come first. Reading and
    /// evaluation run only if the Result state is still Ok after phase one.
    /// </summary>
    public class GenericModbusFuncs
    {
        /// <summary>
        /// Although the extension is .xml, both initializeIni and AddOrUpdateValueChatT read and
        /// write this file as a JSON array.
        /// </summary>
        private string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuaneVex3\modBus.xml");
        /// <summary>
        /// Uses the agent's logger type, so messages from this helper appear under the agent's
        /// logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(GenericModbusAgent));

        /// <summary>
        /// Each failure adds its own named value ("missingTag", "invalidOP", "connErr", "notFound",
        /// and so on) and sets the state to Critical. Later phases test that state, so an early
        /// failure skips the reading and evaluation entirely.
        /// </summary>
        public Result getGenericModbusResult(string ip, int port, int unitIdentifier, string selectedOP, int startAddress, int numberOfValues, string rpnListRAW, string convertMethod, string bitshift, string dataType, int registerIntervall, Result result)
        {
            StringBuilder detailMessage = new StringBuilder();
            detailMessage.AppendLine("Generic Modbus Overview");
            detailMessage.AppendLine("-----------------------------------------------");

            //Initialize .ini file
            initializeIni();

            //parse rpn list
            List<string> rpnList = OCCRemoteListParser.parseRemoteList(rpnListRAW);

            // A single client is used for both connecting and reading. It is disconnected only at
            // the end of a run that completes without an exception.
            ModbusClient modbus = new ModbusClient();
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Boolean);

            try
            {
                //checks if user has entered correct rpn body
                if (!rpnListRAW.Contains("[") && !rpnListRAW.Contains("]"))
                {
                    // Reached only when the raw list contains neither '[' nor ']'. A list with
                    // just one of the two passes this check.
                    detailMessage.AppendLine("--ERROR: Missing [] tags for addresses. Please make comparisms like this '[101] > 200', where 101 is the modbus address!");
                    result.State = ResultState.Critical;
                    result.addValue("missingTag",new ResultValue(ResultState.Critical));
                }

                //checks if the selected operation exists
                if (selectedOP != "ReadCoils" && selectedOP != "ReadHoldingRegisters" && selectedOP != "ReadInputRegisters" && selectedOP != "ReadDiscreteInputs")
                {
                    // The operation names must match exactly, including case. All three checks run
                    // one after another, so several errors can be recorded in one call.
                    result.State = ResultState.Critical;
                    detailMessage.AppendLine("--ERROR: An invalid operation was selected! Please enter a correct operating like 'Read Coils'!");
                    result.addValue("invalidOP", new ResultValue(ResultState.Critical));
                }

                // Up to 20 expressions are accepted, so 20 passes and 21 is rejected.
                if (rpnList.Count > 20)
                {
                    result.State = ResultState.Critical;
                    detailMessage.AppendLine("--ERROR: You can only compare / valide a maximum list of 20 expressions! Please limit your selection to maximum 20 validations!");
                    result.addValue("maxRPN", new ResultValue(ResultState.Critical));
                }

                // Connects only when no check above has set Critical.
                if(result.State == ResultState.Ok)
                {
                    //IP/Port combination
                    modbus.IPAddress = ip;
                    modbus.Port = port;
                    // In the default unchecked context the byte cast keeps the low 8 bits, so 300
                    // becomes 44. A value of 1 takes the else branch with the same result.
                    if (unitIdentifier != 1)
                    {
                        modbus.UnitIdentifier = (byte)unitIdentifier;
                    }
                    else
                    {
                        modbus.UnitIdentifier = 1;
                    }

                    try
                    {
                        // A failed connection is detected in two ways, a Connected flag still
                        // false or a thrown exception. Both record the same "connErr" value and
                        // message.
                        modbus.Connect();
                        //Problems with connection?
                        if (modbus.Connected == false)
                        {
                            result.addValue("connErr", new ResultValue(ResultState.Critical));
                            result.State = ResultState.Critical;
                            detailMessage.AppendLine("--Error: Connection to the given Modbus failed with the IP/Port combination!");
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Debug("GenericModbus - conn failed", e);
                        result.addValue("connErr", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                        detailMessage.AppendLine("--Error: Connection to the given Modbus failed with the IP/Port combination!");
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("GenericModbus - inititialisation failed", e);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                detailMessage.AppendLine("--Error: An unknown error has occured during the initialisation of our Generic Modbus check!");
            }

            // Phase two runs only when validation and connection left the state Ok. Everything in
            // it shares one catch, so an exception stops the remaining expressions.
            if (result.State == ResultState.Ok)
            {
                //execute
                try
                {
                    //list build for holdingregister / inputregister
                    Dictionary<int, int> addrDic = new Dictionary<int, int>();
                    //list build for coils / discreteInputs
                    Dictionary<int, bool> addrDicBool = new Dictionary<int, bool>();

                    //Reihenfolge beim Zusammenfassen der Register
                    ModbusClient.RegisterOrder registerOrder = ModbusClient.RegisterOrder.HighLow;
                    // The match is exact and case-sensitive. Any other bitshift value, including
                    // empty, keeps HighLow.
                    if(bitshift.Equals("lowHigh"))
                    {
                        registerOrder = ModbusClient.RegisterOrder.LowHigh;
                    }
                    //get value converted as int or float
                    bool valueChanged = false;
                    // valueConverted holds the multi-register value as text. valueChanged marks
                    // that a conversion ran, which enables the start-address fallback during
                    // expression substitution.
                    string valueConverted = String.Empty;

                    switch (selectedOP)
                    {
                        case "ReadCoils":
                            // Coil and discrete input reads fill the boolean map with one entry
                            // per address. For example, start 10 with 3 values gives keys 10, 11
                            // and 12, and each one is also reported as an Info "valueInfo".
                            bool[] readCoils = modbus.ReadCoils(startAddress, numberOfValues);
                            for (int i = 0; i < numberOfValues; i++)
                            {
                                addrDicBool.Add(startAddress + i, readCoils[i]);
                                ResultValue readCoils_result = new ResultValue(ResultState.Info);
                                readCoils_result.addValue("addr", startAddress + i);
                                readCoils_result.addValue("value", readCoils[i].ToString());
                                result.addValue("valueInfo", readCoils_result);
                            }
                            break;
                        case "ReadDiscreteInputs":
                            bool[] readDiscreteInputs = modbus.ReadDiscreteInputs(startAddress, numberOfValues);
                            for(int i = 0; i < numberOfValues; i++)
                            {
                                addrDicBool.Add(startAddress + i, readDiscreteInputs[i]);
                                ResultValue discrInputs_result = new ResultValue(ResultState.Info);
                                discrInputs_result.addValue("addr", startAddress + i);
                                discrInputs_result.addValue("value", readDiscreteInputs[i].ToString());
                                result.addValue("valueInfo", discrInputs_result);
                            }
                            break;
                        case "ReadHoldingRegisters":
                            int[] readHoldingRegisters = modbus.ReadHoldingRegisters(startAddress, numberOfValues);
                            // "singleValue" maps every register to its own address. Any other
                            // convertMethod treats the block as one combined number reported at
                            // startAddress.
                            if (convertMethod.Equals("singleValue"))
                            {
                                //writes all holding - values into a dictionary with the info: addr - value
                                for (int i = 0; i < numberOfValues; i++)
                                {
                                    addrDic.Add(startAddress + i, readHoldingRegisters[i]);

                                    valueChanged = true;
                                    // getValueConverted recognises only "32bit" and "64bit", so
                                    // with "singleValue" it returns an empty string. The
                                    // "valueInfo" entries then carry an empty value, while
                                    // conditions still use the raw integers from addrDic.
                                    valueConverted = getValueConverted(convertMethod, dataType, readHoldingRegisters, registerOrder);

                                    ResultValue readHolding_result = new ResultValue(ResultState.Info);
                                    readHolding_result.addValue("addr", startAddress + i);
                                    readHolding_result.addValue("value", valueConverted);
                                    result.addValue("valueInfo", readHolding_result);
                                }
                            }
                            else
                            {
                                // In combined mode addrDic stays empty, so conditions can only
                                // resolve through the start-address fallback with this converted
                                // value.
                                valueChanged = true;
                                valueConverted = getValueConverted(convertMethod, dataType, readHoldingRegisters, registerOrder);

                                ResultValue readHolding_result = new ResultValue(ResultState.Info);
                                readHolding_result.addValue("addr", startAddress);
                                readHolding_result.addValue("value", valueConverted);
                                result.addValue("valueInfo", readHolding_result);
                            }
                            break;
                        case "ReadInputRegisters":
                            // Input registers are converted once for the whole block. Every
                            // "valueInfo" entry shows that converted value, but addrDic holds the
                            // raw register values, and those are what conditions are compared
                            // against.
                            int[] readInputRegisters = modbus.ReadInputRegisters(startAddress, numberOfValues);
                            //writes all input - values into a dictionary with the info: addr - value
                            valueChanged = true;
                            valueConverted = getValueConverted(convertMethod, dataType, readInputRegisters, registerOrder);
                            for (int i = 0; i < numberOfValues; i++)
                            {
                                addrDic.Add(startAddress + i, readInputRegisters[i]);

                                ResultValue readInput_result = new ResultValue(ResultState.Info);
                                readInput_result.addValue("addr", startAddress + i);
                                readInput_result.addValue("value", valueConverted);
                                result.addValue("valueInfo", readInput_result);
                            }
                            break;
                    }

                    //checks if expression is valid
                    Regex ItemRegex = new Regex(@"\[(.*?)\]");
                    // Collects one ResultValue per expression for the "modBusData" summary.
                    // validCounter counts how many of them evaluated true.
                    List<ResultValue> modbusResults = new List<ResultValue>();
                    int validCounter = 0;
                    foreach (string expression in rpnList)
                    {
                        //get the register address from the expression
                        string addressOfRegister = ItemRegex.Match(expression).Value;
                        // Only the first bracketed address in an expression is taken. If the
                        // expression has no brackets, the address is empty and Int32.Parse throws,
                        // which ends the loop through the outer catch.
                        addressOfRegister = addressOfRegister.Trim(new char[] { '[', ']' });

                        //change '[1234]' in the formula to its value from the dictionary
                        string modbusValue = String.Empty;
                        // For coils and discrete inputs, only the boolean map is consulted. An
                        // address outside the read range leaves modbusValue empty.
                        if (selectedOP == "ReadCoils" || selectedOP == "ReadDiscreteInputs")
                        {
                            if (addrDicBool.ContainsKey(Int32.Parse(addressOfRegister)))
                            {
                                //ints from dic
                                bool value = addrDicBool[Int32.Parse(addressOfRegister)];
                                //replace the [addr] in the rpn - expression with the value
                                Regex r = new Regex(Regex.Escape("[" + addressOfRegister + "]"));
                                // Every occurrence of this address in the expression is replaced
                                // with "True" or "False". Other bracketed addresses stay as
                                // written, so '[10] == [11]' becomes 'True == [11]'.
                                modbusValue = r.Replace(expression, value.ToString());

                                //Create IMeasurementValues
                                if (value)
                                {
                                    // Booleans are stored as measurements 1 and 0 under the
                                    // bracketed address key.
                                    result.MeasurementValues.setValue("[" + addressOfRegister + "]", 1);
                                }
                                else
                                {
                                    result.MeasurementValues.setValue("[" + addressOfRegister+ "]", 0);
                                }
                            }
                        }
                        else
                        {
                            //If listHolding or listInput contains this key
                            if (addrDic.ContainsKey(Int32.Parse(addressOfRegister)))
                            {
                                //ints from dic
                                int value = addrDic[Int32.Parse(addressOfRegister)];
                                //replace the [addr] in the rpn - expression with the value
                                Regex regex = new Regex(Regex.Escape("[" + addressOfRegister + "]"));
                                // With start 100 and register 100 holding 250, the expression
                                // '[100] > 200' becomes '250 > 200' before parsing.
                                modbusValue = regex.Replace(expression, value.ToString());

                                //Create IMeasurementValues
                                result.MeasurementValues.setValue("[" + addressOfRegister + "]", value);
                            }
                            //if floats or doubles are contained, as well if startaddress == addressOfRegister 
                            else if (valueChanged && addressOfRegister == startAddress.ToString())
                            {
                                // The bracketed address in the expression is replaced by the
                                // converted number, so the condition is evaluated against the
                                // combined multi-register value.
                                Regex regex = new Regex(Regex.Escape("[" + addressOfRegister + "]"));
                                modbusValue = regex.Replace(expression, valueConverted);
                                // Double.Parse throws on an empty or non-numeric string. That
                                // happens, for example, when convertMethod is neither "32bit" nor
                                // "64bit", and the exception lands in the execution catch below.
                                result.MeasurementValues.setValue("[" + addressOfRegister + "]", Double.Parse(valueConverted));
                            }
                        }

                        ResultValue modbusResult;
                        //if there are value(s) to the address in the given operation, calculate expressions
                        if (string.IsNullOrEmpty(modbusValue))
                        {
                            // An address that could not be resolved is reported as "notFound" and
                            // counts as a failed condition.
                            modbusResult = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            modbusResult.addValue("notFound", addressOfRegister);
                            detailMessage.AppendLine("--ERROR: Condition with '" + addressOfRegister + "' not found!!");
                        }
                        else
                        {
                            // The expression now holds literal values only and is evaluated as a
                            // condition. A parser error message counts as failure even if the
                            // returned value would convert to true.
                            RpnParser rpn = new RpnParser(modbusValue);
                            bool isValid = Convert.ToBoolean(rpn.getConditionValue());

                            //log raised errors for better debugging
                            //otherwise true is not true and false is false.. which leads to wrong agent evaluations
                            if (rpn.getErrorMessage() != null || isValid == false)
                            {
                                if (rpn.getErrorMessage() != null)
                                {
                                    log4.Error("rpn parsing error:" + rpn.getErrorMessage());
                                }

                                // A false condition and a parser error are recorded the same way,
                                // as "condFalse" with the substituted line. Only a parser error is
                                // also logged.
                                modbusResult = new ResultValue(ResultState.Critical);
                                result.State = ResultState.Critical;
                                modbusResult.addValue("condFalse",1);
                                detailMessage.AppendLine("--ERROR: Condition '" + modbusValue + "' is false!");
                            }
                            else
                            {
                                // Only conditions that evaluated true without a parser error
                                // increase validCounter.
                                validCounter += 1;
                                modbusResult = new ResultValue(ResultState.Ok);
                                modbusResult.addValue("condTrue", 1);
                                detailMessage.AppendLine("--OK: Condition '" + modbusValue + "' is true!");
                            }
                            //save the the processed rpn - line in the result
                            modbusResult.addValue("line", modbusValue);
                        }
                       modbusResults.Add(modbusResult);
                    }

                    // The summary is Ok only when every expression succeeded. For example, 3 of 4
                    // true gives "succCnt" 3 and Critical. With no expressions, no "modBusData" is
                    // added.
                    if (modbusResults.Count > 0)
                    {
                        ResultValue modbusVal = null;
                        if (validCounter == modbusResults.Count)
                        {
                            modbusVal = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            result.State = ResultState.Critical;
                            modbusVal = new ResultValue(ResultState.Critical);
                        }

                        modbusVal.addValue("succCnt", validCounter);
                        // Each per-expression result is nested under the "items" key of the
                        // summary value.
                        modbusResults.ForEach(item => modbusVal.addValue("items", item));
                        result.addValue("modBusData", modbusVal);
                    }

                    // Disconnect is reached only when the loop finishes without an exception.
                    if (modbus.Connected)
                    {
                        modbus.Disconnect();
                    }
                }
                catch (Exception e)
                {
                    // Any exception during reading, parsing or conversion ends up here, for
                    // example an unparsable address or value.
                    log4.Debug("GenericModbus - execution failed", e);
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                    detailMessage.AppendLine("--Error: An unknown error has occured during the execution of our Generic Modbus check!");
                }
            }
            return result;
        }

        /// <summary>
        /// Turns the register block into text. "32bit" gives float when dataType is "float" and int
        /// otherwise. "64bit" gives long when dataType is "long" and double otherwise. Any other
        /// method gives an empty string. The text uses current-culture formatting, which
        /// Double.Parse later reads back with the same culture.
        /// </summary>
        private string getValueConverted(string convertMethod, string dataType, int[] listHold, ModbusClient.RegisterOrder order)
        {
            string valueConverted = String.Empty;
            if (convertMethod.Equals("32bit"))
            {
                //Value = float
                if (dataType.Equals("float"))
                {
                    valueConverted = ConvertValue<float>(convertMethod, dataType, listHold, order).ToString();
                }
                //Value = int
                else
                {
                    valueConverted = ConvertValue<int>(convertMethod, dataType, listHold, order).ToString();
                }
            }
            else if (convertMethod.Equals("64bit"))
            {
                //Value = long
                if (dataType.Equals("long"))
                {
                    valueConverted = ConvertValue<long>(convertMethod, dataType, listHold, order).ToString();
                }
                //Value = double
                else
                {
                    valueConverted = ConvertValue<double>(convertMethod, dataType, listHold, order).ToString();
                }
            }
            return valueConverted;
        }

        /// <summary>
        /// The (T)(object) cast succeeds only when T is exactly the type the chosen converter
        /// returns. getValueConverted uses the same branch tests as this method, so each call picks
        /// the matching T.
        /// </summary>
        private T ConvertValue<T> (string convertMethod, string dataType, int[] listHold, ModbusClient.RegisterOrder order)
        {
            //32bit
            if (convertMethod.Equals("32bit"))
            {
                //Value = float
                if (dataType.Equals("float"))
                {
                    return (T)(object)ModbusClient.ConvertRegistersToFloat(listHold, order);
                }
                //Value = int
                else
                {
                    return (T)(object)ModbusClient.ConvertRegistersToInt(listHold, order);
                }
            }
            //64bit
            else if (convertMethod.Equals("64bit"))
            {
                //Value = long
                if (dataType.Equals("long"))
                {
                    return (T)(object)ModbusClient.ConvertRegistersToLong(listHold, order);
                }
                //Value = double
                else
                {
                    return (T)(object)ModbusClient.ConvertRegistersToDouble(listHold, order);
                }
            }
            // An unrecognised convertMethod returns the type's default. getValueConverted never
            // reaches this, because it handles that case itself.
            return default(T);
        }

        /// <summary>
        /// Creates the file with an empty JSON array "[]" when it does not exist, and otherwise
        /// parses it. A file that is not a JSON array, or a missing parent folder, throws. Because
        /// the caller does not catch this, execute reports it as "unknownInitErr".
        /// </summary>
        private JArray initializeIni()
        {
            JArray modbusData = null;
            if (!File.Exists(filePath))
            {
                // Create a file if not exists
                JArray array = new JArray();
                File.WriteAllText(filePath, array.ToString());
                modbusData = array;
            }
            else
            {
                //deserialize JSON of the dedicated ini
                modbusData = JArray.Parse(File.ReadAllText(filePath));
            }
            // Returns the parsed or newly created array.
            return modbusData;
        }

        /// <summary>
        /// Loads the stored items, or starts an empty list when the file is absent. It merges
        /// modItem in and rewrites the whole file as indented JSON.
        /// </summary>
        public void AddOrUpdateValueChatT(ModbusItem modItem)
        {
            List<ModbusItem> allValues; 
            if (File.Exists(filePath))
            {
                // Json.NET builds each item through ModbusItem's constructor, because the class
                // has no parameterless one.
                allValues = JsonConvert.DeserializeObject<List<ModbusItem>>(File.ReadAllText(filePath));
            }
            else
            {
                //wird wenn modbus.ini soeben erstellt bzw exisitiert nicht
                allValues = new List<ModbusItem>();
            }

            if (allValues.Count > 0)
            {
                ModbusItem foundItem = null;

                //find current item if it exists already in the file
                foreach (var value in allValues)
                {
                    // An item matches only when both Name and Value are equal, so the same name
                    // with a new value is stored as a separate entry.
                    foundItem = allValues.FirstOrDefault(x => x.Name == modItem.Name && x.Value == modItem.Value);
                }

                if (foundItem != null)
                {
                    //remove old times if ini value more than 100
                    if(foundItem.Date.Count > 100)
                    {
                        // The oldest timestamp is dropped once the list exceeds 100. A list of 101
                        // drops to 100 and then grows back to 101 with the new time. Date.First()
                        // on the incoming item throws if its list is empty.
                        foundItem.Date.Remove(foundItem.Date.First());
                    }
                    //set current since value time
                    foundItem.Date.Add(modItem.Date.First());
                }
                else
                {
                    // No entry with this name and value pair exists, so the incoming item is
                    // stored as-is with its full date list.
                    allValues.Add(modItem);
                }
            }
            else
            {
                allValues.Add(modItem);
            }
            // Serialises the whole list and replaces the file contents, so concurrent writers
            // would overwrite each other's changes.
            string oops = JsonConvert.SerializeObject(allValues, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(filePath, oops);
        }
    }

    //Item for ini deserialization
    public class ModbusItem
    {
        /// <summary>
        /// Json.NET maps the JSON properties onto these parameters by name when reading the file.
        /// </summary>
        public ModbusItem(string name, string value, List<DateTime> date, string unit)
        {
            Name = name;
            Value = value;
            Date = date;
            Unit = unit;
        }
        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Holds the times this name and value pair was recorded, oldest first, as appended by
        /// AddOrUpdateValueChatT.
        /// </summary>
        public List<DateTime> Date { get; set; }

        public string Unit { get; set; }
    }
}
