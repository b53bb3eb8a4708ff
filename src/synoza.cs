/*
 * Computes, for each application or for each server, the highest number of overlapping sessions in
 * a time window and the moment that peak was first reached. A public method shifts the window by
 * the UTC offset and picks provider-specific SQL. The SQL returns one +1 event per session start
 * and one -1 event per session end. A private sweep method runs that SQL and keeps a running sum
 * of the events for each name. Set ConnectionString, Provider and UtcOffset before calling either
 * public method, because all three are read from the instance fields on every call.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OracleClient;

namespace synoza
{
	public class conuse
	{
		/// <summary>
		/// Used as-is by whichever connection type the provider selects.
		/// </summary>
		private string strConnectionString;
		/// <summary>
		/// Compared against exact namespace strings; null or any other value falls to the SQL
		/// Server path.
		/// </summary>
		private string strProvider;
		/// <summary>
		/// Hours between the caller's times and the stored times; fractional values such as 5.5 are
		/// allowed and default to 0.
		/// </summary>
		private float utcOffset;

		public conuse()
		{
		}

		/// <summary>
		/// Returns one row per application name with its peak concurrency (mx) and the time of that
		/// peak (date).
		/// </summary>
		public System.Data.DataTable getConcurrentApplication(System.DateTime dtStart,System.DateTime dtEnd)
		{
			System.Data.DataTable conTable = new System.Data.DataTable();
			string strSql = string.Empty;

			// The window moves back by the offset to match stored times, while the SQL moves
			// returned timestamps forward again; with offset 2, a 10:00 request compares against
			// 08:00 in the table.
			dtStart = dtStart.AddHours(-1 * utcOffset);
			dtEnd = dtEnd.AddHours(-1 * utcOffset);

			switch (strProvider)
			{
				case "System.Data.OracleClient":
					// Oracle date arithmetic counts in days, so offset/24 adds hours. A session is
					// kept when it overlaps the window at all, so sessions begun before dtStart
					// still count toward concurrency inside it. Sorting type DESC puts +1 before
					// -1 at equal times, so a session starting exactly when another ends is
					// counted as overlapping.
					strSql = "SELECT LU_APPNAME.APPNAME AS OBJECTNAME, SESSIONSTART + (:utcOffset/24) AS ts, 1 AS type FROM SDB_SESSION, LU_APPNAME WHERE (LU_APPNAME.PK_APPNAMEID = SDB_SESSION.FK_APPNAMEID) AND (SESSIONSTART <= :dtEnd) AND (SESSIONEND >= :dtStart) UNION ALL SELECT LU_APPNAME.APPNAME AS OBJECTNAME, SESSIONEND + (:utcOffset/24), -1 FROM SDB_SESSION, LU_APPNAME WHERE (LU_APPNAME.PK_APPNAMEID = SDB_SESSION.FK_APPNAMEID) AND (SESSIONSTART <= :dtEnd) AND (SESSIONEND >= :dtStart) ORDER BY OBJECTNAME, ts, type DESC";
					conTable = this.getConcurrentOracle(strSql,dtStart,dtEnd);
					break;
				
				case "System.Data.SqlClient":
					// DATEADD in minutes lets a fractional hour offset through; 5.5 becomes 330
					// minutes.
					strSql = "SELECT LU_APPNAME.APPNAME AS OBJECTNAME, DATEADD(mi, @utcOffset * 60, SESSIONSTART) AS ts, 1 AS type FROM SDB_SESSION (NOLOCK), LU_APPNAME (NOLOCK) WHERE (LU_APPNAME.PK_APPNAMEID = SDB_SESSION.FK_APPNAMEID) AND (SESSIONSTART <= @dtEnd) AND (SESSIONEND >= @dtStart) UNION ALL SELECT LU_APPNAME.APPNAME AS OBJECTNAME, DATEADD(mi, @utcOffset * 60, SESSIONEND), -1 FROM SDB_SESSION (NOLOCK), LU_APPNAME (NOLOCK) WHERE (LU_APPNAME.PK_APPNAMEID = SDB_SESSION.FK_APPNAMEID) AND (SESSIONSTART <= @dtEnd) AND (SESSIONEND >= @dtStart) ORDER BY APPNAME, ts, type DESC";
					conTable = this.getConcurrentSQL(strSql,dtStart,dtEnd);
					break;
			
				// Same query as the SqlClient case.
				default:
					strSql = "SELECT LU_APPNAME.APPNAME AS OBJECTNAME, DATEADD(mi, @utcOffset * 60, SESSIONSTART) AS ts, 1 AS type FROM SDB_SESSION (NOLOCK), LU_APPNAME (NOLOCK) WHERE (LU_APPNAME.PK_APPNAMEID = SDB_SESSION.FK_APPNAMEID) AND (SESSIONSTART <= @dtEnd) AND (SESSIONEND >= @dtStart) UNION ALL SELECT LU_APPNAME.APPNAME AS OBJECTNAME, DATEADD(mi, @utcOffset * 60, SESSIONEND), -1 FROM SDB_SESSION (NOLOCK), LU_APPNAME (NOLOCK) WHERE (LU_APPNAME.PK_APPNAMEID = SDB_SESSION.FK_APPNAMEID) AND (SESSIONSTART <= @dtEnd) AND (SESSIONEND >= @dtStart) ORDER BY APPNAME, ts, type DESC";
					conTable = this.getConcurrentSQL(strSql,dtStart,dtEnd);
					break;
			}

			return conTable;
		}

		/// <summary>
		/// Same as getConcurrentApplication, but groups sessions by server name through LU_SERVER
		/// and LU_SERVERNAME.
		/// </summary>
		public System.Data.DataTable getConcurrentServer(System.DateTime dtStart,System.DateTime dtEnd)
		{
			System.Data.DataTable conTable = new System.Data.DataTable();
			string strSql = string.Empty;

			dtStart = dtStart.AddHours(-1 * utcOffset);
			dtEnd = dtEnd.AddHours(-1 * utcOffset);

			switch (strProvider)
			{
				case "System.Data.OracleClient":
					strSql = "SELECT LU_SERVERNAME.SERVERNAME AS OBJECTNAME, SDB_SESSION.SESSIONSTART + (:utcOffset/24) AS ts, 1 AS type FROM SDB_SESSION INNER JOIN LU_SERVER ON SDB_SESSION.FK_SERVERID = LU_SERVER.PK_SERVERID INNER JOIN LU_SERVERNAME ON LU_SERVER.FK_SERVERNAMEID = LU_SERVERNAME.PK_SERVERNAMEID WHERE (SDB_SESSION.SESSIONSTART <= :dtEnd) AND (SDB_SESSION.SESSIONEND >= :dtStart) UNION ALL SELECT LU_SERVERNAME.SERVERNAME AS OBJECTNAME, SDB_SESSION.SESSIONEND + (:utcOffset/24) AS ts, -1  FROM SDB_SESSION INNER JOIN LU_SERVER ON SDB_SESSION.FK_SERVERID = LU_SERVER.PK_SERVERID INNER JOIN LU_SERVERNAME ON LU_SERVER.FK_SERVERNAMEID = LU_SERVERNAME.PK_SERVERNAMEID WHERE (SDB_SESSION.SESSIONSTART <= :dtEnd) AND (SDB_SESSION.SESSIONEND >= :dtStart) ORDER BY OBJECTNAME, ts, type DESC";
					conTable = this.getConcurrentOracle(strSql,dtStart,dtEnd);
					break;

				case "System.Data.SqlClient":
					strSql = "SELECT LU_SERVERNAME.SERVERNAME AS OBJECTNAME, DATEADD(mi, @utcOffset * 60, SDB_SESSION.SESSIONSTART) AS ts, 1 AS type FROM SDB_SESSION INNER JOIN LU_SERVER ON SDB_SESSION.FK_SERVERID = LU_SERVER.PK_SERVERID INNER JOIN LU_SERVERNAME ON LU_SERVER.FK_SERVERNAMEID = LU_SERVERNAME.PK_SERVERNAMEID WHERE (SDB_SESSION.SESSIONSTART <= @dtEnd) AND (SDB_SESSION.SESSIONEND >= @dtStart) UNION ALL SELECT LU_SERVERNAME.SERVERNAME AS OBJECTNAME, DATEADD(mi, @utcOffset * 60, SDB_SESSION.SESSIONEND) AS ts, -1  FROM SDB_SESSION INNER JOIN LU_SERVER ON SDB_SESSION.FK_SERVERID = LU_SERVER.PK_SERVERID INNER JOIN LU_SERVERNAME ON LU_SERVER.FK_SERVERNAMEID = LU_SERVERNAME.PK_SERVERNAMEID WHERE (SDB_SESSION.SESSIONSTART <= @dtEnd) AND (SDB_SESSION.SESSIONEND >= @dtStart) ORDER BY SERVERNAME, ts, type DESC";
					conTable = this.getConcurrentSQL(strSql,dtStart,dtEnd);
					break;
			
				default:
					strSql = "SELECT LU_SERVERNAME.SERVERNAME AS OBJECTNAME, DATEADD(mi, @utcOffset * 60, SDB_SESSION.SESSIONSTART) AS ts, 1 AS type FROM SDB_SESSION INNER JOIN LU_SERVER ON SDB_SESSION.FK_SERVERID = LU_SERVER.PK_SERVERID INNER JOIN LU_SERVERNAME ON LU_SERVER.FK_SERVERNAMEID = LU_SERVERNAME.PK_SERVERNAMEID WHERE (SDB_SESSION.SESSIONSTART <= @dtEnd) AND (SDB_SESSION.SESSIONEND >= @dtStart) UNION ALL SELECT LU_SERVERNAME.SERVERNAME AS OBJECTNAME, DATEADD(mi, @utcOffset * 60, SDB_SESSION.SESSIONEND) AS ts, -1  FROM SDB_SESSION INNER JOIN LU_SERVER ON SDB_SESSION.FK_SERVERID = LU_SERVER.PK_SERVERID INNER JOIN LU_SERVERNAME ON LU_SERVER.FK_SERVERNAMEID = LU_SERVERNAME.PK_SERVERNAMEID WHERE (SDB_SESSION.SESSIONSTART <= @dtEnd) AND (SDB_SESSION.SESSIONEND >= @dtStart) ORDER BY SERVERNAME, ts, type DESC";
					conTable = this.getConcurrentSQL(strSql,dtStart,dtEnd);
					break;
			}

			return conTable;
		}

		/// <summary>
		/// Loads the event rows into the typed SDB_SESSION table, then sweeps them in query order.
		/// Each name's rows must be contiguous, which the ORDER BY guarantees.
		/// </summary>
		private System.Data.DataTable getConcurrentSQL(string strSql,System.DateTime dtStart,System.DateTime dtEnd)
		{
			int cSum = 0;

			string strObjName = string.Empty;
			string strLastObj = string.Empty;

			// Starts at 1 only for the first name, so that name's date stays at its first
			// timestamp until the sum exceeds 1; later names restart at 0.
			int maxCon = 1;
			// Used only if the first row's ts is null; otherwise each null ts reuses the previous
			// row's time.
			System.DateTime actTime = System.DateTime.Now;

			System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection();
			myConnection.ConnectionString = this.strConnectionString;

			System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand();
			myCommand.CommandText = strSql;
			myCommand.Connection = myConnection;
			myCommand.Parameters.AddWithValue("@dtStart", dtStart);
			myCommand.Parameters.AddWithValue("@dtEnd", dtEnd);
			// Bound with a single name, although @utcOffset appears in both halves of the UNION.
			myCommand.Parameters.AddWithValue("@utcOffset", this.utcOffset);

			myConnection.Open();
			System.Data.SqlClient.SqlDataReader dr = myCommand.ExecuteReader();

			ConcurrentUsage dsConcurrent = new ConcurrentUsage();
			ConcurrentUsage.SDB_SESSIONDataTable dtSession = dsConcurrent.SDB_SESSION;
			ConcurrentUsage.ObjMxDataTable dtObjMx = dsConcurrent.ObjMx;
			while(dr.Read())
			{
				ConcurrentUsage.SDB_SESSIONRow drSession = dtSession.NewSDB_SESSIONRow();
				drSession.OBJECTNAME = dr["OBJECTNAME"].ToString();
				// The value goes through its string form and is parsed back.
				drSession.type = int.Parse(dr["type"].ToString());
				// A DBNull ts gives an empty string and is stored as null instead of being parsed.
				if (dr["ts"].ToString() == string.Empty)
					drSession.SettsNull();
				else
					drSession.ts = System.DateTime.Parse(dr["ts"].ToString());

				dtSession.AddSDB_SESSIONRow(drSession);
			}
			myConnection.Close();
			// No overlapping sessions gives an empty ObjMx table with no default sort.
			if (dtSession.Rows.Count == 0)
				return dtObjMx;
			ConcurrentUsage.SDB_SESSIONRow drFirst = (ConcurrentUsage.SDB_SESSIONRow)dtSession.Rows[0];
			strLastObj = drFirst.OBJECTNAME;
			System.DateTime lastTime = drFirst.ts;

			// Example: sessions 10:00-11:00 and 11:00-12:00 give sums 1, 2, 1, 0, because the
			// 11:00 start sorts before the 11:00 end, so mx is 2 with date 11:00.
			foreach(ConcurrentUsage.SDB_SESSIONRow drSession in dtSession.Rows)
			{
				strObjName = drSession.OBJECTNAME;
				if (!drSession.IstsNull())
					actTime = drSession.ts;
				int type = drSession.type;

				// A change of name closes the previous group. Its row is written before the
				// counters reset.
				if (strObjName != strLastObj)
				{
					ConcurrentUsage.ObjMxRow drObjMx = dtObjMx.NewObjMxRow();
					drObjMx._object = strLastObj ;
					drObjMx.mx = maxCon;
					drObjMx.date = lastTime;

					// After the reset, the new name's first +1 makes cSum exceed 0, which moves
					// lastTime to that row's time.
					cSum = 0;
					maxCon = 0;

					strLastObj = strObjName;
					dtObjMx.AddObjMxRow(drObjMx);
				}

				// Only a strictly higher sum moves the date, so ties keep the earliest time of the
				// peak.
				cSum = cSum + type;
				if ( cSum > maxCon)
				{
					maxCon = cSum;
					lastTime = actTime;
				}
			}

			// Emits the last group, which no name change closed; an empty name (for example a
			// DBNull name) skips it.
			if (strLastObj != string.Empty)
			{
				ConcurrentUsage.ObjMxRow drObjMx = dtObjMx.NewObjMxRow();
				drObjMx._object = strLastObj ;
				drObjMx.mx = maxCon;
				drObjMx.date = lastTime;
				dtObjMx.AddObjMxRow(drObjMx);
			}

			// Sorts only the DefaultView; the Rows collection keeps insertion order.
			dtObjMx.DefaultView.Sort = "mx DESC";

			return dtObjMx;
		}

		/// <summary>
		/// Same sweep as getConcurrentSQL, using Oracle classes and bind names without the colon
		/// prefix.
		/// </summary>
		private System.Data.DataTable getConcurrentOracle(string strSql,System.DateTime dtStart,System.DateTime dtEnd)
		{
			int cSum = 0;

			string strObjName = string.Empty;
			string strLastObj = string.Empty;

			// Same first-group start value as in getConcurrentSQL.
			int maxCon = 1;
			System.DateTime actTime = System.DateTime.Now;

			System.Data.OracleClient.OracleConnection myConnection = new System.Data.OracleClient.OracleConnection();
			myConnection.ConnectionString = this.strConnectionString;

			System.Data.OracleClient.OracleCommand myCommand = new System.Data.OracleClient.OracleCommand();
			myCommand.CommandText = strSql;
			myCommand.Connection = myConnection;
			myCommand.Parameters.AddWithValue("dtStart", dtStart);
			myCommand.Parameters.AddWithValue("dtEnd", dtEnd);
			myCommand.Parameters.AddWithValue("utcOffset", this.utcOffset);

			myConnection.Open();
			System.Data.OracleClient.OracleDataReader dr = myCommand.ExecuteReader();

			ConcurrentUsage dsConcurrent = new ConcurrentUsage();
			ConcurrentUsage.SDB_SESSIONDataTable dtSession = dsConcurrent.SDB_SESSION;
			ConcurrentUsage.ObjMxDataTable dtObjMx = dsConcurrent.ObjMx;
			while(dr.Read())
			{
				ConcurrentUsage.SDB_SESSIONRow drSession = dtSession.NewSDB_SESSIONRow();
				drSession.OBJECTNAME = dr["OBJECTNAME"].ToString();
				drSession.type = int.Parse(dr["type"].ToString());
				if (dr["ts"].ToString() == string.Empty)
					drSession.SettsNull();
				else
					drSession.ts = System.DateTime.Parse(dr["ts"].ToString());
				dtSession.AddSDB_SESSIONRow(drSession);
			}
			myConnection.Close();
			if (dtSession.Rows.Count == 0)
				return dtObjMx;
			ConcurrentUsage.SDB_SESSIONRow drFirst = (ConcurrentUsage.SDB_SESSIONRow)dtSession.Rows[0];
			strLastObj = drFirst.OBJECTNAME;
			System.DateTime lastTime = drFirst.ts;

			foreach(ConcurrentUsage.SDB_SESSIONRow drSession in dtSession.Rows)
			{
				strObjName = drSession.OBJECTNAME;
				if (!drSession.IstsNull())
					actTime = drSession.ts;
				int type = drSession.type;

				// Relies on the Oracle ORDER BY OBJECTNAME to keep each name's rows together.
				if (strObjName != strLastObj)
				{
					ConcurrentUsage.ObjMxRow drObjMx = dtObjMx.NewObjMxRow();
					drObjMx._object = strLastObj ;
					drObjMx.mx = maxCon;
					drObjMx.date = lastTime;

					cSum = 0;
					maxCon = 0;

					strLastObj = strObjName;
					dtObjMx.AddObjMxRow(drObjMx);
				}

				cSum = cSum + type;
				if ( cSum > maxCon)
				{
					maxCon = cSum;
					lastTime = actTime;
				}
			}

			if (strLastObj != string.Empty)
			{
				ConcurrentUsage.ObjMxRow drObjMx = dtObjMx.NewObjMxRow();
				drObjMx._object = strLastObj ;
				drObjMx.mx = maxCon;
				drObjMx.date = lastTime;
				dtObjMx.AddObjMxRow(drObjMx);
			}
			// Callers that read Rows directly see unsorted data; only the view is ordered.
			dtObjMx.DefaultView.Sort = "mx DESC";

			return dtObjMx;
		}

		public string ConnectionString
		{
			get{return this.strConnectionString;}
			set{this.strConnectionString = value;}
		}

		/// <summary>
		/// Must be the exact namespace string "System.Data.OracleClient" to use Oracle.
		/// </summary>
		public string Provider
		{
			get{return this.strProvider;}
			set{this.strProvider = value;}
		}

		/// <summary>
		/// Has no getter; the value is read only inside this class.
		/// </summary>
		public float UtcOffset
		{
			set{this.utcOffset = value;}
		}
	}
}
