/*
 * Wraps the Microsoft Application Blocks SqlHelper in static overloads that run SQL text or stored
 * procedures against a connection string passed by the caller. They return a row count, a scalar,
 * a DataTable, a DataSet or an open SqlDataReader. Each method picks a CommandType and forwards
 * the call. Only the two ExecuteNonQuery overloads check for empty command text, and only the
 * second one catches errors. The static connection string is read from configuration when the
 * class is first used, but no method here reads it, so callers must pass a connection string
 * themselves.
 */
using Microsoft.ApplicationBlocks.Data;
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace SOLRAZO.PrintNameTag.Business
{
    public class SqlHelper
    {
        #region 属性
        /// <summary>
        /// Read during type initialization: if the configuration has no "ConnectionString" entry,
        /// the indexer yields null and the property access throws, so the first use of any member
        /// fails with a TypeInitializationException.
        /// </summary>
        public static string SqlConnection = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;
        #endregion
        #region 方法
        #region 用于执行没有返回结果的SQL语句及存储过程

        /// <summary>
        /// commandText runs as CommandType.Text (SQL text, not a procedure name), and pars are bound
        /// to the @-names in that text. Errors here propagate to the caller, unlike the overload
        /// below.
        /// </summary>
        public static int ExecuteNonQuery(string commandText, System.Data.SqlClient.SqlParameter[] pars, string conn)
        {
            // Null or empty text returns 0 without opening a connection, which is the same value
            // as a statement that affected no rows.
            if (string.IsNullOrEmpty(commandText))
                return 0;
            else
                return Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteNonQuery(conn, CommandType.Text, commandText, pars);
        }

        public static int ExecuteNonQuery(string commandText, string conn)
        {
            // Any failure, such as a bad connection or invalid SQL, is caught here instead of
            // reaching the caller.
            try
            {
                if (string.IsNullOrEmpty(commandText))
                    return 0;
                else
                    return Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteNonQuery(conn, CommandType.Text, commandText);
            }
            catch (Exception ex)
            {
                // The full exception text and then the SQL that failed are logged, so the log
                // shows which statement caused the error.
                global::PrintNameTag.LOG.Log.Error(ex.ToString());
                global::PrintNameTag.LOG.Log.Info(commandText);
                // A failed statement returns 0, just like one that matched no rows, so callers
                // cannot tell the two cases apart.
                return 0;
            }

        }

        #endregion

        #region 用于查询返回第一行第一列的内容

        /// <summary>
        /// 执行数据库查询，返回第一行第一列结果
        /// </summary>
        /// <param name="storeName">存储过程名称</param>
        /// <param name="pars"></param>
        /// <returns></returns>
        public static object ExecuteScalar(string storeName, System.Data.SqlClient.SqlParameter[] pars, string conn)
        {
            // Yields null when the procedure returns no rows, and DBNull when the first column of
            // the first row holds a database null.
            return Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteScalar(conn, CommandType.StoredProcedure, storeName, pars);
        }

        public static object ExecuteScalar(string commandText, string conn)
        {
            // Unlike ExecuteNonQuery, there is no check for empty text and no catch here, so
            // errors reach the caller.
            return Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteScalar(conn, CommandType.Text, commandText);
        }
        #endregion

        #region 用于执行存储过程及SQL语句返回结果集DataTable
        /// <summary>
        /// 根据存储过程名称、存储过程参数，在指定数据库连接上返回结果集DataTable
        /// </summary>
        /// <param name="storeName"></param>
        /// <param name="pars"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        public static DataTable ExecuteDataTable(string storeName, System.Data.SqlClient.SqlParameter[] pars, string conn)
        {
            // Only the first result set is kept; if the procedure returns no result set at all,
            // Tables[0] throws.
            return Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteDataset(conn, CommandType.StoredProcedure, storeName, pars).Tables[0];
        }
        /// <summary>
        /// 执行存储过程并返回一个结果集
        /// </summary>
        /// <param name="storeName"></param>
        /// <param name="pars"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        public static DataSet ExecuteDataSet(string storeName, System.Data.SqlClient.SqlParameter[] pars, string conn)
        {
            // Returns every result set the procedure produces, in the order it produces them.
            return Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteDataset(conn, CommandType.StoredProcedure, storeName, pars);
        }
        /// <summary>
        /// 执行SQL语句，并返回结果集
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        public static DataTable ExecuteDataTable(string commandText, string conn)
        {
            //如果包含" ",就认为是查询语句
            return Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteDataset(conn, commandText.IndexOf(" ") != -1 ? CommandType.Text : CommandType.StoredProcedure, commandText).Tables[0];
        }

        #endregion

        #region 用于执行SQL语句返回数据阅读器SqlDataReader

        /// <summary>
        /// 执行SQL语句，返回只读SqlDataReader结果集
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        public static SqlDataReader ExecuteDataReader(string commandText, string conn)
        {
            // The connection stays open while the reader is in use, so the caller must close or
            // dispose the reader to release it.
            return Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteReader(conn, CommandType.Text, commandText);
        }


        /// <summary>
        /// 根据存储过程名称、存储过程参数、连接名称返回只读SqlDataReader结果集
        /// </summary>
        /// <param name="storeName"></param>
        /// <param name="pars"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        public static SqlDataReader ExecuteDataReader(string storeName, System.Data.SqlClient.SqlParameter[] pars, string conn)
        {
            // The same ownership rule applies here: the caller must dispose the returned reader.
            return Microsoft.ApplicationBlocks.Data.SqlHelper.ExecuteReader(conn, CommandType.StoredProcedure, storeName, pars);
        }


        #endregion
        #endregion
    }
}
