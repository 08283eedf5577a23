namespace TimeManager.AttendanceProcess
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using AttendanceHandlerService;

    /// <summary>
    /// Turns an employee's raw punches at a branch into processed attendance: one Attendance row per
    /// day, with the first punch as in-time and the last as out-time. The days of the window are
    /// processed whole, and rows already processed for them are replaced.
    /// </summary>
    public class PEIII
    {
        private string vErrLog = string.Empty;
        private string vConnectionString;

        public string ErrorLog
        {
            get { return vErrLog; }
            set { vErrLog = value; }
        }

        public PEIII(int vAccountId)
        {
            vConnectionString = new MakeConnectstring().tmSAASString(Convert.ToString(vAccountId));
        }

        /// <summary>
        /// Processes the employee's punches at the branch under the device user id of
        /// EmployeeBioDetails, from the branch's last processed time to vEndDate.
        /// </summary>
        public bool Start(uint vEmpId, DateTime vEndDate, int vBranchId)
        {
            return ProcessByLookup(vEmpId, "Select DUID From EmployeeBioDetails Where Emp_Id=@EmpId", vBranchId, null, vEndDate);
        }

        /// <summary>
        /// Processes a transferred employee's punches at the branch they left, under the device user
        /// id they had there, from vFrom to vTo.
        /// </summary>
        public bool TransferStart(uint vEmpId, DateTime vFrom, DateTime vTo, int vBranchId)
        {
            return ProcessByLookup(vEmpId, "Select OldDUID From Employee_Transfer_Log Where Emp_Id=@EmpId And Old_BranchId=@BranchId " +
                "Order By ID Desc", vBranchId, vFrom, vTo);
        }

        private bool ProcessByLookup(uint vEmpId, string vDUIDQuery, int vBranchId, DateTime? vFrom, DateTime vTo)
        {
            try
            {
                object vDUID = DataHandler.ExecuteScalarWithParams(vConnectionString, vDUIDQuery,
                    new SqlParameter("@EmpId", (int)vEmpId), new SqlParameter("@BranchId", vBranchId));
                if (vDUID == null || vDUID == DBNull.Value)
                {
                    vErrLog = "PEIII : no device user id for employee " + vEmpId + " at branch " + vBranchId;
                    return false;
                }
                return Process((int)vEmpId, Convert.ToInt32(vDUID), vBranchId, vFrom, vTo);
            }
            catch (Exception ex)
            {
                vErrLog = "PEIII :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Processes the punches whose FID is vDUID at the branch, over the days from vFrom (the
        /// branch's last processed time when null) to vTo.
        /// </summary>
        internal bool Process(int vEmpId, int vDUID, int vBranchId, DateTime? vFrom, DateTime vTo)
        {
            try
            {
                DateTime vFromDay = vFrom.HasValue ? vFrom.Value.Date : Convert.ToDateTime(DataHandler.ExecuteScalarWithParams(vConnectionString,
                    "Select ISNULL(LastProcessTS,'1900-01-01 00:00:00') From BranchTS Where BranchId=@BranchId",
                    new SqlParameter("@BranchId", vBranchId)) ?? new DateTime(1900, 1, 1)).Date;
                DateTime vToDay = vTo.Date.AddDays(1);
                DataTable dtPunch = DataHandler.GetTableWithParams(vConnectionString, "Select [TimeStamp] From Rawattendancelog " +
                    "Where Branch_Id=@BranchId And FID=@DUID And [TimeStamp]>=@From And [TimeStamp]<@To Order By [TimeStamp]",
                    new SqlParameter("@BranchId", vBranchId), new SqlParameter("@DUID", vDUID), new SqlParameter("@From", vFromDay),
                    new SqlParameter("@To", vToDay));
                // The first and last punch of each day, in day order.
                SortedDictionary<DateTime, DateTime[]> vDays = new SortedDictionary<DateTime, DateTime[]>();
                foreach (DataRow dr in dtPunch.Rows)
                {
                    DateTime vPunch = Convert.ToDateTime(dr["TimeStamp"]);
                    if (vDays.ContainsKey(vPunch.Date))
                        vDays[vPunch.Date][1] = vPunch;
                    else
                        vDays.Add(vPunch.Date, new DateTime[] { vPunch, vPunch });
                }
                DataHandler.ExecuteNonQueryWithParams(vConnectionString, "Delete From Attendance Where Emp_Id=@EmpId And Branch_Id=@BranchId " +
                    "And AttDate>=@From And AttDate<@To", new SqlParameter("@EmpId", vEmpId), new SqlParameter("@BranchId", vBranchId),
                    new SqlParameter("@From", vFromDay), new SqlParameter("@To", vToDay));
                foreach (KeyValuePair<DateTime, DateTime[]> vDay in vDays)
                {
                    DataHandler.ExecuteNonQueryWithParams(vConnectionString, "Insert into Attendance (Emp_Id,Branch_Id,AttDate,InTime,OutTime) " +
                        "values (@EmpId,@BranchId,@AttDate,@InTime,@OutTime)", new SqlParameter("@EmpId", vEmpId),
                        new SqlParameter("@BranchId", vBranchId), new SqlParameter("@AttDate", vDay.Key),
                        new SqlParameter("@InTime", vDay.Value[0]), new SqlParameter("@OutTime", vDay.Value[1]));
                }
                return true;
            }
            catch (Exception ex)
            {
                vErrLog = "PEIII :" + ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Processes the punches of employees that other branches assign to a branch.
    /// </summary>
    public class clsVariablePattern
    {
        private PEIII objPEIII;

        public string ErrorLog
        {
            get { return objPEIII.ErrorLog; }
            set { objPEIII.ErrorLog = value; }
        }

        public clsVariablePattern(int vAccountId)
        {
            objPEIII = new PEIII(vAccountId);
        }

        /// <summary>
        /// Processes the employee's punches at the branch under vDUID, their device user id there,
        /// from the branch's last processed time to vEndDate.
        /// </summary>
        public bool AuxBranchStart(uint vEmpId, DateTime vEndDate, int vDUID, int vBranchId)
        {
            return objPEIII.Process((int)vEmpId, vDUID, vBranchId, null, vEndDate);
        }
    }
}
