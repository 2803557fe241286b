/*
 * Holds one connection obtained from an IDatabase provider and runs SQL text and stored procedures
 * over it. dbConnect must come first: it opens the provider's connection. The command methods
 * refuse to run unless that connection is open, and they build each command through the same
 * provider. Results come back either as a DataTable filled inside a read-uncommitted transaction
 * or as an open DbDataReader that the caller closes, and row counting and timing build on the
 * reader path. dbDisconnect and Dispose close and drop the connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;

namespace QuaneVex.Agents.Helpers.Databases
{
	public class DatabaseManager : IDisposable
	{
		private IDatabase database;
		private DbConnection dbConn;
		private bool isConnected;

		private int commandTimeout = 120;

		public int CommandTimeout
		{
			get { return commandTimeout; }
			set { commandTimeout = value; }
		}

		public IDatabase Database
		{
			set { database = value; }
		}

		public bool IsConnected
		{
			get { return isConnected; }
		}

		/// <summary>
		/// Tries to load the Firebird client assembly from a Firebird subfolder of the application
		/// base directory; any failure is swallowed, so construction itself always succeeds.
		/// </summary>
		public DatabaseManager(IDatabase database)
		{
			this.database = database;
			try
			{
				Assembly.LoadFrom(getAssemblyLocation());
			}
			catch (Exception)
			{

			}
		}

		//Used when no default database is needed; set one later via the Database property
		public DatabaseManager()
		{

		}

		private string getAssemblyLocation()
		{
			string assemblyLocation = string.Empty;
			try
			{
				assemblyLocation = Path.Combine(
			   AppDomain.CurrentDomain.BaseDirectory, @"Firebird\FirebirdSql.Data.FirebirdClient.dll");
			}
			catch (Exception)
			{

			}

			return assemblyLocation;
		}

		/// <summary>
		/// Throws unless the text contains "select". The first "select" is removed and the rest of the
		/// text is scanned, so a second "select" is rejected. A listed word counts only where no letter or
		/// underscore joins it, so a column such as created or tablename passes; the other entries match
		/// anywhere.
		/// </summary>
		public static void checkForSQLInjection(string sInput)
		{
			QuaneVex.Agent.Common.Database.DatabaseManager.checkForSQLInjection(sInput);
		}

		/// <summary>
		/// Throws rather than returning false: provider errors carry their error code, and a
		/// connection left in a state other than Open throws with that state.
		/// </summary>
		public bool dbConnect()
		{
			try
			{
				dbConn = database.getConnection();
				dbConn.Open();
			}
			catch (DbException ex)
			{
				throw new Exception("Database connect failed: " + ex.Message + " " + ex.ErrorCode);
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}

			if (dbConn.State == ConnectionState.Open)
			{
				isConnected = true;
				return true;
			}
			else
			{
				throw new Exception("Database connect failed: " + dbConn.State);
			}
		}

		public DataTable callStoredProcedure(string procedure, System.Collections.Generic.Dictionary<string, string> paramsForProc)
		{
			if (dbConn.State != ConnectionState.Open)
			{
				throw new Exception("Please connect to the database first");
			}

			try
			{
				using (DbCommand cmd = database.getCommand(procedure))
				{
					using (DbTransaction trans = dbConn.BeginTransaction(IsolationLevel.ReadUncommitted))
					{
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Connection = dbConn;
						cmd.Transaction = trans;
						cmd.CommandTimeout = commandTimeout;
						if (cmd == null)
						{
							throw new Exception("Database Error occured(3700)");
						}

						// Each entry becomes a SqlParameter named with an @ prefix, e.g. key id
						// and value 5 give @id = "5", whatever provider built the command.
						foreach (KeyValuePair<string, string> pair in paramsForProc)
						{
							cmd.Parameters.Add(new SqlParameter("@" + pair.Key, pair.Value));
						}

						var objReader = cmd.ExecuteReader();
						if (objReader == null)
						{
							throw new Exception("Query failed");
						}
						else
						{
							DataTable objTable = new DataTable();
							objTable.Load(objReader);
							objReader.Close();
							// Commit runs only after the table is loaded and the reader closed; an
							// exception leaves the using block to dispose the transaction
							// uncommitted.
							trans.Commit();

							return objTable;
						}
					}
				}
			}
			catch (DbException ex)
			{
				// Callers only ever see a plain Exception: provider errors gain their ErrorCode,
				// others keep just the message.
				throw new Exception("Database failed: " + ex.Message + " " + ex.ErrorCode);
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}

		/// <summary>
		/// Like callStoredProcedure but for SQL text, with the optional injection check run first;
		/// the rows are copied out before returning, so nothing stays open on the connection.
		/// </summary>
		public DataTable sendSqlCommandV2(string sqlQuery, bool injectionTest)
		{
			if (dbConn.State != ConnectionState.Open)
			{
				throw new Exception("Please connect to the database first");
			}
			try
			{
				if (injectionTest)
				{
					checkForSQLInjection(sqlQuery);
				}

				DbCommand command = null;

				using (command = database.getCommand(sqlQuery))
				{
					using (DbTransaction trans = dbConn.BeginTransaction(IsolationLevel.ReadUncommitted))
					{
						command.Connection = dbConn;
						command.Transaction = trans;
						command.CommandTimeout = commandTimeout;
						if (command == null)
						{
							throw new Exception("Database Error occured(3700)");
						}
						DbDataReader reader = command.ExecuteReader();

						if (reader == null)
						{
							throw new Exception("Query failed");
						}
						else
						{
							DataTable objTable = new DataTable();
							objTable.Load(reader);
							reader.Close();
							trans.Commit();

							return objTable;

						}
					}
				}
			}
			catch (DbException ex)
			{
				throw new Exception("Database failed: " + ex.Message + " " + ex.ErrorCode);
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}

		}

		/// <summary>
		/// Returns the reader still open on dbConn, outside any transaction; the caller owns it and
		/// must close it, as the methods below do.
		/// </summary>
		public DbDataReader sendSqlCommand(string sqlQuery, bool injectionTest)
		{
			if (dbConn.State != ConnectionState.Open)
			{
				throw new Exception("Please connect to the database first");
			}
			try
			{
				if (injectionTest)
				{
					checkForSQLInjection(sqlQuery);
				}

				DbCommand command = null;

				using (command = database.getCommand(sqlQuery))
				{
					command.Connection = dbConn;
					command.CommandTimeout = commandTimeout;
					if (command == null)
					{
						throw new Exception("Database Error occured(3700)");
					}

					DbDataReader reader = command.ExecuteReader();

					if (reader == null)
					{
						throw new Exception("Query failed");
					}
					else
					{
						return reader;
					}
				}
			}
			catch (DbException ex)
			{
				throw new Exception("Database failed: " + ex.Message + " " + ex.ErrorCode);
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}

		//Overload if no rule was defined
		public int getRowsFromQuery(string sqlQuery)
		{
			// An empty result throws "Query failed" instead of returning 0.
			try
			{
				using (DbDataReader reader = sendSqlCommand(sqlQuery, true))
				{
					int rows = 0;
					if (reader.HasRows)
					{
						while (reader.Read())
						{
							rows++;
						}
					}
					else
					{
						throw new Exception("Query failed");
					}

					return rows;
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}

		/// <summary>
		/// Counts every row, writes the count over each [v] in the expression (e.g. 3 rows turn [v]
		/// into 3), and needs RpnParser to yield true; false throws SQLExpressionException carrying
		/// the count. Unlike the overload above, zero rows still reach the rule.
		/// </summary>
		public int getRowsFromQuery(string sqlQuery, string expression)
		{
			int rows = 0;
			bool result = false;
			try
			{
				DbDataReader reader = sendSqlCommand(sqlQuery, true);
				while (reader.Read())
				{
					rows++;
				}
				reader.Close();

				//Change expression [v] for actual variable rows
				RpnParser.RpnParser prpn = new RpnParser.RpnParser(expression.Replace("[v]", rows.ToString()));
				result = (bool)prpn.getConditionValue();
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}

			if (!result)
			{
				throw new SQLExpressionException("Error row count : " + rows, rows);
			}

			return rows;
		}

		/// <summary>
		/// Times only the wait until the reader opens, not the reading of rows. Over commandTime
		/// milliseconds, e.g. 850 against 500, it throws SQLExpressionException with 850, which the
		/// first catch rethrows with the same value.
		/// </summary>
		public double dbPerformanceTest(string sqlQuery, int commandTime)
		{
			try
			{
				DateTime dtStart = DateTime.Now;
				DbDataReader reader = sendSqlCommand(sqlQuery, true);
				TimeSpan timeDiff = (DateTime.Now) - dtStart;
				reader.Close();
				if (timeDiff.TotalMilliseconds > commandTime)
				{
					throw new SQLExpressionException("Query took too long : " + timeDiff.TotalMilliseconds, timeDiff.TotalMilliseconds);
				}

				return timeDiff.TotalMilliseconds;
			}
			catch (SQLExpressionException ex)
			{
				throw new SQLExpressionException("Query took too long : " + ex.MessageValue, ex.MessageValue);
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}

		}

		/// <summary>
		/// Dispose runs even when the connection was already closed, leaving dbConn null, so later
		/// queries need a new dbConnect.
		/// </summary>
		public void dbDisconnect()
		{
			if (dbConn.State == ConnectionState.Open)
			{
				isConnected = false;
				dbConn.Close();
			}

			Dispose();
		}

		/// <summary>
		/// Errors, including a null dbConn on a second call, are swallowed.
		/// </summary>
		public void Dispose()
		{
			try
			{
				dbConn.Close();
				dbConn.Dispose();
				dbConn = null;
			}
			catch (Exception)
			{
				//The dbConn couldn't be disconnected
			}
		}
	}
}
