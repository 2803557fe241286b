/*
 * Stores install sequences and their ordered steps in two SQLite tables in Sequence.db: one row
 * per sequence, and one per step linked to it by seq_id. Every public method opens its own
 * connection through getConnection and closes it in finally, so no connection is held between
 * calls and no locking is done. Saving a sequence writes its row first, then each step, creating
 * steps with id 0 and updating the others. Step ids are the largest stored id plus one. Most reads
 * return null on a missing row or any failure, and booleans and the type are stored as their
 * ToString text.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;

namespace QuaneVex.Database.Sequence
{
	/// <summary>
	/// Stored by name in the type column and parsed back with Enum.Parse, so a renamed member makes
	/// older rows fail to read.
	/// </summary>
	public enum SequenceType
	{
		INSTALL
	}

	/// <summary>
	/// An internal singleton, used by SequenceStep and by other code in this assembly.
	/// </summary>
	public class SequenceDB {

		// LOG
		readonly ILog log4 = LogManager.GetLogger (typeof(SequenceDB));

		// VARIABLES
		private string databaseFilePath;
		private string file = "Sequence.db";
		private string databaseFolderPath = DatabaseSettings.Folder;

        // SINGLETON
        internal static SequenceDB Instance = new SequenceDB();

        // CONSTRUCTOR
        private SequenceDB()
		{
			this.databaseFilePath = Path.Combine (databaseFolderPath, file);
			// Tables are created before Instance is handed out; failures only reach the Debug log.
			this.createDbFile();
		}

		// create DB and table if not exists
		private void createDbFile() {

			if(!Directory.Exists(this.databaseFolderPath))
				Directory.CreateDirectory (this.databaseFolderPath);
			
			string isNewDBFile = File.Exists(this.databaseFilePath) ? "False" : "True";

			System.Data.SQLite.SQLiteConnection conn = null;

			try {
				conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + 
						   	this.databaseFilePath + ";Version=3;New=" + isNewDBFile + ";Compress=True;");
				conn.Open ();
				System.Data.SQLite.SQLiteCommand command = conn.CreateCommand ();
				command.CommandText = @"CREATE TABLE IF NOT EXISTS 'sequence' ('id' CHAR(36) NOT NULL, 'type' VARCHAR(100) NOT NULL, 'completed' bit NOT NULL, 'last_result' TEXT, 'stamp' TIMESTAMP NOT NULL default CURRENT_TIMESTAMP);";
				command.ExecuteNonQuery ();
				System.Data.SQLite.SQLiteCommand command2 = conn.CreateCommand ();
				// sequence_step.id has no key or autoincrement; create(SequenceStep) supplies each
				// value itself.
				command2.CommandText = @"CREATE TABLE IF NOT EXISTS 'sequence_step' ('id' int, 'seq_id' CHAR(36) NOT NULL, 'advice' VARCHAR(100) NOT NULL, 'completed' bit NOT NULL, 'result' TEXT, 'stamp' TIMESTAMP NOT NULL default CURRENT_TIMESTAMP);";
				command2.ExecuteNonQuery ();
			} catch (Exception ex) {
				log4.Debug ("createDBFile", ex);
			} finally {
				if (conn != null)
					conn.Close ();
			}
		}

		// database connection
		private System.Data.SQLite.SQLiteConnection getConnection() {
			// Returns null when opening fails, after closing the half-made connection; every
			// caller checks for null before using it.
			System.Data.SQLite.SQLiteConnection conn = null;
			try {
				conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + 
					this.databaseFilePath + ";Version=3;New=False;Compress=True;");
				conn.Open ();
			} catch(Exception ex) {
				log4.Error("can not open db connection to sequence", ex);
				this.closeConnection (conn);
			}
			return conn;
		}

		// close database connection
		private void closeConnection(System.Data.SQLite.SQLiteConnection conn) {
			// Close errors are logged and not rethrown, so a finally block calling this cannot
			// throw from here.
			if (conn != null) {
				try {
					conn.Close ();
				} catch(Exception ex) {
					log4.Error("can not close db connection to sequence", ex);
				}
			}
		}

		// read from database
		private Sequence readerToSequence(System.Data.SQLite.SQLiteDataReader r) {
			// Column order must match the SELECT lists of GET_SEQ and GET_LASTSEQBYTYPE. Parse
			// errors are logged and give null instead of throwing.
			try {
				string id = r.GetString(0);
				string types = r.GetString(1);
				string completed = r.GetString(2);
				string lastResult = r.GetString(3);

				return new Sequence(id, (SequenceType)Enum.Parse(typeof(SequenceType), types), bool.Parse(completed), lastResult);
			} catch(Exception ex) {
				log4.Error("can not parse sequence from reader", ex);
			}
			return null;
		}

		// read from database
		private SequenceStep readerToStep(System.Data.SQLite.SQLiteDataReader r) {
			// Column order must match GET_STEP, GET_STEPSBYSEQ and GET_LASTSTEP. Completed holds
			// "True"/"False" text, which bool.Parse reads back.
			try {
				int id = r.GetInt32(0);
				string seqId = r.GetString(1);
				string advice = r.GetString(2);
				bool completed = bool.Parse (r.GetString(3));
				string result = r.GetString(4);

				return new SequenceStep(id, seqId, advice, completed, result);
			} catch(Exception ex) {
				log4.Error("can not parse step from reader", ex);
			}
			return null;
		}

		// query a sequence
		private const string GET_SEQ = @"SELECT id, type, completed, last_result FROM sequence WHERE id = @id;";
		/// <summary>
		/// Only the first matching row is read. getSteps then loads the steps on a second
		/// connection while this one is still open; if that fails, null is passed to setSteps.
		/// </summary>
		public Sequence get(string id) {

			System.Data.SQLite.SQLiteConnection conn = this.getConnection();
			if (conn == null){
				log4.Error ("can not request sequence, no sqlite connection");
				return null;
			}

			try {
				System.Data.SQLite.SQLiteCommand command = conn.CreateCommand ();
				command.CommandText = GET_SEQ;
				command.Parameters.AddWithValue("@id", id ?? string.Empty);
				System.Data.SQLite.SQLiteDataReader r = command.ExecuteReader ();

				// HasRows is checked before Read, so an unknown id falls through to the final
				// return null.
				if (r.HasRows) {
					r.Read ();

					Sequence seq = readerToSequence (r);
					if (seq == null)
						return null;

					seq.setSteps (getSteps (seq.Id));

					return seq;
				} 
			} catch(Exception ex) {
				log4.Error("can not query sequence, query error", ex);
			} finally {
				this.closeConnection (conn);
			}
			return null;
		}

		// query a sequence step
		private const string GET_STEP = @"SELECT id, seq_id, advice, completed, result FROM sequence_step WHERE id = @id;";
		/// <summary>
		/// Returns null when the id has no row, the row cannot be parsed, or the query fails.
		/// </summary>
		public SequenceStep get(int id) {

			System.Data.SQLite.SQLiteConnection conn = this.getConnection();
			if (conn == null){
				log4.Error ("can not request sequence_step, no sqlite connection");
				return null;
			}

			try {
				System.Data.SQLite.SQLiteCommand command = conn.CreateCommand ();
				command.CommandText = GET_STEP;
				command.Parameters.AddWithValue("@id", id);
				System.Data.SQLite.SQLiteDataReader r = command.ExecuteReader ();

				if (r.HasRows) {
					r.Read ();

					SequenceStep step = readerToStep(r);

					if (step == null)
						return null;
					
					return step;
				} 
			} catch(Exception ex) {
				log4.Error("can not query sequence_step, query error", ex);
			} finally {
				this.closeConnection (conn);
			}
			return null;
		}

		// query a sequence steps
		private const string GET_STEPSBYSEQ = @"SELECT id, seq_id, advice, completed, result FROM sequence_step WHERE seq_id = @seqId ORDER BY id ASC;";
		/// <summary>
		/// Steps come back in ascending id order, which is creation order because each create takes
		/// the next id. Rows that fail to parse are skipped, and a query error returns null rather
		/// than a partial list. A sequence with no steps gives an empty list.
		/// </summary>
		public List<SequenceStep> getSteps(string seqId) {

			System.Data.SQLite.SQLiteConnection conn = this.getConnection();
			if (conn == null){
				log4.Error ("can not request sequence_steps, no sqlite connection");
				return null;
			}

			List<SequenceStep> steps = new List<SequenceStep>();

			try {
				System.Data.SQLite.SQLiteCommand command = conn.CreateCommand ();
				command.CommandText = GET_STEPSBYSEQ;
				command.Parameters.AddWithValue("@seqId", seqId ?? string.Empty);
				System.Data.SQLite.SQLiteDataReader r = command.ExecuteReader ();

				while (r.Read()) {
					SequenceStep step = readerToStep (r);

					if (step != null)
						steps.Add (step);
				} 
			} catch(Exception ex) {
				log4.Error("can not query sequence_steps, query error", ex);
				return null;
			} finally {
				this.closeConnection (conn);
			}
			return steps;
		}

		// query a last sequence by type
		private const string GET_LASTSEQBYTYPE = @"SELECT id, type, completed, last_result FROM sequence WHERE type = @type ORDER BY stamp DESC LIMIT 1;";
		/// <summary>
		/// Returns the row with the newest stamp for that type, or null. Unlike get(string), it
		/// does not load the steps.
		/// </summary>
		public Sequence getLastSequenceByType(SequenceType type) {
			System.Data.SQLite.SQLiteConnection conn = this.getConnection();
			if (conn == null){
				log4.Error ("can not request last sequence by type, no sqlite connection");
				return null;
			}

			try {
				System.Data.SQLite.SQLiteCommand command = conn.CreateCommand ();
				command.CommandText = GET_LASTSEQBYTYPE;
				command.Parameters.AddWithValue("@type", type.ToString());
				System.Data.SQLite.SQLiteDataReader r = command.ExecuteReader ();

				if (r.HasRows) {
					r.Read ();

					Sequence seq = readerToSequence (r);
					if (seq == null)
						return null;

					return seq;
				} else
                    return null;
			} catch(Exception ex) {
				log4.Error("con not create sequence, query error", ex);
			} finally {
				this.closeConnection (conn);
			}
			return null;
		}

		// query a last sequence step id
		private const string GET_LASTSTEP = @"SELECT id, seq_id, advice, completed, result FROM sequence_step ORDER BY id DESC LIMIT 1;";
		/// <summary>
		/// Reads sequence_step and returns the largest step id across all sequences. It returns 0
		/// when the table is empty and -1 when the connection, query or parse fails, so callers
		/// must treat negatives as errors.
		/// </summary>
		public int getLastSequenceId() {
			System.Data.SQLite.SQLiteConnection conn = this.getConnection();
			if (conn == null){
				log4.Error ("can not request last sequence id, no sqlite connection");
				return -1;
			}

			try {
				System.Data.SQLite.SQLiteCommand command = conn.CreateCommand ();
				command.CommandText = GET_LASTSTEP;
				System.Data.SQLite.SQLiteDataReader r = command.ExecuteReader ();

				if (r.HasRows) {
					r.Read ();

					SequenceStep seq = readerToStep (r);
					// An unreadable row gives no usable id, so this also reports -1.
					if (seq == null)
						return -1;

					return seq.Id;
				} else
					return 0;
			} catch(Exception ex) {
				log4.Error("con not create sequence, query error", ex);
			} finally {
				this.closeConnection (conn);
			}
			return -1;
		}

		// add or update sequence steps
		private bool addOrUpdateSteps(Sequence seq) {
			// The loop stops at the first failure, and steps saved before it stay stored.
			foreach (SequenceStep seqStep in seq.Steps) {
                // Each step is tied to this sequence before saving, so steps built with the public
                // SequenceStep constructor get their seq_id here.
                seqStep.SeqId = seq.Id;
				if (seqStep.Id > 0) {
					if (!this.update(seqStep))
						return false;
				} else {
					if (!this.create (seqStep))
						return false;
				}
			}
			return true;
		}

		// create a sequence
		private const string CREATE_SEQ = @"INSERT INTO sequence ('id', 'type', 'completed', 'last_result') VALUES (@id, @type, @completed, @lastResult);";
		/// <summary>
		/// The sequence row and its steps are not written in one transaction, so false can be
		/// returned after the sequence row was stored when a step failed.
		/// </summary>
		public bool create(Sequence seq) {
			System.Data.SQLite.SQLiteConnection conn = this.getConnection();
			System.Data.SQLite.SQLiteCommand command = null;

			if (conn == null){
				log4.Error ("can not create sequence, no sqlite connection");
				return false;
			}

			try {
				command = conn.CreateCommand ();
				command.CommandText = CREATE_SEQ;
				// A null id is stored as an empty string, which the NOT NULL column accepts.
				command.Parameters.AddWithValue("@id", seq.Id ?? string.Empty);
				command.Parameters.AddWithValue("@type", seq.Type.ToString());
				command.Parameters.AddWithValue("@completed", seq.Completed.ToString());
				command.Parameters.AddWithValue("@lastResult", seq.LastResult ?? string.Empty);
				command.ExecuteNonQuery ();

				// Steps are saved through create and update, each on its own connection, while
				// this one stays open until finally.
				if (!this.addOrUpdateSteps (seq))
					return false;
			} catch (Exception ex) {
				log4.Error ("con not create sequence, query error", ex);
				return false;
			} finally {
				this.closeConnection (conn);
			}

			return true;
		}

		// create a sequence step
		private const string CREATE_STEP = @"INSERT INTO sequence_step('id', 'seq_id', 'advice', 'completed', 'result') VALUES (@id, @seqId, @advice, @completed, @result);";
		public bool create(SequenceStep seq) {
			System.Data.SQLite.SQLiteConnection conn = this.getConnection();
			System.Data.SQLite.SQLiteCommand command = null;

			if (conn == null){
				log4.Error ("can not create sequence_step, no sqlite connection");
				return false;
			}

            // The next id is the largest stored id plus one: with steps 1 to 7 stored, this step
            // gets 8; with none, it gets 1. A -1 from the lookup stops the insert.
            int lastId = this.getLastSequenceId();

            if ( lastId < 0)
            {
                log4.Error("can not create sequence_step, no valid previous id");
                return false;
            }
			
			// The id is set on the object before the insert, so it stays set even if the insert
			// fails; SequenceStep.save resets it to 0 in that case.
			seq.Id = lastId + 1;

			try {
				command = conn.CreateCommand ();
				command.CommandText = CREATE_STEP;
				command.Parameters.AddWithValue("@id", seq.Id);
				command.Parameters.AddWithValue("@seqId", seq.SeqId ?? string.Empty);
				command.Parameters.AddWithValue("@advice", seq.Advice ?? string.Empty);
				// Written as "True"/"False" text, which readerToStep parses back.
				command.Parameters.AddWithValue("@completed", seq.Completed.ToString());
				command.Parameters.AddWithValue("@result", seq.Result ?? string.Empty);
				command.ExecuteNonQuery ();
			} catch (Exception ex) {
				log4.Error ("con not create sequence_step, query error", ex);
				return false;
			} finally {
				this.closeConnection (conn);
			}

			return true;
		}

		// update a sequence
		private const string UPDATE_SEQ = @"UPDATE sequence SET type = @type, completed = @completed, last_result = @lastResult WHERE id = @id;";
		/// <summary>
		/// As with create, a failure while saving steps returns false after the sequence row was written.
		/// </summary>
		public bool update(Sequence seq) {
			System.Data.SQLite.SQLiteConnection conn = this.getConnection();
			System.Data.SQLite.SQLiteCommand command = null;

			if (conn == null){
				log4.Error ("can not update sequence, no sqlite connection");
				return false;
			}

			try {
				command = conn.CreateCommand ();
				command.CommandText = UPDATE_SEQ;
				command.Parameters.AddWithValue("@id", seq.Id ?? string.Empty);
				command.Parameters.AddWithValue("@type", seq.Type.ToString());
				command.Parameters.AddWithValue("@completed", seq.Completed.ToString());
				command.Parameters.AddWithValue("@lastResult", seq.LastResult ?? string.Empty);
				// Rows are matched by id. An id with no stored row changes nothing, and the steps
				// are still saved afterwards.
				command.ExecuteNonQuery ();

				// Steps with an id above 0 are updated and the others created, so steps added to a
				// stored sequence are inserted here.
				if (!this.addOrUpdateSteps (seq))
					return false;
			} catch (Exception ex) {
				log4.Error ("con not update sequence, query error", ex);
				return false;
			} finally {
				this.closeConnection (conn);
			}

			return true;
		}

		// update a sequence step
		private const string UPDATE_STEP = @"UPDATE sequence_step SET seq_id = @seqId, advice = @advice, completed = @completed, result = @result WHERE id = @id;";
		/// <summary>
		/// Matches the row by id and also rewrites seq_id. The row count from ExecuteNonQuery is
		/// not checked, so an id with no row still returns true.
		/// </summary>
		public bool update(SequenceStep seq) {
			System.Data.SQLite.SQLiteConnection conn = this.getConnection();
			System.Data.SQLite.SQLiteCommand command = null;

			if (conn == null){
				log4.Error ("can not update sequence_step, no sqlite connection");
				return false;
			}

			try {
				command = conn.CreateCommand ();
				command.CommandText = UPDATE_STEP;
				command.Parameters.AddWithValue("@id", seq.Id);
				command.Parameters.AddWithValue("@seqId", seq.SeqId ?? string.Empty);
				command.Parameters.AddWithValue("@advice", seq.Advice ?? string.Empty);
				command.Parameters.AddWithValue("@completed", seq.Completed.ToString());
				command.Parameters.AddWithValue("@result", seq.Result ?? string.Empty);
				command.ExecuteNonQuery ();
			} catch (Exception ex) {
				log4.Error ("con not update sequence_step, query error", ex);
				return false;
			} finally {
				this.closeConnection (conn);
			}

			return true;
		}

    }
}
