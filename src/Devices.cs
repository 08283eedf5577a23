/*
 * Keeps an account's device records in that account's database, whose connection string the
 * constructor builds once from the account id. DeviceInfo holds what a branch reports about each
 * device: CheckDeviceInfo tells whether a row exists, StoreDeviceInfo inserts one and
 * UpdateDeviceInfo overwrites it. AddDevice and UpdateDevRequestData write the branch's Devices
 * table. Every public method goes through Run, so each call first clears ErrorFlag and ErrorLog,
 * and a failure comes back as false with both of them set.
 */
namespace Devices
{
    using System;
    using System.Data.SqlClient;
    using AttendanceHandlerService;

    /// <summary>
    /// An account's devices: the information a branch reports for each device, the branch's Devices
    /// rows, and the device requests that a branch reports completed.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Holds only the outcome of the latest call, because Run resets it at the start of each
        /// one.
        /// </summary>
        private string vErrLog = string.Empty;
        private bool vErrFlag = false;
        private string vConnectionString;

        public bool ErrorFlag
        {
            get { return vErrFlag; }
            set { vErrFlag = value; }
        }
        public string ErrorLog
        {
            get { return vErrLog; }
            set { vErrLog = value; }
        }

        public Device(int vAccountId)
        {
            vConnectionString = new MakeConnectstring().tmSAASString(Convert.ToString(vAccountId));
        }

        /// <summary>
        /// Gives false both when no row exists and when the query fails, so a caller tells the two
        /// apart by ErrorFlag. An update of a missing row changes nothing and still returns true,
        /// so this check decides whether StoreDeviceInfo or UpdateDeviceInfo applies.
        /// </summary>
        public bool CheckDeviceInfo(int vDeviceId)
        {
            return Run("CheckDeviceInfo", () => Convert.ToInt32(DataHandler.ExecuteScalarWithParams(vConnectionString,
                "Select count(*) From DeviceInfo Where DeviceId=@DeviceId", new SqlParameter("@DeviceId", vDeviceId))) > 0);
        }

        public bool StoreDeviceInfo(int vDeviceId, int vVersionInfo, int vConnectionStatus, int vLastConnTS, string vAdminSet,
            int vEmployeeCount, string vTransacCount, int vUploadStatus, string vUTSID)
        {
            // UpdatedTS is not a parameter of this method: StoreInfo fills it with the local
            // DateTime.Now at the time of the call.
            return StoreInfo("StoreDeviceInfo", "Insert into DeviceInfo (DeviceId,VersionInfo,ConnectionStatus,LastConnTS,AdminSet,EmployeeCount," +
                "TransacCount,UploadStatus,UTSID,UpdatedTS) values (@DeviceId,@VersionInfo,@ConnectionStatus,@LastConnTS,@AdminSet," +
                "@EmployeeCount,@TransacCount,@UploadStatus,@UTSID,@UpdatedTS)", vDeviceId, vVersionInfo, vConnectionStatus, vLastConnTS,
                vAdminSet, vEmployeeCount, vTransacCount, vUploadStatus, vUTSID);
        }

        public bool UpdateDeviceInfo(int vDeviceId, int vVersionInfo, int vConnectionStatus, int vLastConnTS, string vAdminSet,
            int vEmployeeCount, string vTransacCount, int vUploadStatus, string vUTSID)
        {
            return StoreInfo("UpdateDeviceInfo", "Update DeviceInfo set VersionInfo=@VersionInfo,ConnectionStatus=@ConnectionStatus," +
                "LastConnTS=@LastConnTS,AdminSet=@AdminSet,EmployeeCount=@EmployeeCount,TransacCount=@TransacCount," +
                "UploadStatus=@UploadStatus,UTSID=@UTSID,UpdatedTS=@UpdatedTS Where DeviceId=@DeviceId", vDeviceId, vVersionInfo,
                vConnectionStatus, vLastConnTS, vAdminSet, vEmployeeCount, vTransacCount, vUploadStatus, vUTSID);
        }

