using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Ro.CF.Communication;
using static Ro.CF.Communication.S7Connector;

namespace telviRel
{
	/// <summary>
	/// Each public method is static, opens its own TCP connection to port 102 with a 5000 ms
	/// timeout, and reports the outcome through vCode: 0 for bad input or an exception, 2 for
	/// offline, 4 for STOP, 8 for running, and 16 (status only) for a nonzero user code.
	/// </summary>
	public class S7CON
	{
		public const string vLIZ = "S7CONNECTOR-LICENCE-KEY";

		[DebuggerNonUserCode]
		public S7CON()
		{
		}

		public static Status_Result getSTATUS(string conString)
		{
			string vIP = "192.168.100.25";
			int nPort = 102;
			int nTimeout = 5000;
			TypeSeries series = TypeSeries.S7300;
			Status_Result result = new Status_Result();
			// The licence is assigned before any connection object is built, because every call
			// path constructs a TCPIP afterwards.
			S7Connector.Licence = vLIZ;
			series = TypeSeries.S7300;
			vIP = "192.168.100.25";
			nPort = 102;
			nTimeout = 5000;
			// These defaults are what the caller receives when validation fails. Malformed input
			// is therefore reported the same way as an exception: vStatus true, vCode 0, "SYSTEM:
			// DLL ERROR".
			result.vStatus = true;
			result.vCode = 0;
			result.vUserCode = 0;
			result.vUserText = "SYSTEM: DLL ERROR";
			try
			{
				string[] fields = Strings.Split(conString, ";");
				if (fields.GetLength(0) != 4 || (Operators.CompareString(fields[0], "S7300", TextCompare: false) != 0 && Operators.CompareString(fields[0], "S7400", TextCompare: false) != 0 && Operators.CompareString(fields[0], "S71200", TextCompare: false) != 0 && Operators.CompareString(fields[0], "S71500", TextCompare: false) != 0) || Strings.Len(fields[1]) < 7 || (Operators.CompareString(Strings.Left(fields[2], 2), "DB", TextCompare: false) != 0 | !fields[2].Contains(".DBW")) || (Operators.CompareString(Strings.Left(fields[3], 2), "DB", TextCompare: false) != 0 | !fields[3].Contains(".DBW")))
				{
					return result;
				}
				// "DBW" must be stripped before "DB". Otherwise "DB10.DBW4" would become "10.W4",
				// not "10.4", and the later integer conversion of the offset would fail.
				fields[2] = fields[2].Replace("DBW", "");
				fields[2] = fields[2].Replace("DB", "");
				fields[3] = fields[3].Replace("DBW", "");
				fields[3] = fields[3].Replace("DB", "");
				// After stripping, each address splits into [block number, byte offset]. For
				// example, "DB10.DBW4" becomes "10.4", which splits into ["10","4"].
				string[] codeAddress = fields[2].Split('.');
				string[] textAddress = fields[3].Split('.');
				string vValue = fields[0];
				// Inside checked, any arithmetic overflow throws, and the catch below turns that
				// into the "DLL ERROR" result.
				checked
				{
					// The series names are the same literals accepted by the validation above, so
					// exactly one branch always matches.
					if (Operators.CompareString(vValue, "S7300", TextCompare: false) == 0)
					{
						series = TypeSeries.S7300;
					}
					else if (Operators.CompareString(vValue, "S7400", TextCompare: false) == 0)
					{
						series = TypeSeries.S7400;
					}
					else if (Operators.CompareString(vValue, "S71200", TextCompare: false) == 0)
					{
						series = TypeSeries.Series1200;
					}
					else if (Operators.CompareString(vValue, "S71500", TextCompare: false) == 0)
					{
						series = TypeSeries.Series1500;
					}
					vIP = fields[1];
					Base plc = new TCPIP(vIP, nPort, nTimeout, series);
					try
					{
					// The connection state is checked before the run mode, so an unreachable
					// controller reports 2 rather than 4.
					if (plc.Get_ConnectionState() != ConnectionState.Open)
					{
						result.vCode = 2;
						result.vUserText = "SYSTEM: PLC OFFLINE";
						result.vUserCode = 0;
						result.vStatus = true;
					}
					else if (!plc.PG_RunMode())
					{
						result.vCode = 4;
						result.vUserText = "SYSTEM: PLC STOP";
						result.vUserCode = 0;
						result.vStatus = true;
					}
					else
					{
						// vStatus false signals success. It is set to true again only when the
						// controller supplies a nonzero user code.
						result.vCode = 8;
						result.vUserText = "";
						result.vUserCode = 0;
						result.vStatus = false;
						// Conversions.ToShort throws for a block number above 32767, and that is
						// reported as "DLL ERROR" through the catch.
						object userCodeData = RuntimeHelpers.GetObjectValue(plc.AG_Read(Conversions.ToShort(Conversion.Int(RuntimeHelpers.GetObjectValue(codeAddress[0]))), Conversions.ToInteger(Conversion.Int(RuntimeHelpers.GetObjectValue(codeAddress[1]))), 1, DataTypes.Int, MemmoryTypes.Block));
						if (!Information.IsNothing(RuntimeHelpers.GetObjectValue(userCodeData)))
						{
							Array userCodeArray = (Array)userCodeData;
							// Element 0 is the single Int requested, read through late binding
							// from the returned array.
							result.vUserCode = Conversions.ToInteger(NewLateBinding.LateIndexGet(userCodeData, new object[1] { 0 }, null));
							if (result.vUserCode != 0)
							{
								result.vCode = 16;
								result.vStatus = true;
							}
							// The text is read as 64 raw bytes starting at the second address. It
							// is read only when the user-code read returned data.
							object userTextData = RuntimeHelpers.GetObjectValue(plc.AG_Read(Conversions.ToShort(Conversion.Int(RuntimeHelpers.GetObjectValue(textAddress[0]))), Conversions.ToInteger(Conversion.Int(RuntimeHelpers.GetObjectValue(textAddress[1]))), 64, DataTypes.Byte, MemmoryTypes.Block));
							if (!Information.IsNothing(RuntimeHelpers.GetObjectValue(userTextData)))
							{
								Array userTextBytes = (Array)userTextData;
								result.vUserText = "";
								// The loop runs from 1 to the array length and indexes with position -
								// 1. This covers elements 0 to 63, and each byte becomes one
								// character through Chr.
								int upperBound = userTextBytes.GetLength(0);
								int position = 1;
								while (true)
								{
									if (position > upperBound)
									{
										break;
									}
									Status_Result status_Result = result;
									status_Result.vUserText = status_Result.vUserText + Conversions.ToString(Strings.Chr(Conversions.ToInteger(NewLateBinding.LateIndexGet(userTextBytes, new object[1] { position - 1 }, null))));
									position++;
								}
								// Trim drops padding that is whitespace in the data block. Zero
								// bytes are not whitespace for Trim and stay in the text.
								result.vUserText = result.vUserText.Trim();
							}
						}
					}
					return result;
					}
					finally
					{
						plc.Close();
					}
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				result.vCode = 0;
				result.vUserText = "SYSTEM: DLL ERROR";
				result.vUserCode = 0;
				result.vStatus = true;
				ProjectData.ClearProjectError();
			}
			return result;
		}

		/// <summary>
		/// conString must be "series;ip" and nothing else. The method lists DB, FB, FC and OB
		/// blocks, in that order, one per line.
		/// </summary>
		public static Inventory_Result getINVENTORY(string conString)
		{
			string vIP = "192.168.100.25";
			int nPort = 102;
			int nTimeout = 5000;
			TypeSeries series = TypeSeries.S7300;
			Inventory_Result result = new Inventory_Result();
			result.vStatus = false;
			result.vCode = 0;
			result.vInventoryText = "kein Inventurdaten";
			S7Connector.Licence = vLIZ;
			series = TypeSeries.S7300;
			vIP = "192.168.100.25";
			nPort = 102;
			nTimeout = 5000;
			result.vStatus = true;
			result.vCode = 0;
			// Like getSTATUS, malformed input returns vStatus true, vCode 0 and "SYSTEM: DLL
			// ERROR". This overwrites the earlier "kein Inventurdaten" text.
			result.vInventoryText = "SYSTEM: DLL ERROR";
			try
			{
				string[] fields = Strings.Split(conString, ";");
				if (fields.GetLength(0) != 2 || (Operators.CompareString(fields[0], "S7300", TextCompare: false) != 0 && Operators.CompareString(fields[0], "S7400", TextCompare: false) != 0 && Operators.CompareString(fields[0], "S71200", TextCompare: false) != 0 && Operators.CompareString(fields[0], "S71500", TextCompare: false) != 0) || Strings.Len(fields[1]) < 7)
				{
					return result;
				}
				string vValue = fields[0];
				checked
				{
					if (Operators.CompareString(vValue, "S7300", TextCompare: false) == 0)
					{
						series = TypeSeries.S7300;
					}
					else if (Operators.CompareString(vValue, "S7400", TextCompare: false) == 0)
					{
						series = TypeSeries.S7400;
					}
					else if (Operators.CompareString(vValue, "S71200", TextCompare: false) == 0)
					{
						series = TypeSeries.Series1200;
					}
					else if (Operators.CompareString(vValue, "S71500", TextCompare: false) == 0)
					{
						series = TypeSeries.Series1500;
					}
					vIP = fields[1];
					Base plc = new TCPIP(vIP, nPort, nTimeout, series);
					try
					{
					if (plc.Get_ConnectionState() != ConnectionState.Open)
					{
						result.vCode = 2;
						result.vInventoryText = "SYSTEM: PLC OFFLINE";
						result.vStatus = true;
					}
					else if (!plc.PG_RunMode())
					{
						result.vCode = 4;
						result.vInventoryText = "SYSTEM: PLC STOP";
						result.vStatus = true;
					}
					else
					{
						result.vCode = 8;
						result.vInventoryText = "";
						result.vStatus = false;
						result.vInventoryText = "";
						// Each line has the form "DB5  (SCL)\r\n". When a block list is empty, the
						// upper bound is -1 and the loop adds nothing.
						Block[] blockList = plc.PG_BlockList(BlockTypes.DB);
						int lastDbIndex = Enumerable.Count(blockList) - 1;
						int dbIndex = 0;
						while (true)
						{
							if (dbIndex > lastDbIndex)
							{
								break;
							}
							// The numeric language id is cast to BlockLanguage. Ids with no case
							// in IDtoBlockLanguage print as "???".
							result.vInventoryText = result.vInventoryText + "DB" + Conversions.ToString(blockList[dbIndex].BlockNr) + "  (" + IDtoBlockLanguage((BlockLanguage)blockList[dbIndex].BlockLanguage) + ")\r\n";
							dbIndex++;
						}
						blockList = plc.PG_BlockList(BlockTypes.FB);
						int lastFbIndex = Enumerable.Count(blockList) - 1;
						int fbIndex = 0;
						while (true)
						{
							if (fbIndex > lastFbIndex)
							{
								break;
							}
							result.vInventoryText = result.vInventoryText + "FB" + Conversions.ToString(blockList[fbIndex].BlockNr) + "  (" + IDtoBlockLanguage((BlockLanguage)blockList[fbIndex].BlockLanguage) + ")\r\n";
							fbIndex++;
						}
						blockList = plc.PG_BlockList(BlockTypes.FC);
						int lastFcIndex = Enumerable.Count(blockList) - 1;
						int fcIndex = 0;
						while (true)
						{
							if (fcIndex > lastFcIndex)
							{
								break;
							}
							result.vInventoryText = result.vInventoryText + "FC" + Conversions.ToString(blockList[fcIndex].BlockNr) + "  (" + IDtoBlockLanguage((BlockLanguage)blockList[fcIndex].BlockLanguage) + ")\r\n";
							fcIndex++;
						}
						blockList = plc.PG_BlockList(BlockTypes.OB);
						int lastObIndex = Enumerable.Count(blockList) - 1;
						int obIndex = 0;
						while (true)
						{
							if (obIndex > lastObIndex)
							{
								break;
							}
							result.vInventoryText = result.vInventoryText + "OB" + Conversions.ToString(blockList[obIndex].BlockNr) + "  (" + IDtoBlockLanguage((BlockLanguage)blockList[obIndex].BlockLanguage) + ")\r\n";
							obIndex++;
						}
					}
					return result;
					}
					finally
					{
						plc.Close();
					}
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				result.vStatus = true;
				result.vCode = 0;
				result.vInventoryText = "SYSTEM: DLL ERROR";
				ProjectData.ClearProjectError();
			}
			return result;
		}

		/// <summary>
		/// conString needs 14 fields: the series, the IP, four DBn.DBWm addresses and eight numeric
		/// fields. The numeric fields are only checked, never read.
		/// </summary>
		public static ValueReal_Result getValueReal(string conString)
		{
			string vIP = "192.168.100.25";
			int nPort = 102;
			int nTimeout = 5000;
			TypeSeries series = TypeSeries.S7300;
			ValueReal_Result result = new ValueReal_Result();
			result.vStatus = false;
			result.vCode = 0;
			result.vValue1 = 0.0;
			result.vValue2 = 0.0;
			result.vValue3 = 0.0;
			result.vValue4 = 0.0;
			S7Connector.Licence = vLIZ;
			series = TypeSeries.S7300;
			vIP = "192.168.100.25";
			nPort = 102;
			nTimeout = 5000;
			result.vStatus = true;
			result.vCode = 0;
			result.vValue1 = 0.0;
			result.vValue2 = 0.0;
			result.vValue3 = 0.0;
			result.vValue4 = 0.0;
			try
			{
				string[] fields = Strings.Split(conString, ";");
				// Any failed check returns vStatus true, vCode 0 and all values 0.0, so a caller
				// cannot tell it apart from a real 0.0 read except by vStatus.
				if (fields.GetLength(0) != 14 || (Operators.CompareString(fields[0], "S7300", TextCompare: false) != 0 && Operators.CompareString(fields[0], "S7400", TextCompare: false) != 0 && Operators.CompareString(fields[0], "S71200", TextCompare: false) != 0 && Operators.CompareString(fields[0], "S71500", TextCompare: false) != 0) || Strings.Len(fields[1]) < 7 || (Operators.CompareString(Strings.Left(fields[2], 2), "DB", TextCompare: false) != 0 | !fields[2].Contains(".DBW")) || (Operators.CompareString(Strings.Left(fields[3], 2), "DB", TextCompare: false) != 0 | !fields[3].Contains(".DBW")) || (Operators.CompareString(Strings.Left(fields[4], 2), "DB", TextCompare: false) != 0 | !fields[4].Contains(".DBW")) || (Operators.CompareString(Strings.Left(fields[5], 2), "DB", TextCompare: false) != 0 | !fields[5].Contains(".DBW")) || !Versioned.IsNumeric(fields[6]) || !Versioned.IsNumeric(fields[7]) || !Versioned.IsNumeric(fields[8]) || !Versioned.IsNumeric(fields[9]) || !Versioned.IsNumeric(fields[10]) || !Versioned.IsNumeric(fields[11]) || !Versioned.IsNumeric(fields[12]) || !Versioned.IsNumeric(fields[13]))
				{
					return result;
				}
				string vValue = fields[0];
				checked
				{
					if (Operators.CompareString(vValue, "S7300", TextCompare: false) == 0)
					{
						series = TypeSeries.S7300;
					}
					else if (Operators.CompareString(vValue, "S7400", TextCompare: false) == 0)
					{
						series = TypeSeries.S7400;
					}
					else if (Operators.CompareString(vValue, "S71200", TextCompare: false) == 0)
					{
						series = TypeSeries.Series1200;
					}
					else if (Operators.CompareString(vValue, "S71500", TextCompare: false) == 0)
					{
						series = TypeSeries.Series1500;
					}
					vIP = fields[1];
					// The order "DBW" before "DB" is needed for the same reason as in getSTATUS.
					fields[2] = fields[2].Replace("DBW", "");
					fields[2] = fields[2].Replace("DB", "");
					fields[3] = fields[3].Replace("DBW", "");
					fields[3] = fields[3].Replace("DB", "");
					fields[4] = fields[4].Replace("DBW", "");
					fields[4] = fields[4].Replace("DB", "");
					fields[5] = fields[5].Replace("DBW", "");
					fields[5] = fields[5].Replace("DB", "");
					// Each address array must have at least two parts. A field like "DB5x.DBW"
					// would give an empty offset and throw, which lands in the catch.
					string[] address1 = fields[2].Split('.');
					string[] address2 = fields[3].Split('.');
					string[] address3 = fields[4].Split('.');
					string[] address4 = fields[5].Split('.');
					Base plc = new TCPIP(vIP, nPort, nTimeout, series);
					try
					{
					if (plc.Get_ConnectionState() != ConnectionState.Open)
					{
						result.vCode = 2;
						result.vStatus = true;
						result.vValue1 = 0.0;
						result.vValue2 = 0.0;
						result.vValue3 = 0.0;
						result.vValue4 = 0.0;
					}
					else if (!plc.PG_RunMode())
					{
						result.vCode = 4;
						result.vStatus = true;
						result.vValue1 = 0.0;
						result.vValue2 = 0.0;
						result.vValue3 = 0.0;
						result.vValue4 = 0.0;
					}
					else
					{
						result.vCode = 8;
						result.vStatus = false;
						// All four reads are issued before any result is inspected. A value whose
						// read returns null keeps its 0.0 default.
						object value1Data = RuntimeHelpers.GetObjectValue(plc.AG_Read(Conversions.ToShort(address1[0]), Conversions.ToInteger(address1[1]), 1, DataTypes.Real, MemmoryTypes.Block));
						object value2Data = RuntimeHelpers.GetObjectValue(plc.AG_Read(Conversions.ToShort(address2[0]), Conversions.ToInteger(address2[1]), 1, DataTypes.Real, MemmoryTypes.Block));
						object value3Data = RuntimeHelpers.GetObjectValue(plc.AG_Read(Conversions.ToShort(address3[0]), Conversions.ToInteger(address3[1]), 1, DataTypes.Real, MemmoryTypes.Block));
						object value4Data = RuntimeHelpers.GetObjectValue(plc.AG_Read(Conversions.ToShort(address4[0]), Conversions.ToInteger(address4[1]), 1, DataTypes.Real, MemmoryTypes.Block));
						if (!Information.IsNothing(RuntimeHelpers.GetObjectValue(value1Data)))
						{
							Array value1Array = (Array)value1Data;
							result.vValue1 = Conversions.ToDouble(NewLateBinding.LateIndexGet(value1Data, new object[1] { 0 }, null));
						}
						if (!Information.IsNothing(RuntimeHelpers.GetObjectValue(value2Data)))
						{
							Array value2Array = (Array)value2Data;
							result.vValue2 = Conversions.ToDouble(NewLateBinding.LateIndexGet(value2Data, new object[1] { 0 }, null));
						}
						if (!Information.IsNothing(RuntimeHelpers.GetObjectValue(value3Data)))
						{
							Array value3Array = (Array)value3Data;
							result.vValue3 = Conversions.ToDouble(NewLateBinding.LateIndexGet(value3Data, new object[1] { 0 }, null));
						}
						if (!Information.IsNothing(RuntimeHelpers.GetObjectValue(value4Data)))
						{
							Array value4Array = (Array)value4Data;
							result.vValue4 = Conversions.ToDouble(NewLateBinding.LateIndexGet(value4Data, new object[1] { 0 }, null));
						}
					}
					return result;
					}
					finally
					{
						plc.Close();
					}
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				result.vStatus = true;
				result.vCode = 0;
				result.vValue1 = 0.0;
				result.vValue2 = 0.0;
				result.vValue3 = 0.0;
				result.vValue4 = 0.0;
				ProjectData.ClearProjectError();
			}
			return result;
		}

		/// <summary>
		/// This method uses the same 14-field format and validation as getValueReal, but each
		/// address is read as one Word.
		/// </summary>
		public static ValueInt16_Result getValueInt16(string conString)
		{
			string vIP = "192.168.100.25";
			int nPort = 102;
			int nTimeout = 5000;
			TypeSeries series = TypeSeries.S7300;
			ValueInt16_Result result = new ValueInt16_Result();
			result.vStatus = false;
			result.vCode = 0;
			result.vValue1 = 0;
			result.vValue2 = 0;
			result.vValue3 = 0;
			result.vValue4 = 0;
			S7Connector.Licence = vLIZ;
			series = TypeSeries.S7300;
			vIP = "192.168.100.25";
			nPort = 102;
			nTimeout = 5000;
			result.vStatus = true;
			result.vCode = 0;
			result.vValue1 = 0;
			result.vValue2 = 0;
			result.vValue3 = 0;
			result.vValue4 = 0;
			try
			{
				string[] fields = Strings.Split(conString, ";");
				if (fields.GetLength(0) != 14 || (Operators.CompareString(fields[0], "S7300", TextCompare: false) != 0 && Operators.CompareString(fields[0], "S7400", TextCompare: false) != 0 && Operators.CompareString(fields[0], "S71200", TextCompare: false) != 0 && Operators.CompareString(fields[0], "S71500", TextCompare: false) != 0) || Strings.Len(fields[1]) < 7 || (Operators.CompareString(Strings.Left(fields[2], 2), "DB", TextCompare: false) != 0 | !fields[2].Contains(".DBW")) || (Operators.CompareString(Strings.Left(fields[3], 2), "DB", TextCompare: false) != 0 | !fields[3].Contains(".DBW")) || (Operators.CompareString(Strings.Left(fields[4], 2), "DB", TextCompare: false) != 0 | !fields[4].Contains(".DBW")) || (Operators.CompareString(Strings.Left(fields[5], 2), "DB", TextCompare: false) != 0 | !fields[5].Contains(".DBW")) || !Versioned.IsNumeric(fields[6]) || !Versioned.IsNumeric(fields[7]) || !Versioned.IsNumeric(fields[8]) || !Versioned.IsNumeric(fields[9]) || !Versioned.IsNumeric(fields[10]) || !Versioned.IsNumeric(fields[11]) || !Versioned.IsNumeric(fields[12]) || !Versioned.IsNumeric(fields[13]))
				{
					return result;
				}
				string vValue = fields[0];
				checked
				{
					if (Operators.CompareString(vValue, "S7300", TextCompare: false) == 0)
					{
						series = TypeSeries.S7300;
					}
					else if (Operators.CompareString(vValue, "S7400", TextCompare: false) == 0)
					{
						series = TypeSeries.S7400;
					}
					else if (Operators.CompareString(vValue, "S71200", TextCompare: false) == 0)
					{
						series = TypeSeries.Series1200;
					}
					else if (Operators.CompareString(vValue, "S71500", TextCompare: false) == 0)
					{
						series = TypeSeries.Series1500;
					}
					vIP = fields[1];
					fields[2] = fields[2].Replace("DBW", "");
					fields[2] = fields[2].Replace("DB", "");
					fields[3] = fields[3].Replace("DBW", "");
					fields[3] = fields[3].Replace("DB", "");
					fields[4] = fields[4].Replace("DBW", "");
					fields[4] = fields[4].Replace("DB", "");
					fields[5] = fields[5].Replace("DBW", "");
					fields[5] = fields[5].Replace("DB", "");
					string[] address1 = fields[2].Split('.');
					string[] address2 = fields[3].Split('.');
					string[] address3 = fields[4].Split('.');
					string[] address4 = fields[5].Split('.');
					Base plc = new TCPIP(vIP, nPort, nTimeout, series);
					try
					{
					if (plc.Get_ConnectionState() != ConnectionState.Open)
					{
						result.vCode = 2;
						result.vStatus = true;
						result.vValue1 = 0;
						result.vValue2 = 0;
						result.vValue3 = 0;
						result.vValue4 = 0;
					}
					else if (!plc.PG_RunMode())
					{
						result.vCode = 4;
						result.vStatus = true;
						result.vValue1 = 0;
						result.vValue2 = 0;
						result.vValue3 = 0;
						result.vValue4 = 0;
					}
					else
					{
						result.vCode = 8;
						result.vStatus = false;
						// The Word is read into an int field. Whether the value appears signed or
						// unsigned depends on what AG_Read returns for DataTypes.Word.
						object value1Data = RuntimeHelpers.GetObjectValue(plc.AG_Read(Conversions.ToShort(address1[0]), Conversions.ToInteger(address1[1]), 1, DataTypes.Word, MemmoryTypes.Block));
						object value2Data = RuntimeHelpers.GetObjectValue(plc.AG_Read(Conversions.ToShort(address2[0]), Conversions.ToInteger(address2[1]), 1, DataTypes.Word, MemmoryTypes.Block));
						object value3Data = RuntimeHelpers.GetObjectValue(plc.AG_Read(Conversions.ToShort(address3[0]), Conversions.ToInteger(address3[1]), 1, DataTypes.Word, MemmoryTypes.Block));
						object value4Data = RuntimeHelpers.GetObjectValue(plc.AG_Read(Conversions.ToShort(address4[0]), Conversions.ToInteger(address4[1]), 1, DataTypes.Word, MemmoryTypes.Block));
						if (!Information.IsNothing(RuntimeHelpers.GetObjectValue(value1Data)))
						{
							Array value1Array = (Array)value1Data;
							result.vValue1 = Conversions.ToInteger(NewLateBinding.LateIndexGet(value1Data, new object[1] { 0 }, null));
						}
						if (!Information.IsNothing(RuntimeHelpers.GetObjectValue(value2Data)))
						{
							Array value2Array = (Array)value2Data;
							result.vValue2 = Conversions.ToInteger(NewLateBinding.LateIndexGet(value2Data, new object[1] { 0 }, null));
						}
						if (!Information.IsNothing(RuntimeHelpers.GetObjectValue(value3Data)))
						{
							Array value3Array = (Array)value3Data;
							result.vValue3 = Conversions.ToInteger(NewLateBinding.LateIndexGet(value3Data, new object[1] { 0 }, null));
						}
						if (!Information.IsNothing(RuntimeHelpers.GetObjectValue(value4Data)))
						{
							Array value4Array = (Array)value4Data;
							result.vValue4 = Conversions.ToInteger(NewLateBinding.LateIndexGet(value4Data, new object[1] { 0 }, null));
						}
					}
					return result;
					}
					finally
					{
						plc.Close();
					}
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				result.vStatus = true;
				result.vCode = 0;
				result.vValue1 = 0;
				result.vValue2 = 0;
				result.vValue3 = 0;
				result.vValue4 = 0;
				ProjectData.ClearProjectError();
			}
			return result;
		}

		/// <summary>
		/// This method maps the library's language enum to a short label. Any value without a case,
		/// including ones added later, yields "???".
		/// </summary>
		public static string IDtoBlockLanguage(BlockLanguage vLngID)
		{
			return vLngID switch
			{
				BlockLanguage.AWL => "AWL", 
				BlockLanguage.CPDDP => "CPUDP", 
				BlockLanguage.DB => "DB", 
				BlockLanguage.FUP => "FUP", 
				BlockLanguage.GRAPH => "GRAPH", 
				BlockLanguage.KOP => "KOP", 
				BlockLanguage.SCL => "SCL", 
				BlockLanguage.SDB => "SDB", 
				_ => "???", 
			};
		}
	}
}
