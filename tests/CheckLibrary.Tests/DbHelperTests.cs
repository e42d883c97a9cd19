using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Xunit;

namespace CheckLibrary.Tests
{
    /// <summary>
    /// One test a job of DbHelper (shared/JOBS.md), then the error paths the jobs rest on, against the SQL Server stand-in.
    /// </summary>
    [Collection("stand-in")]
    public class DbHelperTests
    {
        private readonly StandInFixture _standIn;

        public DbHelperTests(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public void Job1ConnectsAndReopens()
        {
            // The fixture starts the server on port 0, so the port is known only at run time; it
            // is passed as a string because the helper's connect methods take strings.
            string port = _standIn.Server.Port.ToString();
            DbHelper db = new DbHelper();
            Assert.True(db.TestConnect("127.0.0.1", port, "jobs", "sa", "secret", "tests"));
            // The connection can be set from its parts or from a finished connection string, and
            // each entry point must report success.
            Assert.True(db.SetSqlConn("127.0.0.1", port, "jobs", "sa", "secret", "tests"));
            Assert.True(db.SetSqlConn(DbHelper.GetConnectString("127.0.0.1", port, "jobs", "sa", "secret", "tests")));
            Assert.True(db.DbConnect());
            Assert.True(db.GetSpid() > 0);
            Assert.True(db.CloseSqlConn());
            // After CloseSqlConn, ReOpenConnect must bring the same helper back, and the second
            // GetSpid shows that the reopened session answers queries.
            Assert.True(db.ReOpenConnect());
            Assert.True(db.GetSpid() > 0);
            db.Dispose();
        }

        [Fact]
        public void Job2LooksUpSchema()
        {
            DbHelper db = _standIn.Orders("Lookups");
            Assert.True(db.TabExists("Lookups"));
            Assert.True(db.ColumnExists("Lookups", "Amount"));
            // Orders gave Ids 1, 2 and 3, so the expected 4 is the highest Id plus one. The
            // empty-table test expects 1 for the same reason.
            Assert.Equal(4, db.GetMaxID("Id", "Lookups"));
        }

        [Fact]
        public void Job3ChecksExistence()
        {
            DbHelper db = _standIn.Orders("Existence");
            // Only c (Amount 3) is above 2, so the count is 1 and Exists must give true. The next
            // line's filter, Amount > 3, matches nothing, so the count is 0 and Exists must give
            // false.
            Assert.True(db.Exists("select count(1) from Existence where Amount > 2"));
            Assert.False(db.Exists("select count(1) from Existence where Amount > @amount", new SqlParameter("@amount", 3m)));
            SqlTransaction trans = db.BeginSQLTrans();
            Assert.Equal(3, db.ExecuteSql("delete from Existence", trans));
            // Inside the transaction that deleted all 3 rows, the table looks empty. After the
            // rollback, a call with a null transaction must see b again.
            Assert.False(db.ExistsWithTrans("select count(1) from Existence", trans));
            trans.Rollback();
            Assert.True(db.ExistsWithTrans("select count(1) from Existence where Customer = @customer", null, new SqlParameter("@customer", "b")));
        }

        [Fact]
        public void Job4ReadsSingleValues()
        {
            DbHelper db = _standIn.Orders("Singles");
            Assert.Equal(3, Convert.ToInt32(db.GetSingle("select count(1) from Singles")));
            Assert.Equal("b", db.GetSingle("select Customer from Singles where Amount = @amount", new SqlParameter("@amount", 2m)));
            // No row has Id above 10, so the test expects a plain null here rather than DBNull.
            Assert.Null(db.GetSingle("select Customer from Singles where Id > @id", new SqlParameter("@id", 10)));
            SqlTransaction trans = db.BeginSQLTrans();
            // 1 + 2 + 3 = 6, read on the connection of the open transaction.
            Assert.Equal(6m, Convert.ToDecimal(db.GetSingleWithTrans("select sum(Amount) from Singles", trans)));
            Assert.Equal("c", db.GetSingleWithTrans("select Customer from Singles where Id = @id", trans, new SqlParameter("@id", 3)));
            trans.Commit();
            // 5000 characters is more than the 4000 that a non-max nvarchar holds, so the value
            // must make the round trip as a max-length string. GetDataSqlGet has to bind the
            // second argument as @content.
            string content = new string('x', 5000);
            Assert.Equal(content + "!", db.GetDataSqlGet("select @content + N'!'", content));
        }

        [Fact]
        public void Job5FillsTables()
        {
            DbHelper db = _standIn.Orders("Tables");
            Assert.Equal(3, db.GetDataSet("select * from Tables", "orders").Tables["orders"].Rows.Count);
            // This overload takes the table name first and the statement second, the reverse of
            // the call above.
            DataSet above = db.GetDataSet("orders", "select Customer from Tables where Amount >= @amount order by Id", new SqlParameter("@amount", 2m));
            Assert.Equal(new[] { "b", "c" }, Column(above.Tables["orders"]));
            Assert.Equal(new[] { "a", "b", "c" }, Column(db.GetData("select Customer from Tables order by Id")));
            Assert.Equal(new[] { "c", "b" }, Column(db.GetData("select Customer from Tables where Id > @id order by Id desc", new SqlParameter("@id", 1))));
            // With rows a, b and c, the arguments 1 and 2 must select the second and third rows, b
            // and c.
            Assert.Equal(new[] { "b", "c" }, Column(db.GetData(1, 2, "select Customer from Tables order by Id", null)));
        }

        [Fact]
        public void Job6ReadsRows()
        {
            DbHelper db = _standIn.Orders("Readers");
            Assert.Equal(new[] { "a", "b", "c" }, Read(db.GetReader("select Customer from Readers order by Id")));
            Assert.Equal(new[] { "c" }, Read(db.GetReader("select Customer from Readers where Id > @id", new SqlParameter("@id", 2))));
            Assert.Equal(new[] { "a", "b", "c" }, Read(db.GetBlobReader("select Customer from Readers order by Id")));
            // Id > 1 leaves b and c. The next call checks that a one-row result still comes back
            // through the same overload.
            Assert.Equal(new[] { "b", "c" }, Read(db.ExecuteReader("select Customer from Readers where Id > @id order by Id", new SqlParameter("@id", 1))));
            Assert.Equal(new[] { "a" }, Read(db.ExecuteReader("select Customer from Readers where Id = @id", new SqlParameter("@id", 1))));
        }

        [Fact]
        public void Job7ExecutesStatements()
        {
            DbHelper db = _standIn.Orders("Statements");
            // Id > 1 hits b and c, so 2 rows change and their amounts become 20 and 30.
            Assert.Equal(2, db.ExecuteSql("update Statements set Amount = Amount * 10 where Id > 1"));
            Assert.Equal(1, db.ExecuteSql("delete from Statements where Customer = @customer", new SqlParameter("@customer", "a")));
            // The second string is bound as @content, which gives a row with Customer "content"
            // and Amount 0.
            Assert.Equal(1, db.ExecuteSql("insert into Statements (Customer, Amount) values (@content, 0)", "content"));
            // ExecuteSqlThread is not waited for, so a second helper on the same catalog polls for
            // the row: at most 100 tries of 50 ms, about 5 seconds.
            db.ExecuteSqlThread("insert into Statements (Customer, Amount) values (N'async', 1)");
            DbHelper check = _standIn.Connect("Statements");
            for (int i = 0; i < 100 && !check.Exists("select count(1) from Statements where Customer = N'async'"); i++)
            {
                Thread.Sleep(50);
            }
            // Ids run b 2, c 3, content 4, async 5. The amounts then sum to 20 + 30 + 0 + 1 = 51.
            Assert.Equal(new[] { "b", "c", "content", "async" }, Column(check.GetData("select Customer from Statements order by Id")));
            Assert.Equal(51m, Convert.ToDecimal(check.GetSingle("select sum(Amount) from Statements")));
        }

        [Fact]
        public void Job8RunsOwnTransactions()
        {
            DbHelper db = _standIn.Orders("OwnTrans");
            // The insert of d changes 1 row and the update hits a (1) and b (2), so the returned
            // total is 1 + 2 = 3.
            Assert.Equal(3, db.ExecuteSqlTran(new List<string> { "insert into OwnTrans (Customer, Amount) values ('d', 4)", "update OwnTrans set Amount = 0 where Amount < 3" }));
            Assert.Equal(2, db.ExecuteSqlTran(new Dictionary<SqlParameter[], string>
            {
                { new[] { new SqlParameter("@customer", "e") }, "insert into OwnTrans (Customer, Amount) values (@customer, 5)" },
                { new[] { new SqlParameter("@customer", "f") }, "insert into OwnTrans (Customer, Amount) values (@customer, 6)" },
            }));
            // A Hashtable has no set order, which is harmless here because the delete of e and the
            // update of f touch different rows: 1 + 1 = 2.
            Assert.Equal(2, db.ExecuteSqlTran(new Hashtable
            {
                { "delete from OwnTrans where Customer = @customer", new[] { new SqlParameter("@customer", "e") } },
                { "update OwnTrans set Amount = 7 where Customer = @customer", new[] { new SqlParameter("@customer", "f") } },
            }));
            SqlParameter newId = new SqlParameter("@id", SqlDbType.Int) { Direction = ParameterDirection.Output, Value = DBNull.Value };
            // SortedStatements makes the insert run before the update. The test expects the
            // identity written to @id by the first statement to arrive in the InputOutput @parent
            // of the second. Ids so far are a 1, b 2, c 3, d 4, e 5 (deleted), f 6, so parent gets
            // 7.
            db.ExecuteSqlTranWithIndentity(new SortedStatements
            {
                { "insert into OwnTrans (Customer, Amount) values ('parent', 0) set @id = scope_identity()", new[] { newId } },
                { "update OwnTrans set Amount = @parent where Customer = 'parent'", new[] { new SqlParameter("@parent", SqlDbType.Int) { Direction = ParameterDirection.InputOutput } } },
            });
            Assert.Equal(7, newId.Value);
            // The inner cast to int drops the two decimals of Amount, so rows read "a 0" and not
            // "a 0.00".
            Assert.Equal(new[] { "a 0", "b 0", "c 3", "d 4", "f 7", "parent 7" }, Column(db.GetData("select Customer + ' ' + cast(cast(Amount as int) as nvarchar(10)) from OwnTrans order by Id")));
        }

        [Fact]
        public void Job9RunsInCallersTransaction()
        {
            DbHelper db = _standIn.Orders("CallerTrans");
            db.ExecuteSql("create procedure CallerTransAdd @customer nvarchar(50), @amount decimal(18,2) as insert into CallerTrans (Customer, Amount) values (@customer, @amount)");
            SqlTransaction trans = db.BeginSQLTrans();
            // All of these calls take the caller's transaction and must not commit it; only the
            // Commit below does.
            Assert.Equal(2, db.ExecuteSqlTran(new List<string> { "insert into CallerTrans (Customer, Amount) values ('d', 4)", "insert into CallerTrans (Customer, Amount) values ('e', 5)" }, trans));
            Assert.Equal(1, db.ExecuteSqlTran(new Dictionary<SqlParameter[], string> { { new[] { new SqlParameter("@customer", "f") }, "insert into CallerTrans (Customer, Amount) values (@customer, 6)" } }, trans));
            // The update hits a (1) and b (2) and the delete removes c, so the total is 2 + 1 = 3.
            Assert.Equal(3, db.ExecuteSqlTran(new Hashtable
            {
                { "update CallerTrans set Amount = 0 where Amount < @amount", new[] { new SqlParameter("@amount", 3m) } },
                { "delete from CallerTrans where Customer = @customer", new[] { new SqlParameter("@customer", "c") } },
            }, trans));
            Assert.Equal(1, db.ExecuteSql("delete from CallerTrans where Customer = 'd'", trans));
            // Amounts are now a 0, b 0, e 5, f 6 after d was deleted. Only e and f exceed 4, so 2
            // rows change, to 6 and 7.
            Assert.Equal(2, db.ExecuteSql("update CallerTrans set Amount = Amount + 1 where Amount > @amount", new[] { new SqlParameter("@amount", 4m) }, trans));
            Assert.Equal(1, db.ExecuteSqlEx("insert into CallerTrans (Customer, Amount) values (@customer, @amount)", new List<SqlParameter> { new SqlParameter("@customer", "g"), new SqlParameter("@amount", 8m) }, trans));
            Assert.Equal(1, db.RunProcedure("CallerTransAdd", new IDataParameter[] { new SqlParameter("@customer", "h"), new SqlParameter("@amount", 9m) }, trans));
            // The same procedure is called with a schema prefix and must still report the 1
            // inserted row.
            Assert.Equal(1, db.RunProcedureEx("dbo.CallerTransAdd", new IDataParameter[] { new SqlParameter("@customer", "i"), new SqlParameter("@amount", 10m) }, trans));
            trans.Commit();
            Assert.Equal(new[] { "a", "b", "e", "f", "g", "h", "i" }, Column(db.GetData("select Customer from CallerTrans order by Id")));
            // 0 + 0 + 6 + 7 + 8 + 9 + 10 = 40, over a, b, e, f, g, h, i.
            Assert.Equal(40m, Convert.ToDecimal(db.GetSingle("select sum(Amount) from CallerTrans")));
        }

        [Fact]
        public void Job10RunsStoredProcedures()
        {
            DbHelper db = _standIn.Orders("Procs");
            db.ExecuteSql("create procedure ProcsAbove @amount decimal(18,2), @count int output as begin"
                + " select Customer from Procs where Amount > @amount order by Id"
                + " select @count = count(1) from Procs where Amount > @amount"
                + " update Procs set Amount = Amount + 1 where Amount > @amount"
                + " return 7 end");
            db.ExecuteSql("create procedure ProcsReset as update Procs set Amount = 0");
            // Amount > 1 returns b and c. After the reader is disposed, the procedure's update
            // must have run: the next call, with 3, expects c, which only holds once c has been
            // raised from 3 to 4.
            Assert.Equal(new[] { "b", "c" }, Read(db.RunProcedure("ProcsAbove", new IDataParameter[] { new SqlParameter("@amount", 1m), Output("@count") })));
            DataSet above = db.RunProcedure("dbo.ProcsAbove", new IDataParameter[] { new SqlParameter("@amount", 3m), Output("@count") }, "above");
            Assert.Equal(new[] { "c" }, Column(above.Tables["above"]));
            SqlParameter count = Output("@count");
            // Amounts are now a 1, b 3, c 5, all above 0.5. The expected results are return value
            // 7, @count 3 and rowsAffected 3.
            Assert.Equal(7, db.RunProcedure("ProcsAbove", new IDataParameter[] { new SqlParameter("@amount", 0.5m), count }, out int rowsAffected));
            Assert.Equal(3, rowsAffected);
            Assert.Equal(3, count.Value);
            Assert.True(db.RunProcedureWithTrans("ProcsReset"));
            Assert.Equal(0m, Convert.ToDecimal(db.GetSingle("select sum(Amount) from Procs")));
        }

        [Fact]
        public void Job11PagesRows()
        {
            DbHelper db = _standIn.Orders("Paging");
            Dictionary<string, decimal> sums = new Dictionary<string, decimal> { { "Amount", 0 } };
            // Every row passes Amount > 0.5 and the order is c, b, a. Arguments 1 and 2 must give
            // the rows numbered 2 and 3, b and a. The total and the Amount sum (1 + 2 + 3 = 6)
            // cover every matching row, not only the page.
            DataTable page = db.GetPagingDataTable("select * from Paging where Amount > @min", new[] { new SqlParameter("@min", 0.5m) }, "Amount desc", 1, 2, sums, out int total);
            Assert.Equal(new[] { "b", "a" }, Column(page, "Customer"));
            Assert.Equal(new[] { 2, 3 }, page.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["rownum"])));
            Assert.Equal(3, total);
            Assert.Equal(6m, sums["Amount"]);
            // The ArrayList adds a computed column. Ordered by Id, arguments 0 and 1 give row a
            // alone, with 1 × 10 = 10.
            page = db.GetPagingDataTable("select * from Paging", new ArrayList { "Amount * 10 as Tenfold" }, null, "Id", 0, 1, null, out total);
            Assert.Equal(10m, Convert.ToDecimal(page.Rows[0]["Tenfold"]));
            // The sum is set back to 0 so that the next call can be checked against 6 once more.
            sums["Amount"] = 0;
            // a second helper on another database leaves this one's connection string as it was
            _standIn.Connect("PagingOther");
            // Ordered by Customer descending, the computed column reads c!, b!, a!.
            DataTable all = db.GetAllDataTable("select * from Paging", new ArrayList { "Customer + '!' as Shout" }, null, "Customer desc", sums, out total);
            Assert.Equal(new[] { "c!", "b!", "a!" }, Column(all, "Shout"));
            Assert.Equal(3, total);
            Assert.Equal(6m, sums["Amount"]);
        }

