/*
 * Builds SQL Server connection strings for the local TimeManager instance: a fixed one for the
 * account master database, and a per-account one whose catalog name is derived from the account
 * id.
 */
namespace AttendanceHandlerService
{
    using System.Data.SqlClient;

    public class MakeConnectstring
    {
        public MakeConnectstring()
        {
        }
        public string AccountString()
        {
            return "data source=.\\TimeManager;initial catalog=WMSAccountMaster;Uid=tmAppUser;Pwd=YOUR_PASSWORD;";
        }
        public string tmSAASString(string vAccId)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder("data source=.\\TimeManager;Uid=tmAppUser;Pwd=YOUR_PASSWORD;");
            // Example: a vAccId of 42 gives initial catalog WMS_42; the builder sets the catalog
            // key and keeps the other settings from the base string.
            builder.InitialCatalog = "WMS_" + vAccId;
            return builder.ConnectionString;
        }
    }
}
