/*
 * Gives the app one shared SQLite handle that runs SQL text and returns the rows as a JSON array
 * string. openDB must be called first: it copies the named database from the app's assets into the
 * default files root if no copy is there yet, then builds the connection. runQuery fills a
 * DataTable through an adapter and hands it to dataTableToJson, which turns each row into an
 * object keyed by column name.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using Android.Locations;
using System.IO;
using System.Data;

using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fish {
	public class SQLite {
		/// <summary>
		/// Created on the first GetInstance call; each openDB replaces conn on this same object.
		/// </summary>
		public static SQLite instance = null;
		public SqliteConnection conn;

		public SQLite() {
		}

		public static SQLite GetInstance() {
			if (instance == null) {
				instance = new SQLite();
			}
			return instance;
		}

		public bool openDB (string filePath) {
			try{
				string dbPath = processFile (filePath);
				//create the connection
				string connectionString = string.Format("Data Source={0};Version=3;",dbPath);
				FSUtil.FSLog ("connectionString",connectionString);
				// Constructing the connection does not open the file; runQuery opens it around
				// each query.
				conn = new SqliteConnection (connectionString);
				return true;
			}catch(Exception e){
				FSUtil.FSLog ("openDB", "error: " + e.ToString ());
				return false;
			}
		}


		public string runQuery(string sql){
			FSUtil.FSLog ("runQuery", sql);
			// Requires a successful openDB first; the connection is opened and closed around each
			// query, a failed one too.
			conn.Open ();
			try {
				SqliteDataAdapter adapter = new SqliteDataAdapter (sql,conn);
				DataTable dataTable = new DataTable ();
				adapter.AcceptChangesDuringFill = false;
				adapter.Fill (dataTable);
				string output = dataTableToJson (dataTable).ToString ();
				FSUtil.FSLog ("runQuery", "end");
				adapter = null;
				dataTable.Clear ();
				dataTable = null;
				return output;
			} finally {
				conn.Close ();
			}
		}

		public JArray dataTableToJson(System.Data.DataTable dt){
			JArray jsonArray = new JArray ();
			JObject jsonObject;
			foreach (DataRow dr in dt.Rows) {
				jsonObject = new JObject ();
				foreach (DataColumn col in dt.Columns)
					jsonObject.Add(col.ColumnName.Trim(),JToken.FromObject(dr[col]));
				jsonArray.Add (jsonObject);
			}

			return jsonArray;
		}



		public string processFile(string filePath){
			// filePath serves both as the asset name and as the path under the files root.
			string dbPath = Path.Combine (FSUtil.files.DefaultRoot, filePath);
			FSUtil.FSLog ("processFile", "newFilePath: " + dbPath);
			// An existing copy is reused as it is, so the asset is copied only once.
			if (!File.Exists (dbPath)) {
				// read file from assets
				Stream input = MainClass.Instance.Assets.Open (filePath);
				// create output file

				using (FileStream output = File.Create(dbPath))
				{
					int read = 2048;
					byte[] buffer = new byte[2048];
					// Copies 2048-byte chunks until Read returns 0; the starting value of read is
					// overwritten before use.
					while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
						output.Write(buffer, 0, read);
				}
				input.Close ();
			}

			return dbPath;
		}
	}
}
