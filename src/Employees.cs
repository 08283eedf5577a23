namespace Employees
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Xml;
    using AttendanceHandlerService;

    /// <summary>
    /// The employees of an account's branches, from the account's database.
    /// </summary>
    public class Employee
    {
        private string vErrLog = string.Empty;
        private string vConnectionString;

        public string ErrorLog
        {
            get { return vErrLog; }
            set { vErrLog = value; }
        }

        public Employee(int vAccountId)
        {
            vConnectionString = new MakeConnectstring().tmSAASString(Convert.ToString(vAccountId));
        }

        /// <summary>
        /// The active employees of the branches in "&lt;Branch&gt;&lt;id&gt;…&lt;/id&gt;&lt;/Branch&gt;",
        /// columns id and BranchId. Null on failure, with ErrorLog set.
        /// </summary>
        public DataTable EmployeePopulateXML(string vBranchXml)
        {
            try
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml(vBranchXml);
                DataTable dt = new DataTable();
                foreach (XmlNode xn in xdoc.SelectNodes("/Branch/id"))
                {
                    dt.Merge(DataHandler.GetTableWithParams(vConnectionString, "Select Id as id,Branch_Id as BranchId From Employees " +
                        "Where Status=1 And Branch_Id=@BranchId", new SqlParameter("@BranchId", Convert.ToInt32(xn.InnerText))));
                }
                return dt;
            }
            catch (Exception ex)
            {
                vErrLog = "EmployeePopulateXML :" + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// The employees transferred from the branch on or after the day of vFrom, columns EmpId and
        /// TransferDate. A transfer after vTo is included too: the caller then processes the
        /// employee up to vTo. Null on failure, with ErrorLog set.
        /// </summary>
        public DataTable GetTransferEmployee(DateTime vFrom, DateTime vTo, int vBranchId)
        {
            try
            {
                return DataHandler.GetTableWithParams(vConnectionString, "Select Emp_Id as EmpId,Transfer_Date as TransferDate " +
                    "From Employee_Transfer_Log Where Old_BranchId=@BranchId And Transfer_Date>=@From",
                    new SqlParameter("@BranchId", vBranchId), new SqlParameter("@From", vFrom.Date));
            }
            catch (Exception ex)
            {
                vErrLog = "GetTransferEmployee :" + ex.Message;
                return null;
            }
        }
    }
}