        /// <summary>
        /// Adds a device to the branch's Devices table, with the columns that StoreDeviceData fills
        /// from the same fields: the model as ipAddress, the name as refName, the serial number as
        /// Machine_num.
        /// </summary>
        public bool AddDevice(string vModel, string vName, int vSerialNo, int vDeviceType, int vBranchId, DateTime vCreated)
        {
            return Run("AddDevice", () =>
            {
                // The serial number is stored as text, so 1234 is written as "1234".
                DataHandler.ExecuteNonQueryWithParams(vConnectionString, "Insert into Devices (ipAddress,refName,Machine_num,Device_Type_id," +
                    "Branch_Id,Created_TS) values (@IpAddress,@RefName,@MacNum,@DevType,@BranchId,@Created)",
                    DataHandler.TextParam("@IpAddress", vModel), DataHandler.TextParam("@RefName", vName),
                    DataHandler.TextParam("@MacNum", Convert.ToString(vSerialNo)), new SqlParameter("@DevType", vDeviceType),
                    new SqlParameter("@BranchId", vBranchId), new SqlParameter("@Created", vCreated));
                return true;
            });
        }

        /// <summary>
        /// Applies a completed device request. An edit-device request (RequestType 2) gives the
        /// device its edit log's values; the other request types carry no data of their own.
        /// </summary>
        public bool UpdateDevRequestData(int vRequestId)
        {
            return Run("UpdateDevRequestData", () =>
            {
                // Each column is read from EditDeviceLog by its own subquery. The Where clause
                // matches no device unless the request exists and has RequestType 2. The Exists
                // guard keeps a request without an edit log row from setting the four columns to
                // NULL. In both cases nothing changes and the method still returns true. More than
                // one log row for the request makes SQL Server reject the subqueries, and the call
                // then returns false.
                DataHandler.ExecuteNonQueryWithParams(vConnectionString, "Update Devices set " +
                    "ipAddress=(Select IpAddress From EditDeviceLog Where Request_Id=@RequestId)," +
                    "Machine_num=(Select MacNum From EditDeviceLog Where Request_Id=@RequestId)," +
                    "refName=(Select DeviceName From EditDeviceLog Where Request_Id=@RequestId)," +
                    "Device_Type_id=(Select DeviceType_Id From EditDeviceLog Where Request_Id=@RequestId) " +
                    "Where id=(Select Device_Id From DeviceRequest Where Id=@RequestId And RequestType=2) " +
                    "And Exists (Select * From EditDeviceLog Where Request_Id=@RequestId)", new SqlParameter("@RequestId", vRequestId));
                return true;
            });
        }

        /// <summary>
        /// Shared by the insert and the update, which use the same parameter names, so one
        /// parameter list serves both statements. vName only labels the error message.
        /// </summary>
        private bool StoreInfo(string vName, string sqlqry, int vDeviceId, int vVersionInfo, int vConnectionStatus, int vLastConnTS,
            string vAdminSet, int vEmployeeCount, string vTransacCount, int vUploadStatus, string vUTSID)
        {
            return Run(vName, () =>
            {
                DataHandler.ExecuteNonQueryWithParams(vConnectionString, sqlqry, new SqlParameter("@DeviceId", vDeviceId),
                    new SqlParameter("@VersionInfo", vVersionInfo), new SqlParameter("@ConnectionStatus", vConnectionStatus),
                    new SqlParameter("@LastConnTS", vLastConnTS), DataHandler.TextParam("@AdminSet", vAdminSet),
                    new SqlParameter("@EmployeeCount", vEmployeeCount), DataHandler.TextParam("@TransacCount", vTransacCount),
                    new SqlParameter("@UploadStatus", vUploadStatus), DataHandler.TextParam("@UTSID", vUTSID),
                    new SqlParameter("@UpdatedTS", DateTime.Now));
                return true;
            });
        }

        /// <summary>
        /// Wraps every database call. It clears the error state, runs the action and returns the
        /// action's result. On any exception it sets ErrorFlag and records "DB_" plus vName plus
        /// the message, for example "DB_AddDevice :" followed by the text of the exception.
        /// </summary>
        private bool Run(string vName, Func<bool> vAction)
        {
            vErrFlag = false;
            vErrLog = string.Empty;
            try
            {
                return vAction();
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_" + vName + " :" + ex.Message;
                return false;
            }
        }
    }
}
