/*
 * Wraps one SqlConnection per instance, built from the ChatConnectionString setting, with helpers
 * for readers, data sets and non-query commands. The reader methods open Con and leave it open for
 * the returned reader, so the caller must close the reader and then Con. The data-set helpers and
 * ExecuteSql(sql) close Con after each call. The closeConnection flag lets callers such as
 * MsgTable.Add run several statements on one open connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Security.Principal;
using System.Web.Security;
using System.Data.SqlClient;

namespace MyChat
{
    public class Sql
    {
        //添加sqlserver
        public SqlConnection Con;
        private string str = null;
        /// <summary>
        /// Shared by getMyDataSet(sql), getDataSet and exec, each of which overwrites its text and
        /// type on every call.
        /// </summary>
        public SqlCommand command = new SqlCommand();
        public Sql()
        {
            str = Properties.Settings.Default.ChatConnectionString;
            Con = new System.Data.SqlClient.SqlConnection(str);
        }

        /// <summary>
        /// A null value becomes an empty string rather than DBNull, so null names or messages are
        /// written as ''.
        /// </summary>
        public static SqlParameter CreateParameter(string name, object value)
        {
            return new SqlParameter(name, value ?? (object)String.Empty);
        }

        /// <summary>
        /// Runs the text as given; the connection stays open afterwards, and closing the reader
        /// does not close it.
        /// </summary>
        public System.Data.SqlClient.SqlDataReader GetReader(String search)
        {
            if (Con.State != ConnectionState.Open)
                Con.Open();
            SqlCommand myCommand    //新建一个SqlCommand，执行SQL语句
                = new SqlCommand(search, Con);
            return myCommand.ExecuteReader();		//执行SQL语句
        }
        public SqlDataReader GetReader(String search, params SqlParameter[] parameters)
        {
            if (Con.State != ConnectionState.Open)
                Con.Open();
            SqlCommand myCommand = new SqlCommand(search, Con);
            myCommand.Parameters.AddRange(parameters);
            return myCommand.ExecuteReader();
        }
        /// <summary>
        /// Fill runs on the opened connection, which is closed afterwards.
        /// </summary>
        public DataSet getMyDataSet(String sql)
        {
            command.Connection = Con;
            command.CommandText = sql;
            command.CommandType = CommandType.Text;
            DataSet dataset = new DataSet();
            System.Data.SqlClient.SqlDataAdapter sqlda = new System.Data.SqlClient.SqlDataAdapter(command);
            if (Con.State != ConnectionState.Open)
                Con.Open();
            sqlda.Fill(dataset);
            command.Connection.Close();
            return dataset;
        }
        /// <summary>
        /// Closes Con after Fill, so the returned DataSet is usable without an open connection.
        /// </summary>
        public DataSet getMyDataSet(String sql, params SqlParameter[] parameters)
        {
            SqlCommand myCommand = new SqlCommand(sql, Con);
            myCommand.CommandType = CommandType.Text;
            myCommand.Parameters.AddRange(parameters);
            DataSet dataset = new DataSet();
            SqlDataAdapter sqlda = new SqlDataAdapter(myCommand);
            if (Con.State != ConnectionState.Open)
                Con.Open();
            sqlda.Fill(dataset);
            Con.Close();
            return dataset;
        }

        public void ExecuteSql(string sql)
        {
            if (Con.State != ConnectionState.Open)
                Con.Open();
            SqlCommand myCommand    //新建一个SqlCommand，执行SQL语句
                = new SqlCommand(sql, Con);
            myCommand.ExecuteNonQuery();		//执行SQL语句
            Con.Close();
        }
        /// <summary>
        /// With closeConnection false, Con stays open for further statements and the caller must
        /// close it.
        /// </summary>
        public void ExecuteSql(string sql, bool closeConnection)
        {
            if (Con.State != ConnectionState.Open)
                Con.Open();
            SqlCommand myCommand    //新建一个SqlCommand，执行SQL语句
                = new SqlCommand(sql, Con);
            myCommand.ExecuteNonQuery();		//执行SQL语句
            if (closeConnection)
                Con.Close();
        }
        public void ExecuteSql(string sql, bool closeConnection, params SqlParameter[] parameters)
        {
            if (Con.State != ConnectionState.Open)
                Con.Open();
            SqlCommand myCommand = new SqlCommand(sql, Con);
            myCommand.Parameters.AddRange(parameters);
            myCommand.ExecuteNonQuery();
            if (closeConnection)
                Con.Close();
        }

        //20080821 asp.net　数据集
        public DataSet getDataSet(String procedureName)
        {
            command.Connection = Con;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = procedureName;
            DataSet dataset = new DataSet();
            System.Data.SqlClient.SqlDataAdapter sqlda = new System.Data.SqlClient.SqlDataAdapter(command);
            if (Con.State != ConnectionState.Open)
                Con.Open();
            sqlda.Fill(dataset);
            command.Connection.Close();
            return dataset;
        }
        /// <summary>
        /// An exception from ExecuteNonQuery propagates after the finally block closes the
        /// connection, so any returned value is true.
        /// </summary>
        public bool exec(String procedureName)
        {
            bool result = false;
            command.Connection = Con;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = procedureName;
            try
            {
                if (Con.State != ConnectionState.Open)
                    Con.Open();
                command.ExecuteNonQuery();
                result = true;
            }
            finally
            {
                command.Connection.Close();
            }

            return result;
        }

    }
}
