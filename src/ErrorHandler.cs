namespace ErrorHandler
{
    using System;
    using System.Data.SqlClient;
    using AttendanceHandlerService;

    /// <summary>
    /// Writes error and connection messages to the account's ErrorLog and ConnectLog tables. It is
    /// called from catch blocks, and with account "0" before an account is known, so it never throws.
    /// </summary>
    public class ErrorHandlerClass
    {
        MakeConnectstring MConstr = new MakeConnectstring();

        public void GetErrorMessage(string vMessage, string vAccountId)
        {
            StoreMessage("Insert into ErrorLog (ErrorMsg,ErrorTS) values (@Msg,@TS)", vMessage, vAccountId);
        }

        public void GetConnectMsg(string vMessage, string vAccountId)
        {
            StoreMessage("Insert into ConnectLog (ConnectMsg,ConnectTS) values (@Msg,@TS)", vMessage, vAccountId);
        }

        private void StoreMessage(string sqlqry, string vMessage, string vAccountId)
        {
            try
            {
                DataHandler.ExecuteNonQueryWithParams(MConstr.tmSAASString(vAccountId), sqlqry,
                    DataHandler.TextParam("@Msg", vMessage), new SqlParameter("@TS", DateTime.Now));
            }
            catch (Exception)
            {
            }
        }
    }
}
