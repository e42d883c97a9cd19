using System;
using System.Data.SqlClient;
using SqlServerStandIn;
using Xunit;

namespace CheckLibrary.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in in the test process on a free loopback port.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        public StandInFixture()
        {
            Server = new TdsServer(0).Start();
        }

        public TdsServer Server { get; }

        /// <summary>
        /// A DbHelper connected as a caller connects it, to a catalog of its own.
        /// </summary>
        internal DbHelper Connect(string catalog)
        {
            DbHelper db = new DbHelper();
            Assert.True(db.SetSqlConn("127.0.0.1", Server.Port.ToString(), catalog, "sa", "secret", "tests"));
            return db;
        }

        /// <summary>
        /// A DbHelper over a new table of orders (Id, Customer, Amount): a 1, b 2, c 3, ... for the given number of rows,
        /// in a catalog of the table's name.
        /// </summary>
        internal DbHelper Orders(string table, int rows = 3)
        {
            DbHelper db = Connect(table);
            db.ExecuteSql("create table " + table + " (Id int identity(1,1) primary key, Customer nvarchar(50), Amount decimal(18,2))");
            for (int i = 1; i <= rows; i++)
            {
                db.ExecuteSql("insert into " + table + " (Customer, Amount) values (@customer, @amount)",
                    new SqlParameter("@customer", ((char)('a' + i - 1)).ToString()), new SqlParameter("@amount", (decimal)i));
            }
            return db;
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            Server.Dispose();
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
