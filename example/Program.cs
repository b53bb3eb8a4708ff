using System;
using System.Data;

namespace example
{
	// Usage: example.exe <connection string> <start> <end> [UtcOffset] [Provider]
	public class Program
	{
		public static void Main(string[] args)
		{
			synoza.conuse usage = new synoza.conuse();
			usage.ConnectionString = args[0];
			if (args.Length > 3)
				usage.UtcOffset = float.Parse(args[3]);
			if (args.Length > 4)
				usage.Provider = args[4];
			System.DateTime dtStart = System.DateTime.Parse(args[1]);
			System.DateTime dtEnd = System.DateTime.Parse(args[2]);
			Print("Applications", usage.getConcurrentApplication(dtStart, dtEnd));
			Print("Servers", usage.getConcurrentServer(dtStart, dtEnd));
		}

		private static void Print(string strTitle, System.Data.DataTable dtObjMx)
		{
			Console.WriteLine(strTitle + ": object, mx, date");
			foreach (System.Data.DataRowView drv in dtObjMx.DefaultView)
				Console.WriteLine("{0}, {1}, {2:yyyy-MM-dd HH:mm:ss}", drv["object"], drv["mx"], drv["date"]);
		}
	}
}
