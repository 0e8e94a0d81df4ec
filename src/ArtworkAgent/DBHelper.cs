/*
 * Wraps one SqlConnection for running text or stored-procedure commands against a single database.
 * Each ExecuteNonQuery, ExecuteScalar and ExecuteTable call opens the connection if needed, runs
 * one command and closes the connection again in a finally block. The ExecuteTransaction overloads
 * instead open it and run a list of commands inside one SqlTransaction, committed only when all of
 * them succeed. Parameters arrive either as IDbDataParameter arrays or as an object that
 * CreateSqlParameters turns into one SqlParameter per public property. Dispose releases the
 * connection, and ArtworkService uses each helper inside a using block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace ArtworkAgent
{
    class DBHelper : IDisposable
    {
        /// <summary>
        /// Set by the first Dispose call so that later calls do nothing.
        /// </summary>
        private bool disposed = false;
        public string ConnectionString
        {
            get { return _connectionString; }
        }
        private string _connectionString;
        /// <summary>
        /// Created in the constructor and shared by every command this helper runs. It is not
        /// opened until a command needs it.
        /// </summary>
        private SqlConnection _dbConnection;

        public DBHelper(string connectionString)
        {
            _connectionString = connectionString;
            _dbConnection = new SqlConnection(_connectionString);
        }

        public void Dispose()
        {
            Dispose(true);    //手工标记为了由用户代码显式调用而释放所有由Dispose方法分配的资源。
            GC.SuppressFinalize(this);   //告诉GC不要去调用这些对象的销毁器。
        }

        /// <summary>
        /// The connection is released only when disposing is true, which is the case when called
        /// from Dispose(). The flag is set in either case, so a second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    _dbConnection.Dispose();
                }
                this.disposed = true;    //已经手动释放，不需要继续使用析构器进行垃圾收集。
            }
        }

        /// <summary>
        /// Opens the shared connection if it is not already open, then sets the text, type and
        /// optional transaction on cmd and adds the non-null parameters. Parameters are added, not
        /// replaced, which is why callers clear cmd.Parameters after executing.
        /// </summary>
        void PrepareCommand(IDbCommand cmd, IDbTransaction trans, CommandType cmdType, string cmdText, IDbDataParameter[] cmdParms)
        {
            if (_dbConnection.State != ConnectionState.Open)
            {
                _dbConnection.Open();
            }

            cmd.CommandText = cmdText;
            if (trans != null)
            {
                cmd.Transaction = trans;
            }
            cmd.CommandType = cmdType;

            if (cmdParms != null && cmdParms.Length > 0)
            {
                foreach (var parm in cmdParms)
                {
                    if (parm != null)
                    {
                        cmd.Parameters.Add(parm);
                    }
                }
            }
        }

        /// <summary>
        /// The parameters are the public properties of parameter. For example, new { MaximNO = "M1"
        /// } becomes a single parameter named MaximNO.
        /// </summary>
        public int ExecuteNonQuery(string cmdText, object parameter)
        {
            return ExecuteNonQuery(CommandType.Text, cmdText, CreateSqlParameters(parameter));
        }

        public int ExecuteNonQuery(string cmdText, params IDbDataParameter[] commandParameters)
        {
            return ExecuteNonQuery(CommandType.Text, cmdText, commandParameters);
        }

        /// <summary>
        /// The finally block closes the connection even when the command throws, so the next call
        /// opens it afresh.
        /// </summary>
        public int ExecuteNonQuery(CommandType cmdType, string cmdText, params IDbDataParameter[] commandParameters)
        {
            try
            {
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    PrepareCommand(cmd, null, cmdType, cmdText, commandParameters);
                    int val = cmd.ExecuteNonQuery();
                    // Clearing detaches the parameters from this command so the same SqlParameter
                    // objects can be added to another command; a SqlParameter can belong to only
                    // one collection at a time.
                    cmd.Parameters.Clear();
                    return val;
                }
            }
            finally
            {
                if (_dbConnection.State == ConnectionState.Open)
                {
                    _dbConnection.Close();
                }
            }
        }

        public object ExecuteScalar(string cmdText, object parameter)
        {
            return ExecuteScalar(CommandType.Text, cmdText, CreateSqlParameters(parameter));
        }

        public object ExecuteScalar(string cmdText, params IDbDataParameter[] commandParameters)
        {
            return ExecuteScalar(CommandType.Text, cmdText, commandParameters);
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the result has no rows. The
        /// connection is opened and closed as in ExecuteNonQuery.
        /// </summary>
        public object ExecuteScalar(CommandType cmdType, string cmdText, params IDbDataParameter[] commandParameters)
        {
            try
            {
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    PrepareCommand(cmd, null, cmdType, cmdText, commandParameters);
                    object val = cmd.ExecuteScalar();
                    cmd.Parameters.Clear();
                    return val;
                }
            }
            finally
            {
                if (_dbConnection.State == ConnectionState.Open)
                {
                    _dbConnection.Close();
                }
            }
        }

        public DataTable ExecuteTable(string cmdText, object parameter)
        {
            return ExecuteTable(CommandType.Text, cmdText, CreateSqlParameters(parameter));
        }

        public DataTable ExecuteTable(string cmdText, params IDbDataParameter[] commandParameters)
        {
            return ExecuteTable(CommandType.Text, cmdText, commandParameters);
        }

        /// <summary>
        /// Fills a new DataSet and returns only its first table. Further result sets are dropped,
        /// and a command that returns no result set makes Tables[0] throw.
        /// </summary>
        public DataTable ExecuteTable(CommandType cmdType, string cmdText, params IDbDataParameter[] commandParameters)
        {
            try
            {
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    using (SqlDataAdapter adapter = new SqlDataAdapter())
                    {
                        PrepareCommand(cmd, null, cmdType, cmdText, commandParameters);
                        adapter.SelectCommand = cmd;
                        DataSet ds = new DataSet();
                        adapter.Fill(ds);
                        cmd.Parameters.Clear();

                        return ds.Tables[0];
                    }
                }
            }
            finally
            {
                if (_dbConnection.State == ConnectionState.Open)
                {
                    _dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// Runs each string as a command in one transaction and returns the sum of affected-row
        /// counts. Strings whose trimmed length is 0 or 1 are skipped. Any failure rolls back every
        /// earlier command and rethrows. The connection is opened directly here, so it must not
        /// already be open, and it stays open until Dispose.
        /// </summary>
        public int ExecuteTransaction(IList<string> SQLStringList)
        {
            using (SqlCommand cmd = _dbConnection.CreateCommand())
            {
                _dbConnection.Open();
                using (SqlTransaction trans = _dbConnection.BeginTransaction())
                {
                    cmd.Transaction = trans;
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
                        trans.Commit();
                        return count;
                    }
                    catch
                    {
                        trans.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Works like the string overload, but each entry pairs SQL text with a parameter object
        /// for CreateSqlParameters. Blank texts are skipped, and a null value means the command
        /// gets no parameters. ArtworkService relies on this overload to make its delete and
        /// inserts all-or-nothing.
        /// </summary>
        public int ExecuteTransaction(IList<KeyValuePair<string, object>> SQLStringList)
        {
            using (SqlCommand cmd = _dbConnection.CreateCommand())
            {
                _dbConnection.Open();
                using (SqlTransaction trans = _dbConnection.BeginTransaction())
                {
                    cmd.Transaction = trans;
                    try
                    {
                        int count = 0;
                        foreach (var item in SQLStringList)
                        {
                            string sqlText = item.Key;

                            if (string.IsNullOrWhiteSpace(sqlText))
                            {
                                continue;
                            }

                            cmd.CommandText = sqlText;
                            
                            if (item.Value != null)
                            {
                                var ps = CreateSqlParameters(item.Value);
                                cmd.Parameters.AddRange(ps);
                            }
                            
                            count += cmd.ExecuteNonQuery();
                            // Clearing is needed because one command object is reused for every
                            // entry. Without it, the next entry would also carry the previous
                            // entry's parameters, and a repeated name such as MaximNO would be
                            // added twice.
                            cmd.Parameters.Clear();
                        }

                        trans.Commit();
                        return count;
                    }
                    catch
                    {
                        trans.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty array for null and the given parameters for a SqlParameter sequence.
        /// Otherwise it returns one SqlParameter per public property, named after the property,
        /// with a null property value sent as DBNull.Value.
        /// </summary>
        public SqlParameter[] CreateSqlParameters(object parameter)
        {
            if (parameter == null)
            {
                return new SqlParameter[] { };
            }

            if (parameter is IEnumerable<SqlParameter>)
            {
                return ((IEnumerable<SqlParameter>)parameter).ToArray();
            }
            else
            {
                return parameter.GetType().GetProperties()
                                .Select(p => new SqlParameter(p.Name, p.GetValue(parameter, null) ?? DBNull.Value))
                                .ToArray();
            }
        }
    }
}
