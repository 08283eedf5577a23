/*
 * Builds per-branch heartbeat XML files from a database queue and records outcomes back in the
 * account's database. GenrateHeartBeatXML reads the queue through GetHBQ and picks one of three
 * log readers for each item by its type text. It passes each log table to GenHBQNode or
 * GenDevHBQNode, which append elements and may pull more rows through the DataHandler object. The
 * file is written only after every item has been built. The remaining public methods each run one
 * stored procedure against a connection string built from the account id. Methods report failure
 * through the shared ErrFlag and ErrLog pair, which most of them reset on entry, so a caller must
 * read it right after the call it cares about.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using System.Web.Hosting;

namespace AttendanceHandlerService
{
    public class clsHeartBeat
    {
        // Object for  DataHandler Class 
        DataHandler objDataHandler = new DataHandler();
        // Object for ErrorHandler class
        ErrorHandler.ErrorHandlerClass ObjError = new ErrorHandler.ErrorHandlerClass();
        // Object for encryptor class
        encryptor objEncryptor = new encryptor();
        // Object for Execute SQLQuery [DataBase Transaction]
        SqlHelper objSQLHelper = new SqlHelper();
        // Object for MakeConnectString (To MakeConnection  to a perticular Account Data base & Server)
        MakeConnectstring MConstr = new MakeConnectstring();

        /// <summary>
        /// Holds the text of the last failure, with the method name as a prefix in most catch
        /// blocks, for example "GetHBQ :" followed by the exception message. ClearErrors resets it
        /// to empty.
        /// </summary>
        private string vErrLog = string.Empty;
        /// <summary>
        /// Once a failing method sets it, it stays true until ClearErrors or the setter changes it.
        /// Most methods call ClearErrors on entry, so it only reflects the latest such call.
        /// </summary>
        private bool vErrFlag = false;

        /// <summary>
        /// The property can be written as well as read, so a caller can reset or force the flag
        /// without going through ClearErrors.
        /// </summary>
        public bool ErrFlag
        {
            get { return vErrFlag; }
            set { vErrFlag = value; }
        }

        public string ErrLog
        {
            get { return vErrLog; }
            set { vErrLog = value; }
        }

        /// <summary>
        /// Nested calls also run this. For example, GetHBQ inside GenrateHeartBeatXML clears the
        /// pair again, so whatever an outer call had recorded before a nested call is lost.
        /// </summary>
        public void ClearErrors()
        {
            vErrFlag = false;
            vErrLog = string.Empty;
        }

        /// <summary>
        /// Builds one heartbeat XML file for a branch and returns its full path. Returns ErrLog
        /// when the queue can't be read or an item's log comes back null or can't be built, and an
        /// empty string when an exception is thrown, so callers tell success from failure by
        /// ErrFlag rather than by the string alone.
        /// </summary>
        public string GenrateHeartBeatXML(int vAccountId, int vBranchId)
        {
            // Exceptions from the readers, from GenHBQNode or from the save end up in the catch
            // below, which returns an empty string. That includes Convert.ToInt32 on an empty id.
            try
            {
                ClearErrors();
                // On failure GetHBQ returns null after it has already set ErrFlag and put its own
                // "GetHBQ :" message in ErrLog.
                DataTable tblGetHBQ = GetHBQ(vAccountId, vBranchId);
                if (tblGetHBQ == null)
                {
                    // The data handler's message replaces GetHBQ's only when the data handler's
                    // own flag is up. Otherwise the GetHBQ message already in ErrLog is what gets
                    // returned.
                    if (objDataHandler.ErrFlag)
                    {
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("GenrateHeartBeatXML : " + vErrLog, Convert.ToString(vAccountId));//Insert Error into Error log Table
                    }

                    return vErrLog;
                }
                string vFileName = string.Empty;
                // Account id and branch id, a 14-digit local timestamp and a fresh GUID, so no two
                // files share a name.
                vFileName = "XML" + vAccountId + vBranchId + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";//Generate file name for xml

                // Resolves the application's XMLFile folder to a physical path, and the file name
                // is appended to it as plain text. If the folder is missing, Save throws into the
                // catch.
                string vPath = HostingEnvironment.MapPath("~/XMLFile/");
                XmlDocument vDoc;
                XmlDeclaration Declaration;
                XmlElement vDocHeart;
                vDoc = new XmlDocument();
                // The declaration sets only the version; no encoding or standalone attribute is
                // set on it.
                Declaration = vDoc.CreateXmlDeclaration("1.0", null, null);
                vDoc.AppendChild(Declaration);
                // This is the single root element. Each queue row adds one QueueLog child under
                // it, in the order GetHBQ returned the rows.
                vDocHeart = vDoc.CreateElement("HeartBeatQ");
                vDoc.AppendChild(vDocHeart);

                // An empty queue skips the loop and still saves a file holding only the
                // declaration and an empty HeartBeatQ root, and that file's path is returned.
                for (int i = 0; i < tblGetHBQ.Rows.Count; i++)
                {
                    // Columns are read by position, in the order GetHBQ defines them: 0 is the
                    // queue id, 1 the type text, 2 the heart type id.
                    int vHBQId = Convert.ToInt32(tblGetHBQ.Rows[i][0].ToString());
                    string vHBQType = tblGetHBQ.Rows[i][1].ToString();
                    int vHBTId = Convert.ToInt32(tblGetHBQ.Rows[i][2].ToString());

                    // The table starts empty, so a type other than the three below leaves it
                    // non-null with no rows. Such an item gets a QueueLog with only HBID and
                    // HBType.
                    DataTable tblHBQLog = new DataTable();
                    // Type matching is exact and case-sensitive, so "transfer" would fall through
                    // to the empty-table case.
                    if (vHBQType == "Transfer")
                        tblHBQLog = GetHeartBeatLog(vAccountId, vHBTId);
                    else if (vHBQType == "DUIDChange")
                        tblHBQLog = GetHBDUIDReqLog(vAccountId, vHBTId);
                    else if (vHBQType == "Device")
                        tblHBQLog = GetHBDeviceReqLog(vAccountId, vHBTId);

                    // Null means the chosen reader caught an exception and has already set ErrFlag
                    // and logged its own message.
                    if (tblHBQLog == null)
                    {
                        if (objDataHandler.ErrFlag)
                        {
                            vErrFlag = true;
                            vErrLog = objDataHandler.ErrLog;
                            ObjError.GetErrorMessage("GenrateHeartBeatXML : " + vErrLog, Convert.ToString(vAccountId));//Insert Error into Error log Table
                        }

                        // Returning here drops the whole document, including the QueueLog elements
                        // already built for earlier items.
                        return vErrLog;
                    }

                    XmlElement vDocQueueLog;
                    vDocQueueLog = vDoc.CreateElement("QueueLog");
                    vDocHeart.AppendChild(vDocQueueLog);
                    XmlNode vDocHBQId;
                    vDocHBQId = vDoc.CreateElement("HBID");
                    // HBID carries the queue id, not the heart type id that the log lookups use.
                    vDocHBQId.InnerText = Convert.ToString(vHBQId);
                    vDocQueueLog.AppendChild(vDocHBQId);
                    XmlNode vDocHBType;
                    vDocHBType = vDoc.CreateElement("HBType");
                    vDocHBType.InnerText = vHBQType;
                    vDocQueueLog.AppendChild(vDocHBType);
                    // Device items go to GenDevHBQNode, which also needs the heart type id for its
                    // follow-up lookups. Transfer items, DUIDChange items and items of any other
                    // type share GenHBQNode.
                    bool vNodeBuilt;
                    if (vHBQType == "Device")
                        vNodeBuilt = GenDevHBQNode(vDoc, vDocQueueLog, tblHBQLog, vAccountId, vHBQType, vHBTId);
                    else
                        vNodeBuilt = GenHBQNode(vDoc, vDocQueueLog, tblHBQLog, vAccountId, vHBQType);
                    // On false, ErrLog holds a cause only when the data handler or an exception
                    // reported one. It is returned as is and no file is written.
                    if (!vNodeBuilt)
                        return vErrLog;
                }
                // Saving happens once, after every item has been built, so a returned path names a
                // file containing all items.
                vDoc.Save(vPath + vFileName);//saving xml
                return (vPath + vFileName);
            }
            catch (Exception ex)
            {
                // An exception returns an empty string rather than ErrLog, so the error text is
                // found only in ErrLog and in the error log table.
                vErrFlag = true;
                vErrLog = "GenrateHeartBeatXML :" + ex.Message;
                ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccountId));//Insert Error into Error log Table
                return string.Empty;
            }
        }

        /// <summary>
        /// Appends one HBInfo per log row under the given QueueLog, copying twelve named columns.
        /// For rows with status 1 or 4 it also nests the templates found for the old device user
        /// id. Columns are read by name, so the log table must contain all of them, and Transfer
        /// tables also need OldBranchId. There is no catch here, so an exception such as a
        /// non-numeric OldDUID reaches the caller's catch. Returns false only when the template
        /// lookup returns null.
        /// </summary>
        private bool GenHBQNode(XmlDocument vDoc, XmlElement vDocQueueLog, DataTable tblHBQLog, int vAccountId, string vHBType)
        {
            foreach (DataRow vRow in tblHBQLog.Rows)
            {
                XmlElement vDocInfo;
                // An empty log table adds no HBInfo, leaving the QueueLog with only HBID and
                // HBType.
                vDocInfo = vDoc.CreateElement("HBInfo");
                vDocQueueLog.AppendChild(vDocInfo);
                XmlNode vDocEmpId;
                vDocEmpId = vDoc.CreateElement("EmpId");
                vDocEmpId.InnerText = vRow["EmpId"].ToString();
                vDocInfo.AppendChild(vDocEmpId);
                XmlNode vDocEmpCode;
                vDocEmpCode = vDoc.CreateElement("EmpCode");
                vDocEmpCode.InnerText = vRow["EmpCode"].ToString();
                vDocInfo.AppendChild(vDocEmpCode);
                XmlNode vDocEmpName;
                vDocEmpName = vDoc.CreateElement("EmpName");
                vDocEmpName.InnerText = vRow["EmpName"].ToString();
                vDocInfo.AppendChild(vDocEmpName);
                XmlNode vDocOldDUID;
                vDocOldDUID = vDoc.CreateElement("OldDUID");
                vDocOldDUID.InnerText = vRow["OldDUID"].ToString();
                vDocInfo.AppendChild(vDocOldDUID);
                XmlNode vDocDUID;
                vDocDUID = vDoc.CreateElement("DUID");
                vDocDUID.InnerText = vRow["DUID"].ToString();
                vDocInfo.AppendChild(vDocDUID);
                XmlNode vDocVarification;
                vDocVarification = vDoc.CreateElement("Varification");
                vDocVarification.InnerText = vRow["Varification"].ToString();
                vDocInfo.AppendChild(vDocVarification);
                XmlNode vDocDisplayname;
                vDocDisplayname = vDoc.CreateElement("DisplayName");
                vDocDisplayname.InnerText = vRow["DisplayName"].ToString();
                vDocInfo.AppendChild(vDocDisplayname);
                XmlNode vDocBranchId;
                vDocBranchId = vDoc.CreateElement("BranchId");
                vDocBranchId.InnerText = vRow["BranchId"].ToString();
                vDocInfo.AppendChild(vDocBranchId);
                XmlNode vDocStatus;
                vDocStatus = vDoc.CreateElement("Status");
                vDocStatus.InnerText = vRow["Status"].ToString();
                vDocInfo.AppendChild(vDocStatus);
                XmlNode vDocDeptId;
                vDocDeptId = vDoc.CreateElement("DeptId");
                vDocDeptId.InnerText = vRow["DeptId"].ToString();
                vDocInfo.AppendChild(vDocDeptId);
                XmlNode vDocDeptname;
                vDocDeptname = vDoc.CreateElement("DeptName");
                vDocDeptname.InnerText = vRow["DeptName"].ToString();
                vDocInfo.AppendChild(vDocDeptname);
                XmlNode vDocUserId;
                vDocUserId = vDoc.CreateElement("UserID");
                vDocUserId.InnerText = vRow["UserID"].ToString();
                vDocInfo.AppendChild(vDocUserId);
                //Status 2 for Varified Dept Transfer and 3 for Varified Branch Transfer
                //Status 1 for Non Varified Dept Transfer and 4 for Non Varified Branch Transfer
                if (vRow["Status"].ToString() == "1" || vRow["Status"].ToString() == "4")
                {
                    // For DUIDChange rows the Status column holds the request type, so this branch
                    // runs when that request type is 1 or 4.
                    DataTable tblTDUIDTemp = new DataTable();
                    // Transfer rows look up templates at the old branch. Other rows have no
                    // OldBranchId column, so they use BranchId; asking them for OldBranchId would
                    // throw.
                    if (vHBType == "Transfer")
                        tblTDUIDTemp = objDataHandler.GetTempPWDDUIDBranch(Convert.ToInt32(vRow["OldBranchId"].ToString()), Convert.ToInt32(vRow["OldDUID"].ToString()), vAccountId);
                    else
                        tblTDUIDTemp = objDataHandler.GetTempPWDDUIDBranch(Convert.ToInt32(vRow["BranchId"].ToString()), Convert.ToInt32(vRow["OldDUID"].ToString()), vAccountId);

                    // ErrLog is overwritten only when the data handler flags an error. Otherwise
                    // it stays as the log reader left it after its ClearErrors, normally empty,
                    // and the caller returns that empty string.
                    if (tblTDUIDTemp == null)
                    {
                        if (objDataHandler.ErrFlag)
                        {
                            vErrFlag = true;
                            vErrLog = objDataHandler.ErrLog;
                        }
                        return false;
                    }
                    // Each template row becomes one TempleteLog element. Columns 0 to 3 are read
                    // by position into TDUID, TFinIndex, TFinTemp and TDevType, in that order.
                    for (int i = 0; i < tblTDUIDTemp.Rows.Count; i++)
                    {
                        XmlElement vDocTemp;
                        vDocTemp = vDoc.CreateElement("TempleteLog");
                        vDocInfo.AppendChild(vDocTemp);
                        XmlNode vDocTDUId;
                        vDocTDUId = vDoc.CreateElement("TDUID");
                        vDocTDUId.InnerText = tblTDUIDTemp.Rows[i][0].ToString();
                        vDocTemp.AppendChild(vDocTDUId);
                        XmlNode vDocTFingerIndex;
                        vDocTFingerIndex = vDoc.CreateElement("TFinIndex");
                        vDocTFingerIndex.InnerText = tblTDUIDTemp.Rows[i][1].ToString();
                        vDocTemp.AppendChild(vDocTFingerIndex);
                        XmlNode vDocTTempPWD;
                        vDocTTempPWD = vDoc.CreateElement("TFinTemp");
                        vDocTTempPWD.InnerText = tblTDUIDTemp.Rows[i][2].ToString();
                        vDocTemp.AppendChild(vDocTTempPWD);
                        XmlNode vDocTDevType;
                        vDocTDevType = vDoc.CreateElement("TDevType");
                        vDocTDevType.InnerText = tblTDUIDTemp.Rows[i][3].ToString();
                        vDocTemp.AppendChild(vDocTDevType);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Appends one HBInfo per device request row. Each holds RequestType and a Data element
        /// that two independent checks on the request type fill in turn: the first adds branch and
        /// device fields, the second adds a log section for some types. Follow-up tables come from
        /// the data handler, keyed by the heart type id, the account, or the row's branch or device
        /// id. Any null table stops the method with false; exceptions are caught here, logged, and
        /// also return false.
        /// </summary>
        private bool GenDevHBQNode(XmlDocument vDoc, XmlElement vDocQueueLog, DataTable tblHBQLog, int vAccountId, string vHBType, int vHBTId)
        {
            try
            {
                // This clears ErrFlag and ErrLog; an item that failed earlier in the same call to
                // GenrateHeartBeatXML has already ended that call.
                ClearErrors();
                foreach (DataRow vRow in tblHBQLog.Rows)
                {
                    XmlElement vDocInfo;
                    vDocInfo = vDoc.CreateElement("HBInfo");
                    vDocQueueLog.AppendChild(vDocInfo);
                    XmlNode vDocReqType;
                    vDocReqType = vDoc.CreateElement("RequestType");
                    vDocReqType.InnerText = vRow["RequestType"].ToString();
                    vDocInfo.AppendChild(vDocReqType);

                    // Data is the single container for everything both checks add for this row.
                    XmlElement vDocData;
                    vDocData = vDoc.CreateElement("Data");
                    vDocInfo.AppendChild(vDocData);

                    // In the first check, these five types carry only BranchId. Type 2 carries the
                    // device plus its edit log, and every other type carries the device plus its
                    // current details. For example, type 5 lands here and is matched again by the
                    // second check, which adds AdminLog entries.
                    if (vRow["RequestType"].ToString() == "4" || vRow["RequestType"].ToString() == "18" || vRow["RequestType"].ToString() == "14" || vRow["RequestType"].ToString() == "15" || vRow["RequestType"].ToString() == "5")
                    {
                        XmlNode vDocBranchId;
                        vDocBranchId = vDoc.CreateElement("BranchId");
                        vDocBranchId.InnerText = vRow["BranchId"].ToString();
                        vDocData.AppendChild(vDocBranchId);
                    }
                    else if (vRow["RequestType"].ToString() == "2")
                    {
                        XmlNode vDocDeviceId;
                        vDocDeviceId = vDoc.CreateElement("DeviceId");
                        vDocDeviceId.InnerText = vRow["DeviceId"].ToString();
                        vDocData.AppendChild(vDocDeviceId);

                        XmlNode vDocBranchId;
                        vDocBranchId = vDoc.CreateElement("BranchId");
                        vDocBranchId.InnerText = vRow["BranchId"].ToString();
                        vDocData.AppendChild(vDocBranchId);

                        // This lookup is keyed by the heart type id and account, not by the row's
                        // DeviceId.
                        DataTable tblDevLog = objDataHandler.GetDeviceEditLog(vHBTId, vAccountId);
                        if (tblDevLog == null)
                        {
                            if (objDataHandler.ErrFlag)
                            {
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                ObjError.GetErrorMessage("GenDevHBQNode --> GetDeviceEditLog : " + vErrLog, Convert.ToString(vAccountId));//Insert Error into Error log Table
                            }

                            return false;
                        }
                        // Each returned row appends four elements directly to Data. With several
                        // rows these groups repeat side by side without a wrapper element.
                        foreach (DataRow dRow in tblDevLog.Rows)
                        {
                            XmlNode vDocIpAddress;
                            vDocIpAddress = vDoc.CreateElement("IpAddress");
                            vDocIpAddress.InnerText = dRow["IpAddress"].ToString();
                            vDocData.AppendChild(vDocIpAddress);

                            XmlNode vDocMacNum;
                            vDocMacNum = vDoc.CreateElement("Macnum");
                            vDocMacNum.InnerText = dRow["MacNum"].ToString();
                            // The element is named Macnum, while the source column is MacNum.
                            vDocData.AppendChild(vDocMacNum);

                            XmlNode vDocDevType;
                            vDocDevType = vDoc.CreateElement("DevType");
                            vDocDevType.InnerText = dRow["DeviceType"].ToString();
                            vDocData.AppendChild(vDocDevType);

                            XmlNode vDocDeviceName;
                            vDocDeviceName = vDoc.CreateElement("DeviceName");
                            vDocDeviceName.InnerText = dRow["DeviceName"].ToString();
                            vDocData.AppendChild(vDocDeviceName);
                        }
                    }
                    else
                    {
                        // Covers every request type not named above, including 6, 7, 8, 9, 10 and
                        // 17, so those items also carry the device's current details.
                        XmlNode vDocDeviceId;
                        vDocDeviceId = vDoc.CreateElement("DeviceId");
                        vDocDeviceId.InnerText = vRow["DeviceId"].ToString();
                        vDocData.AppendChild(vDocDeviceId);

                        XmlNode vDocBranchId;
                        vDocBranchId = vDoc.CreateElement("BranchId");
                        vDocBranchId.InnerText = vRow["BranchId"].ToString();
                        vDocData.AppendChild(vDocBranchId);

                        DataTable tblDevLog = new DataTable();
                        // An empty or non-numeric DeviceId throws here and ends in this method's
                        // catch.
                        tblDevLog = objDataHandler.GetDeviceDetails(Convert.ToInt32(vRow["DeviceId"].ToString()), vAccountId);
                        if (tblDevLog == null)
                        {
                            if (objDataHandler.ErrFlag)
                            {
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                ObjError.GetErrorMessage("GenDevHBQNode --> GetDeviceDetails : " + vErrLog, Convert.ToString(vAccountId));//Insert Error into Error log Table
                            }

                            return false;
                        }
                        foreach (DataRow dRow in tblDevLog.Rows)
                        {
                            XmlNode vDocIpAddress;
                            vDocIpAddress = vDoc.CreateElement("IpAddress");
                            vDocIpAddress.InnerText = dRow["IpAddress"].ToString();
                            vDocData.AppendChild(vDocIpAddress);

                            XmlNode vDocMacNum;
                            vDocMacNum = vDoc.CreateElement("Macnum");
                            vDocMacNum.InnerText = dRow["MacNum"].ToString();
                            vDocData.AppendChild(vDocMacNum);

                            XmlNode vDocDevType;
                            vDocDevType = vDoc.CreateElement("DevType");
                            vDocDevType.InnerText = dRow["DeviceType"].ToString();
                            vDocData.AppendChild(vDocDevType);

                            XmlNode vDocDeviceName;
                            vDocDeviceName = vDoc.CreateElement("DeviceName");
                            vDocDeviceName.InnerText = dRow["DeviceName"].ToString();
                            vDocData.AppendChild(vDocDeviceName);
                        }
                    }

                    // The second check is independent of the first. Types 9, 10 and 17 add
                    // LockLog; 7 and 8 add AdminLog; 5 adds AdminLog from another lookup; 4 and 18
                    // add EnrollLog; 6 adds DeleteLog; 15 adds TemplateLog. Any other type, such
                    // as 2, adds nothing more. No type appears in two tests, so the order of the
                    // tests does not matter.
                    if (vRow["RequestType"].ToString() == "9" || vRow["RequestType"].ToString() == "10" || vRow["RequestType"].ToString() == "17")
                    {
                        DataTable tblAdminLog = new DataTable();
                        // Looked up by account only, so every lock request in an account lists the
                        // same DUID and PWD pairs the procedure returns for that account.
                        tblAdminLog = objDataHandler.GetAdminDUIDPWD(vAccountId);
                        if (tblAdminLog == null)
                        {
                            if (objDataHandler.ErrFlag)
                            {
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                ObjError.GetErrorMessage("GenDevHBQNode --> GetAdminDUIDPWD : " + vErrLog, Convert.ToString(vAccountId));//Insert Error into Error log Table
                            }
                            return false;
                        }
                        foreach (DataRow dRow in tblAdminLog.Rows)
                        {
                            XmlElement vDocLockLog;
                            vDocLockLog = vDoc.CreateElement("LockLog");
                            vDocData.AppendChild(vDocLockLog);

                            XmlNode vDocDUID;
                            vDocDUID = vDoc.CreateElement("DUID");
                            vDocDUID.InnerText = dRow["DUID"].ToString();
                            vDocLockLog.AppendChild(vDocDUID);
                            XmlNode vDocTempPWD;
                            vDocTempPWD = vDoc.CreateElement("PWD");
                            vDocTempPWD.InnerText = dRow["PWD"].ToString();
                            vDocLockLog.AppendChild(vDocTempPWD);
                        }
                    }
                    else if (vRow["RequestType"].ToString() == "7" || vRow["RequestType"].ToString() == "8")
                    {
                        // The heart type id keys this lookup, like the edit log above.
                        DataTable tblAdminLog = objDataHandler.GetDeviceAdminLog(vHBTId, vAccountId);
                        if (tblAdminLog == null)
                        {
                            if (objDataHandler.ErrFlag)
                            {
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                ObjError.GetErrorMessage("GenDevHBQNode --> GetDeviceAdminLog : " + vErrLog, Convert.ToString(vAccountId));//Insert Error into Error log Table
                            }

                            return false;
                        }
                        foreach (DataRow dRow in tblAdminLog.Rows)
                        {
                            XmlElement vDocAdminLog;
                            vDocAdminLog = vDoc.CreateElement("AdminLog");
                            vDocData.AppendChild(vDocAdminLog);

                            XmlNode vDocEmpId;
                            vDocEmpId = vDoc.CreateElement("EmpId");
                            vDocEmpId.InnerText = dRow["EmpId"].ToString();
                            vDocAdminLog.AppendChild(vDocEmpId);
                            XmlNode vDocDEmpDUID;
                            vDocDEmpDUID = vDoc.CreateElement("DUID");
                            vDocDEmpDUID.InnerText = dRow["DUID"].ToString();
                            vDocAdminLog.AppendChild(vDocDEmpDUID);
                        }
                    }
                    else if (vRow["RequestType"].ToString() == "5")
                    {
                        // Type 5 reuses the AdminLog element name for rows from a different
                        // lookup, so a reader of the file can tell the two apart only by
                        // RequestType.
                        DataTable tblAdminLog = objDataHandler.GetDelEmpDevUser(vHBTId, vAccountId);
                        if (tblAdminLog == null)
                        {
                            if (objDataHandler.ErrFlag)
                            {
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                ObjError.GetErrorMessage("GenDevHBQNode --> GetDelEmpDevUser : " + vErrLog, Convert.ToString(vAccountId));//Insert Error into Error log Table
                            }
                            return false;
                        }
                        foreach (DataRow dRow in tblAdminLog.Rows)
                        {
                            XmlElement vDocAdminLog;
                            vDocAdminLog = vDoc.CreateElement("AdminLog");
                            vDocData.AppendChild(vDocAdminLog);

                            XmlNode vDocEmpId;
                            vDocEmpId = vDoc.CreateElement("EmpId");
                            vDocEmpId.InnerText = dRow["EmpId"].ToString();
                            vDocAdminLog.AppendChild(vDocEmpId);
                            XmlNode vDocDEmpDUID;
                            vDocDEmpDUID = vDoc.CreateElement("DUID");
                            vDocDEmpDUID.InnerText = dRow["DUID"].ToString();
                            vDocAdminLog.AppendChild(vDocDEmpDUID);
                        }
                    }
                    else if (vRow["RequestType"].ToString() == "4" || vRow["RequestType"].ToString() == "18")
                    {
                        DataTable tblEnrollLog = objDataHandler.GetDeviceEnrollLog(vHBTId, vAccountId);
                        if (tblEnrollLog == null)
                        {
                            if (objDataHandler.ErrFlag)
                            {
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                ObjError.GetErrorMessage("GenDevHBQNode --> GetDeviceEnrollLog : " + vErrLog, Convert.ToString(vAccountId));//Insert Error into Error log Table
                            }
                            return false;
                        }
                        foreach (DataRow dRow in tblEnrollLog.Rows)
                        {
                            XmlElement vDocEnrollLog;
                            vDocEnrollLog = vDoc.CreateElement("EnrollLog");
                            vDocData.AppendChild(vDocEnrollLog);

                            XmlNode vDocEmpId;
                            vDocEmpId = vDoc.CreateElement("EmpId");
                            vDocEmpId.InnerText = dRow["EmpId"].ToString();
                            vDocEnrollLog.AppendChild(vDocEmpId);
                            XmlNode vDocDUID;
                            vDocDUID = vDoc.CreateElement("DUID");
                            vDocDUID.InnerText = dRow["DUID"].ToString();
                            vDocEnrollLog.AppendChild(vDocDUID);
                            XmlNode vDocPWD;
                            vDocPWD = vDoc.CreateElement("PWD");
                            vDocPWD.InnerText = dRow["PWD"].ToString();
                            vDocEnrollLog.AppendChild(vDocPWD);
                        }
                    }
                    else if (vRow["RequestType"].ToString() == "6")
                    {
                        DataTable tblDeleteLog = objDataHandler.GetDelDevUser(vHBTId, vAccountId);
                        if (tblDeleteLog == null)
                        {
                            if (objDataHandler.ErrFlag)
                            {
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                ObjError.GetErrorMessage("GenDevHBQNode --> GetDelDevUser : " + vErrLog, Convert.ToString(vAccountId));//Insert Error into Error log Table
                            }
                            return false;
                        }
                        foreach (DataRow dRow in tblDeleteLog.Rows)
                        {
                            XmlElement vDocDeleteLog;
                            vDocDeleteLog = vDoc.CreateElement("DeleteLog");
                            vDocData.AppendChild(vDocDeleteLog);
                            XmlNode vDocDUID;
                            vDocDUID = vDoc.CreateElement("DUID");
                            vDocDUID.InnerText = dRow["DUID"].ToString();
                            vDocDeleteLog.AppendChild(vDocDUID);
                        }
                    }
                    else if (vRow["RequestType"].ToString() == "15") //Device User Template Enumaration
                    {
                        // The template rows and the distinct DUID list both come from the row's
                        // BranchId. A non-numeric BranchId throws into the catch.
                        DataTable tblTemplate = objDataHandler.GetDeviceTemplate(Convert.ToInt32(vRow["BranchId"].ToString()), vAccountId);
                        if (tblTemplate == null)
                        {
                            if (objDataHandler.ErrFlag)
                            {
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                ObjError.GetErrorMessage("GenDevHBQNode --> GetDeviceTemplate : " + vErrLog, Convert.ToString(vAccountId));//Insert Error into Error log Table
                            }
                            return false;
                        }
                        DataTable tblDUID = objDataHandler.GetDistinctDUID(Convert.ToInt32(vRow["BranchId"].ToString()), vAccountId);
                        if (tblDUID == null)
                        {
                            if (objDataHandler.ErrFlag)
                            {
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                ObjError.GetErrorMessage("GenDevHBQNode --> GetDistinctDUID : " + vErrLog, Convert.ToString(vAccountId));//Insert Error into Error log Table
                            }
                            return false;
                        }
                        // One TemplateLog holds an Employee for each distinct DUID, even when the
                        // template table has no rows for that DUID.
                        XmlElement vDocTempLog;
                        vDocTempLog = vDoc.CreateElement("TemplateLog");
                        vDocData.AppendChild(vDocTempLog);
                        foreach (DataRow dRow in tblDUID.Rows)
                        {
                            XmlElement vDocTemplate;
                            vDocTemplate = vDoc.CreateElement("Employee");
                            vDocTempLog.AppendChild(vDocTemplate);

                            XmlNode vDocDUID;
                            vDocDUID = vDoc.CreateElement("DUID");
                            vDocDUID.InnerText = dRow["DUID"].ToString();
                            vDocTemplate.AppendChild(vDocDUID);

                            // Filters the template table in memory by DUID. For example, a DUID of
                            // 7 selects the rows whose DUID equals 7, and each becomes one
                            // TemplateData. Template rows whose DUID is missing from the distinct
                            // list are never written.
                            DataRow[] dTemp = tblTemplate.Select("DUID='" + dRow["DUID"].ToString() + "'");
                            foreach (DataRow tRow in dTemp)
                            {
                                XmlElement vDocTempData;
                                vDocTempData = vDoc.CreateElement("TemplateData");
                                vDocTemplate.AppendChild(vDocTempData);

                                XmlNode vDocFinIndex;
                                vDocFinIndex = vDoc.CreateElement("FinIndex");
                                vDocFinIndex.InnerText = tRow["FingerIndex"].ToString();
                                vDocTempData.AppendChild(vDocFinIndex);

                                XmlNode vDocFinTemp;
                                vDocFinTemp = vDoc.CreateElement("FinTemp");
                                vDocFinTemp.InnerText = tRow["FingerTemp"].ToString();
                                vDocTempData.AppendChild(vDocFinTemp);

                                XmlNode vDocDevType;
                                vDocDevType = vDoc.CreateElement("DevType");
                                vDocDevType.InnerText = tRow["DeviceType"].ToString();
                                vDocTempData.AppendChild(vDocDevType);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Here ErrLog gets this method's own prefix, whereas the null-table failures above
                // keep the data handler's message.
                vErrFlag = true;
                vErrLog = "GenDevHBQNode :" + ex.Message;
                ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccountId));//Insert Error into Error log Table
                return false;
            }
        }

        // Gets the Branch heart beat flag 
        public int GetBranchHeartFlag(int vBranchId, int vAccId)
        {
            // Stays 0 on failure, so a 0 result can only be trusted when ErrFlag is false.
            int vHeartFlag = 0;
            try
            {
                ClearErrors();
                string vSQLStr = "EXEC spgetBranchHeartFlag '" + vBranchId + "'";

                string vconstr = MConstr.tmSAASString(Convert.ToString(vAccId));
                // Convert.ToInt32 turns a null scalar into 0; a DBNull value throws and is caught
                // below.
                vHeartFlag = Convert.ToInt32(objSQLHelper.GetExecuteScalarByCommand(vconstr, vSQLStr));

                return vHeartFlag;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "GetBranchHeartFlag :" + ex.Message;
                ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccId));//Insert Error into Error log Table
                return vHeartFlag;
            }
        }

        // Checks whether Branch exist or not 
        public bool CheckBranchAvail(int vBranchId, int vAccId)
        {
            // The connection string and connection are made before the try, so a failure in either
            // is thrown to the caller instead of setting ErrFlag.
            string vconstr = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection conn = objSQLHelper.OpenDatabaseConnection(vconstr);
            try
            {
                ClearErrors();
                string vSQLStr = "EXEC spCheckBranchAvail '" + vBranchId + "'";

                SqlDataReader SQLReader = objSQLHelper.GetReaderBySQL(conn, vSQLStr);
                // The branch counts as existing when the procedure returns at least one row; the
                // row's content is never read.
                if (SQLReader.HasRows == true)
                {
                    SQLReader.Close();
                    return true;
                }
                SQLReader.Close();
                return false;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "CheckBranchAvail :" + ex.Message;
                ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccId));//Insert Error into Error log Table
                return false;
            }
            finally
            {
                // Runs after either return and after the catch, so the connection is closed on
                // every path that got past opening it.
                objSQLHelper.CloseConnection(ref conn);
            }
        }

        public DataTable GetHBQ(int vAccId, int vBranchId)
        {
            // The table is built by hand with typed columns. GenrateHeartBeatXML reads them by
            // position, so their order here is part of that contract.
            DataTable tblGetHBQ = new DataTable();
            string vconstr = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection conn = objSQLHelper.OpenDatabaseConnection(vconstr);
            try
            {
                ClearErrors();
                tblGetHBQ.Columns.Add("HBQId", typeof(int));
                tblGetHBQ.Columns.Add("HBQtype");
                tblGetHBQ.Columns.Add("HTId", typeof(int));

                string vSQLStr = "EXEC spGetHeartBeatQueue '" + vBranchId + "'";

                SqlDataReader SQLReader = objSQLHelper.GetReaderBySQL(conn, vSQLStr);
                // Rows keep the order the procedure returns them in, and that order becomes the
                // QueueLog order in the file.
                while (SQLReader.Read())
                {
                    // Reader columns Id, Heart_Type and HeartType_Id fill HBQId, HBQtype and HTId.
                    // A null Id or HeartType_Id is stored as DBNull and later fails
                    // Convert.ToInt32 in GenrateHeartBeatXML.
                    tblGetHBQ.Rows.Add(SQLReader["Id"], SQLReader["Heart_Type"], SQLReader["HeartType_Id"]);
                }
                SQLReader.Close();

                // No rows gives an empty table, not null; null comes only from the catch.
                return tblGetHBQ;

            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "GetHBQ :" + ex.Message;
                ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccId));//Insert Error into Error log Table
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref conn);
            }
        }

        public DataTable GetHeartBeatLog(int vAccId, int HTId)
        {
            // The columns are untyped, so every value is stored as text. GenHBQNode relies on this
            // when it compares Status with "1" and "4".
            DataTable tblGetHBLog = new DataTable();
            string vconstr = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection conn = objSQLHelper.OpenDatabaseConnection(vconstr);
            try
            {
                ClearErrors();
                tblGetHBLog.Columns.Add("EmpId");
                tblGetHBLog.Columns.Add("EmpCode");
                tblGetHBLog.Columns.Add("EmpName");
                tblGetHBLog.Columns.Add("OldDUID");
                tblGetHBLog.Columns.Add("DUID");
                tblGetHBLog.Columns.Add("Varification");
                tblGetHBLog.Columns.Add("DisplayName");
                tblGetHBLog.Columns.Add("OldBranchId");
                tblGetHBLog.Columns.Add("BranchId");
                tblGetHBLog.Columns.Add("Status");
                tblGetHBLog.Columns.Add("DeptId");
                tblGetHBLog.Columns.Add("DeptName");
                tblGetHBLog.Columns.Add("UserID");

                string vSQLStr = "EXEC spGetHeartBeatQueueLog '" + HTId + "'";

                SqlDataReader SQLReader = objSQLHelper.GetReaderBySQL(conn, vSQLStr);
                while (SQLReader.Read())
                {
                    // Reference fills EmpCode and TransferBy fills UserID. FirstName, a space and
                    // LastName make EmpName, and a null name part becomes empty, so a missing
                    // first name gives a leading space. Old_BranchId and New_BranchId fill
                    // OldBranchId and BranchId, and Varification is always the literal 1.
                    tblGetHBLog.Rows.Add(SQLReader["EmpId"], SQLReader["Reference"], SQLReader["FirstName"] + " " + SQLReader["LastName"], SQLReader["OldDUID"], SQLReader["DUID"], "1", SQLReader["DisplayName"], SQLReader["Old_BranchId"], SQLReader["New_BranchId"], SQLReader["Status"], SQLReader["Dept_Id"], SQLReader["Department"], SQLReader["TransferBy"]);
                }
                SQLReader.Close();
                objSQLHelper.CloseConnection(ref conn);
                return tblGetHBLog;

            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "GetHeartBeatLog :" + ex.Message;
                ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccId));//Insert Error into Error log Table
                objSQLHelper.CloseConnection(ref conn);
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref conn);
            }
        }

        private DataTable GetHBDUIDReqLog(int vAccId, int vHTTId)
        {
            // Same columns as GetHeartBeatLog minus OldBranchId, which is why GenHBQNode reads
            // BranchId for these rows.
            DataTable tblGetDUIDReqLog = new DataTable();
            // The connection is opened inside the try here, so a connection failure is caught and
            // returns null. In that case conn is still null when the finally runs.
            SqlConnection conn = null;
            try
            {
                ClearErrors();
                tblGetDUIDReqLog.Columns.Add("EmpId");
                tblGetDUIDReqLog.Columns.Add("EmpCode");
                tblGetDUIDReqLog.Columns.Add("EmpName");
                tblGetDUIDReqLog.Columns.Add("OldDUID");
                tblGetDUIDReqLog.Columns.Add("DUID");
                tblGetDUIDReqLog.Columns.Add("Varification");
                tblGetDUIDReqLog.Columns.Add("DisplayName");
                tblGetDUIDReqLog.Columns.Add("BranchId");
                tblGetDUIDReqLog.Columns.Add("Status");
                tblGetDUIDReqLog.Columns.Add("DeptId");
                tblGetDUIDReqLog.Columns.Add("DeptName");
                tblGetDUIDReqLog.Columns.Add("UserID");

                string vSQLStr = "EXEC spGetDUIDChReqLog '" + vHTTId + "'";
                string vconstr = MConstr.tmSAASString(Convert.ToString(vAccId));
                conn = objSQLHelper.OpenDatabaseConnection(vconstr);
                SqlDataReader SQLReader = objSQLHelper.GetReaderBySQL(conn, vSQLStr);
                while (SQLReader.Read())
                {
                    // NewDUID fills DUID and Request_Type fills Status, so the status test in
                    // GenHBQNode applies to the request type for these rows. The integer 1 for
                    // Varification is stored as the text 1.
                    tblGetDUIDReqLog.Rows.Add(SQLReader["EmpId"], SQLReader["Reference"], SQLReader["FirstName"] + " " + SQLReader["LastName"], SQLReader["OldDUID"], SQLReader["NewDUID"], 1, SQLReader["DisplayName"], SQLReader["BranchId"], SQLReader["Request_Type"], SQLReader["Dept_Id"], SQLReader["Department"], SQLReader["UserId"]);
                }
                SQLReader.Close();
                return tblGetDUIDReqLog;

            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "GetHBDUIDReqLog :" + ex.Message;
                ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccId));//Insert Error into Error log Table
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref conn);
            }
        }

        private DataTable GetHBDeviceReqLog(int vAccId, int vHTTId)
        {
            // Three untyped columns under the names GenDevHBQNode reads. Because RequestType is
            // stored as text, an integer 4 from the procedure compares equal to "4".
            DataTable tblGetDevReqLog = new DataTable();
            SqlConnection conn = null;
            try
            {
                tblGetDevReqLog.Columns.Add("DeviceId");
                tblGetDevReqLog.Columns.Add("BranchId");
                tblGetDevReqLog.Columns.Add("RequestType");

                string vSQLStr = "EXEC spGetDeviceReqLog '" + vHTTId + "'";
                string vconstr = MConstr.tmSAASString(Convert.ToString(vAccId));
                conn = objSQLHelper.OpenDatabaseConnection(vconstr);
                SqlDataReader SQLReader = objSQLHelper.GetReaderBySQL(conn, vSQLStr);
                while (SQLReader.Read())
                {
                    // Device_Id and Branch_Id are renamed to DeviceId and BranchId; RequestType
                    // keeps its name.
                    tblGetDevReqLog.Rows.Add(SQLReader["Device_Id"], SQLReader["Branch_Id"], SQLReader["RequestType"]);
                }
                SQLReader.Close();
                return tblGetDevReqLog;

            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "GetHBDeviceReqLog :" + ex.Message;
                ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccId));//Insert Error into Error log Table
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref conn);
            }

        }

        /// <summary>
        /// Both values are bound as parameters, and a null type is sent as an empty string.
        /// Convert.ToInt32 gives 0 for a null scalar, and 0 is also the error result, so check
        /// ErrFlag.
        /// </summary>
        public int GetHeartTypeId(int vHBQId, string vHBQType, int vAccId)
        {
            int vHTId = 0;
            try
            {
                ClearErrors();
                string vSQLStr = "EXEC spGetHBTId @HBQId, @HBQType";
                string vconstr = MConstr.tmSAASString(Convert.ToString(vAccId));
                // The using blocks dispose the command and connection even when ExecuteScalar
                // throws, before the catch runs.
                using (SqlConnection vConn = new SqlConnection(vconstr))
                using (SqlCommand vCmd = new SqlCommand(vSQLStr, vConn))
                {
                    vCmd.Parameters.AddWithValue("@HBQId", vHBQId);
                    vCmd.Parameters.AddWithValue("@HBQType", vHBQType ?? string.Empty);
                    vConn.Open();
                    vHTId = Convert.ToInt32(vCmd.ExecuteScalar());
                }
                return vHTId;

            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "GetHeartTypeId :" + ex.Message;
                ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccId));//Insert Error into Error log Table
                return vHTId;
            }
        }

        /// <summary>
        /// Returns true once the helper ran without an exception; the helper's return value is not
        /// used.
        /// </summary>
        public bool UpdateHBQ(int vHBQId, DateTime vCommOn, int vStatus, int vAccId)
        {
            try
            {
                ClearErrors();
                // The time is formatted to whole seconds on a 24-hour clock, so fractional seconds
                // are dropped before the value reaches the procedure.
                string vSQLStr = "EXEC spUpdateHBQ '" + vHBQId + "','" + vCommOn.ToString("yyyy-MM-dd HH:mm:ss") + "','" + vStatus + "'";
                string vconstr = MConstr.tmSAASString(Convert.ToString(vAccId));
                objSQLHelper.GetExecuteNonQueryByCommand(vconstr, vSQLStr);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "UpdateHBQ :" + ex.Message;
                ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccId));//Insert Error into Error log Table
                return false;
            }
        }

        /// <summary>
        /// Same shape as UpdateHBQ without a status. UpdateTransferDetails calls it first and
        /// relies on its ErrFlag and ErrLog.
        /// </summary>
        public bool UpdateEmpTraLog(int HBTId, DateTime vCommOn, int vAccId)
        {
            try
            {
                ClearErrors();
                string vSQLStr = "EXEC spUpdateETDevRequest '" + HBTId + "','" + vCommOn.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                string vconstr = MConstr.tmSAASString(Convert.ToString(vAccId));
                objSQLHelper.GetExecuteNonQueryByCommand(vconstr, vSQLStr);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "UpdateEmpTraLog :" + ex.Message;
                ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccId));//Insert Error into Error log Table
                return false;
            }
        }


        /// <summary>
        /// The flag value is passed through as given, with no range check here.
        /// </summary>
        public bool UpdateHeartBeatFlag(int vBranchId, int vAccId, int vFlag)
        {
            try
            {
                ClearErrors();
                string vSQLStr = "EXEC spUpdateHeartBeatFlag '" + vBranchId + "','" + vFlag + "'";
                string vconstr = MConstr.tmSAASString(Convert.ToString(vAccId));
                objSQLHelper.GetExecuteNonQueryByCommand(vconstr, vSQLStr);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "UpdateHeartBeatFlag :" + ex.Message;
                ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccId));//Insert Error into Error log Table
                return false;
            }
        }

        /// <summary>
        /// First marks the transfer request with the communication time. Then, unless the transfer
        /// status is 4, it moves templates for each transfer row: it deletes what sits under the
        /// new device user id at the new branch, then updates templates from the old id and branch
        /// to the new ones. It stops with false at the first failing step, and rows handled before
        /// that step are not revisited here.
        /// </summary>
        public bool UpdateTransferDetails(int vHttId, int vAccId, DateTime vCommOn)
        {

            try
            {
                ClearErrors();
                // UpdateEmpTraLog sets and logs its own error, so nothing needs to be copied here
                // before returning.
                if (UpdateEmpTraLog(vHttId, vCommOn, vAccId) == false)
                {
                    return false;
                }
                string vStatus = objDataHandler.GetTransferStatus(vHttId, vAccId);
                // An empty status with no data handler error is not a failure. It falls through to
                // the test below and proceeds like any status other than 4.
                if (vStatus == string.Empty)
                {
                    if (objDataHandler.ErrFlag)
                    {
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccId));//Insert Error into Error log Table
                        return false;
                    }
                }
                // Status 4 skips all template work and returns true after the request update.
                if (vStatus != "4")
                {
                    DataTable tblTrns = objDataHandler.GetTrnsDetails(vHttId, vAccId);
                    if (tblTrns == null)
                    {
                        if (objDataHandler.ErrFlag)
                        {
                            vErrFlag = true;
                            vErrLog = objDataHandler.ErrLog;
                        }
                        return false;
                    }
                    for (int j = 0; j < tblTrns.Rows.Count; j++)
                    {
                        // Columns are read by position: 0 old device user id, 1 new device user id,
                        // 2 old branch id, 3 new branch id.
                        int vOldDUID = Convert.ToInt32(tblTrns.Rows[j][0].ToString());
                        int vNewDUID = Convert.ToInt32(tblTrns.Rows[j][1].ToString());
                        int vOldBranchId = Convert.ToInt32(tblTrns.Rows[j][2].ToString());
                        int vNewBranchId = Convert.ToInt32(tblTrns.Rows[j][3].ToString());

                        // For each row the delete must succeed before its update runs. A false
                        // result with no data handler error still ends the method with false,
                        // leaving ErrLog empty from UpdateEmpTraLog's reset.
                        bool vDelete = objDataHandler.DeleteNewDUIDTemp(vNewDUID, vNewBranchId, vAccId);
                        if (vDelete == false)
                        {
                            if (objDataHandler.ErrFlag)
                            {
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                            }
                            return false;
                        }

                        bool vUpdate = objDataHandler.UpdateDUIDTemp(vNewDUID, vNewBranchId, vOldDUID, vOldBranchId, vAccId);
                        if (vUpdate == false)
                        {
                            if (objDataHandler.ErrFlag)
                            {
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                            }
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // This catch stores the bare exception message without a method prefix and does
                // not write to the error log table.
                vErrFlag = true;
                vErrLog = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Same pattern as UpdateEmpTraLog, applied to device requests: the heart type id and the
        /// communication time are sent to the procedure.
        /// </summary>
        public bool UpdateDeviceRequest(int vHttId, int vAccId, DateTime vCommOn)
        {
            try
            {
                ClearErrors();
                string vSQLStr = "EXEC spUpdateDeviceRequest '" + vHttId + "','" + vCommOn.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                string vconstr = MConstr.tmSAASString(Convert.ToString(vAccId));
                objSQLHelper.GetExecuteNonQueryByCommand(vconstr, vSQLStr);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "UpdateDeviceRequest :" + ex.Message;
                ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccId));//Insert Error into Error log Table
                return false;
            }
        }

        /// <summary>
        /// The log is bound as a parameter, so its text, quotes included, reaches the procedure as
        /// given, and a null log is stored as an empty string. Returns false with ErrFlag set if
        /// opening the connection or executing fails.
        /// </summary>
        public bool StoreHBQLog(int vHBQId, string vHBLog, int vAccId)
        {
            try
            {
                ClearErrors();
                string vSQLStr = "EXEC spStoreHBQLog @HBQId, @HBLog";
                string vconstr = MConstr.tmSAASString(Convert.ToString(vAccId));
                using (SqlConnection vConn = new SqlConnection(vconstr))
                using (SqlCommand vCmd = new SqlCommand(vSQLStr, vConn))
                {
                    vCmd.Parameters.AddWithValue("@HBQId", vHBQId);
                    vCmd.Parameters.AddWithValue("@HBLog", vHBLog ?? string.Empty);
                    vConn.Open();
                    vCmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "StoreHBQLog :" + ex.Message;
                ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccId));//Insert Error into Error log Table
                return false;
            }
        }
    }
}
