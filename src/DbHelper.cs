/*
 * Wraps SqlClient access to SQL Server around one shared SqlConnection in _conn, which SetSqlConn
 * opens and many query, execute and stored-procedure methods reuse, reopening it themselves when
 * they find it not open. Caller-supplied SQL runs as a scalar, reader, DataSet/DataTable or
 * non-query command, with PrepareCommand and BuildQueryCommand attaching parameters and dropping
 * or converting null values. Transactions come either from the batch methods, which begin, commit
 * and roll back their own, or from BeginSQLTrans, whose transaction the IDbTransaction overloads
 * run on without committing. Paging helpers build multi-statement batches that return a row count,
 * the rows and optional column sums. Many methods rethrow a SqlException as a plain Exception
 * carrying only its message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
namespace CheckLibrary
{
    /// <summary>
    /// 请按照三层架构中数据库访问层规范来定义代码
    /// 现在公司需要操作多个数据库，因此修改代码
    /// </summary>
    internal class DbHelper
    {
        /// <summary>
        /// The shared connection that SetSqlConn opens and many instance methods run their commands
        /// on; it stays open between calls, and a method that finds it not open calls Open on it
        /// again before executing.
        /// </summary>
        private SqlConnection _conn;

        /// <summary>
        /// The connection string last given to SetSqlConn; ReOpenConnect uses it to refill a
        /// connection object that has lost its string, and GetAllDataTable opens its own separate
        /// connection from it.
        /// </summary>
        private string _connectString = "";

        /// <summary>
        /// Sets the SQL conn.
        /// </summary>
        /// <param name="ServerName">Name of the server.</param>
        /// <param name="ServerPort">The server port.</param>
        /// <param name="DbName">Name of the db.</param>
        /// <param name="DbUser">The db user.</param>
        /// <param name="DbPass">The db pass.</param>
        /// <param name="AppId">The app id.</param>
        /// <returns></returns>
        public bool SetSqlConn(string ServerName, string ServerPort, string DbName, string DbUser, string DbPass, string AppId)
        {
            try
            {
                // The string is assembled from the separate parts; GetConnectString decides how
                // the port is written.
                string sqlConnString = DbHelper.GetConnectString(ServerName, ServerPort, DbName, DbUser, DbPass, AppId);
                if (sqlConnString == null)
                {
                    throw new Exception("未指定数据库连接参数！");
                }

                // The previous connection is closed and disposed before the field is overwritten,
                // so switching to another database does not leave the old connection open.
                CloseSqlConn();

                _conn = new SqlConnection(sqlConnString);
                // Stored before Open, so when Open throws, _connectString already holds the new
                // string and _conn is an unopened connection for it.
                _connectString = sqlConnString;
                // Open throws on an unreachable server, a failed login or a missing database, and
                // that exception reaches the caller through the rethrow below rather than as a
                // false result.
                _conn.Open();

                bool blnBack = false;
                if (_conn.State == ConnectionState.Open)
                {
                    blnBack = true;
                }
                return blnBack;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
		/// 设置数据库主链接
		/// </summary>
		/// <param name="conStr"></param>
		/// <returns></returns>
		public bool SetSqlConn(string conStr)
        {
            try
            {
                if (conStr == null)
                {
                    throw new Exception("未指定数据库连接参数！");
                }

                // Same order as the other overload: the earlier connection is released before the
                // new one replaces it.
                CloseSqlConn();

                _conn = new SqlConnection(conStr);
                _connectString = conStr;
                _conn.Open();

                bool blnBack = false;
                if (_conn.State == ConnectionState.Open)
                {
                    blnBack = true;
                }

                return blnBack;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 关闭数据库连接
        /// </summary>
        /// <returns></returns>
        public bool CloseSqlConn()
        {
            // With no connection ever set there is nothing to close, and that counts as success.
            if (_conn == null)
            {
                return true;
            }

            try
            {
                // Only a connection not already Closed gets Close and Dispose; one that is Closed
                // is left as it is and can still be reopened by the other methods.
                if (_conn.State != ConnectionState.Closed)
                {
                    _conn.Close();
                    _conn.Dispose();
                }
            }
            catch (Exception ex)
            {

            }

            // Success is judged by reading the state afterwards, because errors from Close or
            // Dispose are swallowed above.
            return _conn.State == ConnectionState.Closed;
        }

        #region 获取连接字符串
        /// <summary>
		/// 获取连接字符串
		/// </summary>
		/// <param name="ServerName">SQL服务器名或IP</param>
		/// <param name="ServerPort">端口</param>
		/// <param name="DbName">数据库名称</param>
		/// <param name="DbUser">数据库帐号</param>
		/// <param name="DbPass">数据库帐号密码</param>
		/// <param name="AppId">客户端标识</param>
		/// <returns></returns>
		public static string GetConnectString(string ServerName, string ServerPort, string DbName, string DbUser, string DbPass, string AppId)
        {
            string dbConnectionString = string.Empty;
            // The AppId argument is overwritten here, so the value the caller passes never reaches
            // the Application Name keyword.
            AppId = "";
            // Port "1433" is left out of Data Source, any other value is written as "server,port":
            // server "db01" with port "1500" gives "Data Source=db01,1500", while port "1433"
            // gives "Data Source=db01". Every part is trimmed, so a null argument makes Trim throw
            // NullReferenceException.
            if (ServerPort.Trim().Equals("1433"))
            {
                // Connect Timeout=5 limits each login attempt to five seconds, and Workstation ID
                // is taken from this machine's DNS host name.
                dbConnectionString = "Data Source=" + ServerName.Trim() + ";Initial Catalog=" + DbName.Trim() + ";User ID=" + DbUser.Trim() + ";Password=" + DbPass.Trim() + ";Connect Timeout=5;Workstation ID= " + Dns.GetHostName().Trim() + ";Application Name=" + AppId;
            }
            else
            {
                dbConnectionString = "Data Source=" + ServerName.Trim() + "," + ServerPort.Trim() + ";Initial Catalog=" + DbName.Trim() + ";User ID=" + DbUser.Trim() + ";Password=" + DbPass.Trim() + ";Connect Timeout=5;Workstation ID= " + Dns.GetHostName().Trim() + ";Application Name=" + AppId;
            }

            return dbConnectionString;
        }
        #endregion

        /// <summary>
        /// Tests the connect.
        /// </summary>
        /// <param name="ServerName">Name of the server.</param>
        /// <param name="ServerPort">The server port.</param>
        /// <param name="DbName">Name of the db.</param>
        /// <param name="DbUser">The db user.</param>
        /// <param name="DbPass">The db pass.</param>
        /// <param name="AppId">The app id.</param>
        /// <returns></returns>
        public bool TestConnect(string ServerName, string ServerPort, string DbName, string DbUser, string DbPass, string AppId)
        {
            try
            {
                // TestConnect builds its own SqlConnection and never touches _conn or
                // _connectString, so other credentials can be checked without disturbing the
                // shared connection.
                string sqlConnString = DbHelper.GetConnectString(ServerName, ServerPort, DbName, DbUser, DbPass, AppId);
                if (sqlConnString == null)
                {
                    throw new Exception("未指定数据库连接参数！");
                }

                SqlConnection conn = new SqlConnection(sqlConnString);

                if (conn.State == ConnectionState.Open)
                {
                    conn.Dispose();
                }

                // Open throws when the server cannot be reached within the five-second Connect
                // Timeout or the login fails; that exception is rethrown to the caller.
                conn.Open();

                bool blnBack = false;
                if (conn.State == ConnectionState.Open)
                {
                    blnBack = true;
                }
                // The test connection is closed once its state has been read, so the result only
                // reflects whether Open succeeded.
                conn.Close();
                return blnBack;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Dbs the connect.
        /// </summary>
        /// <returns></returns>
        public bool DbConnect()
        {
            try
            {
                // A one-row query against the system object catalog that any database can answer,
                // used only to see whether a round trip on _conn works.
                string testSql = "select top 1 1 From dbo.sysobjects";

                // GetSingle reopens _conn if it is not open; any exception, including the one a
                // null _conn causes, becomes false below instead of reaching the caller.
                GetSingle(testSql);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #region 重新连接数据库
        /// <summary>
		/// 重新连接数据库(异步调用中会断连SQLSERVER)
		/// </summary>
		public bool ReOpenConnect()
        {
            // False only when no connection has been set; a failing Open further down throws
            // instead.
            if (_conn == null)
            {
                return false;
            }

            // Only Closed or Broken connections are reopened; a connection in any other state is
            // left alone and reported as usable.
            if (_conn.State == ConnectionState.Closed || _conn.State == ConnectionState.Broken)
            {
                // When the connection object no longer carries a connection string, it is refilled
                // from _connectString, the last string SetSqlConn used, before Open.
                if (string.IsNullOrEmpty(_conn.ConnectionString))
                {
                    _conn.ConnectionString = _connectString;
                }

                _conn.Open();
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Columns the exists.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="columnName">Name of the column.</param>
        /// <returns></returns>
        public bool ColumnExists(string tableName, string columnName)
        {
            // syscolumns rows are matched by object_id of the table name and by column name, both
            // sent as parameters. Null names become empty strings so each parameter still carries
            // a value, since SqlClient reports a parameter whose Value is null as not supplied.
            string strExist = "select count(1) from syscolumns where [id]=object_id(@tableName) and [name]=@columnName";
            object obj = GetSingle(strExist, new SqlParameter("@tableName", tableName ?? string.Empty), new SqlParameter("@columnName", columnName ?? string.Empty));
            // count(1) is an int, so the test sees 1 when the column exists and 0 when it does
            // not.
            if (obj != null && Convert.ToInt32(obj) > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #region 获取最大ID
        /// <summary>
		/// 获取最大ID
		/// </summary>
		/// <returns></returns>
		public int GetMaxID(string FieldName, string TableName)
        {
            // Field and table names are pasted into the SQL as given, so they may be bracketed or
            // schema-qualified; the query yields the current maximum plus one, e.g. 41 becomes 42.
            string strsql = "select max(" + FieldName + ") + 1 from " + TableName;
            object obj = GetSingle(strsql);
            // On an empty table max() yields NULL, which GetSingle turns into null, so numbering
            // starts at 1.
            if (obj == null)
            {
                return 1;
            }
            else
            {
                // The value goes through its string form and int.Parse, so a column whose max+1 is
                // not integer text, such as a decimal result of 5.50, throws FormatException.
                return int.Parse(obj.ToString());
            }
        }
        #endregion

        #region 判断数据表是否存在
        /// <summary>
		/// 判断数据表是否存在
		/// </summary>
		/// <param name="TableName"></param>
		/// <returns></returns>
		public bool TabExists(string TableName)
        {

            // The name is wrapped in square brackets inside SQL before object_id resolves it, so
            // pass a bare table name like Orders rather than a bracketed or schema-qualified one;
            // OBJECTPROPERTY limits matches to user tables, so views and system tables count as
            // absent.
            string strsql = "select count(1) from sysobjects where id = object_id(N'[' + @tableName + N']') and OBJECTPROPERTY(id, N'IsUserTable') = 1";

            object obj = GetSingle(strsql, new SqlParameter("@tableName", TableName ?? string.Empty));
            int cmdresult;
            // A missing or NULL scalar counts as 0, so the result is true only when the count
            // parses to a non-zero integer.
            if ((object.Equals(obj, null)) || (object.Equals(obj, System.DBNull.Value)))
            {
                cmdresult = 0;
            }
            else
            {
                cmdresult = int.Parse(obj.ToString());
            }
            if (cmdresult == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        #endregion

        #region 是否存在
        /// <summary>
		/// 是否存在
		/// </summary>
		/// <param name="strSql"></param>
		/// <returns></returns>
		public bool Exists(string strSql)
        {
            // The first column of the first row decides: null or DBNull gives false, a value
            // parsing to 0 gives false, any other integer gives true, and non-numeric text makes
            // int.Parse throw FormatException. A query such as select count(1) from T where
            // Code='A' returning 3 gives true.
            object obj = GetSingle(strSql);
            int cmdresult;
            if ((object.Equals(obj, null)) || (object.Equals(obj, System.DBNull.Value)))
            {
                cmdresult = 0;
            }
            else
            {
                cmdresult = int.Parse(obj.ToString());
            }
            if (cmdresult == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
		/// 是否存在
		/// </summary>
		/// <param name="strSql"></param>
		/// <param name="cmdParms"></param>
		/// <returns></returns>
		public bool Exists(string strSql, params SqlParameter[] cmdParms)
        {
            // Same rule as the unparameterised overload; the parameters go straight to GetSingle,
            // which adds all of them, including ones whose Value is null.
            object obj = GetSingle(strSql, cmdParms);
            int cmdresult;
            if ((object.Equals(obj, null)) || (object.Equals(obj, System.DBNull.Value)))
            {
                cmdresult = 0;
            }
            else
            {
                cmdresult = int.Parse(obj.ToString());
            }
            if (cmdresult == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// 是否存在（支持事务）
        /// </summary>
        /// <param name="strSql"></param>
        /// <param name="trans"></param>
        /// <param name="cmdParms"></param>
        /// <returns></returns>
        public bool ExistsWithTrans(string strSql, SqlTransaction trans, params SqlParameter[] cmdParms)
        {
            // The check runs inside trans, which has to belong to _conn because GetSingleWithTrans
            // builds its command on the shared connection.
            object obj = GetSingleWithTrans(strSql, trans, cmdParms);
            int cmdresult;
            if ((object.Equals(obj, null)) || (object.Equals(obj, System.DBNull.Value)))
            {
                cmdresult = 0;
            }
            else
            {
                cmdresult = int.Parse(obj.ToString());
            }
            if (cmdresult == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        #endregion
        #region 执行简单SQL语句

        #region 获取首个查询结果
        /// <summary>
		/// 执行查询语句，返回查询结果的第一行第一列的值。如果没有结果，则返回null；（当sql语句包含参数时，不能使用该函数）
		/// </summary>
		/// <param name="SQLString">事务语句</param>
		/// <returns></returns>
		public object GetSingle(string SQLString)
        {
            // Passing null selects the params overload with a null array, so no parameters are
            // added.
            return GetSingle(SQLString, null);
        }
        /// <summary>
        /// 执行查询语句（支持事务），返回查询结果的第一行第一列的值。如果没有结果，则返回null；（当sql语句包含参数时，不能使用该函数）
        /// </summary>
        /// <param name="SQLString">事务语句</param>
        /// <param name="trans">transaction</param>
        /// <returns></returns>
        public object GetSingleWithTrans(string SQLString, SqlTransaction trans)
        {
            return GetSingleWithTrans(SQLString, trans, null);
        }
        /// <summary>
        /// 执行查询语句，返回查询结果的第一行第一列的值。如果没有结果，则返回null
        /// </summary>
        /// <param name="SQLString">事务语句</param>
        /// <param name="parms"></param>
        /// <returns></returns>
        public object GetSingle(string SQLString, params SqlParameter[] parms)
        {
            object obj = null;
            try
            {
                // The command uses the shared connection. While a transaction begun on _conn is
                // still pending, SqlClient refuses commands that carry no transaction, so
                // GetSingleWithTrans is the one to use then.
                SqlCommand cmd = new SqlCommand(SQLString, _conn);
                if (parms != null)
                {
                    // AddRange adds every parameter, so unlike PrepareCommand a null Value is not
                    // filtered out; the parameters are not cleared afterwards and remain in this
                    // command's collection.
                    cmd.Parameters.AddRange(parms);
                }

                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                }

                obj = cmd.ExecuteScalar();
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw e;
            }
            // No row and a SQL NULL both come back as null, so callers cannot tell them apart.
            if ((object.Equals(obj, null)) || (object.Equals(obj, System.DBNull.Value)))
            {
                return null;
            }
            else
            {
                return obj;
            }
        }
        /// <summary>
        /// 执行查询语句（支持事务），返回查询结果的第一行第一列的值。如果没有结果，则返回null
        /// </summary>
        /// <param name="SQLString">事务语句</param>
        /// <param name="trans">transaction</param>
        /// <param name="parms"></param>
        /// <returns></returns>
        public object GetSingleWithTrans(string SQLString, SqlTransaction trans, params SqlParameter[] parms)
        {
            object obj = null;
            try
            {
                SqlCommand cmd = new SqlCommand(SQLString, _conn);
                // A null trans runs the query without a transaction; a non-null one must come from
                // _conn, since its own Connection is not used to build the command.
                cmd.Transaction = trans;
                if (parms != null)
                {
                    cmd.Parameters.AddRange(parms);
                }

                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                }

                obj = cmd.ExecuteScalar();
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw e;
            }
            if ((object.Equals(obj, null)) || (object.Equals(obj, System.DBNull.Value)))
            {
                return null;
            }
            else
            {
                return obj;
            }
        }
        #endregion
        #region 获取dataset
        /// <summary>
        /// 执行查询语句（不支持事务），返回DataSet
        /// </summary>
        /// <param name="SQLString">查询语句</param>
        /// <returns>DataSet</returns>
        public DataSet GetDataSet(string SQLString, string tableName)
        {
            // The arguments are swapped on the way through: this overload takes the query first
            // and the table name second, the other takes the table name first. With exactly two
            // string arguments the compiler picks this overload, so GetDataSet(sql, "T") treats
            // the first string as the query.
            return GetDataSet(tableName, SQLString, null);
        }
        /// <summary>
        /// 执行查询语句。返回DataSet
        /// </summary>
        /// <param name="SQLString">查询语句</param>
        /// <returns>DataSet</returns>
        public DataSet GetDataSet(string tableName, string SQLString, params SqlParameter[] cmdParms)
        {
            try
            {
                // The DataSet is new on each call and is handed to the caller.
                DataSet ds = new DataSet();
                SqlCommand cmd = new SqlCommand();
                // PrepareCommand sets a 300-second timeout and drops parameters whose Value is
                // null, so a SQL NULL has to be passed as DBNull.Value.
                PrepareCommand(cmd, _conn, null, SQLString, cmdParms);
                SqlDataAdapter da = new SqlDataAdapter(cmd);

                // A data adapter leaves a connection it finds open as it is, so opening here keeps
                // _conn open after Fill instead of letting Fill close it again.
                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                }

                // The first result set is loaded under tableName; any further result sets get
                // tableName1, tableName2 and so on.
                da.Fill(ds, tableName);

                return ds;
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                // Only the message of a SqlException survives; other exception types pass through
                // unchanged.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 执行查询语句。返回DataTable
        /// </summary>
        /// <param name="SQLString">查询语句</param>
        /// <returns>DataTable</returns>
        public DataTable GetData(string SQLString)
        {
            // PageNum -1 selects the unpaged branch, so every row is loaded.
            return GetData(0, -1, SQLString, null);
        }

        /// <summary>
        /// 执行查询语句。返回DataTable
        /// </summary>
        /// <param name="SQLString">查询语句</param>
        /// <returns>DataTable</returns>
        public DataTable GetData(string SQLString, params SqlParameter[] cmdParms)
        {
            return GetData(0, -1, SQLString, cmdParms);
        }
        /// <summary>
        /// 执行查询语句。返回DataTable
        /// </summary>
        /// <param name="SQLString">查询语句</param>
        /// <returns>DataTable</returns>
        public DataTable GetData(int PageIndex, int PageNum, string SQLString, params SqlParameter[] cmdParms)
        {
            try
            {
                DataTable dt = new DataTable();
                // The text and connection given here are set again by PrepareCommand to the same
                // values.
                SqlCommand cmd = new SqlCommand(SQLString, _conn);
                PrepareCommand(cmd, _conn, null, SQLString, cmdParms);
                SqlDataAdapter da = new SqlDataAdapter(cmd);

                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                }

                // With a positive PageNum, Fill skips PageIndex rows and keeps at most PageNum, so
                // GetData(20, 10, sql) returns rows 21 to 30; PageIndex is a row offset, not a
                // page number. The skipping happens in the adapter, so the server still sends the
                // earlier rows.
                if (PageNum > 0)
                {
                    da.Fill(PageIndex, PageNum, dt);
                }
                else
                {
                    da.Fill(dt);
                }

                return dt;
            }
            catch (Exception ex)
            {
                // Any exception, not only a SqlException, is replaced by a new Exception holding
                // just the message.
                throw new Exception(ex.Message);
            }
        }
        #endregion
        #region 获取Reader
        /// <summary>
        /// 执行查询语句，返回SqlDataReader (注意：调用该方法后，一定要对SqlDataReader进行Close)
        /// </summary>
        /// <param name="SQLString">计算查询结果语句</param>
        /// <returns>SqlDataReader</returns>
        public SqlDataReader GetReader(string SQLString)
        {
            return GetReader(SQLString, null);
        }


        /// <summary>
        /// 执行查询语句，返回SqlDataReader (注意：调用该方法后，一定要对SqlDataReader进行Close)
        /// </summary>
        /// <param name="SQLString">计算查询结果语句</param>
        /// <returns>SqlDataReader</returns>
        public SqlDataReader GetReader(string SQLString, params SqlParameter[] cmdParms)
        {
            try
            {
                SqlCommand cmd = new SqlCommand();
                PrepareCommand(cmd, _conn, null, SQLString, cmdParms);

                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                }

                // SingleResult reads only the first result set. The reader stays open on the
                // shared connection, and until the caller closes it other commands on _conn fail
                // because the connection already has an open reader; GetConnectString does not
                // enable multiple active result sets.
                SqlDataReader myReader = cmd.ExecuteReader(CommandBehavior.SingleResult);
                // Clearing detaches the caller's SqlParameter objects so they can be added to
                // another command, since a parameter can sit in only one collection at a time.
                cmd.Parameters.Clear();
                return myReader;
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// 执行查询语句，返回SqlDataReader (注意：调用该方法后，一定要对SqlDataReader进行Close;使用DefaultReader方式将大数据内容时，
        /// 以上方法可能会报错：附加信息: 已探知用户实时读取无效。必须提取默认结果集中的每一行，然后才能继续执行。)
        /// </summary>
        /// <param name="SQLString">计算查询结果语句</param>
        /// <returns>SqlDataReader</returns>
        public SqlDataReader GetBlobReader(string SQLString)
        {
            try
            {
                // Takes no parameters, so any values must already be part of the SQL text.
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = SQLString;
                cmd.Connection = _conn;
                cmd.CommandType = CommandType.Text;
                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                }
                // SequentialAccess streams each row so large binary or text columns are not
                // buffered whole; columns must then be read in column order, and one already
                // passed cannot be read again. The reader keeps _conn busy until it is closed.
                SqlDataReader myReader = cmd.ExecuteReader(CommandBehavior.SequentialAccess);
                return myReader;
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw new Exception(e.Message);
            }
        }
        #endregion
        /// <summary>
        /// 执行某查询语句，返回结果
        /// </summary>
        /// <param name="SQLString">查询语句</param>
        /// <returns>返回查询结果</returns>
        public object GetDataSqlGet(string SQLString, string content)
        {
            // The SQL text has to refer to @content, which is bound as NText so a long text
            // travels as one parameter.
            SqlCommand cmd = new SqlCommand(SQLString, _conn);
            System.Data.SqlClient.SqlParameter myParameter = new System.Data.SqlClient.SqlParameter("@content", SqlDbType.NText);
            myParameter.Value = content;
            cmd.Parameters.Add(myParameter);

            // Opening happens before the try, so a failure to open surfaces as the original
            // exception rather than the rewrapped one.
            if (_conn.State != ConnectionState.Open)
            {
                _conn.Open();
            }

            try
            {
                // Yields the first column of the first row, or null for no row or a SQL NULL.
                object obj = cmd.ExecuteScalar();
                if ((object.Equals(obj, null)) || (object.Equals(obj, System.DBNull.Value)))
                {
                    return null;
                }
                else
                {
                    return obj;
                }
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// 执行SQL语句，返回影响的记录数
        /// </summary>
        /// <param name="SQLString">SQL语句</param>
        /// <returns>影响的记录数</returns>
        public int ExecuteSql(string SQLString)
        {
            try
            {
                // No timeout is set, so SqlCommand's default of 30 seconds applies, unlike the 300
                // seconds of the parameterised overload.
                SqlCommand cmd = new SqlCommand(SQLString, _conn);

                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                }

                // ExecuteNonQuery returns -1 for statements that report no row count, such as DDL
                // or anything run under SET NOCOUNT ON.
                int rows = cmd.ExecuteNonQuery();
                return rows;
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw new Exception(e.Message);
            }
        }
        #region 异步执行无返回值的SQL语句
        /// <summary>
		/// 异步执行无返回值的SQL语句
		/// </summary>
		/// <param name="SQLString"></param>
		public void ExecuteSqlThread(string SQLString)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(SQLString, _conn))
                {
                    // The shared connection is opened here because the asynchronous call below
                    // needs it open when it starts.
                    if (_conn.State != ConnectionState.Open)
                    {
                        _conn.Open();
                    }

                    // A CommandTimeout of 0 lets the command run without a time limit.
                    cmd.CommandTimeout = 0;
                    // The command travels to the completion callback as the async state inside an
                    // innerCmd.
                    innerCmd myinnerCmd = new innerCmd { cmd = cmd };
                    // The method returns as soon as the command has been sent; the callback ends
                    // it later and then closes the command's connection, which is the shared
                    // _conn, so the next method call finds it Closed and opens it again. Errors
                    // inside the callback, including SQL errors, are swallowed and never reach the
                    // caller.
                    cmd.BeginExecuteNonQuery(ar =>
                    {
                        try
                        {
                            innerCmd innerCmd = ar.AsyncState as innerCmd;
                            SqlCommand mycmd = innerCmd.cmd;
                            mycmd.EndExecuteNonQuery(ar);
                            mycmd.Connection.Close();
                        }
                        catch (Exception)
                        {

                        }

                    }, myinnerCmd);


                }
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                // When starting the command fails with a SqlException, the shared connection is
                // closed before the message is rethrown.
                CloseSqlConn();
                throw new Exception(e.Message);
            }
        }
        #endregion
        /// <summary>
        /// 执行SQL语句，返回影响的记录数
        /// </summary>
        /// <param name="SQLString">SQL语句</param>
        /// <returns>影响的记录数</returns>
        public int ExecuteSql(string SQLString, params SqlParameter[] cmdParms)
        {
            try
            {
                SqlCommand cmd = new SqlCommand();
                PrepareCommand(cmd, _conn, null, SQLString, cmdParms);

                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                }

                cmd.CommandTimeout = 300;
                int rows = cmd.ExecuteNonQuery();
                // Clearing lets the caller reuse its SqlParameter objects in another command,
                // since each may belong to only one collection at a time.
                cmd.Parameters.Clear();
                return rows;
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// 执行SQL语句，返回影响的记录数
        /// </summary>
        /// <param name="SQLString">SQL语句</param>
        /// <returns>影响的记录数</returns>
        public int ExecuteSql(string SQLString, string content)
        {
            // The second string is always the value bound to @content, never SQL, so
            // ExecuteSql(sql, "text") resolves to this overload and the statement must reference
            // @content.
            SqlCommand cmd = new SqlCommand(SQLString, _conn);
            System.Data.SqlClient.SqlParameter myParameter = new System.Data.SqlClient.SqlParameter("@content", SqlDbType.NText);
            myParameter.Value = content;
            cmd.Parameters.Add(myParameter);
            try
            {
                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                }

                int rows = cmd.ExecuteNonQuery();
                return rows;
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// 执行多条SQL语句，实现数据库事务。
        /// </summary>
        /// <param name="SQLStringList">多条SQL语句</param>		
        public int ExecuteSqlTran(List<string> SQLStringList)
        {
            // Every entry runs on one command inside one ReadUncommitted transaction on _conn, so
            // either all of them commit or a SqlException rolls them all back.
            if (_conn.State != ConnectionState.Open)
            {
                _conn.Open();
            }

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = _conn;
            // ReadUncommitted lets reads in these statements see other sessions' uncommitted
            // changes.
            SqlTransaction tx = _conn.BeginTransaction(IsolationLevel.ReadUncommitted);
            cmd.Transaction = tx;
            try
            {
                int count = 0;
                for (int n = 0; n < SQLStringList.Count; n++)
                {
                    string strsql = SQLStringList[n];
                    // Entries whose trimmed text is zero or one character long are skipped, so
                    // blank entries may stay in the list; a null entry makes Trim throw.
                    if (strsql.Trim().Length > 1)
                    {
                        cmd.CommandText = strsql;
                        // Row counts add up across statements: updates touching 3 and 2 rows give
                        // 5, while a statement reporting -1 lowers the total by one.
                        count += cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
                return count;
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                // The rollback undoes every earlier statement of the list before the message is
                // rethrown.
                tx.Rollback();
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
		/// 执行多条SQL语句，实现数据库事务。
		/// </summary>
		/// <param name="SQLStringList">SQL语句的字典（key是该语句的SqlParameter[]，value为sql语句）</param>
		public int ExecuteSqlTran(Dictionary<SqlParameter[], string> SQLStringList)
        {
            if (_conn.State != ConnectionState.Open)
            {
                _conn.Open();
            }

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = _conn;
            // BeginTransaction without an argument uses the connection's default isolation level
            // rather than the ReadUncommitted the other batch methods request.
            cmd.Transaction = _conn.BeginTransaction();
            try
            {
                int count = 0;
                // Keys are parameter arrays compared by reference, so each statement needs its own
                // array instance; two statements may share the same text, but one array cannot be
                // used for two statements.
                foreach (var item in SQLStringList.Keys)
                {

                    string strsql = SQLStringList[item];
                    if (strsql.Trim().Length > 1)
                    {
                        cmd.CommandText = strsql;
                        foreach (SqlParameter q in item)
                        {
                            // Parameters are added directly rather than through PrepareCommand, so
                            // ones with a null Value are still added, and with no timeout set the
                            // 30-second default applies.
                            cmd.Parameters.Add(q);
                        }

                        count += cmd.ExecuteNonQuery();
                        // Cleared after each statement so the next one starts with only its own
                        // parameters and the objects can be reused elsewhere.
                        cmd.Parameters.Clear();
                    }
                }
                cmd.Transaction.Commit();
                return count;
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                cmd.Transaction.Rollback();
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// 执行多条SQL语句，实现数据库事务。
        /// </summary>
        /// <param name="SQLStringList">SQL语句的哈希表（key为sql语句，value是该语句的SqlParameter[]）</param>
        public int ExecuteSqlTran(Hashtable SQLStringList)
        {
            int count = 0;
            if (_conn.State != ConnectionState.Open)
            {
                _conn.Open();
            }

            SqlTransaction tx = _conn.BeginTransaction(IsolationLevel.ReadUncommitted);
            try
            {
                SqlCommand cmd = new SqlCommand();
                // Hashtable enumerates in hash order, not insertion order, so statements here must
                // not depend on running in the order they were added. Keys are SQL texts, so one
                // text can appear only once.
                foreach (DictionaryEntry myDE in SQLStringList)
                {
                    string cmdText = myDE.Key.ToString();
                    // Each value must be a SqlParameter[] or null; any other type throws
                    // InvalidCastException.
                    SqlParameter[] cmdParms = (SqlParameter[])myDE.Value;
                    // PrepareCommand reconfigures the same command for each entry, setting its
                    // text and the transaction every time.
                    PrepareCommand(cmd, _conn, tx, cmdText, cmdParms);
                    count = count + cmd.ExecuteNonQuery();

                    cmd.Parameters.Clear();
                }
                tx.Commit();
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                tx.Rollback();
                throw new Exception(e.Message);
            }

            // The count is returned only after a successful commit.
            return count;
        }
        /// <summary>
        /// 执行多条SQL语句，实现数据库事务。
        /// </summary>
        /// <param name="SQLStringList">SQL语句的哈希表（key为sql语句，value是该语句的SqlParameter[]）</param>
        public void ExecuteSqlTranWithIndentity(Hashtable SQLStringList)
        {
            if (_conn.State != ConnectionState.Open)
            {
                _conn.Open();
            }

            SqlTransaction tx = _conn.BeginTransaction(IsolationLevel.ReadUncommitted);
            SqlCommand cmd = new SqlCommand();
            try
            {
                // Carries a value from one statement to the next: it starts at 0, and after each
                // statement the value of its Output parameter is stored here, the last one winning
                // if there are several.
                int identity = 0;
                foreach (DictionaryEntry myDE in SQLStringList)
                {
                    string cmdText = myDE.Key.ToString();
                    SqlParameter[] cmdParms = (SqlParameter[])myDE.Value;
                    foreach (SqlParameter q in cmdParms)
                    {
                        // Before a statement runs, each of its InputOutput parameters receives the
                        // value captured from the previous statement: an insert whose Output
                        // parameter comes back as 57 makes the next statement's InputOutput
                        // parameter 57. The chain follows the Hashtable's enumeration order.
                        if (q.Direction == ParameterDirection.InputOutput)
                        {
                            q.Value = identity;
                        }
                    }
                    PrepareCommand(cmd, _conn, tx, cmdText, cmdParms);
                    cmd.ExecuteNonQuery();
                    foreach (SqlParameter q in cmdParms)
                    {
                        if (q.Direction == ParameterDirection.Output)
                        {
                            // Convert.ToInt32 requires the Output value to be convertible to an
                            // int.
                            identity = Convert.ToInt32(q.Value);
                        }
                    }
                    cmd.Parameters.Clear();
                }
                // Nothing is returned; the row counts are discarded.
                tx.Commit();
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                tx.Rollback();
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// 执行带一个存储过程参数的的SQL语句。
        /// </summary>
        /// <param name="SQLString">SQL语句</param>
        /// <returns>SqlDataReader</returns>
        public SqlDataReader ExecuteReader(string SQLString, params SqlParameter[] cmdParms)
        {
            SqlCommand cmd = new SqlCommand();
            try
            {
                PrepareCommand(cmd, _conn, null, SQLString, cmdParms);

                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                }

                // CloseConnection ties the shared _conn to the reader: closing the reader closes
                // _conn, and the next method call reopens it.
                SqlDataReader myReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
                return myReader;
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
		/// 开启数据库事务
		/// </summary>
		/// <returns></returns>
		public SqlTransaction BeginSQLTrans()
        {
            if (_conn.State != ConnectionState.Open)
            {
                _conn.Open();
            }

            // The caller owns the returned transaction and must commit or roll it back.
            // SqlConnection allows one local transaction at a time, so a second BeginSQLTrans
            // before then fails; pass this transaction to the IDbTransaction overloads or the
            // WithTrans methods, since plain commands on _conn are refused while it is pending.
            return _conn.BeginTransaction(IsolationLevel.ReadUncommitted);
        }

        /// <summary>
        /// 执行多条SQL语句，实现数据库事务。
        /// </summary>
        /// <param name="SQLStringList">SQL语句的哈希表（key为sql语句，value是该语句的SqlParameter[]）</param>
        public int ExecuteSqlTran(Hashtable SQLStringList, IDbTransaction iTrans)
        {
            try
            {
                int count = 0;
                int identity = 0;
                string cmdText = string.Empty;
                SqlCommand cmd = new SqlCommand();
                // Connection and transaction both come from iTrans; nothing here opens the
                // connection, and the method neither commits nor rolls back.
                cmd.Transaction = iTrans as SqlTransaction;
                cmd.Connection = iTrans.Connection as SqlConnection;
                SqlParameter[] cmdParms;
                foreach (DictionaryEntry myDE in SQLStringList)
                {
                    cmdText = myDE.Key.ToString();
                    cmdParms = (SqlParameter[])myDE.Value;
                    // Same InputOutput/Output chaining as ExecuteSqlTranWithIndentity, with the
                    // summed row count returned as well.
                    foreach (SqlParameter q in cmdParms)
                    {
                        if (q.Direction == ParameterDirection.InputOutput)
                        {
                            q.Value = identity;
                        }
                    }
                    PrepareCommand(cmd, (SqlConnection)iTrans.Connection, (SqlTransaction)iTrans, cmdText, cmdParms);
                    count = count + cmd.ExecuteNonQuery();
                    foreach (SqlParameter q in cmdParms)
                    {
                        if (q.Direction == ParameterDirection.Output)
                        {
                            identity = Convert.ToInt32(q.Value);
                        }
                    }
                    cmd.Parameters.Clear();
                }
                return count;
            }
            catch (SqlException ex)
            {
                // The SqlException leaves as the original exception rather than being rewrapped,
                // so callers can catch SqlException here.
                throw ex;
            }
        }
        /// <summary>
        /// 执行多条SQL语句，实现数据库事务。
        /// </summary>
        /// <param name="SQLStringList">多条SQL语句</param>		
        public int ExecuteSqlTran(List<string> SQLStringList, IDbTransaction iTrans)
        {
            SqlCommand cmd = new SqlCommand();
            // Runs every non-blank entry on the caller's transaction without committing; no
            // timeout is set, so the 30-second default applies.
            cmd.Transaction = iTrans as SqlTransaction;
            cmd.Connection = iTrans.Connection as SqlConnection;
            try
            {
                int count = 0;
                for (int n = 0; n < SQLStringList.Count; n++)
                {
                    string strsql = SQLStringList[n];
                    if (strsql.Trim().Length > 1)
                    {
                        cmd.CommandText = strsql;
                        count += cmd.ExecuteNonQuery();
                    }
                }
                return count;
            }
            catch (SqlException ex)
            {
                // Rewrapped with only the message; whether to roll back iTrans is left to the
                // caller.
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
		/// 执行多条SQL语句，实现数据库事务。
		/// </summary>
		/// <param name="SQLStringList">SQL语句的字典（key是该语句的SqlParameter[]，value为sql语句）</param>
		public int ExecuteSqlTran(Dictionary<SqlParameter[], string> SQLStringList, IDbTransaction iTrans)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Transaction = iTrans as SqlTransaction;
            cmd.Connection = iTrans.Connection as SqlConnection;
            int count = 0;
            // Same statement loop as the dictionary overload without iTrans, but with no catch, so
            // a SqlException reaches the caller unchanged and the transaction stays in the
            // caller's hands.
            foreach (var item in SQLStringList.Keys)
            {
                string strsql = SQLStringList[item];
                if (strsql.Trim().Length > 1)
                {
                    cmd.CommandText = strsql;
                    foreach (SqlParameter q in item)
                    {
                        cmd.Parameters.Add(q);
                    }

                    count += cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                }
            }
            return count;
        }
        /// <summary>
        /// Runs one SQL text on the transaction's connection with the 30-second default timeout;
        /// the casts throw InvalidCastException when iTrans is not a SqlTransaction, and the
        /// connection must already be open.
        /// </summary>
        public int ExecuteSql(string SQLString, IDbTransaction iTrans)
        {

            using (SqlCommand cmd = new SqlCommand(SQLString, (SqlConnection)iTrans.Connection, (SqlTransaction)iTrans))
            {
                try
                {
                    int rows = cmd.ExecuteNonQuery();
                    return rows;
                }
                catch (System.Data.SqlClient.SqlException e)
                {
                    throw new Exception(e.Message);
                }
            }
        }
        /// <summary>
        /// 执行带一个存储过程参数的的SQL语句。
        /// </summary>
        /// <param name="SQLString">SQL语句</param>
        public int ExecuteSql(string SQLString, SqlParameter[] cmdParms, IDbTransaction iTrans)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                try
                {
                    // PrepareCommand drops parameters whose Value is null and sets a 300-second
                    // timeout on the transaction's connection, which is not opened here.
                    PrepareCommand(cmd, (SqlConnection)iTrans.Connection, (SqlTransaction)iTrans, SQLString, cmdParms);
                    int rows = cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                    return rows;
                }
                catch (System.Data.SqlClient.SqlException e)
                {
                    throw new Exception(e.Message);
                }
            }
        }
        /// <summary>
        /// 执行带参数的SQL语句。
        /// </summary>
        /// <param name="SQLString">SQL语句</param>
        /// <param name="cmdParms">SQL语句的参数（值为null的参数不添加）</param>
        /// <param name="iTrans">事务</param>
        public int ExecuteSqlEx(string SQLString, List<SqlParameter> cmdParms, IDbTransaction iTrans)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                try
                {
                    cmd.Connection = (SqlConnection)iTrans.Connection;
                    cmd.CommandText = SQLString;
                    cmd.Transaction = iTrans as SqlTransaction;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 300;
                    // Same null filter as PrepareCommand, written out for a List: parameters whose
                    // Value is null are left out, so a SQL NULL must be given as DBNull.Value.
                    if (cmdParms != null)
                    {
                        foreach (SqlParameter myParameter in cmdParms)
                        {
                            if (myParameter.Value != null)
                            {
                                cmd.Parameters.Add(myParameter);
                            }
                        }
                    }
                    int result = cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                    return result;
                }
                catch (System.Data.SqlClient.SqlException e)
                {
                    throw new Exception(e.Message);
                }
            }
        }
        /// <summary>
        /// 执行存储过程
        /// </summary>
        /// <param name="storedProcName">存储过程名</param>
        /// <param name="parameters">存储过程参数</param>
        /// <returns>影响的行数</returns>
        public int RunProcedure(string storedProcName, IDataParameter[] parameters, IDbTransaction objTrans)
        {
            try
            {
                // BuildQueryCommand turns null input values into DBNull.Value instead of dropping
                // them, so every listed parameter reaches the procedure; unlike RunProcedureEx,
                // the collection is not cleared afterwards.
                SqlCommand command = BuildQueryCommand(objTrans.Connection as SqlConnection, storedProcName, parameters);
                command.Transaction = objTrans as SqlTransaction;
                command.CommandType = CommandType.StoredProcedure;
                // Returns the rows affected as SQL Server counts them; a procedure using SET
                // NOCOUNT ON yields -1.
                return command.ExecuteNonQuery();
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Opens _conn if needed and returns a reader over the procedure's first result set; the
        /// caller must close it, and _conn stays open and busy until then. Output parameter values
        /// are only filled in after the reader is closed.
        /// </summary>
        public SqlDataReader RunProcedure(string storedProcName, IDataParameter[] parameters)
        {
            try
            {
                SqlCommand command = BuildQueryCommand(_conn, storedProcName, parameters);
                command.CommandType = CommandType.StoredProcedure;

                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                }

                SqlDataReader returnReader = command.ExecuteReader(CommandBehavior.SingleResult);
                return returnReader;
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// 执行存储过程
        /// </summary>
        /// <param name="storedProcName">存储过程名</param>
        /// <param name="parameters">存储过程参数</param>
        /// <param name="tableName">DataSet结果中的表名</param>
        /// <returns>DataSet</returns>
        public DataSet RunProcedure(string storedProcName, IDataParameter[] parameters, string tableName)
        {
            try
            {
                SqlDataAdapter sqlDA = new SqlDataAdapter();
                DataSet dataSet = new DataSet();
                // The adapter runs the procedure on _conn; output parameters in the array hold
                // their values once Fill returns.
                sqlDA.SelectCommand = BuildQueryCommand(_conn, storedProcName, parameters);

                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                }

                sqlDA.Fill(dataSet, tableName);

                return dataSet;
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw new Exception(e.Message);
            }
        }
        #region RunProcedureEx
        /// <summary>
		/// 执行存储过程
		/// </summary>
		/// <param name="storedProcName">存储过程名</param>
		/// <param name="parameters">存储过程参数</param>
		/// <returns>影响的行数</returns>
		public int RunProcedureEx(string storedProcName, IDataParameter[] parameters, IDbTransaction iTrans)
        {
            try
            {
                // BuildIntCommand also appends a ReturnValue parameter, which is cleared with the
                // rest below without being read, so only the rows-affected count comes back.
                SqlCommand command = BuildIntCommand((SqlConnection)iTrans.Connection, storedProcName, parameters);

                command.Transaction = iTrans as SqlTransaction;
                int result = command.ExecuteNonQuery();
                command.Parameters.Clear();
                return result;
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw new Exception(e.Message);
            }
        }
        #endregion

        /// <summary>
        /// 执行存储过程
        /// </summary>
        /// <param name="storedProcName">存储过程名</param>
        /// <param name="parameters">存储过程参数</param>
        /// <param name="rowsAffected">影响的行数</param>
        /// <returns>存储过程的返回值</returns>
        public int RunProcedure(string storedProcName, IDataParameter[] parameters, out int rowsAffected)
        {
            try
            {
                // The procedure's RETURN value is read from the ReturnValue parameter that
                // BuildIntCommand appends, while rows affected comes back through the out
                // argument; a procedure without a RETURN statement gives 0.
                SqlCommand command = BuildIntCommand(_conn, storedProcName, parameters);

                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                }

                rowsAffected = command.ExecuteNonQuery();
                // The cast to int matches the SqlDbType.Int of the ReturnValue parameter, which
                // holds its value once ExecuteNonQuery has finished.
                int result = (int)command.Parameters["ReturnValue"].Value;
                return result;
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Runs a parameterless stored procedure named by strProcedure inside its own
        /// ReadUncommitted transaction on _conn, committing on success; any exception rolls back
        /// and is rethrown with only its message, so true comes back whenever no exception
        /// occurred.
        /// </summary>
        public bool RunProcedureWithTrans(string strProcedure)
        {
            SqlCommand cmd = new SqlCommand(strProcedure, _conn);

            if (_conn.State != ConnectionState.Open)
            {
                _conn.Open();
            }

            SqlTransaction tx = _conn.BeginTransaction(IsolationLevel.ReadUncommitted);
            cmd.Transaction = tx;

            try
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.ExecuteNonQuery();
                tx.Commit();
                return true;
            }
            catch (Exception ex)
            {
                tx.Rollback();
                throw new Exception(ex.Message);
            }
        }

        #endregion
        #region 私有方法,基本不对外开放,提取DataAdapter中dataSet对象
        /// <summary>
        /// Builds the query command.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="storedProcName">Name of the stored proc.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        private SqlCommand BuildQueryCommand(SqlConnection connection, string storedProcName, IDataParameter[] parameters)
        {
            SqlCommand command = new SqlCommand(storedProcName, connection);
            command.CommandType = CommandType.StoredProcedure;

            if (parameters != null)
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    // Each entry is cast to SqlParameter, so parameters of another provider throw
                    // InvalidCastException; null entries are skipped.
                    SqlParameter ptmp = (SqlParameter)parameters[i];

                    if (ptmp != null)
                    {
                        // Only input directions get the DBNull substitution, so a null Value is
                        // sent as SQL NULL instead of SqlClient reporting the parameter as
                        // missing; Output and ReturnValue parameters are added unchanged.
                        if ((ptmp.Direction == ParameterDirection.InputOutput || ptmp.Direction == ParameterDirection.Input))
                        {
                            if (ptmp.Value == null)
                            {
                                ptmp.Value = DBNull.Value;
                            }
                        }
                        command.Parameters.Add(ptmp);
                    }
                }
            }
            return command;
        }

        /// <summary>
        /// Builds the int command.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="storedProcName">Name of the stored proc.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        private SqlCommand BuildIntCommand(SqlConnection connection, string storedProcName, IDataParameter[] parameters)
        {
            SqlCommand command = BuildQueryCommand(connection, storedProcName, parameters);
            // Named ReturnValue without an @, which is the name RunProcedure uses to look it up
            // after execution.
            command.Parameters.Add(new SqlParameter("ReturnValue",
                SqlDbType.Int, 4, ParameterDirection.ReturnValue,
                false, 0, 0, string.Empty, DataRowVersion.Default, null));
            return command;
        }

        /// <summary>
        /// Prepares the command.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="conn">The connection.</param>
        /// <param name="trans">The trans.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="cmdParms">The command parms.</param>
        private void PrepareCommand(SqlCommand cmd, SqlConnection conn, SqlTransaction trans, string cmdText, SqlParameter[] cmdParms)
        {
            // Configures an existing command rather than creating one, so batch methods can reuse
            // a single command across statements.
            cmd.Connection = conn;
            cmd.CommandText = cmdText;
            // A null transaction leaves any earlier cmd.Transaction in place rather than clearing
            // it.
            if (trans != null)
            {
                cmd.Transaction = trans;
            }

            cmd.CommandType = CommandType.Text;
            // 300 seconds replaces the 30-second default for every command prepared here.
            cmd.CommandTimeout = 300;

            if (cmdParms != null)
            {
                for (int i = 0; i < cmdParms.Length; i++)
                {
                    SqlParameter q = cmdParms[i];
                    // Parameters whose Value is C# null are skipped entirely, so the SQL must not
                    // need them; DBNull.Value is kept and sent as SQL NULL.
                    if (q.Value != null)
                    {
                        cmd.Parameters.Add(q);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Gets the paging data table.
        /// </summary>
        /// <param name="sqlStr">The SQL STR.</param>
        /// <param name="arrUserFunctions">The arr user functions.</param>
        /// <param name="cmdParms">The command parms.</param>
        /// <param name="orderStr">The order STR.</param>
        /// <param name="start">The start.</param>
        /// <param name="limit">The limit.</param>
        /// <param name="dicSum">The dic sum.</param>
        /// <param name="total">The total.</param>
        /// <returns></returns>
        public DataTable GetPagingDataTable(string sqlStr, ArrayList arrUserFunctions, SqlParameter[] cmdParms, string orderStr
            , int start, int limit, Dictionary<string, decimal> dicSum, out int total)
        {
            // Forwards unchanged; ExcutePagingDataTable pages through a temporary table on _conn.
            return ExcutePagingDataTable(sqlStr, arrUserFunctions, cmdParms, orderStr, start, limit, dicSum, out total);
        }

        /// <summary>
        /// Gets the paging data table.
        /// </summary>
        /// <param name="sqlStr">The SQL STR.</param>
        /// <param name="cmdParms">The command parms.</param>
        /// <param name="orderStr">The order STR.</param>
        /// <param name="start">The start.</param>
        /// <param name="limit">The limit.</param>
        /// <param name="dicSum">The dic sum.</param>
        /// <param name="total">The total.</param>
        /// <returns></returns>
        public DataTable GetPagingDataTable(string sqlStr, SqlParameter[] cmdParms, string orderStr, int start, int limit
            , Dictionary<string, decimal> dicSum, out int total)
        {
            return ExcutePagingDataTable(sqlStr, null, cmdParms, orderStr, start, limit, dicSum, out total);
        }
        /// <summary>
        /// 获得表的全部数据table
        /// </summary>
        /// <param name="sqlStr"></param>
        /// <param name="arrUserFunctions"></param>
        /// <param name="cmdParms"></param>
        /// <param name="orderStr"></param>
        /// <param name="dicSum"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public DataTable GetAllDataTable(string sqlStr, ArrayList arrUserFunctions, SqlParameter[] cmdParms, string orderStr, Dictionary<string, decimal> dicSum, out int total)
        {
            DataTable dt = new DataTable();
            total = 0;
            // Empty SQL or a missing order expression returns an empty table and total 0 without
            // touching the database; orderStr is required here because row_number needs an order.
            if (String.IsNullOrEmpty(sqlStr))
            {
                return dt;
            }

            if (orderStr == null || orderStr == String.Empty)
            {
                return dt;
            }

            StringBuilder strCmd = new StringBuilder();

            //计算行数
            strCmd.Append("select count(*) from(");
            // sqlStr is embedded as a derived table up to three times (count, rows, sums), so it
            // must be valid as a subquery; cmdParms are shared by all parts because they run as
            // one batch.
            strCmd.Append(sqlStr);

            strCmd.Append(") a ");

            //分页查询语句
            strCmd.Append("select * from (");
            // Every row gets a rownum column numbered in orderStr order, but no range filter
            // follows, so all rows are returned.
            strCmd.Append("select row_number() over(order by ");
            strCmd.Append(orderStr);
            strCmd.Append(") as rownum,t.* ");
            if (arrUserFunctions != null && arrUserFunctions.Count > 0)
            {
                for (int i = 0; i < arrUserFunctions.Count; i++)
                {
                    // Each ArrayList item is appended as an extra select expression after t.*,
                    // such as dbo.F(t.Id) as Name, and is evaluated per row.
                    strCmd.Append("," + arrUserFunctions[i]);
                }
            }
            strCmd.Append(" from(");
            strCmd.Append(sqlStr);
            strCmd.Append(") t) tb ");
            if (dicSum != null)
            {
                //计算合计
                strCmd.Append("select ");
                foreach (string sumCell in dicSum.Keys)
                {
                    // Each key becomes both the summed column and its alias: keys Amount and Qty
                    // give sum(Amount) as Amount, sum(Qty) as Qty followed by a comma, which the
                    // Remove below strips.
                    strCmd.Append(" sum(" + sumCell + ") as " + sumCell + ",");
                }
                strCmd.Remove(strCmd.Length - 1, 1);
                strCmd.Append(" from (");
                strCmd.Append(sqlStr);
                strCmd.Append(") s ");
            }

            // A separate connection is opened from _connectString for this call and disposed at
            // the end, so _conn is neither used nor changed.
            using (SqlConnection conn = new SqlConnection(_connectString))
            {
                using (SqlCommand cmd = new SqlCommand(strCmd.ToString(), conn))
                {
                    PrepareCommand(cmd, conn, null, strCmd.ToString(), cmdParms);

                    using (DataSet ds = new DataSet())
                    {
                        try
                        {
                            conn.Open();
                            SqlDataAdapter apt = new SqlDataAdapter(cmd);
                            // The batch yields up to three result sets in order: Tables[0] holds
                            // the count, Tables[1] the rows, Tables[2] the sums when dicSum was
                            // given.
                            apt.Fill(ds);
                            conn.Close();
                            // Fewer than two result sets leaves the empty table and total 0.
                            if (ds != null && ds.Tables.Count > 1)
                            {
                                dt = ds.Tables[1];
                                DataTable dtCount = ds.Tables[0];
                                if (!String.IsNullOrEmpty(dtCount.Rows[0][0].ToString()))
                                {
                                    // total is the full row count of sqlStr, e.g. 137, independent
                                    // of the rows returned.
                                    total = Convert.ToInt32(dtCount.Rows[0][0].ToString());
                                }
                                if (dicSum != null)
                                {
                                    DataRow dr = ds.Tables[2].Rows[0];
                                    foreach (DataColumn col in ds.Tables[2].Columns)
                                    {
                                        if (dr[col.ColumnName] == null || dr[col.ColumnName] == DBNull.Value)
                                        {
                                            // The dictionary is filled in place: its keys pick the
                                            // columns and each value is replaced by that column's
                                            // sum, with a NULL sum, as over no rows, stored as 0.
                                            dicSum[col.ColumnName] = 0;
                                        }
                                        else
                                        {
                                            dicSum[col.ColumnName] = Convert.ToDecimal(dr[col.ColumnName]);
                                        }
                                    }

                                }

                            }
                        }
                        catch (Exception e)
                        {
                            conn.Close();

                            throw e;
                        }
                    }
                }
            }
            return dt;
        }
        /// <summary>
		/// 获得表的部分的数据table
		/// </summary>
		/// <param name="sqlStr"></param>
		/// <param name="cmdParms"></param>
		/// <param name="orderStr"></param>
		/// <param name="start"></param>
		/// <param name="limit"></param>
		/// <param name="dicSum"></param>
		/// <param name="total"></param>
		/// <returns></returns>
		private DataTable ExcutePagingDataTable(string sqlStr, ArrayList arrUserFunctions, SqlParameter[] cmdParms, string orderStr, int start, int limit
            , Dictionary<string, decimal> dicSum, out int total)
        {
            DataTable dt = new DataTable();
            total = 0;
            if (String.IsNullOrEmpty(sqlStr))
            {
                return dt;
            }
            StringBuilder strCmd = new StringBuilder();
            //使用临时表
            string guid = Guid.NewGuid().ToString().Replace("-", "");
            // Any table already under this name is dropped first so that the select into below can
            // create it.
            strCmd.Append(" if object_id(N'tempdb.dbo.#tmpPagingDataTable" + guid + "',N'U') is not null ");
            strCmd.Append(" drop table #tmpPagingDataTable" + guid);
            // select into with identity(int,1,1) numbers the copied rows 1, 2, 3 and so on in a
            // rownum column alongside all of sqlStr's columns.
            strCmd.Append(" select identity(int ,1,1) as rownum,t.* into #tmpPagingDataTable" + guid);
            strCmd.Append(" from(");
            strCmd.Append(sqlStr);
            strCmd.Append(" ) t ");
            // Without orderStr the rows are numbered in whatever order the server produces them.
            if (!String.IsNullOrEmpty(orderStr))
            {
                strCmd.Append(" order by " + orderStr);
            }
            // Result sets come out in order count, page, optional sums, and the temporary table is
            // dropped again at the end of the same batch.
            strCmd.Append(" select count(1) from #tmpPagingDataTable" + guid);
            strCmd.Append(" select * ");
            if (arrUserFunctions != null && arrUserFunctions.Count > 0)
            {
                for (int i = 0; i < arrUserFunctions.Count; i++)
                {
                    strCmd.Append("," + arrUserFunctions[i]);
                }
            }
            // The extra expressions from arrUserFunctions are evaluated against the temporary
            // table's columns.
            strCmd.Append(" from #tmpPagingDataTable" + guid + " where rownum between @start and @end ");
            if (dicSum != null)
            {
                strCmd.Append(" select ");
                foreach (string sumCell in dicSum.Keys)
                {
                    strCmd.Append(" sum(" + sumCell + ") as " + sumCell + ",");
                }
                strCmd.Remove(strCmd.Length - 1, 1);
                strCmd.Append(" from #tmpPagingDataTable" + guid);
            }
            strCmd.Append(" if object_id(N'tempdb.dbo.#tmpPagingDataTable" + guid + "',N'U') is not null ");
            strCmd.Append("  drop table #tmpPagingDataTable" + guid);

            // Unlike GetAllDataTable, this runs on the shared _conn.
            using (SqlCommand cmd = new SqlCommand(strCmd.ToString(), _conn))
            {
                PrepareCommand(cmd, _conn, null, strCmd.ToString(), cmdParms);
                // start is a zero-based row offset and limit a page size: start 20 with limit 10
                // gives @start 21 and @end 30, so rows 21 to 30 are returned. The caller's
                // cmdParms must not use the names @start or @end.
                cmd.Parameters.Add(new SqlParameter("@start", start + 1));
                cmd.Parameters.Add(new SqlParameter("@end", start + limit));
                using (DataSet ds = new DataSet())
                {
                    try
                    {
                        // The adapter opens _conn itself when it is closed and closes it again
                        // afterwards; the temporary table only lives for the length of the batch.
                        SqlDataAdapter apt = new SqlDataAdapter(cmd);
                        apt.Fill(ds);
                        // Fewer than two result sets leaves the empty table and total 0.
                        if (ds != null && ds.Tables.Count > 1)
                        {
                            dt = ds.Tables[1];
                            DataTable dtCount = ds.Tables[0];
                            if (!String.IsNullOrEmpty(dtCount.Rows[0][0].ToString()))
                            {
                                // total counts every row of sqlStr, not just the rows of the page.
                                total = Convert.ToInt32(dtCount.Rows[0][0].ToString());
                            }
                            if (dicSum != null)
                            {
                                DataRow dr = ds.Tables[2].Rows[0];
                                foreach (DataColumn col in ds.Tables[2].Columns)
                                {
                                    if (dr[col.ColumnName] == null || dr[col.ColumnName] == DBNull.Value)
                                    {
                                        // Same in-place filling as GetAllDataTable: a NULL sum is
                                        // stored as 0.
                                        dicSum[col.ColumnName] = 0;
                                    }
                                    else
                                    {
                                        dicSum[col.ColumnName] = Convert.ToDecimal(dr[col.ColumnName]);

                                    }
                                }

                            }

                        }
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }

                }
            }
            return dt;
        }
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Only the shared connection is closed, with any exception ignored; SetSqlConn can
                // give the object a new connection afterwards.
                CloseSqlConn();
            }
            catch
            {
                // ignored
            }
        }
        /// <summary>
        /// 获取当前SQLSERVER的进程号
        /// </summary>
        /// <returns>返回当前SQLSERVER的进程号</returns>
        public int GetSpid()
        {
            try
            {
                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                }

                // @@spid is the server's session id for the session _conn is currently using.
                SqlCommand cmd = new SqlCommand("select @@spid as ID", _conn);
                object ret = cmd.ExecuteScalar();

                // A null or empty scalar is reported as -1; any other value is converted to an
                // int.
                if (ret == null || ret.ToString() == string.Empty)
                {
                    return -1;
                }
                else
                {
                    return Convert.ToInt32(ret);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #region 异步类
        /// <summary>
        /// Carries the SqlCommand to ExecuteSqlThread's completion callback as its async state, so
        /// the callback can end the command and close its connection.
        /// </summary>
        internal class innerCmd
        {
            public SqlCommand cmd { get; set; }
            public Stopwatch watcher { get; set; }
        }
        #endregion


    }
}
