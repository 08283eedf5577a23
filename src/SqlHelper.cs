namespace AttendanceHandlerService
{
    using System;
    using System.Data;
    using System.Web;
    using System.Data.SqlClient;

    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    using Microsoft.Win32;

    /// <summary>
    /// Each command call opens and closes its own connection. The only exception is GetReaderBySQL,
    /// which uses the caller's connection.
    /// </summary>
    public class SqlHelper
    {
        public SqlHelper() 
		{    
            try
            {                           
            }   
		    catch(System.Exception ex)
		    {		       
		        throw new System.Exception("Error initializing data class." + System.Environment.NewLine + ex.Message);
            }
        }
        
        string mstr_ConnectionString;
        int mint_CommandTimeout = 30;       
        // Parameters added here go to the next GetExecuteNonQueryByCommand or
        // GetExecuteScalarByCommand call, which then starts a new command.
        SqlCommand mobj_SqlCommand = new SqlCommand();

        //Close the connection if it is open.
        public void CloseConnection(ref SqlConnection conn)
        {
            // Closing is skipped when the connection is not open, so the repeated calls in the
            // finally blocks do no harm.
            if (conn.State == System.Data.ConnectionState.Open)
                conn.Close();
        }

        /// <summary>
        /// The caller owns the returned open connection and must close it.
        /// </summary>
        public SqlConnection OpenDatabaseConnection(string connString)
        {
            SqlConnection conn = new SqlConnection(connString);

            //Open the connection if it is not already open.
            if (conn.State == System.Data.ConnectionState.Closed)
                conn.Open();
            return conn;
        }
        
        //Executes the passed in sql string.
        public void GetExecuteNonQueryByCommand(string connString, string Command)
        {
            // This field is shared by the instance and is overwritten on every call.
            mstr_ConnectionString = connString;
            SqlCommand cmd;          
            SqlConnection conn = new System.Data.SqlClient.SqlConnection(mstr_ConnectionString);

            try
            {
                //Create a Command object with the correct command, timeout and type set.
                cmd = mobj_SqlCommand;
                cmd.CommandText = Command;
                // The timeout is 30 seconds. GetExecuteScalarByCommand relies on the command
                // default instead.
                cmd.CommandTimeout = mint_CommandTimeout;
                cmd.CommandType = System.Data.CommandType.Text;

                //Open the connection and excute the command.
                conn.Open();                                 
                cmd.Connection = conn;
                cmd.ExecuteNonQuery(); 

                //Close the connection and dispose of the cmd object.
                CloseConnection(ref conn);
                if (cmd != null)
                {
                    cmd.Dispose();
                }
             }            
            catch (System.Exception ex)
            {
                CloseConnection(ref conn);                
                throw ex;
            }
            finally
            {
                CloseConnection(ref conn);
                mobj_SqlCommand = new SqlCommand();
            }                      
        }
        /// <summary>
        /// vConn must already be open. The reader keeps it busy until the reader is closed, and the
        /// caller closes both.
        /// </summary>
        public SqlDataReader GetReaderBySQL(SqlConnection vConn, string strSQL)
        {
            try
            {
                SqlCommand cmd = new SqlCommand(strSQL, vConn);                
                return cmd.ExecuteReader();
            }
            catch (System.Exception ex)
            {                
                throw ex;                
            }                       
        }
        
        //Executes the passed in sql string and returns the value of the first column of the 
        //first row of data. The rest of the data is discarded.
        public object GetExecuteScalarByCommand(string connString, string Command)
        {
            mstr_ConnectionString = connString;
            SqlCommand cmd;
            SqlConnection conn = new System.Data.SqlClient.SqlConnection(mstr_ConnectionString);
            // This result is 0 only if execution never ran. ExecuteScalar gives null when there
            // are no rows and DBNull when the first column is null.
            object objReturn = 0;

            try
            {
                //Create a Command object with the correct command and type set.
                cmd = mobj_SqlCommand;
                cmd.CommandText = Command;
                cmd.CommandType = System.Data.CommandType.Text;

                //Open the connection and excute the command.
                conn.Open();
                cmd.Connection = conn;
                objReturn = cmd.ExecuteScalar();

                //Close the connection and dispose of the cmd object.
                CloseConnection(ref conn);
                 if (cmd != null)
                {
                    cmd.Dispose();
                }
             }
           
            catch (System.Exception ex)
            {
                CloseConnection(ref conn);                
                throw ex;
            }
            finally
            {
                CloseConnection(ref conn);
                mobj_SqlCommand = new SqlCommand();
            }               
            return objReturn;
        }

        /// <summary>
        /// Value kinds, numbered 0 through 4.
        /// </summary>
        public enum ExpectedType
        {
            StringType = 0,
            NumberType = 1,
            DateType = 2,
            BooleanType = 3,
            ImageType = 4
        }

        public void AddParameterToSQLCommand(string ParameterName,
                                          System.Data.SqlDbType ParameterType)
        {
            SqlCommand cmd = mobj_SqlCommand;
            try
            {
                cmd.Parameters.Add(new SqlParameter(ParameterName, ParameterType));
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        public void AddParameterToSQLCommand(string ParameterName,
                                  System.Data.SqlDbType ParameterType, int ParameterSize)
        {
            SqlCommand cmd = mobj_SqlCommand;
            try
            {
                cmd.Parameters.Add(new SqlParameter(ParameterName, ParameterType, ParameterSize));
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        public void SetSQLCommandParameterValue(string ParameterName,
                                          object Value)
        {
            SqlCommand cmd = mobj_SqlCommand;
            try
            {
                cmd.Parameters[ParameterName].Value = Value; 
            }
            catch (System.Exception ex)
            {
                throw ex;
            }            
        }
        
    }
}
