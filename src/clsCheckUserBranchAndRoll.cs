/*
 * Decides whether the fixed user may work in a given branch by building that user's full branch
 * list from their region and branch assignment rows. The constructor fixes the user and account
 * ids, and every query below is scoped to them. GetUserBranch fetches the assignment rows from
 * DataHandler and turns each one into branches: all of the account's branches, one region's
 * branches, or a single branch. It copies them into one four-column table, which CheckUserBranch
 * then searches for the requested id. Each public method clears ErrFlag and ErrLog first; on
 * failure it sets them and passes the message, with the account id, to ErrorHandlerClass.
 */
using System;
using System.Linq;
using System.Data;

using ErrorHandler;

namespace AttendanceHandlerService
{
    public class clsCheckUserBranchAndRoll
    {
        /// <summary>
        /// Every query goes through this one instance, and its ErrFlag and ErrLog are read whenever
        /// a call returns null.
        /// </summary>
        private DataHandler objDataHandler = new DataHandler();
        #region Variables

        /// <summary>
        /// Set only by the constructor; the instance serves one user in one account.
        /// </summary>
        int vUserId = 0;
        int vAccountId = 0;

        
        /// <summary>
        /// Holds the latest failure: either DataHandler's own ErrLog or a caught exception's
        /// message prefixed with the method name.
        /// </summary>
        private string vErrLog = string.Empty;
        public string ErrLog
        {
            get
            {
                return vErrLog;
            }
            set
            {
                vErrLog = value;
            }
        }
        private bool vErrFlag = false;
        public bool ErrFlag
        {
            get
            {
                return vErrFlag;
            }
            set
            {
                vErrFlag = value;
            }
        }
        #endregion

        #region Common Functions
        private void ClearErrors()
        {
            vErrFlag = false;
            vErrLog = string.Empty;
        }
        #endregion

        
        /// <summary>
        /// Receives each failure message together with the account id as a string.
        /// </summary>
        ErrorHandlerClass objErr = new ErrorHandlerClass();
        public clsCheckUserBranchAndRoll(int vUId, int vAccId)
        {
            vUserId = vUId;
            vAccountId = vAccId;
        }

        /// <summary>
        /// Returns false both when the branch is absent and when GetUserBranch failed. ErrFlag
        /// separates the two only when the failure was reported.
        /// </summary>
        public bool CheckUserBranch(int vBranchId)
        {
            try
            {
                ClearErrors();
                DataTable dtbrDetails = GetUserBranch();
                if (dtbrDetails == null)
                {
                    return false;
                }

                // For branch 12 the filter is BranchId='12'. Any match gives true, including a
                // branch listed twice by overlapping assignments.
                DataRow[] drBranch = dtbrDetails.Select("BranchId='" + vBranchId + "'");


                if (drBranch.Length > 0)
                {
                    return true;
                }

                return false;
            }
            catch (Exception err)
            {
                vErrFlag = true;
                vErrLog = "CheckUserBranch : " + err.Message;
                objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccountId));
                return false;
            }
        }
        /// <summary>
        /// Clears the error state and returns true whatever the user.
        /// </summary>
        public bool CheckUserRights()
        {
            try
            {
                ClearErrors();

                return true;
            }
            catch (Exception err)
            {
                vErrFlag = true;
                vErrLog = "CheckUserRights : " + err.Message;
                objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccountId));
                return false;
            }
        }

        /// <summary>
        /// Returns the merged branch table, or null on the first failure. A user with no assignment
        /// rows gets an empty table with the schema below.
        /// </summary>
        public DataTable GetUserBranch()
        {
            DataTable dtBrInfo = new DataTable();
            // The schema is built before any query, so even an empty result has an int BranchId
            // column for CheckUserBranch to filter on.
            DataTable dtbranchDetail = new DataTable();
            dtbranchDetail.Columns.Add("BranchId", typeof(int));
            dtbranchDetail.Columns.Add("BranchName");
            dtbranchDetail.Columns.Add("BranchCode");
            dtbranchDetail.Columns.Add("BranchKey");

            try
            {
                ClearErrors();
                // Each row is read by position: column 0 is the region id and column 1 is the
                // branch id.
                DataTable dtregBrDetail = objDataHandler.GetUserBranchRegion(vUserId, vAccountId);

                if (dtregBrDetail == null)
                {
                    if (objDataHandler.ErrFlag)
                    {
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccountId));
                    }
                    // A null with DataHandler's ErrFlag unset still returns null but leaves this
                    // class's ErrFlag false.
                    return null;
                }

                for (int i = 0; i < dtregBrDetail.Rows.Count; i++)
                {
                    // A null or non-numeric cell makes Convert.ToInt32 throw, and the catch below
                    // returns null.
                    int vRegionId = Convert.ToInt32(dtregBrDetail.Rows[i][0].ToString());
                    int vBranchId = Convert.ToInt32(dtregBrDetail.Rows[i][1].ToString());
                    // These branches are independent ifs. A row that matches no case leaves dtBrInfo
                    // empty, so it adds nothing.
                    dtBrInfo = new DataTable();
                    // Region 0 with branch 0 grants every branch in the account. Rows (0,0) and
                    // (3,0) together list region 3's branches twice, because rows are not merged.
                    if (vRegionId == 0 && vBranchId == 0)
                    {
                        dtBrInfo = objDataHandler.GetAllBranch(vAccountId);
                        if (dtBrInfo == null)
                        {
                            if (objDataHandler.ErrFlag)
                            {
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccountId));
                            }
                            // A failure on any row discards the branches gathered from earlier
                            // rows.
                            return null;
                        }
                    }
                    // A region with no branch grants all branches of that region.
                    if (vRegionId != 0 && vBranchId == 0)
                    {
                        dtBrInfo = objDataHandler.GetRegionBranch(vRegionId,vAccountId);
                        if (dtBrInfo == null)
                        {
                            if (objDataHandler.ErrFlag)
                            {
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccountId));
                            }
                            return null;
                        }
                    }
                    // Only the branch id reaches the query here. A row such as (0,7) falls into
                    // none of the three cases.
                    if (vRegionId != 0 && vBranchId != 0)
                    {
                        dtBrInfo = objDataHandler.GetBranchInfo(vBranchId, vAccountId);
                        if (dtBrInfo == null)
                        {
                            if (objDataHandler.ErrFlag)
                            {
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccountId));
                            }
                            return null;
                        }
                    }

                    if (dtBrInfo.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dtBrInfo.Rows)
                        {
                            // Each source table must have these four named columns. BranchId is
                            // converted into the int column.
                            dtbranchDetail.Rows.Add(dr["BranchId"], dr["BranchName"], dr["BranchCode"], dr["BranchKey"]);
                        }
                    }
                }
                return dtbranchDetail;

            }
            catch (Exception err)
            {
                vErrFlag = true;
                vErrLog = "GetUserBranch :" + err.Message;
                objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccountId));
                return null;
            }
        }

        

    }
}
