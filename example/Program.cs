// Example: a caller inside the assembly uses DbHelper (start the SQL Server stand-in first).
// Usage: dotnet run --project example -- 127.0.0.1 14330 sa secret
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace CheckLibrary
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            DbHelper db = new DbHelper();
            // The four arguments from the usage line feed this call in order. With fewer than
            // four, indexing args throws IndexOutOfRangeException before any connection is made.
            db.SetSqlConn(args[0], args[1], "demo", args[2], args[3], "example");
            // The table is created only when TabExists reports it missing, so a rerun keeps the
            // earlier rows and appends three more.
            if (!db.TabExists("Orders"))
            {
                db.ExecuteSql("create table Orders (Id int identity(1,1) primary key, Customer nvarchar(50), Amount decimal(18,2))");
            }

            string[] customers = { "Ann", "Bob", "Cid" };
            for (int i = 0; i < customers.Length; i++)
            {
                // The amounts come from 10m * (i + 1): Ann gets 10, Bob 20 and Cid 30.
                db.ExecuteSql("insert into Orders (Customer, Amount) values (@customer, @amount)",
                    new SqlParameter("@customer", customers[i]), new SqlParameter("@amount", 10m * (i + 1)));
            }

            // The Amount key is seeded here so that the final line has an entry to read.
            Dictionary<string, decimal> sums = new Dictionary<string, decimal> { { "Amount", 0 } };
            DataTable page = db.GetPagingDataTable("select * from Orders", null, "Id", 0, 5, sums, out int total);
            foreach (DataRow row in page.Rows)
            {
                Console.WriteLine(row["rownum"] + ". " + row["Customer"] + " " + row["Amount"]);
            }

            Console.WriteLine("page of " + page.Rows.Count + ", total " + total + ", sum of Amount " + sums["Amount"]);
            db.CloseSqlConn();
        }
    }
}
