/*
 * Applies a device-id change request identified by vHTId. It first marks the request with the
 * commit time. Then, for each employee row in the request, it logs the old and new device ids,
 * sets the employee's new device id and updates the temp device record. UpdateDUIDChangeRequest
 * performs only the first step. Both methods stop at the first failing DataHandler call and return
 * false, copying DataHandler's ErrLog and passing it with the account id to ErrorHandlerClass.
 * Neither calls the public ClearErrors, so ErrFlag and ErrLog keep any earlier failure until the
 * caller clears them.
 */
using System;
using ErrorHandler;
using System.Data;
using System.Data.SqlClient;

namespace AttendanceHandlerService
{
    public class clsDUIdChangeRequest
    {
        #region Variables
        /// <summary>
        /// Every call's success is judged by its return value, and its ErrFlag and ErrLog are read
        /// after a failure.
        /// </summary>
        private DataHandler objDataHandler = new DataHandler();
        ErrorHandlerClass objErr = new ErrorHandlerClass();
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
        public void ClearErrors()
        {
            vErrFlag = false;
            vErrLog = string.Empty;
        }
        #endregion

        #region Class Methods

        /// <summary>
        /// The request is updated before its details are read, so no per-employee work happens
        /// unless that update succeeds. A request with no detail rows returns true once the first
        /// step has passed.
        /// </summary>
        public Boolean UpdateDUIDChnageDetails(int vHTId,int vAccId,DateTime vCommOn)
        {
            try
            {
                // DataHandler takes the date before the account id, the reverse of this method's
                // parameters.
                Boolean Flag = objDataHandler.UpdateDUIDChangeRequest(vHTId,vCommOn,vAccId);
                if (!Flag)
                {
                    if (objDataHandler.ErrFlag)
                    {
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccId));
                    }
                    // Flag is false here; ErrFlag is set only if DataHandler reported an error.
                    return Flag;
                }

                // The detail rows are read for the same request id that was just updated.
                DataTable dtDUIDChgLog = objDataHandler.GetDUIDChgReqDetails(vHTId,vAccId);
                if (dtDUIDChgLog == null)
                {
                    if (objDataHandler.ErrFlag)
                    {
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccId));
                    }
                    return false;
                }

                for (int i = 0; i < dtDUIDChgLog.Rows.Count; i++)
                {
                    // Columns are read by position: employee id, old device id, new device id,
                    // branch id. The query's column order must match.
                    int vEmployeeId = Convert.ToInt32(dtDUIDChgLog.Rows[i][0].ToString());
                    int vOldDUID = Convert.ToInt32(dtDUIDChgLog.Rows[i][1].ToString());
                    int vNewDUID = Convert.ToInt32(dtDUIDChgLog.Rows[i][2].ToString());
                    int vBranchId = Convert.ToInt32(dtDUIDChgLog.Rows[i][3].ToString());

                    // The log entry carries the same vCommOn that was written to the request.
                    Boolean LogFlag = objDataHandler.StoreDUIDChangeLog(vEmployeeId, vBranchId, vOldDUID, vNewDUID, vCommOn, vAccId);
                    if (!LogFlag)
                    {
                        if (objDataHandler.ErrFlag)
                        {
                            vErrFlag = true;
                            vErrLog = objDataHandler.ErrLog;
                            objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccId));
                        }
                        // Rows before the failing one have already gone through all three calls.
                        return false;
                    }

                    // The employee's device id changes only after its log entry has been stored.
                    Boolean EmpFlag = objDataHandler.UpdateEmpDUID(vEmployeeId, vNewDUID, vAccId);
                    if (!EmpFlag)
                    {
                        if (objDataHandler.ErrFlag)
                        {
                            vErrFlag = true;
                            vErrLog = objDataHandler.ErrLog;
                            objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccId));
                        }
                        return false;
                    }


                    // The branch id is passed twice, as the new branch and as the old one.
                    Boolean UDFlag = objDataHandler.UpdateDUIDTemp(vNewDUID, vBranchId, vOldDUID, vBranchId, vAccId);
                    if (!UDFlag)
                    {
                        if (objDataHandler.ErrFlag)
                        {
                            vErrFlag = true;
                            vErrLog = objDataHandler.ErrLog;
                            objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccId));
                        }
                        return false;
                    }

                }

                // Reached only when every row passed all three calls.
                return true;

            }
            catch (Exception err)
            {
                // Conversion failures on non-numeric or null detail cells also land here.
                vErrFlag = true;
                vErrLog = "UpdateDUIDChnageDetails :" + err.Message;
                objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccId));
                return false;
            }
        }
        /// <summary>
        /// Performs only the request update, with no log, employee or temp-record changes.
        /// </summary>
        public Boolean UpdateDUIDChangeRequest(int vHTId, int vAccId, DateTime vCommOn)
        {
            try
            {
                Boolean Flag = objDataHandler.UpdateDUIDChangeRequest(vHTId, vCommOn, vAccId);
                if (!Flag)
                {
                    if (objDataHandler.ErrFlag)
                    {
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccId));
                    }
                    // False here whether or not DataHandler set its ErrFlag.
                    return false ;
                }
                return true;

            }
            catch (Exception err)
            {
                vErrFlag = true;
                vErrLog = "UpdateDUIDChangeRequest :" + err.Message;
                objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccId));
                return false;
            }
        }
        #endregion
    }
}
