using System;
using System.Data;

namespace synoza
{
	// Typed DataSet of the sessions read (SDB_SESSION) and the peaks found (ObjMx), with the members synoza.cs uses.
	public class ConcurrentUsage : System.Data.DataSet
	{
		private SDB_SESSIONDataTable tableSDB_SESSION = new SDB_SESSIONDataTable();
		private ObjMxDataTable tableObjMx = new ObjMxDataTable();

		public ConcurrentUsage()
		{
			this.DataSetName = "ConcurrentUsage";
			this.Tables.Add(this.tableSDB_SESSION);
			this.Tables.Add(this.tableObjMx);
		}

		public SDB_SESSIONDataTable SDB_SESSION
		{
			get{return this.tableSDB_SESSION;}
		}

		public ObjMxDataTable ObjMx
		{
			get{return this.tableObjMx;}
		}

		public class SDB_SESSIONDataTable : System.Data.DataTable
		{
			public SDB_SESSIONDataTable() : base("SDB_SESSION")
			{
				this.Columns.Add("OBJECTNAME", typeof(string));
				this.Columns.Add("type", typeof(int));
				this.Columns.Add("ts", typeof(System.DateTime));
			}

			public SDB_SESSIONRow NewSDB_SESSIONRow()
			{
				return (SDB_SESSIONRow)this.NewRow();
			}

			public void AddSDB_SESSIONRow(SDB_SESSIONRow row)
			{
				this.Rows.Add(row);
			}

			protected override System.Type GetRowType()
			{
				return typeof(SDB_SESSIONRow);
			}

			protected override System.Data.DataRow NewRowFromBuilder(System.Data.DataRowBuilder builder)
			{
				return new SDB_SESSIONRow(builder);
			}
		}

		public class SDB_SESSIONRow : System.Data.DataRow
		{
			internal SDB_SESSIONRow(System.Data.DataRowBuilder rb) : base(rb)
			{
			}

			public string OBJECTNAME
			{
				get{return (string)this["OBJECTNAME"];}
				set{this["OBJECTNAME"] = value;}
			}

			public int type
			{
				get{return (int)this["type"];}
				set{this["type"] = value;}
			}

			public System.DateTime ts
			{
				get{return (System.DateTime)this["ts"];}
				set{this["ts"] = value;}
			}

			public bool IstsNull()
			{
				return this.IsNull("ts");
			}

			public void SettsNull()
			{
				this["ts"] = System.Convert.DBNull;
			}
		}

		public class ObjMxDataTable : System.Data.DataTable
		{
			public ObjMxDataTable() : base("ObjMx")
			{
				this.Columns.Add("object", typeof(string));
				this.Columns.Add("mx", typeof(int));
				this.Columns.Add("date", typeof(System.DateTime));
			}

			public ObjMxRow NewObjMxRow()
			{
				return (ObjMxRow)this.NewRow();
			}

			public void AddObjMxRow(ObjMxRow row)
			{
				this.Rows.Add(row);
			}

			protected override System.Type GetRowType()
			{
				return typeof(ObjMxRow);
			}

			protected override System.Data.DataRow NewRowFromBuilder(System.Data.DataRowBuilder builder)
			{
				return new ObjMxRow(builder);
			}
		}

		public class ObjMxRow : System.Data.DataRow
		{
			internal ObjMxRow(System.Data.DataRowBuilder rb) : base(rb)
			{
			}

			public string _object
			{
				get{return (string)this["object"];}
				set{this["object"] = value;}
			}

			public int mx
			{
				get{return (int)this["mx"];}
				set{this["mx"] = value;}
			}

			public System.DateTime date
			{
				get{return (System.DateTime)this["date"];}
				set{this["date"] = value;}
			}
		}
	}
}
