namespace EmpAuxBranch
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using AttendanceHandlerService;

    /// <summary>
    /// Employees of other branches assigned to a branch, from the account's database.
    /// </summary>
    public class MultiBranch
    {
        private string vErrLog = string.Empty;
        private string vConnectionString;

        public string ErrorLog
        {
            get { return vErrLog; }
            set { vErrLog = value; }
        }

        public MultiBranch(int vAccountId)
        {
            vConnectionString = new MakeConnectstring().tmSAASString(Convert.ToString(vAccountId));
        }

        /// <summary>
        /// Columns EmpId, DUID (the employee's device user id in this branch) and BranchId. Null on
        /// failure, with ErrorLog set.
        /// </summary>
        public DataTable GetBranchAuxEmp(int vBranchId)
        {
            try
            {
                return DataHandler.GetTableWithParams(vConnectionString, "Select Emp_Id as EmpId,DUID,Branch_Id as BranchId From EmpAuxBranch " +
                    "Where Branch_Id=@BranchId", new SqlParameter("@BranchId", vBranchId));
            }
            catch (Exception ex)
            {
                vErrLog = "GetBranchAuxEmp :" + ex.Message;
                return null;
            }
        }
    }
}