        [Fact]
        public void EmptyOrMissingNamesGiveFalseAndOne()
        {
            DbHelper db = _standIn.Orders("EmptyOrders", 0);
            Assert.Equal(1, db.GetMaxID("Id", "EmptyOrders"));
            Assert.False(db.TabExists("NoSuchTable"));
            Assert.False(db.ColumnExists("EmptyOrders", "NoSuchColumn"));
        }

        [Fact]
        public void FailingStatementRollsBackOwnTransaction()
        {
            DbHelper db = _standIn.Orders("Failing");
            // Assert.Throws matches the exact type, so the helper must surface the failure as a
            // plain Exception and not as a subclass such as SqlException.
            Assert.Throws<Exception>(() => db.ExecuteSqlTran(new List<string> { "delete from Failing", "insert into NoSuchTable values (1)" }));
            // All 3 rows are still there, so the delete that ran before the failing insert was
            // rolled back.
            Assert.Equal(3, Convert.ToInt32(db.GetSingle("select count(1) from Failing")));
        }

        [Fact]
        public void CallersRollbackLeavesNothing()
        {
            DbHelper db = _standIn.Orders("RolledBack");
            SqlTransaction trans = db.BeginSQLTrans();
            db.ExecuteSql("insert into RolledBack (Customer, Amount) values ('d', 4)", trans);
            db.ExecuteSqlTran(new List<string> { "delete from RolledBack where Amount < 3" }, trans);
            trans.Rollback();
            // The caller's rollback must undo both the insert and the delete that ExecuteSqlTran
            // made in the same transaction. Only the original a, b and c remain.
            Assert.Equal(new[] { "a", "b", "c" }, Column(db.GetData("select Customer from RolledBack order by Id")));
        }

