using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using MySql.Data.MySqlClient;
using WebSafetyAnalyser.DAL;
using WebSafetyAnalyser.Utils;
using Xunit;

// The jobs share the databases, the event file, the mailbox and the folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebSafetyAnalyser.Tests
{
	/// <summary>
	/// Reaches the servers that stubs/start.sh started, with the program's own settings.
	/// </summary>
	public static class Stands
	{
		public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

		public static LocationManager Settings()
		{
			LocationManager settings = new LocationManager();
			settings.load();
			return settings;
		}

		/// <summary>
		/// Runs sql on one of the MySQL databases and returns the first value it reads, if any.
		/// </summary>
		public static object MySql(string database, string sql)
		{
			LocationManager s = Settings();
			using (MySqlConnection con = new MySqlConnection(String.Format("SERVER={0};DATABASE={1};UID={2};PASSWORD={3};", s.ServiceName, database, s.User, s.Pass))) {
				con.Open();
				return new MySqlCommand(sql, con).ExecuteScalar();
			}
		}

		/// <summary>
		/// Runs sql on the SQL Server database and returns its rows, each as "v1|v2|...".
		/// </summary>
		public static List<string> SqlServer(string sql)
		{
			LocationManager s = Settings();
			List<string> rows = new List<string>();
			using (SqlConnection con = new SqlConnection(String.Format("Server={0};Database={1};uid={2};pwd={3};", s.SRServiceName, s.SRDB, s.SRUser, s.SRPass))) {
				con.Open();
				using (SqlDataReader reader = new SqlCommand(sql, con).ExecuteReader()) {
					while (reader.Read()) {
						object[] values = new object[reader.FieldCount];
						reader.GetValues(values);
						rows.Add(String.Join("|", values));
					}
				}
			}
			return rows;
		}

		/// <summary>
		/// Subscribes all six events as Program does, starts the process and waits for its event,
		/// then stops it.
		/// </summary>
		public static void Run(SRSyncProcess.Process process, Func<SRSyncProcess, bool> start)
		{
			SRSyncProcess sync = new SRSyncProcess();
			ManualResetEvent finished = new ManualResetEvent(false);
			sync.P1 += delegate(object sender, CustomEventArgs ca) { finished.Set(); };
			sync.P2 += delegate(object sender, CustomEventArgs ca) { finished.Set(); };
			sync.P3 += delegate(object sender, CustomEventArgs ca) { finished.Set(); };
			sync.FP3 += delegate(object sender, CustomEventArgs ca) { finished.Set(); };
			sync.P4 += delegate(object sender, CustomEventArgs ca) { finished.Set(); };
			sync.FP4 += delegate(object sender, CustomEventArgs ca) { finished.Set(); };
			Assert.True(start(sync));
			Assert.True(finished.WaitOne(60000), process + " did not finish");
			sync.stop(process);
		}
	}
}
