using System;
using System.Data;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Xunit;

namespace synoza.Tests
{
	// conuse through Mono's SqlClient to the SQL Server stand-in, on a SQLite file made from src/schema.sql.
	public class ConuseTests
	{
		private static readonly string strConnectionString = Start();

		private static string Start()
		{
			string strDatabase = Path.GetTempFileName();
			using (SqliteConnection myConnection = new SqliteConnection("Data Source=" + strDatabase))
			{
				myConnection.Open();
				new SqliteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")) +
					"INSERT INTO LU_APPNAME VALUES (1, 'Excel'), (2, 'Word'), (3, 'Paint');" +
					"INSERT INTO LU_SERVERNAME VALUES (1, 'alpha'), (2, 'beta');" +
					"INSERT INTO LU_SERVER VALUES (10, 1), (20, 2);" +
					"INSERT INTO SDB_SESSION VALUES (1, 10, '2026-01-05 08:00:00', '2026-01-05 10:00:00'), (1, 20, '2026-01-05 09:00:00', '2026-01-05 11:00:00')," +
					"(1, 10, '2026-01-05 10:00:00', '2026-01-05 12:00:00'), (2, 10, '2026-01-05 09:30:00', '2026-01-05 09:45:00')," +
					"(2, 20, '2026-01-05 09:40:00', '2026-01-05 10:30:00'), (3, 20, '2026-01-05 09:50:00', '2026-01-05 09:55:00')," +
					"(3, 20, '2026-01-05 13:00:00', '2026-01-05 15:00:00'), (1, 20, '2026-01-05 14:00:00', '2026-01-05 16:00:00');", myConnection).ExecuteNonQuery();
			}
			SqlServer.Server server = new SqlServer.Server(strDatabase, 0);
			new System.Threading.Thread(server.Serve) { IsBackground = true }.Start();
			return "Data Source=127.0.0.1," + server.Port + ";User ID=sa;Password=x";
		}

		private static string[] Peaks(System.Data.DataTable dtObjMx)
		{
			return dtObjMx.DefaultView.Cast<DataRowView>().Select(r => r["object"] + " " + r["mx"] + " " + ((DateTime)r["date"]).ToString("HH:mm")).ToArray();
		}

		[Fact]
		public void ApplicationPeaksShiftWindowAndTimesByUtcOffset()
		{
			synoza.conuse usage = new synoza.conuse();
			usage.ConnectionString = strConnectionString;
			usage.UtcOffset = 2.5F;
			Assert.Equal(new[] {"Excel 3 12:30", "Word 2 12:10", "Paint 1 12:20"},
				Peaks(usage.getConcurrentApplication(new DateTime(2026, 1, 5, 10, 30, 0), new DateTime(2026, 1, 5, 14, 30, 0))));
		}

		[Fact]
		public void ServerPeaks()
		{
			synoza.conuse usage = new synoza.conuse();
			usage.ConnectionString = strConnectionString;
			usage.Provider = "System.Data.SqlClient";
			Assert.Equal(new[] {"beta 3 09:50", "alpha 2 09:30"},
				Peaks(usage.getConcurrentServer(new DateTime(2026, 1, 5, 9, 0, 0), new DateTime(2026, 1, 5, 10, 0, 0))));
			usage.UtcOffset = 2.5F;
			Assert.Equal(new[] {"beta 3 12:20", "alpha 2 12:00"},
				Peaks(usage.getConcurrentServer(new DateTime(2026, 1, 5, 11, 30, 0), new DateTime(2026, 1, 5, 12, 30, 0))));
		}

		[Fact]
		public void WindowWithoutSessionsGivesEmptyTable()
		{
			synoza.conuse usage = new synoza.conuse();
			usage.ConnectionString = strConnectionString;
			Assert.Empty(usage.getConcurrentApplication(new DateTime(2026, 1, 6), new DateTime(2026, 1, 7)).Rows);
		}
	}
}
