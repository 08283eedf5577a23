/*
 * Reads branch times from the account's database, with a connection string built from the account
 * id in the constructor. Each method reports a failure through ErrorLog, never by throwing.
 */
namespace Organization
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using AttendanceHandlerService;

    /// <summary>
    /// A branch's times, from the account's database.
    /// </summary>
    public class Branch
    {
        private string vErrLog = string.Empty;
        private string vConnectionString;

        public string ErrorLog
        {
            get { return vErrLog; }
            set { vErrLog = value; }
        }

        public Branch(int vAccountId)
        {
            vConnectionString = new MakeConnectstring().tmSAASString(Convert.ToString(vAccountId));
        }

        /// <summary>
        /// The branch's BranchTS row: LastProcessTS and LastDownLoadTS, 1900-01-01 where unset.
        /// Null on failure, with ErrorLog set.
        /// </summary>
        public DataTable GetBranchTSInfo(int vBranchId)
        {
            try
            {
                // ISNULL turns an unset time into 1900-01-01, the same default PEIII.Process uses
                // for LastProcessTS. A branch without a BranchTS row gives an empty table, not
                // null.
                return DataHandler.GetTableWithParams(vConnectionString, "Select ISNULL(LastProcessTS,'1900-01-01 00:00:00') as LastProcessTS," +
                    "ISNULL(LastDownLoadTS,'1900-01-01 00:00:00') as LastDownLoadTS From BranchTS Where BranchId=@BranchId",
                    new SqlParameter("@BranchId", vBranchId));
            }
            catch (Exception ex)
            {
                vErrLog = "GetBranchTSInfo :" + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// When the branch was created; 1900-01-01, with ErrorLog set, when that is not known.
        /// </summary>
        public DateTime GetBranchCreatedTS(int vBranchId)
        {
            try
            {
                object vCreated = DataHandler.ExecuteScalarWithParams(vConnectionString,
                    "Select Created_TS From Branch_Master Where id=@BranchId", new SqlParameter("@BranchId", vBranchId));
                // A missing row gives null and a NULL column gives DBNull, and both end in the
                // 1900-01-01 fallback below.
                if (vCreated != null && vCreated != DBNull.Value)
                    return Convert.ToDateTime(vCreated);
                vErrLog = "GetBranchCreatedTS : no creation time for branch " + vBranchId;
            }
            catch (Exception ex)
            {
                vErrLog = "GetBranchCreatedTS :" + ex.Message;
            }
            // The same date results from a missing value and from a failed query. Only ErrorLog
            // tells which of the two happened.
            return new DateTime(1900, 1, 1);
        }
    }
}