        [Fact]
        public void GetAllDataTableWithoutOrderGivesNothing()
        {
            DbHelper db = _standIn.Orders("Unordered");
            // With a null order, the test expects an empty table and a total of 0, not an error.
            Assert.Empty(db.GetAllDataTable("select * from Unordered", null, null, null, null, out int total).Rows);
            Assert.Equal(0, total);
        }

        private static SqlParameter Output(string name)
        {
            // No value is set, so the parameter only carries the procedure's result back.
            return new SqlParameter(name, SqlDbType.Int) { Direction = ParameterDirection.Output };
        }

        private static string[] Column(DataTable table, string column = null)
        {
            // Convert.ToString turns numbers into strings and DBNull into an empty string. With no
            // column name given, the first column is read.
            return table.Rows.Cast<DataRow>().Select(r => Convert.ToString(column == null ? r[0] : r[column])).ToArray();
        }

        private static string[] Read(SqlDataReader reader)
        {
            // The using disposes each reader once it has been read, which the next command on the
            // same helper may need. GetString(0) requires the first column to be text.
            using (reader)
            {
                List<string> values = new List<string>();
                while (reader.Read())
                {
                    values.Add(reader.GetString(0));
                }
                return values.ToArray();
            }
        }

        /// <summary>
        /// Statements that run in the order of their text, for ExecuteSqlTranWithIndentity's hand-on.
        /// </summary>
        private class SortedStatements : Hashtable
        {
            /// <summary>
            /// SortedList copies the entries and orders them by key with the default comparer.
            /// Statements are therefore enumerated by their text, so "insert ..." comes before
            /// "update ...".
            /// </summary>
            public override IDictionaryEnumerator GetEnumerator()
            {
                return new SortedList(this).GetEnumerator();
            }
        }
    }
}
