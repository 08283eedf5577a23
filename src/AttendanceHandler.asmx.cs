/*
 * Exposes a set of web methods through which branch clients exchange encrypted XML files about
 * accounts, branches, employees, devices, templates, attendance and heartbeat requests. A typical
 * call writes the posted bytes to a temporary file with UploadFile and has the encryptor import
 * its key file and decrypt them into a second temporary XML file. It then reads header values by
 * XPath and asks the data handler, in turn, whether the account exists, whether the user name and
 * password match, and whether the branch key is valid. Store methods then walk the item elements
 * by child position and insert or update rows. Byte-array methods instead build an XML file from a
 * query, encrypt it with the key and IV captured during the request's decryption, and return its
 * bytes. Instance fields carry the account, branch, user id, key, IV and last error from the check
 * helpers to the methods that call them, so a check must finish before its caller queries or
 * encrypts.
 */
using Devices;
using ErrorHandler;
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.Services;
using System.Xml;

namespace AttendanceHandlerService
{
    /// <summary>
    /// Summary description for AttendanceHandler
    /// </summary>
    [WebService(Namespace = "http://ws1.attendance.example/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class AttendanceHandler : System.Web.Services.WebService
    {
        /// <summary>
        /// Holds the last error text, or the success word for methods that reuse it as their
        /// result. It starts empty, and StoreRequestLog, SyncDevice, StoreSuperLogTS and
        /// StoreDeviceAdminLog return it as it stands. A request with no items to process therefore
        /// answers with an empty string unless something earlier in the call set it.
        /// </summary>
        string vErrLog = string.Empty;
        /// <summary>
        /// Set to true on most failure paths. CheckUserLogin reads it back to stop before the
        /// database checks when a required element was null.
        /// </summary>
        bool vErrFlag = false;
        /// <summary>
        /// Key bytes taken from the encryptor straight after DecryptFile in the check helpers. The
        /// byte-array methods give them back to the encryptor before EncryptAESFile, so a reply is
        /// encrypted with the key that the same call produced.
        /// </summary>
        private byte[] vKey;
        /// <summary>
        /// Initialisation vector, captured and restored together with vKey. Every assignment in
        /// this class writes the two as a pair.
        /// </summary>
        private byte[] vIV;
        /// <summary>
        /// Account number parsed from the most recent AccountNo element in this call. The
        /// byte-array methods read it after their check helper succeeds, and it is the account text
        /// passed to most of the ObjError log calls.
        /// </summary>
        private int vAccountId;
        /// <summary>
        /// Branch number parsed from BranchId and read by the queries that need a branch. HeartBeat
        /// declares a local of the same name, so its parsed branch never reaches this field.
        /// </summary>
        private int vBranchId;
        /// <summary>
        /// Set only by CheckAccUNPwd from GetUserId, and read only by GetBranchOfUser.
        /// CheckUserLogin declares its own local vUserId and leaves this field at its default of
        /// zero.
        /// </summary>
        private int vUserId;
        /// <summary>
        /// Shared data handler. Its ErrFlag and ErrLog are read right after each call: a false or
        /// null result with ErrFlag set is a database error, and a false result with ErrFlag clear
        /// is a plain negative answer.
        /// </summary>
        DataHandler objDataHandler = new DataHandler();
        /// <summary>
        /// Logger. GetErrorMessage takes a message and an account text; GetConnectMsg records
        /// branch connections in the two download-timestamp methods.
        /// </summary>
        ErrorHandlerClass ObjError = new ErrorHandlerClass();
        /// <summary>
        /// One encryptor per service instance. ImportPrivateKey must run before DecryptFile, sKey
        /// and sIV are read after decrypting, and they are assigned again before EncryptAESFile.
        /// </summary>
        encryptor objEncryptor = new encryptor();
        /// <summary>
        /// Heartbeat helper used by HeartBeat, GetHBQ and StoreRequestLog. Like the data handler,
        /// it reports failures through ErrFlag and ErrLog.
        /// </summary>
        clsHeartBeat objHb = new clsHeartBeat();
        /// <summary>
        /// Used only by StoreRequestLog, for items whose type is DUIDChange.
        /// </summary>
        clsDUIdChangeRequest objDUIDCh = new clsDUIdChangeRequest();
        /// <summary>
        /// Authenticates an AccountMaster request. It writes and decrypts the upload, reads
        /// AccountNo, UserName and Password, and asks DataHandler first whether the account exists
        /// and then whether the credentials match. It returns the literal "Sucess" on success, and
        /// four byte-array methods compare against that exact spelling. As side effects it leaves
        /// vAccountId, vKey and vIV set for those callers; any other return value is error text.
        /// </summary>
        [WebMethod]
        public string CheckAccountIdUserNamePassword(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;

            try
            {
                // The temporary name is "enc", a 14-digit local timestamp to the second, the 32
                // hexadecimal digits of a new Guid, and ".enc": 53 characters in all. The Guid
                // part keeps two uploads in the same second from sharing a file.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                // UploadFile writes the raw bytes under ~/XMLFile/ with this name. When it fails,
                // it has already put the exception message into vErrLog and logged it.
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    // The caller receives the exception text that UploadFile stored.
                    return vErrLog;
                }

                // Rebuilds the same full path that UploadFile used, from the same folder mapping
                // and name, so DecryptFile reads the bytes just written.
                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                // The file rprk.dll, in the same folder as the temporary files, is what
                // ImportPrivateKey reads into objEncryptor. DecryptFile below depends on that
                // import having succeeded.
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                // On failure, the encrypted upload is deleted only when the encryptor reports
                // ErrFlag. In either case vErrLog is returned as it stands.
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }
                // The decrypted output gets a separate name of the same shape, with an "XML"
                // prefix and ".xml" suffix, so the encrypted input and the plaintext output never
                // share a path.
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                // DecryptFile reads OrgName and writes the plaintext XML to XMLFilePath, returning
                // false on failure.
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                // Key and IV are copied before the success test, so they are taken even when
                // decryption failed. GetBranchOfCompany and the other callers later pass them back
                // to the encryptor to encrypt their reply.
                vKey = objEncryptor.sKey;
                vIV = objEncryptor.sIV;
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }

                // The encrypted copy is removed once the plaintext exists; from here on only
                // XMLFilePath still needs cleaning up.
                File.Delete(OrgName);

                string vAccID = "";
                string vUserNm = "";
                string vPWd = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                // With no resolver, Load does not fetch external DTDs or entities that the
                // document points to, so parsing uses only the uploaded content.
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // SelectNodes returns every matching element and the loop keeps the last one. With
                // no AccountNo element, vAccID stays empty and Convert.ToInt32 at the CheckAccId
                // call throws FormatException, which the catch handles.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/AccountMaster/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccID = "";
                    else
                    {
                        vAccID = xn.InnerText;
                        // Besides the local text, the parsed number goes into the vAccountId
                        // field. A value such as "12a" throws FormatException here, before any
                        // database call.
                        vAccountId = Convert.ToInt32(vAccID);
                    }
                }
                // UserName and Password follow the same last-match rule. A missing element leaves
                // an empty string, which is passed to the credential check as it is.
                XmlNodes = XmlLogDoc.SelectNodes("/AccountMaster/UserName");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vUserNm = "";
                    else
                        vUserNm = xn.InnerText;
                }
                XmlNodes = XmlLogDoc.SelectNodes("/AccountMaster/Password");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vPWd = "";
                    else
                        vPWd = xn.InnerText;

                }

                // Account existence is checked before credentials. A false result with ErrFlag set
                // means the lookup itself failed; with ErrFlag clear, the account does not exist.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccID));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        // Plain not-found answer, returned to the client as text rather than
                        // thrown.
                        vErrLog = "Account Not Found";
                        return vErrLog;
                    }
                }

                // Reached only for an existing account. The credentials are checked within the
                // scope of that account number.
                bool vChkUN_PWD = objDataHandler.CheckUserNamePassword(Convert.ToInt32(vAccID), vUserNm, vPWd);
                if (!vChkUN_PWD)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "UserName/Password not valid";
                        return vErrLog;
                    }
                }


                // On the success path the plaintext file is removed before the result is returned.
                File.Delete(XMLFilePath);

                // The spelling "Sucess" is the success token. GetBranchOfCompany,
                // GetAllBranchOfCompany, GetAllRegionOfCompany and GetAllBranchWithRegion test for
                // this exact text.
                return "Sucess";
            }
            catch (Exception e)
            {
                // On the exception path both temporary paths are deleted and the exception message
                // becomes the returned text.
                File.Delete(OrgName);
                File.Delete(XMLFilePath);
                vErrFlag = true;
                vErrLog = e.Message;
                return vErrLog;
            }
        }

        /// <summary>
        /// Stores attendance rows from an AttendanceLog file once the account, the user name and
        /// password, and the branch key have all been accepted. Each Log element supplies employee
        /// id, DUID, serial number and timestamp by child position. The result is "Sucess" when at
        /// least one row was inserted and no insert failed with ErrFlag set. It is error text
        /// otherwise, and an empty string when the file holds no Log elements.
        /// </summary>
        [WebMethod]
        public string GetAttandance(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;
            string vResult = "";
            // Default timestamp; the comparison further down tests the value from
            // GetLastDownloadTS against this same 1900 value.
            DateTime vDate = new DateTime(1900, 01, 01, 00, 00, 00, 00);
            try
            {
                // Same 53-character naming scheme as the other upload methods, giving a distinct
                // file per call.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    return vErrLog;
                }

                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                // No key or IV is copied after decrypting here, because this method answers with a
                // string and never encrypts a reply.
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }

                // Only the plaintext XML remains from here on.
                File.Delete(OrgName);
                string vAccount = "";
                string vUserNm = "";
                string vPWd = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // Header values are read with last-match semantics. An AttendanceLog without
                // AccountNo leaves vAccount empty, and the first Convert.ToInt32 on it, at
                // CheckAccId, throws FormatException.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/AttendanceLog/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccount = "";
                    else
                    {
                        vAccount = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccount);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/AttendanceLog/UserName");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vUserNm = "";
                    else
                        vUserNm = xn.InnerText;
                }
                XmlNodes = XmlLogDoc.SelectNodes("/AttendanceLog/Password");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vPWd = "";
                    else
                        vPWd = xn.InnerText;

                }
                // BranchId is kept twice: as text for the CheckBranchKey call, and as a number in
                // the vBranchId field used by GetLastDownloadTS and by each insert.
                XmlNodes = XmlLogDoc.SelectNodes("/AttendanceLog/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;
                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                // BranchKey is passed to CheckBranchKey as text, with no conversion.
                XmlNodes = XmlLogDoc.SelectNodes("/AttendanceLog/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;

                }
                // Unlike the check-only methods, a failed check here writes vResult and falls
                // through to the common delete and return at the end, instead of returning
                // immediately.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccount));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        vResult = vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        vResult = vErrLog;
                    }
                }
                else
                {
                    // Credentials are checked only after the account exists, and the branch key
                    // only after the credentials pass, so the error text names the first check
                    // that failed.
                    bool vChkUN_PWD = objDataHandler.CheckUserNamePassword(Convert.ToInt32(vAccount), vUserNm, vPWd);
                    if (!vChkUN_PWD)
                    {
                        if (objDataHandler.ErrFlag == true)
                        {
                            File.Delete(XMLFilePath);
                            vErrFlag = true;
                            vErrLog = objDataHandler.ErrLog;
                            vResult = vErrLog;
                        }
                        else
                        {
                            File.Delete(XMLFilePath);
                            vErrFlag = true;
                            vErrLog = "UserName/Password not valid";
                            vResult = vErrLog;
                        }
                    }
                    else
                    {
                        // CheckBranchKey receives branch number, key text and account number, in
                        // that order.
                        bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccount));
                        if (!vBCh)
                        {
                            if (objDataHandler.ErrFlag == true)
                            {
                                File.Delete(XMLFilePath);
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                vResult = vErrLog;
                            }
                            else
                            {
                                File.Delete(XMLFilePath);
                                vErrFlag = true;
                                vErrLog = "Branchkey is not valid";
                                vResult = vErrLog;
                            }
                        }
                        else
                        {
                            // GetLastDownloadTS is consulted to tell a lookup failure apart from a
                            // branch with no earlier download. The formatted text equals the
                            // compared string only when the value matches the 1900 default to the
                            // second; fractions of a second are not part of the format.
                            vDate = objDataHandler.GetLastDownloadTS(vBranchId, Convert.ToInt32(vAccount));
                            if (vDate.ToString("yyyy-MM-dd HH:mm:ss") == "1900-01-01 00:00:00")
                            {
                                // The default value with ErrFlag clear means there was no earlier
                                // download, and the rows are stored exactly as in the else branch
                                // below. The default value with ErrFlag set means the lookup
                                // failed, and nothing is stored.
                                if (objDataHandler.ErrFlag == false)
                                {
                                    int EmpId = 0;
                                    int SrNo = 0;
                                    int DUID = 0;
                                    DateTime LogTS = new DateTime(1900, 01, 01, 00, 00, 00, 00);

                                    // Log children are read by position: 0 employee id, 1 DUID, 2
                                    // serial number, 3 timestamp. Reordering them in the client
                                    // file changes which value goes into which column, and a Log
                                    // with fewer than four children throws inside the loop.
                                    XmlNodes = XmlLogDoc.SelectNodes("/AttendanceLog/Log");
                                    foreach (XmlNode xn in XmlNodes)
                                    {

                                        if (xn.ChildNodes[0].InnerText == null)
                                            EmpId = 0;
                                        else
                                            EmpId = Convert.ToInt32(xn.ChildNodes[0].InnerText);

                                        if (xn.ChildNodes[1].InnerText == null)
                                            DUID = 0;
                                        else
                                            DUID = Convert.ToInt32(xn.ChildNodes[1].InnerText);
                                        if (xn.ChildNodes[2].InnerText == null)
                                            SrNo = 0;
                                        else
                                            SrNo = Convert.ToInt32(xn.ChildNodes[2].InnerText);
                                        if (xn.ChildNodes[3].InnerText == null)
                                            LogTS = new DateTime(1900, 01, 01, 00, 00, 00, 00);
                                        else
                                            LogTS = Convert.ToDateTime(xn.ChildNodes[3].InnerText);

                                        // Each row is inserted with the account number re-parsed
                                        // from its text and the branch number from the field.
                                        bool vAttendanceInserted = objDataHandler.InsertintoAttandance(Convert.ToInt32(vAccount), EmpId, DUID, SrNo, LogTS, vBranchId);
                                        // A false result without ErrFlag is passed over and the
                                        // loop moves to the next row; only a failure with ErrFlag
                                        // set ends the loop. Example: with rows A, B and C, where
                                        // B is refused without ErrFlag, the result is "Sucess"
                                        // from A and C. If B fails with ErrFlag, C is never tried
                                        // and the error text is returned.
                                        if (!vAttendanceInserted)
                                        {
                                            if (objDataHandler.ErrFlag == true)
                                            {
                                                File.Delete(filenm);
                                                vErrFlag = true;
                                                vErrLog = objDataHandler.ErrLog;
                                                vResult = vErrLog;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            // The success word is set for each inserted row, and a
                                            // later row refused without ErrFlag does not clear it.
                                            vResult = "Sucess";
                                        }
                                    }
                                }
                                else
                                {
                                    // GetLastDownloadTS failed, so its error text becomes the
                                    // result and no Log element is read.
                                    File.Delete(filenm);
                                    vErrFlag = true;
                                    vErrLog = objDataHandler.ErrLog;
                                    vResult = vErrLog;
                                }
                            }
                            else
                            {
                                // The branch has an earlier download; the same insert loop runs,
                                // and rows are not filtered by that timestamp.
                                int EmpId = 0;
                                int SrNo = 0;
                                int DUID = 0;
                                DateTime LogTS = new DateTime(1900, 01, 01, 00, 00, 00, 00);

                                XmlNodes = XmlLogDoc.SelectNodes("/AttendanceLog/Log");
                                foreach (XmlNode xn in XmlNodes)
                                {

                                    if (xn.ChildNodes[0].InnerText == null)
                                        EmpId = 0;
                                    else
                                        EmpId = Convert.ToInt32(xn.ChildNodes[0].InnerText);

                                    if (xn.ChildNodes[1].InnerText == null)
                                        DUID = 0;
                                    else
                                        DUID = Convert.ToInt32(xn.ChildNodes[1].InnerText);
                                    if (xn.ChildNodes[2].InnerText == null)
                                        SrNo = 0;
                                    else
                                        SrNo = Convert.ToInt32(xn.ChildNodes[2].InnerText);
                                    if (xn.ChildNodes[3].InnerText == null)
                                        LogTS = new DateTime(1900, 01, 01, 00, 00, 00, 00);
                                    else
                                        LogTS = Convert.ToDateTime(xn.ChildNodes[3].InnerText);

                                    // Same insert call as in the first branch.
                                    bool vAttendanceInserted = objDataHandler.InsertintoAttandance(Convert.ToInt32(vAccount), EmpId, DUID, SrNo, LogTS, vBranchId);
                                    if (!vAttendanceInserted)
                                    {
                                        if (objDataHandler.ErrFlag == true)
                                        {
                                            File.Delete(filenm);
                                            vErrFlag = true;
                                            vErrLog = objDataHandler.ErrLog;
                                            vResult = vErrLog;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        vResult = "Sucess";
                                    }

                                }
                            }

                        }
                    }
                }
                // Common exit for every non-throwing path through the nested checks: the plaintext
                // file is deleted and vResult is returned.
                File.Delete(XMLFilePath);
                return vResult;
            }
            catch (Exception e)
            {
                // Any conversion, parsing or database exception ends here, and its message is
                // returned.
                File.Delete(XMLFilePath);
                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = e.Message;
                return vErrLog;
            }
        }

        /// <summary>
        /// Stores templates from a DownloadTemplateMaster file after the account, credential and
        /// branch-key checks. Instead of UploadFile and the shared encryptor, it hands the bytes to
        /// clsProcessOnByte.ConvertByteToFile, so vKey and vIV are not changed. Templates for which
        /// CheckDownloadTemplate answers true are skipped; the rest are inserted.
        /// </summary>
        [WebMethod]
        public string TMDownloadingTemplate(byte[] f)
        {
            string OrgName = "";
            string XMLFilePath = string.Empty;
            string vResult = string.Empty;
            string filenm = string.Empty;
            string encfile = string.Empty;
            clsProcessOnByte objByte;
            try
            {
                // A fresh byte processor per call, so its ErrFlag and ErrLog describe only this
                // conversion.
                objByte = new clsProcessOnByte();
                // Both temporary names are built before conversion, because ConvertByteToFile
                // receives the encrypted name, its full path and the output path together.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";

                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                // On success the plaintext XML exists at XMLFilePath and is loaded below. On
                // failure both paths are deleted here before vErrLog is returned.
                bool vConvert = objByte.ConvertByteToFile(encfile, OrgName, XMLFilePath, f);
                if (!vConvert)
                {
                    if (objByte.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objByte.ErrLog;
                    }
                    File.Delete(XMLFilePath);
                    return vErrLog;
                }

                // The encrypted copy written during conversion is removed, leaving only the XML.
                File.Delete(OrgName);
                string vAccount = "";
                string vUserNm = "";
                string vPWd = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // Header elements sit under the DownloadTemplateMaster root. The last match for
                // each name wins, and a missing AccountNo makes the later Convert.ToInt32 throw.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/DownloadTemplateMaster/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccount = "";
                    else
                    {
                        vAccount = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccount);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/DownloadTemplateMaster/UserName");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vUserNm = "";
                    else
                        vUserNm = xn.InnerText;
                }
                XmlNodes = XmlLogDoc.SelectNodes("/DownloadTemplateMaster/Password");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vPWd = "";
                    else
                        vPWd = xn.InnerText;

                }
                XmlNodes = XmlLogDoc.SelectNodes("/DownloadTemplateMaster/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;
                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/DownloadTemplateMaster/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;

                }
                // The same three-step gate as the attendance methods (account, credentials, branch
                // key), with results flowing into vResult instead of returning early.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccount));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        vResult = vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        vResult = vErrLog;
                    }
                }
                else
                {
                    bool vChkUN_PWD = objDataHandler.CheckUserNamePassword(Convert.ToInt32(vAccount), vUserNm, vPWd);
                    if (!vChkUN_PWD)
                    {
                        if (objDataHandler.ErrFlag == true)
                        {
                            File.Delete(XMLFilePath);
                            vErrFlag = true;
                            vErrLog = objDataHandler.ErrLog;
                            vResult = vErrLog;
                        }
                        else
                        {
                            File.Delete(XMLFilePath);
                            vErrFlag = true;
                            vErrLog = "UserName/Password not valid";
                            vResult = vErrLog;
                        }
                    }
                    else
                    {
                        bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccount));
                        if (!vBCh)
                        {
                            if (objDataHandler.ErrFlag == true)
                            {
                                File.Delete(XMLFilePath);
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                vResult = vErrLog;
                            }
                            else
                            {
                                File.Delete(XMLFilePath);
                                vErrFlag = true;
                                vErrLog = "Branchkey is not valid";
                                vResult = vErrLog;
                            }
                        }
                        else
                        {
                            int TemplateId = 0;
                            string TemplateName = "";
                            string Template = "";
                            string password = "";

                            // DownloadTemplate children by position: 0 template id, 1 name, 2
                            // template text, 3 password. Only the id is converted to a number.
                            XmlNodes = XmlLogDoc.SelectNodes("/DownloadTemplateMaster/DownloadTemplate");
                            foreach (XmlNode xn in XmlNodes)
                            {

                                if (xn.ChildNodes[0].InnerText == null)
                                    TemplateId = 0;
                                else
                                    TemplateId = Convert.ToInt32(xn.ChildNodes[0].InnerText);

                                if (xn.ChildNodes[1].InnerText == null)
                                    TemplateName = "";
                                else
                                    TemplateName = xn.ChildNodes[1].InnerText;
                                if (xn.ChildNodes[2].InnerText == null)
                                    Template = "";
                                else
                                    Template = xn.ChildNodes[2].InnerText;
                                if (xn.ChildNodes[3].InnerText == null)
                                    password = "";
                                else
                                    password = xn.ChildNodes[3].InnerText;

                                // CheckDownloadTemplate is given every field plus branch and
                                // account. A true answer means the template is already known, and
                                // nothing else happens for that element.
                                bool vIn = objDataHandler.CheckDownloadTemplate(TemplateId, TemplateName, Template, password, vBranchId, vAccountId);
                                if (!vIn)
                                {
                                    // Not found and no error: the template is new and is inserted.
                                    // Example: of three templates, if only the second is new,
                                    // there is one insert and the result is "Sucess". If all three
                                    // are known, vResult stays the empty string.
                                    if (objDataHandler.ErrFlag == false)
                                    {
                                        // An insert failure with ErrFlag ends the loop with the
                                        // error. A false result without ErrFlag leaves vResult as
                                        // it was and moves on.
                                        bool vTemplateInserted = objDataHandler.InsertDownloadTemplate(TemplateId, TemplateName, Template, password, vBranchId, vAccountId);
                                        if (!vTemplateInserted)
                                        {
                                            if (objDataHandler.ErrFlag == true)
                                            {
                                                File.Delete(XMLFilePath);
                                                vErrFlag = true;
                                                vErrLog = objDataHandler.ErrLog;
                                                vResult = vErrLog;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            vResult = "Sucess";
                                        }
                                    }
                                    else
                                    {
                                        // The existence check itself failed; the loop stops and
                                        // the handler's message becomes the result.
                                        File.Delete(XMLFilePath);
                                        vErrFlag = true;
                                        vErrLog = objDataHandler.ErrLog;
                                        vResult = vErrLog;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                // Common exit, after the loop or after a failed gate check.
                File.Delete(XMLFilePath);
                return vResult;
            }
            catch (Exception e)
            {
                // The exception path removes both temporary paths and returns the message.
                File.Delete(OrgName);
                File.Delete(XMLFilePath);
                vErrFlag = true;
                vErrLog = e.Message;
                return vErrLog;
            }
        }

        /// <summary>
        /// Returns the branches of an account as an encrypted byte array. It first runs
        /// CheckAccountIdUserNamePassword on the same upload, which sets vAccountId, vKey and vIV.
        /// It then builds an XML file from GetBranch, encrypts it with that key and IV, reads it
        /// into memory and deletes it. Any failure returns null, with the reason left only in
        /// vErrLog.
        /// </summary>
        [WebMethod]
        public byte[] GetBranchOfCompany(byte[] f)
        {
            string FilePath = string.Empty;
            string DataXMLFile = string.Empty;
            string EncryptedFileName = "";
            try
            {
                // Calling the web method as a plain method reuses its whole
                // decrypt-and-authenticate path. Anything other than the exact "Sucess" token is
                // treated as failure.
                string vChkAccUnPwd = this.CheckAccountIdUserNamePassword(f);
                if (vChkAccUnPwd != "Sucess")
                {
                    if (this.vErrFlag == true)
                        this.vErrFlag = true;

                    // Clients see null for every failure; the message stays in this instance's
                    // vErrLog.
                    return null;
                }
                // GetBranch is queried with the account number that the check stored.
                DataTable dt = objDataHandler.GetBranch(vAccountId);
                // A null table means there is nothing to send. If ErrFlag is set, the handler's
                // message is copied into vErrLog; otherwise null is returned without any error
                // text.
                if (dt == null)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        this.vErrFlag = true;
                        this.vErrLog = objDataHandler.ErrLog;
                    }
                    return null;
                }
                else
                {
                    // GenerateLogXMLFile writes the table to an XML file and returns its path,
                    // which is encrypted and later deleted here.
                    DataXMLFile = objDataHandler.GenerateLogXMLFile(dt);
                    // The encrypted reply gets its own unique name in the same folder.
                    EncryptedFileName = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                    FilePath = HostingEnvironment.MapPath("~/XMLFile/") + EncryptedFileName;

                    // The key and IV captured during decryption are put back into the encryptor,
                    // so the reply uses the ones that came from this request.
                    objEncryptor.sKey = vKey;
                    objEncryptor.sIV = vIV;
                    // EncryptAESFile reads the plaintext XML and writes the encrypted result to
                    // FilePath.
                    bool vIsDataFileEncryptedOk = objEncryptor.EncryptAESFile(DataXMLFile, FilePath);
                    if (!vIsDataFileEncryptedOk)
                    {
                        if (objEncryptor.ErrFlag == true)
                        {
                            File.Delete(DataXMLFile);
                            this.vErrFlag = true;
                            this.vErrLog = objEncryptor.ErrLog;
                        }
                        return null;
                    }
                    // The plaintext is removed as soon as the encrypted copy exists.
                    File.Delete(DataXMLFile);

                    FileStream objfilestream = null;
                    byte[] bFile = null;
                    // The buffer is sized from the file length. Convert.ToInt32 on that length
                    // throws OverflowException for a file above 2,147,483,647 bytes, which the
                    // catch handles.
                    objfilestream = File.Open(FilePath, FileMode.Open, FileAccess.Read);
                    bFile = new Byte[objfilestream.Length];
                    objfilestream.Read(bFile, 0, Convert.ToInt32(objfilestream.Length));
                    objfilestream.Close();
                    // The encrypted file is deleted once read, so the reply exists only in the
                    // returned array.
                    File.Delete(FilePath);
                    return bFile;


                }
            }
            catch (Exception e)
            {
                // Exists checks guard both deletes, because either path may be empty or already
                // removed when the exception occurs.
                if (File.Exists(DataXMLFile)) File.Delete(DataXMLFile);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                this.vErrFlag = true;
                this.vErrLog = e.Message;
                return null;
            }

        }

        /// <summary>
        /// Shaped like GetBranchOfCompany but filled from GetAllBranch and serialised by
        /// GenerateAllBranchXMLFile. The same account check, key and IV handling, and
        /// null-on-failure contract apply.
        /// </summary>
        [WebMethod]
        public byte[] GetAllBranchOfCompany(byte[] f)
        {
            string FilePath = string.Empty;
            string DataXMLFile = string.Empty;
            string EncryptedFileName = "";
            try
            {
                // Authentication and key capture come from CheckAccountIdUserNamePassword, whose
                // success token must match exactly.
                string vChkAccUnPwd = this.CheckAccountIdUserNamePassword(f);
                if (vChkAccUnPwd != "Sucess")
                {
                    if (this.vErrFlag == true)
                        this.vErrFlag = true;

                    return null;
                }
                // Fetches the whole branch list for the account authenticated just above.
                DataTable dt = objDataHandler.GetAllBranch(vAccountId);
                // A null table without ErrFlag returns null with no message, the same as the
                // no-data case of the other byte-array methods.
                if (dt == null)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        this.vErrFlag = true;
                        this.vErrLog = objDataHandler.ErrLog;
                    }
                    return null;
                }
                else
                {
                    // The XML writer here is the one for the all-branch table layout.
                    DataXMLFile = objDataHandler.GenerateAllBranchXMLFile(dt);
                    EncryptedFileName = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                    FilePath = HostingEnvironment.MapPath("~/XMLFile/") + EncryptedFileName;

                    // Restores the request's key and IV just before encrypting, because the
                    // encryptor is a shared field whose sKey and sIV are also written by
                    // DecryptFile.
                    objEncryptor.sKey = vKey;
                    objEncryptor.sIV = vIV;
                    bool vIsDataFileEncryptedOk = objEncryptor.EncryptAESFile(DataXMLFile, FilePath);
                    if (!vIsDataFileEncryptedOk)
                    {
                        if (objEncryptor.ErrFlag == true)
                        {
                            File.Delete(DataXMLFile);
                            this.vErrFlag = true;
                            this.vErrLog = objEncryptor.ErrLog;
                        }
                        return null;
                    }
                    // The plaintext XML is deleted before the reply is read.
                    File.Delete(DataXMLFile);

                    FileStream objfilestream = null;
                    byte[] bFile = null;
                    // Reads the entire encrypted file in one Read call into a buffer of its exact
                    // length.
                    objfilestream = File.Open(FilePath, FileMode.Open, FileAccess.Read);
                    bFile = new Byte[objfilestream.Length];
                    objfilestream.Read(bFile, 0, Convert.ToInt32(objfilestream.Length));
                    objfilestream.Close();
                    // Deleting after the read leaves nothing from this call in the XMLFile folder
                    // on the success path.
                    File.Delete(FilePath);
                    return bFile;


                }
            }
            catch (Exception e)
            {
                // The catch deletes only files that exist, then returns null.
                if (File.Exists(DataXMLFile)) File.Delete(DataXMLFile);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                this.vErrFlag = true;
                this.vErrLog = e.Message;
                return null;
            }

        }

        /// <summary>
        /// Returns the employees of one branch as an encrypted byte array. CheckBranchAccount
        /// authenticates account, credentials and branch key from a BranchAccountMaster upload and
        /// sets vAccountId, vBranchId, vKey and vIV. The employee table is then written by
        /// GenerateEmpXMLFile, encrypted with that key and IV, and returned. Failures return null;
        /// database errors and exceptions are also logged with the account number.
        /// </summary>
        [WebMethod]
        public byte[] GetBranchEmployee(byte[] f)
        {
            string FilePath = "";
            string DataXMLFile = string.Empty;
            string EncryptedFileName = string.Empty;
            try
            {
                // The private helper checks the branch key as well as the user, so this method
                // needs all five header elements.
                string vChkBA = CheckBranchAccount(f);
                if (vChkBA != "Sucess")
                {
                    if (this.vErrFlag == true)
                        this.vErrFlag = true;

                    return null;
                }

                // GetBranchEmployee takes branch then account, both from the fields the helper
                // filled.
                DataTable dt = objDataHandler.GetBranchEmployee(vBranchId, vAccountId);
                if (dt == null)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        this.vErrFlag = true;
                        this.vErrLog = objDataHandler.ErrLog;
                        // Database failures are logged here as well as kept in vErrLog, prefixed
                        // with the method and call names.
                        ObjError.GetErrorMessage("GetBranchEmployee --> GetBranchEmployee: " + vErrLog, Convert.ToString(vAccountId));
                    }
                    return null;
                }
                else
                {
                    // The employee XML writer returns the path of the plaintext file.
                    DataXMLFile = objDataHandler.GenerateEmpXMLFile(dt);
                    EncryptedFileName = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                    FilePath = HostingEnvironment.MapPath("~/XMLFile/") + EncryptedFileName;

                    // Same key and IV restoration as the other byte-array methods, immediately
                    // before encryption.
                    objEncryptor.sKey = vKey;
                    objEncryptor.sIV = vIV;
                    bool vIsDataFileEncryptedOk = objEncryptor.EncryptAESFile(DataXMLFile, FilePath);
                    if (!vIsDataFileEncryptedOk)
                    {
                        if (objEncryptor.ErrFlag == true)
                        {
                            File.Delete(DataXMLFile);
                            this.vErrFlag = true;
                            this.vErrLog = objEncryptor.ErrLog;
                        }
                        return null;
                    }
                    // The plaintext is deleted once it has been encrypted.
                    File.Delete(DataXMLFile);

                    FileStream objfilestream = null;
                    byte[] bFile = null;
                    // Reads the whole file into a buffer sized to its length.
                    objfilestream = File.Open(FilePath, FileMode.Open, FileAccess.Read);
                    bFile = new Byte[objfilestream.Length];
                    objfilestream.Read(bFile, 0, Convert.ToInt32(objfilestream.Length));
                    objfilestream.Close();
                    File.Delete(FilePath);
                    return bFile;
                }
            }
            catch (Exception e)
            {
                // The exception is logged first, then the temporary files are removed if they
                // exist.
                ObjError.GetErrorMessage("GetBranchEmployee : " + e.Message, Convert.ToString(vAccountId));
                if (File.Exists(DataXMLFile)) File.Delete(DataXMLFile);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                this.vErrFlag = true;
                this.vErrLog = e.Message;
                return null;
            }

        }

        /// <summary>
        /// Returns the templates stored for a branch as an encrypted byte array. It uses
        /// CheckBranchAccount for authentication and GetBranchTemlate for the data. The XML comes
        /// from GenerateEmpTemplateXMLFile and is encrypted with the key and IV captured from the
        /// request.
        /// </summary>
        [WebMethod]
        public byte[] GetDownloadTemplate(byte[] f)
        {
            string FilePath = "";
            string DataXMLFile = string.Empty;
            string EncryptedFileName = string.Empty;
            try
            {
                // Sets vBranchId and vAccountId, which select the templates below.
                string vChkBA = CheckBranchAccount(f);
                if (vChkBA != "Sucess")
                {
                    if (this.vErrFlag == true)
                        this.vErrFlag = true;

                    return null;
                }

                // Templates are fetched by branch, then account.
                DataTable dt = objDataHandler.GetBranchTemlate(vBranchId, vAccountId);
                if (dt == null)
                {
                    // Only database errors fill vErrLog; an empty result without ErrFlag yields
                    // null with no message.
                    if (objDataHandler.ErrFlag == true)
                    {
                        this.vErrFlag = true;
                        this.vErrLog = objDataHandler.ErrLog;
                    }
                    return null;
                }
                else
                {
                    // The template table is written to a plaintext XML file, whose path is
                    // returned.
                    DataXMLFile = objDataHandler.GenerateEmpTemplateXMLFile(dt);
                    EncryptedFileName = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                    FilePath = HostingEnvironment.MapPath("~/XMLFile/") + EncryptedFileName;

                    // The key and IV from CheckBranchAccount's decryption go back into the
                    // encryptor.
                    objEncryptor.sKey = vKey;
                    objEncryptor.sIV = vIV;
                    bool vIsDataFileEncryptedOk = objEncryptor.EncryptAESFile(DataXMLFile, FilePath);
                    if (!vIsDataFileEncryptedOk)
                    {
                        if (objEncryptor.ErrFlag == true)
                        {
                            File.Delete(DataXMLFile);
                            this.vErrFlag = true;
                            this.vErrLog = objEncryptor.ErrLog;
                        }
                        return null;
                    }
                    // The plaintext file is removed.
                    File.Delete(DataXMLFile);

                    FileStream objfilestream = null;
                    byte[] bFile = null;
                    // Reads the encrypted reply in full before deleting it.
                    objfilestream = File.Open(FilePath, FileMode.Open, FileAccess.Read);
                    bFile = new Byte[objfilestream.Length];
                    objfilestream.Read(bFile, 0, Convert.ToInt32(objfilestream.Length));
                    objfilestream.Close();
                    File.Delete(FilePath);
                    return bFile;
                }
            }
            catch (Exception e)
            {
                // On an exception, leftovers are deleted, the message is recorded, and null is
                // returned.
                if (File.Exists(DataXMLFile)) File.Delete(DataXMLFile);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                this.vErrFlag = true;
                this.vErrLog = e.Message;
                return null;
            }

        }

        /// <summary>
        /// Inserts or updates device records from a DeviceMaster file after the account, credential
        /// and branch-key checks. Each Devices element gives device id, duplicate id, model, serial
        /// number and device type by position, and CheckDevice decides between InsertDev and
        /// UpdateDev. The first failing store returns its error at once. Otherwise the result is
        /// "Sucess", or an empty string when there are no Devices elements.
        /// </summary>
        [WebMethod]
        public string StoreDeviceData(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            string vResult = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;

            try
            {
                // Unique encrypted file name for this call.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    return vErrLog;
                }

                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                // Decryption writes the plaintext XML that the rest of the method parses.
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                // Key and IV are read back from the encryptor, as in the check helpers.
                vKey = objEncryptor.sKey;
                vIV = objEncryptor.sIV;
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    // On a failed decryption the output path is deleted too, whatever ErrFlag
                    // says.
                    File.Delete(XMLFilePath);
                    return vErrLog;
                }

                File.Delete(OrgName);

                string vAccId = "";
                string vUserNm = "";
                string vPWd = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // DeviceMaster header values. The last match wins, and a missing AccountNo
                // surfaces as a FormatException at the account check.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/DeviceMaster/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccId = "";
                    else
                    {
                        vAccId = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccId);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/DeviceMaster/UserName");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vUserNm = "";
                    else
                        vUserNm = xn.InnerText;
                }
                XmlNodes = XmlLogDoc.SelectNodes("/DeviceMaster/Password");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vPWd = "";
                    else
                        vPWd = xn.InnerText;

                }
                XmlNodes = XmlLogDoc.SelectNodes("/DeviceMaster/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;
                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/DeviceMaster/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;

                }

                // Checks stop at the first failure and return directly, deleting the plaintext
                // first.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccId));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        return vErrLog;
                    }
                }
                bool vChkUN_PWD = objDataHandler.CheckUserNamePassword(Convert.ToInt32(vAccId), vUserNm, vPWd);
                if (!vChkUN_PWD)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "UserName/Password not valid";
                        return vErrLog;
                    }
                }

                // Branch key check; success leads to the device loop in the else branch.
                bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccId));
                if (!vBCh)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Branchkey is not valid";
                        return vErrLog;
                    }
                }
                else
                {
                    int DeviceId = 0;
                    string DuplicateId = "";
                    string Model = "";
                    string SrNo = "";
                    int DeviceTypeId = 0;

                    // Devices children by position: 0 device id, 1 duplicate id, 2 model, 3 serial
                    // number, 4 device type id.
                    XmlNodes = XmlLogDoc.SelectNodes("/DeviceMaster/Devices");
                    foreach (XmlNode xn in XmlNodes)
                    {
                        if (xn.ChildNodes[0].InnerText == null)
                            DeviceId = 0;
                        else
                            DeviceId = Convert.ToInt16(xn.ChildNodes[0].InnerText);

                        if (xn.ChildNodes[1].InnerText == null)
                            DuplicateId = "";
                        else
                            DuplicateId = xn.ChildNodes[1].InnerText;
                        if (xn.ChildNodes[2].InnerText == null)
                            Model = "";
                        else
                            Model = xn.ChildNodes[2].InnerText;
                        if (xn.ChildNodes[3].InnerText == null)
                            SrNo = "";
                        else
                            SrNo = xn.ChildNodes[3].InnerText;
                        if (xn.ChildNodes[4].InnerText == null)
                            DeviceTypeId = 0;
                        else
                            DeviceTypeId = Convert.ToInt32(xn.ChildNodes[4].InnerText);

                        // CheckDevice looks the device up by id within the branch and account. A
                        // false result without ErrFlag means the device is new.
                        bool CheckDevice = objDataHandler.CheckDevice(DeviceId, vBranchId, vAccountId);
                        if (!CheckDevice)
                        {
                            if (objDataHandler.ErrFlag == true)
                            {
                                File.Delete(XMLFilePath);
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                return vErrLog;
                            }
                            else
                            {
                                // A new device is inserted with all five values plus branch and
                                // account.
                                bool vDeviceSaved = objDataHandler.InsertDev(DeviceId, DuplicateId, Model, SrNo, DeviceTypeId, vBranchId, vAccountId);
                                if (!vDeviceSaved)
                                {
                                    if (objDataHandler.ErrFlag == true)
                                    {
                                        File.Delete(XMLFilePath);
                                        vErrFlag = true;
                                        vErrLog = objDataHandler.ErrLog;
                                    }
                                    // Any insert failure returns immediately. vErrLog carries the
                                    // handler's message only when ErrFlag was set; otherwise it
                                    // holds whatever it had before.
                                    File.Delete(XMLFilePath);
                                    return vErrLog;
                                }
                                else
                                    vResult = "Sucess";
                            }
                        }
                        else
                        {
                            // For an existing device, the stored record is updated with the values
                            // from this element.
                            bool vDeviceSaved = objDataHandler.UpdateDev(DeviceId, DuplicateId, Model, SrNo, DeviceTypeId, vBranchId, vAccountId);
                            if (!vDeviceSaved)
                            {
                                if (objDataHandler.ErrFlag == true)
                                {
                                    File.Delete(XMLFilePath);
                                    vErrFlag = true;
                                    vErrLog = objDataHandler.ErrLog;
                                }
                                File.Delete(XMLFilePath);
                                return vErrLog;
                            }
                            else
                                vResult = "Sucess";
                        }
                    }

                }
                // Reached after the loop when every element was stored.
                File.Delete(XMLFilePath);
                return vResult;
            }
            catch (Exception e)
            {
                // On an exception, both temporary paths are removed and the message is returned.
                File.Delete(XMLFilePath);
                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = e.Message;
                return vErrLog;
            }
        }

        /// <summary>
        /// Updates employee DUID values from an EmployeeMaster file after the three checks. Each
        /// Employees element provides an employee id and a DUID, and UpdateEmpDUID is called with
        /// the account but not the branch. The first failed update returns; otherwise the result is
        /// "Sucess", or an empty string when there are no Employees elements.
        /// </summary>
        [WebMethod]
        public string UpdateEmpDUID(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            string vResult = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;
            try
            {
                // Unique temporary name for the upload.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    return vErrLog;
                }

                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                // The plaintext EmployeeMaster XML is written here.
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                vKey = objEncryptor.sKey;
                vIV = objEncryptor.sIV;
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    File.Delete(XMLFilePath);
                    return vErrLog;
                }

                File.Delete(OrgName);

                string vAccount = "";
                string vUserNm = "";
                string vPWd = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // Header values under the EmployeeMaster root, parsed with the same last-match
                // rule.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/EmployeeMaster/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccount = "";
                    else
                    {
                        vAccount = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccount);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/EmployeeMaster/UserName");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vUserNm = "";
                    else
                        vUserNm = xn.InnerText;
                }
                XmlNodes = XmlLogDoc.SelectNodes("/EmployeeMaster/Password");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vPWd = "";
                    else
                        vPWd = xn.InnerText;

                }
                XmlNodes = XmlLogDoc.SelectNodes("/EmployeeMaster/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;
                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/EmployeeMaster/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;

                }

                // Account check; failures delete the plaintext and return at once.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccount));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        return vErrLog;
                    }
                }
                else
                {
                    bool vChkUN_PWD = objDataHandler.CheckUserNamePassword(Convert.ToInt32(vAccount), vUserNm, vPWd);
                    if (!vChkUN_PWD)
                    {
                        if (objDataHandler.ErrFlag == true)
                        {
                            File.Delete(XMLFilePath);
                            vErrFlag = true;
                            vErrLog = objDataHandler.ErrLog;
                            return vErrLog;
                        }
                        else
                        {
                            File.Delete(XMLFilePath);
                            vErrFlag = true;
                            vErrLog = "UserName/Password not valid";
                            return vErrLog;
                        }
                    }
                    else
                    {

                        // The branch key is required even though the update below is keyed by
                        // account and employee only.
                        bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccount));
                        if (!vBCh)
                        {
                            if (objDataHandler.ErrFlag == true)
                            {
                                File.Delete(XMLFilePath);
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                return vErrLog;
                            }
                            else
                            {
                                File.Delete(XMLFilePath);
                                vErrFlag = true;
                                vErrLog = "Branchkey is not valid";
                                return vErrLog;
                            }
                        }
                        else
                        {
                            int vEmpId = 0;
                            int vDUID = 0;

                            // Employees children: 0 employee id, 1 DUID. Both must be whole
                            // numbers within Int32 range, or the conversion throws.
                            XmlNodes = XmlLogDoc.SelectNodes("/EmployeeMaster/Employees");
                            foreach (XmlNode xn in XmlNodes)
                            {
                                if (xn.ChildNodes[0].InnerText == null)
                                    vEmpId = 0;
                                else
                                    vEmpId = Convert.ToInt32(xn.ChildNodes[0].InnerText);

                                if (xn.ChildNodes[1].InnerText == null)
                                    vDUID = 0;
                                else
                                    vDUID = Convert.ToInt32(xn.ChildNodes[1].InnerText);

                                // Updates one employee's DUID within the account.
                                bool vDUIDUpdated = objDataHandler.UpdateEmpDUID(vEmpId, vDUID, vAccountId);
                                if (!vDUIDUpdated)
                                {
                                    if (objDataHandler.ErrFlag == true)
                                    {
                                        File.Delete(XMLFilePath);
                                        vErrFlag = true;
                                        vErrLog = objDataHandler.ErrLog;
                                    }
                                    // On failure vErrLog is returned; without ErrFlag, that is the
                                    // field's earlier value.
                                    File.Delete(XMLFilePath);
                                    return vErrLog;
                                }
                                else
                                    vResult = "Sucess";

                            }
                        }
                    }
                }
                // Every update succeeded, or there were none.
                File.Delete(XMLFilePath);
                return vResult;
            }
            catch (Exception e)
            {
                File.Delete(XMLFilePath);
                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = e.Message;
                return vErrLog;
            }
        }

        /// <summary>
        /// Stores attendance rows like GetAttandance, but authenticates with the account number and
        /// branch key only; UserName and Password are neither read nor checked. The row positions,
        /// the insert call and the result rules are the same as in GetAttandance.
        /// </summary>
        [WebMethod]
        public string GetAttandanceForWin(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;
            string vResult = "";
            DateTime vDate = new DateTime(1900, 01, 01, 00, 00, 00, 00);
            try
            {
                // Unique encrypted name per call.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    return vErrLog;
                }

                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }

                File.Delete(OrgName);
                // There are no credential variables here: besides the Log elements, the
                // AttendanceLog file needs only AccountNo, BranchId and BranchKey.
                string vAccount = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/AttendanceLog/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccount = "";
                    else
                    {
                        vAccount = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccount);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/AttendanceLog/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;
                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/AttendanceLog/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;

                }
                // Account check, followed directly by the branch key check.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccount));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        vResult = vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        vResult = vErrLog;
                    }
                }
                else
                {
                    // The branch key is the only proof of identity this method asks for after the
                    // account number.
                    bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccount));
                    if (!vBCh)
                    {
                        if (objDataHandler.ErrFlag == true)
                        {
                            File.Delete(XMLFilePath);
                            vErrFlag = true;
                            vErrLog = objDataHandler.ErrLog;
                            vResult = vErrLog;
                        }
                        else
                        {
                            File.Delete(XMLFilePath);
                            vErrFlag = true;
                            vErrLog = "Branchkey is not valid";
                            vResult = vErrLog;
                        }
                    }
                    else
                    {
                        // Same last-download lookup and 1900-default test as in GetAttandance.
                        vDate = objDataHandler.GetLastDownloadTS(vBranchId, Convert.ToInt32(vAccount));
                        if (vDate.ToString("yyyy-MM-dd HH:mm:ss") == "1900-01-01 00:00:00")
                        {
                            // With ErrFlag clear there was no earlier download and rows are
                            // inserted; with ErrFlag set the lookup failed and no rows are stored.
                            if (objDataHandler.ErrFlag == false)
                            {
                                int EmpId = 0;
                                int SrNo = 0;
                                int DUID = 0;
                                DateTime LogTS = new DateTime(1900, 01, 01, 00, 00, 00, 00);

                                // Log children: 0 employee id, 1 DUID, 2 serial number, 3
                                // timestamp in a form that Convert.ToDateTime accepts under the
                                // server culture.
                                XmlNodes = XmlLogDoc.SelectNodes("/AttendanceLog/Log");
                                foreach (XmlNode xn in XmlNodes)
                                {

                                    if (xn.ChildNodes[0].InnerText == null)
                                        EmpId = 0;
                                    else
                                        EmpId = Convert.ToInt32(xn.ChildNodes[0].InnerText);

                                    if (xn.ChildNodes[1].InnerText == null)
                                        DUID = 0;
                                    else
                                        DUID = Convert.ToInt32(xn.ChildNodes[1].InnerText);
                                    if (xn.ChildNodes[2].InnerText == null)
                                        SrNo = 0;
                                    else
                                        SrNo = Convert.ToInt32(xn.ChildNodes[2].InnerText);
                                    if (xn.ChildNodes[3].InnerText == null)
                                        LogTS = new DateTime(1900, 01, 01, 00, 00, 00, 00);
                                    else
                                        LogTS = Convert.ToDateTime(xn.ChildNodes[3].InnerText);

                                    // Insert call identical to the one in GetAttandance.
                                    bool vAttendanceInserted = objDataHandler.InsertintoAttandance(Convert.ToInt32(vAccount), EmpId, DUID, SrNo, LogTS, vBranchId);
                                    // Only failures with ErrFlag stop the loop; plain refusals are
                                    // skipped.
                                    if (!vAttendanceInserted)
                                    {
                                        if (objDataHandler.ErrFlag == true)
                                        {
                                            File.Delete(filenm);
                                            vErrFlag = true;
                                            vErrLog = objDataHandler.ErrLog;
                                            vResult = vErrLog;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        vResult = "Sucess";
                                    }
                                }
                            }
                            else
                            {
                                File.Delete(filenm);
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                vResult = vErrLog;
                            }
                        }
                        else
                        {
                            // An earlier download exists; rows are stored by the same loop.
                            int EmpId = 0;
                            int SrNo = 0;
                            int DUID = 0;
                            DateTime LogTS = new DateTime(1900, 01, 01, 00, 00, 00, 00);

                            XmlNodes = XmlLogDoc.SelectNodes("/AttendanceLog/Log");
                            foreach (XmlNode xn in XmlNodes)
                            {

                                if (xn.ChildNodes[0].InnerText == null)
                                    EmpId = 0;
                                else
                                    EmpId = Convert.ToInt32(xn.ChildNodes[0].InnerText);

                                if (xn.ChildNodes[1].InnerText == null)
                                    DUID = 0;
                                else
                                    DUID = Convert.ToInt32(xn.ChildNodes[1].InnerText);
                                if (xn.ChildNodes[2].InnerText == null)
                                    SrNo = 0;
                                else
                                    SrNo = Convert.ToInt32(xn.ChildNodes[2].InnerText);
                                if (xn.ChildNodes[3].InnerText == null)
                                    LogTS = new DateTime(1900, 01, 01, 00, 00, 00, 00);
                                else
                                    LogTS = Convert.ToDateTime(xn.ChildNodes[3].InnerText);

                                bool vAttendanceInserted = objDataHandler.InsertintoAttandance(Convert.ToInt32(vAccount), EmpId, DUID, SrNo, LogTS, vBranchId);
                                if (!vAttendanceInserted)
                                {
                                    if (objDataHandler.ErrFlag == true)
                                    {
                                        File.Delete(filenm);
                                        vErrFlag = true;
                                        vErrLog = objDataHandler.ErrLog;
                                        vResult = vErrLog;
                                        break;
                                    }
                                }
                                else
                                {
                                    vResult = "Sucess";
                                }

                            }
                        }

                    }
                }
                // Common exit, returning vResult.
                File.Delete(XMLFilePath);
                return vResult;
            }
            catch (Exception e)
            {
                File.Delete(XMLFilePath);
                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = e.Message;
                return vErrLog;
            }
        }

        /// <summary>
        /// Returns the last download time of a branch as yyyy-MM-dd HH:mm:ss text. It authenticates
        /// through CheckBranchAccount, logs the connection through GetConnectMsg and asks
        /// GetBranchLastDownloadTs. The 1900 default text is a normal answer when no error
        /// occurred. A lookup error returns null, and a failed check or an exception returns the
        /// error message.
        /// </summary>
        [WebMethod]
        public string GetLastDownloadTimeStamp(byte[] f)
        {
            try
            {
                // Parses BranchAccountMaster and sets vBranchId and vAccountId for the lookup.
                string vChkBA = CheckBranchAccount(f);
                if (vChkBA != "Sucess")
                {
                    if (this.vErrFlag == true)
                        this.vErrFlag = true;

                    // A failed check returns its message, unlike the byte-array methods, which
                    // return null.
                    return vErrLog;
                }

                // The connection log line is the current server time, " , " and the branch number;
                // for branch 7 it ends in " , 7".
                ObjError.GetConnectMsg(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " , " + vBranchId, Convert.ToString(vAccountId));
                DateTime vDate = objDataHandler.GetBranchLastDownloadTs(vBranchId, vAccountId);
                // The default value means either no earlier download or a failed lookup; ErrFlag
                // separates the two.
                if (vDate.ToString("yyyy-MM-dd HH:mm:ss") == "1900-01-01 00:00:00")
                {
                    if (objDataHandler.ErrFlag == false)
                    {
                        // When the branch has no history, the client receives the default
                        // timestamp text itself.
                        return vDate.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        this.vErrFlag = true;
                        this.vErrLog = objDataHandler.ErrLog;
                        // On a lookup error, null is returned and the reason stays in vErrLog.
                        return null;
                    }
                }
                else
                {
                    // Normal case: the stored time, formatted to the second.
                    return vDate.ToString("yyyy-MM-dd HH:mm:ss");
                }
            }
            catch (Exception e)
            {
                // Any exception from the helper or the lookup returns its message.
                vErrFlag = true;
                vErrLog = e.Message;
                return vErrLog;
            }
        }

        /// <summary>
        /// Gives the same answer as GetLastDownloadTimeStamp but parses inline. It requires only
        /// AccountNo, BranchId and BranchKey, checks the account and branch key, and deletes the
        /// plaintext before each return after parsing. On lookup errors it returns error text
        /// rather than null.
        /// </summary>
        [WebMethod]
        public string GetLastDownloadTimeStampForWin(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;
            try
            {
                // Unique encrypted name.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    return vErrLog;
                }

                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                // Key and IV are copied after decryption, as in the helpers.
                vKey = objEncryptor.sKey;
                vIV = objEncryptor.sIV;
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }

                File.Delete(OrgName);
                string vAccount = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // BranchAccountMaster header without UserName or Password.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccount = "";
                    else
                    {
                        vAccount = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccount);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;
                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;

                }
                // Account check; failures return error text directly.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccount));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        return vErrLog;
                    }
                }

                // The branch key check gates the timestamp lookup.
                bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccount));
                if (!vBCh)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Branchkey is not valid";
                        return vErrLog;
                    }
                }
                else
                {
                    // Logs the connection with the time and branch before the lookup.
                    ObjError.GetConnectMsg(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " , " + vBranchId, Convert.ToString(vAccountId));
                    // Lookup by branch, then account.
                    DateTime vDate = objDataHandler.GetBranchLastDownloadTs(vBranchId, vAccountId);
                    if (vDate.ToString("yyyy-MM-dd HH:mm:ss") == "1900-01-01 00:00:00")
                    {
                        if (objDataHandler.ErrFlag == false)
                        {
                            // No history: the default text is returned as the answer.
                            File.Delete(XMLFilePath);
                            return vDate.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else
                        {
                            File.Delete(XMLFilePath);
                            vErrFlag = true;
                            vErrLog = objDataHandler.ErrLog;
                            // Lookup error: the handler's message is returned as the answer text.
                            return vErrLog;
                        }
                    }
                    else
                    {
                        // The stored time, formatted to the second.
                        File.Delete(XMLFilePath);
                        return vDate.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                }
            }
            catch (Exception e)
            {
                // On an exception, both paths are deleted and the message is returned.
                File.Delete(XMLFilePath);
                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = e.Message;
                return vErrLog;
            }
        }

        /// <summary>
        /// Syncs employee DUID values from an EmployeeMaster file after the three checks. Each
        /// Employees element gives employee id, DUID, a serial number and a TMId, and
        /// UpdateSyncEmpDUID receives employee, DUID, TMId and account. The first failed update
        /// returns; otherwise the result is "Sucess", or an empty string when there are no
        /// elements.
        /// </summary>
        [WebMethod]
        public string SyncEmpDUID(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            string vResult = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;
            try
            {
                // Unique temporary name.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    return vErrLog;
                }

                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                // Decrypts into the XML parsed below.
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                vKey = objEncryptor.sKey;
                vIV = objEncryptor.sIV;
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    File.Delete(XMLFilePath);
                    return vErrLog;
                }

                File.Delete(OrgName);

                string vAccount = "";
                string vUserNm = "";
                string vPWd = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // Header values, with the same rules as UpdateEmpDUID.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/EmployeeMaster/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccount = "";
                    else
                    {
                        vAccount = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccount);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/EmployeeMaster/UserName");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vUserNm = "";
                    else
                        vUserNm = xn.InnerText;
                }
                XmlNodes = XmlLogDoc.SelectNodes("/EmployeeMaster/Password");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vPWd = "";
                    else
                        vPWd = xn.InnerText;

                }
                XmlNodes = XmlLogDoc.SelectNodes("/EmployeeMaster/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;
                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/EmployeeMaster/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;

                }
                // Three checks, each returning immediately on failure.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccount));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        return vErrLog;
                    }
                }
                else
                {
                    bool vChkUN_PWD = objDataHandler.CheckUserNamePassword(Convert.ToInt32(vAccount), vUserNm, vPWd);
                    if (!vChkUN_PWD)
                    {
                        if (objDataHandler.ErrFlag == true)
                        {
                            File.Delete(XMLFilePath);
                            vErrFlag = true;
                            vErrLog = objDataHandler.ErrLog;
                            return vErrLog;
                        }
                        else
                        {
                            File.Delete(XMLFilePath);
                            vErrFlag = true;
                            vErrLog = "UserName/Password not valid";
                            return vErrLog;
                        }
                    }
                    else
                    {

                        // Branch key gate before the update loop.
                        bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccount));
                        if (!vBCh)
                        {
                            if (objDataHandler.ErrFlag == true)
                            {
                                File.Delete(XMLFilePath);
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                return vErrLog;
                            }
                            else
                            {
                                File.Delete(XMLFilePath);
                                vErrFlag = true;
                                vErrLog = "Branchkey is not valid";
                                return vErrLog;
                            }
                        }
                        else
                        {
                            int vEmpId = 0;
                            int vDUID = 0;
                            int Srno = 0;
                            int TMId = 0;

                            // Employees children: 0 employee id, 1 DUID, 2 serial number, 3 TMId.
                            // All four must convert to Int32.
                            XmlNodes = XmlLogDoc.SelectNodes("/EmployeeMaster/Employees");
                            foreach (XmlNode xn in XmlNodes)
                            {
                                if (xn.ChildNodes[0].InnerText == null)
                                    vEmpId = 0;
                                else
                                    vEmpId = Convert.ToInt32(xn.ChildNodes[0].InnerText);

                                if (xn.ChildNodes[1].InnerText == null)
                                    vDUID = 0;
                                else
                                    vDUID = Convert.ToInt32(xn.ChildNodes[1].InnerText);
                                if (xn.ChildNodes[2].InnerText == null)
                                    Srno = 0;
                                else
                                    Srno = Convert.ToInt32(xn.ChildNodes[2].InnerText);
                                if (xn.ChildNodes[3].InnerText == null)
                                    TMId = 0;
                                else
                                    TMId = Convert.ToInt32(xn.ChildNodes[3].InnerText);

                                // The update is keyed by employee and account and carries the DUID
                                // and TMId.
                                bool vDUIDUpdated = objDataHandler.UpdateSyncEmpDUID(vEmpId, vDUID, TMId, vAccountId);
                                if (!vDUIDUpdated)
                                {
                                    if (objDataHandler.ErrFlag == true)
                                    {
                                        File.Delete(XMLFilePath);
                                        vErrFlag = true;
                                        vErrLog = objDataHandler.ErrLog;
                                    }
                                    // On failure vErrLog is returned without trying the later
                                    // employees.
                                    File.Delete(XMLFilePath);
                                    return vErrLog;
                                }
                                else
                                    vResult = "Sucess";

                            }
                        }
                    }
                }
                // Success exit.
                File.Delete(XMLFilePath);
                return vResult;
            }
            catch (Exception e)
            {
                File.Delete(XMLFilePath);
                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = e.Message;
                return vErrLog;
            }
        }

        /// <summary>
        /// Returns all regions of an account as an encrypted byte array. It uses
        /// CheckAccountIdUserNamePassword for authentication and key capture, GetAllRegion for the
        /// data and GenerateAllRegionXMLFile for the XML.
        /// </summary>
        [WebMethod]
        public byte[] GetAllRegionOfCompany(byte[] f)
        {
            string FilePath = string.Empty;
            string DataXMLFile = string.Empty;
            string EncryptedFileName = "";
            try
            {
                // Needs an AccountMaster upload with a user name and password.
                string vChkAccUnPwd = this.CheckAccountIdUserNamePassword(f);
                if (vChkAccUnPwd != "Sucess")
                {
                    if (this.vErrFlag == true)
                        this.vErrFlag = true;

                    return null;
                }
                // Regions are fetched by account only.
                DataTable dt = objDataHandler.GetAllRegion(vAccountId);
                // For a null table, error text is recorded only when ErrFlag is set.
                if (dt == null)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        this.vErrFlag = true;
                        this.vErrLog = objDataHandler.ErrLog;
                    }
                    return null;
                }
                else
                {
                    // XML writer for the region table.
                    DataXMLFile = objDataHandler.GenerateAllRegionXMLFile(dt);
                    EncryptedFileName = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                    FilePath = HostingEnvironment.MapPath("~/XMLFile/") + EncryptedFileName;

                    // The reply is encrypted with this request's key and IV.
                    objEncryptor.sKey = vKey;
                    objEncryptor.sIV = vIV;
                    bool vIsDataFileEncryptedOk = objEncryptor.EncryptAESFile(DataXMLFile, FilePath);
                    if (!vIsDataFileEncryptedOk)
                    {
                        if (objEncryptor.ErrFlag == true)
                        {
                            File.Delete(DataXMLFile);
                            this.vErrFlag = true;
                            this.vErrLog = objEncryptor.ErrLog;
                        }
                        return null;
                    }
                    // The plaintext is removed.
                    File.Delete(DataXMLFile);

                    FileStream objfilestream = null;
                    byte[] bFile = null;
                    // Reads the whole encrypted reply.
                    objfilestream = File.Open(FilePath, FileMode.Open, FileAccess.Read);
                    bFile = new Byte[objfilestream.Length];
                    objfilestream.Read(bFile, 0, Convert.ToInt32(objfilestream.Length));
                    objfilestream.Close();
                    File.Delete(FilePath);
                    return bFile;
                }
            }
            catch (Exception e)
            {
                // Cleans up and returns null.
                if (File.Exists(DataXMLFile)) File.Delete(DataXMLFile);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                this.vErrFlag = true;
                this.vErrLog = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Returns every branch together with its region as an encrypted byte array, via
        /// GetAllBranchWithRegion and GenerateAllBranchRegionXMLFile. It follows the same check and
        /// encryption sequence as GetAllRegionOfCompany.
        /// </summary>
        [WebMethod]
        public byte[] GetAllBranchWithRegion(byte[] f)
        {
            string FilePath = string.Empty;
            string DataXMLFile = string.Empty;
            string EncryptedFileName = "";
            try
            {
                // Authentication sets the account and the key material.
                string vChkAccUnPwd = this.CheckAccountIdUserNamePassword(f);
                if (vChkAccUnPwd != "Sucess")
                {
                    if (this.vErrFlag == true)
                        this.vErrFlag = true;

                    return null;
                }
                // Query by account.
                DataTable dt = objDataHandler.GetAllBranchWithRegion(vAccountId);
                if (dt == null)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        this.vErrFlag = true;
                        this.vErrLog = objDataHandler.ErrLog;
                    }
                    return null;
                }
                else
                {
                    // XML writer for the branch-and-region table.
                    DataXMLFile = objDataHandler.GenerateAllBranchRegionXMLFile(dt);
                    EncryptedFileName = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                    FilePath = HostingEnvironment.MapPath("~/XMLFile/") + EncryptedFileName;

                    // Restores the key and IV before encrypting.
                    objEncryptor.sKey = vKey;
                    objEncryptor.sIV = vIV;
                    bool vIsDataFileEncryptedOk = objEncryptor.EncryptAESFile(DataXMLFile, FilePath);
                    if (!vIsDataFileEncryptedOk)
                    {
                        if (objEncryptor.ErrFlag == true)
                        {
                            File.Delete(DataXMLFile);
                            this.vErrFlag = true;
                            this.vErrLog = objEncryptor.ErrLog;
                        }
                        return null;
                    }
                    // The plaintext is removed.
                    File.Delete(DataXMLFile);

                    FileStream objfilestream = null;
                    byte[] bFile = null;
                    // Reads the reply into memory.
                    objfilestream = File.Open(FilePath, FileMode.Open, FileAccess.Read);
                    bFile = new Byte[objfilestream.Length];
                    objfilestream.Read(bFile, 0, Convert.ToInt32(objfilestream.Length));
                    objfilestream.Close();
                    File.Delete(FilePath);
                    return bFile;
                }
            }
            catch (Exception e)
            {
                // Exception cleanup.
                if (File.Exists(DataXMLFile)) File.Delete(DataXMLFile);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                this.vErrFlag = true;
                this.vErrLog = e.Message;
                return null;
            }
        }



        /// <summary>
        /// Answers a plain-text heartbeat of the form "account_branch" with a status code. "201"
        /// means the branch exists and its heartbeat flag is 0, and "202" means the flag is
        /// non-zero. "203" is returned for any exception, including bad input. "Account Not Found"
        /// and "Branch Not Found" come back as text when a lookup answers no without an error.
        /// </summary>
        [WebMethod]
        public string HeartBeat(string vGetStatus)
        {
            string vStr = string.Empty;
            int vAccId = 0;
            try
            {
                string[] vS1;
                // This local hides the vBranchId field inside the method, so the parsed branch is
                // not kept on the instance.
                int vBranchId;
                // Splitting on underscores turns "12_3" into account 12 and branch 3. A string
                // without an underscore has no second part, so indexing it throws and the answer
                // is "203"; a null string ends the same way. Extra parts, as in "12_3_9", are
                // ignored.
                vS1 = vGetStatus.Split(new char[] { '_' });
                vAccId = Convert.ToInt32(vS1[0]);
                vBranchId = Convert.ToInt32(vS1[1]);


                // Account existence check with the parsed number.
                bool vChkAccId = objDataHandler.CheckAccId(vAccId);
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        this.vErrFlag = true;
                        this.vErrLog = objDataHandler.ErrLog;
                        vStr = vErrLog;
                        // A database error is thrown so that the catch logs it; the caller then
                        // sees "203" instead of the message.
                        throw new Exception(vErrLog);
                    }
                    else
                    {
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        vStr = vErrLog;
                    }
                }
                else
                {
                    // Checks through the heartbeat helper that the branch exists within the
                    // account.
                    bool vChkBranch = objHb.CheckBranchAvail(vBranchId, vAccId);
                    if (!vChkBranch)
                    {
                        if (objHb.ErrFlag == true)
                        {
                            this.vErrFlag = true;
                            this.vErrLog = objHb.ErrLog;
                            vStr = vErrLog;
                            throw new Exception(vErrLog);
                        }
                        else
                        {
                            vErrFlag = true;
                            vErrLog = "Branch Not Found";
                            vStr = vErrLog;
                        }
                    }
                    else
                    {
                        // Reads the branch's heartbeat flag. A 0 is checked against ErrFlag to
                        // tell a lookup error apart from a real zero.
                        int vGetHBFlag = objHb.GetBranchHeartFlag(vBranchId, vAccId);
                        if (vGetHBFlag == 0)
                        {
                            if (objHb.ErrFlag == true)
                            {
                                this.vErrFlag = true;
                                this.vErrLog = objHb.ErrLog;
                                vStr = vErrLog;
                                throw new Exception(vErrLog);
                            }
                            // The flag is 0 and there was no error.
                            vStr = "201";
                        }
                        else
                        {

                            // Any non-zero flag gives this code; its exact value is not examined.
                            vStr = "202";
                        }
                    }
                }

                return vStr;
            }
            catch (Exception e)
            {

                // The exception is logged with the parsed account number, which is still 0 if
                // parsing failed.
                ObjError.GetErrorMessage("HeartBeat : " + e.Message, Convert.ToString(vAccId));
                return "203";
            }
        }


        /// <summary>
        /// Returns the pending heartbeat requests of a branch as an encrypted byte array.
        /// VerifyBranchKey authenticates with account and branch key only and captures the key and
        /// IV. GenrateHeartBeatXML then writes the XML, which is encrypted, read into memory and
        /// deleted. All failures return null, and exceptions are logged.
        /// </summary>
        [WebMethod]
        public byte[] GetHBQ(byte[] f)
        {
            string FilePath = "";
            string DataXMLFile = string.Empty;
            string EncryptedFileName = string.Empty;
            try
            {
                // VerifyBranchKey sets vAccountId, vBranchId, vKey and vIV; any result other than
                // "Sucess" is a failure.
                string vChkBranchKey = this.VerifyBranchKey(f);
                if (vChkBranchKey != "Sucess")
                {
                    if (this.vErrFlag == true)
                        this.vErrFlag = true;

                    return null;
                }


                // The heartbeat helper builds the XML file for the account and branch and returns
                // its path.
                DataXMLFile = objHb.GenrateHeartBeatXML(vAccountId, vBranchId);

                // The account and branch numbers are written side by side in the name, so account
                // 12 with branch 3 and account 1 with branch 23 both give "123". The timestamp and
                // Guid that follow still make each name unique.
                EncryptedFileName = "enc" + vAccountId + vBranchId + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";

                FilePath = HostingEnvironment.MapPath("~/XMLFile/") + EncryptedFileName;
                // Key and IV are restored from VerifyBranchKey's decryption.
                objEncryptor.sKey = vKey;
                objEncryptor.sIV = vIV;

                bool vIsDataFileEncryptedOk = objEncryptor.EncryptAESFile(DataXMLFile, FilePath);
                if (!vIsDataFileEncryptedOk)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        // The plaintext file is deleted only if it exists.
                        if (File.Exists(DataXMLFile))
                        {
                            File.Delete(DataXMLFile);
                        }
                        this.vErrFlag = true;
                        this.vErrLog = objEncryptor.ErrLog;
                        // Thrown so that the catch logs the encryption error as well.
                        throw new Exception(vErrLog);
                    }
                    return null;
                }
                // The plaintext is removed after encryption.
                File.Delete(DataXMLFile);

                FileStream objfilestream = null;
                byte[] bFile = null;
                // Reads the encrypted reply whole.
                objfilestream = File.Open(FilePath, FileMode.Open, FileAccess.Read);
                bFile = new Byte[objfilestream.Length];
                objfilestream.Read(bFile, 0, Convert.ToInt32(objfilestream.Length));
                objfilestream.Close();
                File.Delete(FilePath);
                return bFile;


            }
            catch (Exception e)
            {
                // On an exception: clean up, record and log the error, and return null.
                if (File.Exists(DataXMLFile)) File.Delete(DataXMLFile);
                if (File.Exists(FilePath)) File.Delete(FilePath);

                this.vErrFlag = true;
                this.vErrLog = e.Message;
                ObjError.GetErrorMessage("GetHBQ : " + e.Message, Convert.ToString(vAccountId));
                return null;
            }
        }


        /// <summary>
        /// Records the outcome of queued heartbeat requests reported by a branch. After decrypting
        /// a BranchAccountMaster file and checking the account and branch key, it processes
        /// CompletedRequest, TransferConflict and UnCompletedRequest elements, in that order. Each
        /// resolves a heartbeat log id through GetHeartTypeId and updates the queue with UpdateHBQ.
        /// When the overall result is "Success", it checks whether requests remain and sets the
        /// branch heartbeat flag to 0 if none do.
        /// </summary>
        [WebMethod]
        public string StoreRequestLog(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;


            try
            {
                // Unique temporary name.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    return vErrLog;
                }
                OrgName = HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                // Import failures here are also logged with vAccountId, which has not yet been
                // read from this request.
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                        ObjError.GetErrorMessage("StoreRequestLog --> ImportPrivateKey : " + vErrLog, Convert.ToString(vAccountId));
                    }
                    return vErrLog;
                }

                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                // Decryption; no key or IV is captured, because nothing is encrypted back.
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                        ObjError.GetErrorMessage("StoreRequestLog --> DecryptFile : " + vErrLog, Convert.ToString(vAccountId));
                    }
                    return vErrLog;
                }

                File.Delete(OrgName);

                string vAccount = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // Header elements of BranchAccountMaster, with the last match winning.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/AccountNo");

                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccount = "";
                    else
                    {
                        vAccount = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccount);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/BranchId");

                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;
                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/BranchKey");

                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;
                }

                // Account check. Database errors are logged; a plain not-found is only returned.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccount));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("StoreRequestLog --> CheckAccId : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        return vErrLog;
                    }
                }

                // Branch key gate. On success, processing continues below without nesting.
                bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccount));
                if (!vBCh)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("StoreRequestLog --> CheckBranchKey : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Branchkey is not valid";
                        return vErrLog;
                    }
                }

                // Once an item has failed, its error stays the answer: a later success does not overwrite it.
                XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/CompletedRequest");
                // CompletedRequest children: 0 request id, 1 type text, 2 end time.
                foreach (XmlNode xn in XmlNodes)
                {
                    int TransLogId = 0;
                    if (xn.ChildNodes[0].InnerText == null)
                        TransLogId = 0;
                    else
                        TransLogId = Convert.ToInt32(xn.ChildNodes[0].InnerText);

                    string Type = string.Empty;
                    if (xn.ChildNodes[1].InnerText == null)
                        Type = string.Empty;
                    else
                        Type = xn.ChildNodes[1].InnerText;
                    DateTime EndTime = new DateTime(1900, 01, 01, 00, 00, 00, 00);
                    if (xn.ChildNodes[2].InnerText == null)
                        EndTime = new DateTime(1900, 01, 01, 00, 00, 00, 00);
                    else
                        EndTime = Convert.ToDateTime(xn.ChildNodes[2].InnerText);
                    // GetHeartTypeId maps the request id and type to the heartbeat log id used by
                    // the type-specific updates. A 0 with ErrFlag is an error; a 0 without ErrFlag
                    // skips the element silently.
                    int HB_LogId = objHb.GetHeartTypeId(TransLogId, Type, vAccountId);
                    if (HB_LogId == 0)
                    {
                        if (objHb.ErrFlag == true)
                        {
                            File.Delete(XMLFilePath);
                            vErrLog = objHb.ErrLog;
                            ObjError.GetErrorMessage("StoreRequestLog --> GetHeartTypeId : " + vErrLog, Convert.ToString(vAccountId));
                        }
                    }
                    else
                    {
                        // Marks the request in the queue with the end time and status 1.
                        bool upHB = objHb.UpdateHBQ(TransLogId, EndTime, 1, vAccountId);
                        if (!upHB)
                        {
                            if (objHb.ErrFlag == true)
                            {
                                File.Delete(XMLFilePath);
                                vErrLog = objHb.ErrLog;
                                ObjError.GetErrorMessage("StoreRequestLog --> UpdateHBQ : " + vErrLog, Convert.ToString(vAccountId));
                            }
                        }
                        else
                        {
                            // The type must match "Transfer", "DUIDChange" or "Device" exactly,
                            // including case. Anything else throws "Invalid Type", which ends the
                            // whole call in the catch and skips the remaining elements.
                            switch (Type)
                            {
                                case "Transfer":
                                    {
                                        // Updates the transfer completion details with the log id
                                        // and end time.
                                        bool UpEmpTran = objHb.UpdateTransferDetails(HB_LogId, vAccountId, EndTime);
                                        if (!UpEmpTran)
                                        {
                                            if (objHb.ErrFlag == true)
                                            {
                                                File.Delete(XMLFilePath);
                                                vErrLog = objHb.ErrLog;
                                                ObjError.GetErrorMessage("StoreRequestLog --> UpdateTransferDetails : " + vErrLog, Convert.ToString(vAccountId));
                                            }
                                        }
                                        else if (vErrLog == string.Empty)
                                            vErrLog = "Success";

                                        break;
                                    }
                                case "DUIDChange":
                                    {
                                        // DUID change completions go to the separate request
                                        // helper.
                                        bool UpDUIDChn = objDUIDCh.UpdateDUIDChnageDetails(HB_LogId, vAccountId, EndTime);
                                        if (!UpDUIDChn)
                                        {
                                            if (objDUIDCh.ErrFlag == true)
                                            {
                                                File.Delete(XMLFilePath);
                                                vErrLog = objDUIDCh.ErrLog;
                                                ObjError.GetErrorMessage("StoreRequestLog --> UpdateDUIDChnageDetails : " + vErrLog, Convert.ToString(vAccountId));
                                            }
                                        }
                                        else if (vErrLog == string.Empty)
                                            vErrLog = "Success";

                                        break;
                                    }
                                case "Device":
                                    {
                                        // Device requests update the heartbeat record first, then
                                        // the device data through a Devices.Device bound to the
                                        // account.
                                        bool dev = objHb.UpdateDeviceRequest(HB_LogId, vAccountId, EndTime);
                                        if (!dev)
                                        {
                                            if (objHb.ErrFlag == true)
                                            {
                                                File.Delete(XMLFilePath);
                                                vErrLog = objHb.ErrLog;
                                                ObjError.GetErrorMessage("StoreRequestLog --> UpdateDeviceRequest : " + vErrLog, Convert.ToString(vAccountId));
                                            }
                                        }
                                        else
                                        {
                                            Devices.Device objDev = new Devices.Device(vAccountId);
                                            // UpdateDevRequestData runs only after
                                            // UpdateDeviceRequest has succeeded.
                                            bool vRequestUpdated = objDev.UpdateDevRequestData(HB_LogId);
                                            if (!vRequestUpdated)
                                            {
                                                if (objDev.ErrorFlag == true)
                                                {
                                                    File.Delete(XMLFilePath);
                                                    vErrLog = objDev.ErrorLog;
                                                    ObjError.GetErrorMessage("StoreRequestLog --> UpdateDevRequestData : " + vErrLog, Convert.ToString(vAccountId));
                                                }
                                            }
                                            else if (vErrLog == string.Empty)
                                                vErrLog = "Success";
                                        }


                                        break;
                                    }

                                default:
                                    {
                                        throw new Exception("Invalid Type");
                                    }
                            }
                        }
                    }
                }


                /* Store Transfer Conflict */

                XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/TransferConflict");
                // TransferConflict children: 0 request id, 1 employee id, 2 DUID, 3 FBranchId, 4
                // FromBranch, 5 ToBranch, 6 TBranchId, 7 start time, 8 type. All but the start
                // time and type must be integers.
                foreach (XmlNode xn in XmlNodes)
                {
                    int TransLogId = 0;
                    if (xn.ChildNodes[0].InnerText == null)
                        TransLogId = 0;
                    else
                        TransLogId = Convert.ToInt32(xn.ChildNodes[0].InnerText);

                    int EmpId = 0;
                    if (xn.ChildNodes[1].InnerText == null)
                        EmpId = 0;
                    else
                        EmpId = Convert.ToInt32(xn.ChildNodes[1].InnerText);
                    int DUID = 0;
                    if (xn.ChildNodes[2].InnerText == null)
                        DUID = 0;
                    else
                        DUID = Convert.ToInt32(xn.ChildNodes[2].InnerText);
                    int FBranchId = 0;
                    if (xn.ChildNodes[3].InnerText == null)
                        FBranchId = 0;
                    else
                        FBranchId = Convert.ToInt32(xn.ChildNodes[3].InnerText);
                    int FromBranch = 0;
                    if (xn.ChildNodes[4].InnerText == null)
                        FromBranch = 0;
                    else
                        FromBranch = Convert.ToInt32(xn.ChildNodes[4].InnerText);
                    int ToBranch = 0;
                    if (xn.ChildNodes[5].InnerText == null)
                        ToBranch = 0;
                    else
                        ToBranch = Convert.ToInt32(xn.ChildNodes[5].InnerText);
                    int TBranchId = 0;
                    if (xn.ChildNodes[6].InnerText == null)
                        TBranchId = 0;
                    else
                        TBranchId = Convert.ToInt32(xn.ChildNodes[6].InnerText);
                    DateTime StartTime = new DateTime(1900, 01, 01, 00, 00, 00, 00);
                    if (xn.ChildNodes[7].InnerText == null)
                        StartTime = new DateTime(1900, 01, 01, 00, 00, 00, 00);
                    else
                        StartTime = Convert.ToDateTime(xn.ChildNodes[7].InnerText);

                    string Type = string.Empty;
                    if (xn.ChildNodes[8].InnerText == null)
                        Type = string.Empty;
                    else
                        Type = xn.ChildNodes[8].InnerText;

                    // The conflict is stored first; only a stored conflict moves on to the queue
                    // update.
                    bool vConflictStored = objDataHandler.StoreTransferConflict(TransLogId, EmpId, DUID, FBranchId, FromBranch, ToBranch, TBranchId, StartTime, vAccountId);
                    if (!vConflictStored)
                    {
                        if (objDataHandler.ErrFlag == true)
                        {
                            File.Delete(XMLFilePath);
                            vErrFlag = true;
                            vErrLog = objDataHandler.ErrLog;
                            ObjError.GetErrorMessage("StoreRequestLog --> StoreTransferConflict : " + vErrLog, Convert.ToString(vAccountId));
                        }
                    }
                    else
                    {
                        // The conflict's queue entry is resolved with the type from child 8.
                        int HB_LogId = objHb.GetHeartTypeId(TransLogId, Type, vAccountId);
                        if (HB_LogId == 0)
                        {
                            if (objHb.ErrFlag == true)
                            {
                                File.Delete(XMLFilePath);
                                vErrLog = objHb.ErrLog;
                                ObjError.GetErrorMessage("StoreRequestLog --> GetHeartTypeId : " + vErrLog, Convert.ToString(vAccountId));
                            }
                        }
                        else
                        {
                            // The conflict is marked with its start time and status 1.
                            bool upHB = objHb.UpdateHBQ(TransLogId, StartTime, 1, vAccountId);
                            if (!upHB)
                            {
                                if (objHb.ErrFlag == true)
                                {
                                    File.Delete(XMLFilePath);
                                    vErrLog = objHb.ErrLog;
                                    ObjError.GetErrorMessage("StoreRequestLog --> UpdateHBQ : " + vErrLog, Convert.ToString(vAccountId));
                                }
                            }
                            else if (vErrLog == string.Empty)
                                vErrLog = "Success";
                        }
                    }

                }
                XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/UnCompletedRequest");
                // UnCompletedRequest children: 0 request id, 1 type, and an optional 2 error
                // message. The Count test lets a client leave the message out.
                foreach (XmlNode xn in XmlNodes)
                {
                    int TransLogId = 0;
                    if (xn.ChildNodes[0].InnerText == null)
                        TransLogId = 0;
                    else
                        TransLogId = Convert.ToInt32(xn.ChildNodes[0].InnerText);

                    string Type = string.Empty;
                    if (xn.ChildNodes[1].InnerText == null)
                        Type = string.Empty;
                    else
                        Type = xn.ChildNodes[1].InnerText;

                    string ErrorMessage = string.Empty;
                    if (xn.ChildNodes.Count > 2)
                    {
                        if (xn.ChildNodes[2].InnerText == null)
                            ErrorMessage = string.Empty;
                        else
                            ErrorMessage = xn.ChildNodes[2].InnerText;
                    }
                    // The failure message is logged against the request before the queue is
                    // touched.
                    var vLogStored = objHb.StoreHBQLog(TransLogId, ErrorMessage, vAccountId);
                    if (!vLogStored)
                    {
                        if (objHb.ErrFlag == true)
                        {
                            File.Delete(XMLFilePath);
                            vErrLog = objHb.ErrLog;
                            ObjError.GetErrorMessage("StoreRequestLog --> StoreHBQLog : " + vErrLog, Convert.ToString(vAccountId));

                        }
                    }
                    else
                    {
                        // Uncompleted requests use the server's current time, not a time from the
                        // file.
                        DateTime EndTime = DateTime.Now;
                        int HB_LogId = objHb.GetHeartTypeId(TransLogId, Type, vAccountId);
                        if (HB_LogId == 0)
                        {
                            if (objHb.ErrFlag == true)
                            {
                                File.Delete(XMLFilePath);
                                vErrLog = objHb.ErrLog;
                                ObjError.GetErrorMessage("StoreRequestLog --> GetHeartTypeId : " + vErrLog, Convert.ToString(vAccountId));
                            }
                        }
                        else
                        {
                            // An uncompleted request is marked with status 0 in the queue, where
                            // completed ones get 1.
                            bool upHB = objHb.UpdateHBQ(TransLogId, EndTime, 0, vAccountId);
                            if (!upHB)
                            {
                                if (objHb.ErrFlag == true)
                                {
                                    File.Delete(XMLFilePath);
                                    vErrLog = objHb.ErrLog;
                                    ObjError.GetErrorMessage("StoreRequestLog --> UpdateHBQ : " + vErrLog, Convert.ToString(vAccountId));
                                }
                            }
                            else
                            {
                                switch (Type)
                                {
                                    case "Transfer":
                                        {
                                            // The transfer log is updated for the uncompleted
                                            // transfer, through a different call from the
                                            // completed case.
                                            bool UpEmpTran = objHb.UpdateEmpTraLog(HB_LogId, EndTime, vAccountId);
                                            if (!UpEmpTran)
                                            {
                                                if (objHb.ErrFlag == true)
                                                {
                                                    File.Delete(XMLFilePath);
                                                    vErrLog = objHb.ErrLog;
                                                    ObjError.GetErrorMessage("StoreRequestLog --> UpdateEmpTraLog : " + vErrLog, Convert.ToString(vAccountId));
                                                }
                                            }
                                            else if (vErrLog == string.Empty)
                                                vErrLog = "Success";

                                            break;
                                        }
                                    case "DUIDChange":
                                        {
                                            // The DUID change request is updated through the
                                            // request helper.
                                            bool UpDUIDChn = objDUIDCh.UpdateDUIDChangeRequest(HB_LogId, vAccountId, EndTime);
                                            if (!UpDUIDChn)
                                            {
                                                if (objDUIDCh.ErrFlag == true)
                                                {
                                                    File.Delete(XMLFilePath);
                                                    vErrLog = objDUIDCh.ErrLog;
                                                    ObjError.GetErrorMessage("StoreRequestLog --> UpdateDUIDChangeRequest : " + vErrLog, Convert.ToString(vAccountId));
                                                }
                                            }
                                            else if (vErrLog == string.Empty)
                                                vErrLog = "Success";

                                            break;
                                        }
                                    case "Device":
                                        {
                                            // The device request is updated; unlike the completed
                                            // case, no device data is changed.
                                            bool dev = objHb.UpdateDeviceRequest(HB_LogId, vAccountId, EndTime);
                                            if (!dev)
                                            {
                                                if (objHb.ErrFlag == true)
                                                {
                                                    File.Delete(XMLFilePath);
                                                    vErrLog = objHb.ErrLog;
                                                    ObjError.GetErrorMessage("StoreRequestLog --> UpdateDeviceRequest : " + vErrLog, Convert.ToString(vAccountId));
                                                }
                                            }
                                            else if (vErrLog == string.Empty)
                                                vErrLog = "Success";

                                            break;
                                        }

                                    default:
                                        {
                                            throw new Exception("Invalid Type");
                                        }
                                }
                            }

                        }
                    }
                }


                // The queue follow-up runs only when vErrLog is exactly "Success", meaning at
                // least one item succeeded and no flagged failure replaced the text.
                if (vErrLog == "Success")
                {
                    // GetHBQ returns the requests still queued for the branch, as a table.
                    var vResult = objHb.GetHBQ(vAccountId, vBranchId);
                    if (vResult == null)
                    {
                        if (objHb.ErrFlag == true)
                        {
                            File.Delete(XMLFilePath);
                            ObjError.GetErrorMessage("StoreRequestLog --> GetHBQ : " + objHb.ErrLog, Convert.ToString(vAccountId));
                            // A failed query is thrown, so the catch logs it and returns the
                            // message.
                            throw new Exception(objHb.ErrLog);
                        }
                    }
                    else
                    {
                        // Requests are still pending, so the heartbeat flag is left as it is.
                        if (vResult.Rows.Count > 0)
                            vErrLog = "Success";
                        else
                        {
                            // The queue is empty, so the branch heartbeat flag is set to 0.
                            var vUpFLAG = objHb.UpdateHeartBeatFlag(vBranchId, vAccountId, 0);
                            if (!vUpFLAG)
                            {
                                if (objHb.ErrFlag == true)
                                {
                                    File.Delete(XMLFilePath);
                                    vErrFlag = true;
                                    vErrLog = objHb.ErrLog;
                                    ObjError.GetErrorMessage("StoreRequestLog --> UpdateHeartBeatFlag : " + vErrLog, Convert.ToString(vAccountId));
                                }
                            }
                            else
                                vErrLog = "Success";

                        }
                    }

                }
                // Final delete, then return of the accumulated vErrLog.
                File.Delete(XMLFilePath);
                return vErrLog;
            }
            catch (Exception e)
            {
                // On an exception: clean up, log, and return the message.
                File.Delete(XMLFilePath);
                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = e.Message;
                ObjError.GetErrorMessage("StoreRequestLog : " + e.Message, Convert.ToString(vAccountId));
                return vErrLog;
            }
        }
        /// <summary>
        /// Inserts or updates branch templates from a DownloadTemplateMaster file, authenticated by
        /// account and branch key only. The bytes are decrypted through clsProcessOnByte, so vKey
        /// and vIV are left as they were. For each template, CheckDwnTemp decides between
        /// InsertDownloadTemplate and UpdateDownloadTemplate.
        /// </summary>
        [WebMethod]
        public string StoreTemplateAndPassword(byte[] f)
        {
            string OrgName = "";
            string XMLFilePath = string.Empty;
            string vResult = string.Empty;
            string filenm = string.Empty;
            string encfile = string.Empty;
            clsProcessOnByte objByte;
            try
            {
                // Fresh converter for this call.
                objByte = new clsProcessOnByte();
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                // The conversion produces the XML at XMLFilePath; on failure, both paths are
                // deleted.
                bool vConvert = objByte.ConvertByteToFile(encfile, OrgName, XMLFilePath, f);
                if (!vConvert)
                {
                    if (objByte.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objByte.ErrLog;
                    }
                    File.Delete(XMLFilePath);
                    return vErrLog;
                }

                // The encrypted intermediate is removed.
                File.Delete(OrgName);
                string vAccount = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // The header carries only AccountNo, BranchId and BranchKey; no credentials are
                // read.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/DownloadTemplateMaster/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {

                    if (xn.InnerText == null)
                        vAccount = "";
                    else
                    {
                        vAccount = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccount);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/DownloadTemplateMaster/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;
                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/DownloadTemplateMaster/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;

                }
                // Account check; returns directly on failure.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccount));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        return vErrLog;
                    }
                }

                // Branch key gate for the template loop.
                bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccount));
                if (!vBCh)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Branchkey is not valid";
                        return vErrLog;
                    }
                }
                else
                {
                    int TemplateId = 0;
                    string TemplateName = "";
                    string Template = "";
                    string password = "";

                    // DownloadTemplate children: 0 id, 1 name, 2 template text, 3 password.
                    XmlNodes = XmlLogDoc.SelectNodes("/DownloadTemplateMaster/DownloadTemplate");
                    foreach (XmlNode xn in XmlNodes)
                    {

                        if (xn.ChildNodes[0].InnerText == null)
                            TemplateId = 0;
                        else
                            TemplateId = Convert.ToInt32(xn.ChildNodes[0].InnerText);

                        if (xn.ChildNodes[1].InnerText == null)
                            TemplateName = "";
                        else
                            TemplateName = xn.ChildNodes[1].InnerText;
                        if (xn.ChildNodes[2].InnerText == null)
                            Template = "";
                        else
                            Template = xn.ChildNodes[2].InnerText;
                        if (xn.ChildNodes[3].InnerText == null)
                            password = "";
                        else
                            password = xn.ChildNodes[3].InnerText;

                        // CheckDwnTemp looks for an existing template by id and name within the
                        // branch and account. The branch number is re-parsed from the text rather
                        // than taken from the field, which gives the same value.
                        bool isDupTemId = objDataHandler.CheckDwnTemp(TemplateId, TemplateName, Convert.ToInt32(vBranchIdText), vAccountId);
                        if (!isDupTemId)
                        {
                            // Not found and no error: insert.
                            if (objDataHandler.ErrFlag == false)
                            {
                                bool vTemplateInserted = objDataHandler.InsertDownloadTemplate(TemplateId, TemplateName, Template, password, Convert.ToInt32(vBranchIdText), vAccountId);
                                if (!vTemplateInserted)
                                {
                                    if (objDataHandler.ErrFlag == true)
                                    {
                                        File.Delete(XMLFilePath);
                                        vErrFlag = true;
                                        vErrLog = objDataHandler.ErrLog;
                                        vResult = vErrLog;
                                        break;
                                    }
                                }
                                else
                                {
                                    // The result is set to "Sucess" for each stored template.
                                    vResult = "Sucess";
                                }
                            }
                            else
                            {
                                // A lookup error ends the loop with its message.
                                File.Delete(XMLFilePath);
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                vResult = vErrLog;
                                break;
                            }
                        }
                        else
                        {
                            // For an existing template, its name, text and password are replaced.
                            bool vTemplateUpdated = objDataHandler.UpdateDownloadTemplate(TemplateId, TemplateName, Template, password, Convert.ToInt32(vBranchIdText), vAccountId);
                            // Only an update failure with ErrFlag stops the loop.
                            if (!vTemplateUpdated)
                            {
                                if (objDataHandler.ErrFlag == true)
                                {
                                    File.Delete(XMLFilePath);
                                    vErrFlag = true;
                                    vErrLog = objDataHandler.ErrLog;
                                    vResult = vErrLog;
                                    break;
                                }
                            }
                            else
                            {
                                vResult = "Sucess";
                            }
                        }
                    }
                }
                // Returns "Sucess", error text, or an empty string when no template was stored.
                File.Delete(XMLFilePath);
                return vResult;
            }
            catch (Exception e)
            {
                File.Delete(XMLFilePath);
                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = e.Message;
                // The exception is logged with the account number and returned.
                ObjError.GetErrorMessage("StoreTemplateAndPassword : " + e.Message, Convert.ToString(vAccountId));
                return vErrLog;
            }
        }

        /// <summary>
        /// Decides whether a user may log on to the utility, optionally for a given branch. After
        /// decrypting through clsProcessOnByte, it checks the account and the credentials and
        /// resolves the user id with GetUserId. It then uses clsCheckUserBranchAndRoll: without a
        /// BranchId element it checks only the user's rights; with one it checks branch access
        /// first and then rights. It returns "Success", spelled in full unlike the helpers' token,
        /// or a message.
        /// </summary>
        [WebMethod]
        public string CheckUserLogin(byte[] f)
        {
            string OrgName = "";
            string XMLFilePath = string.Empty;
            string filenm = string.Empty;
            string encfile = string.Empty;
            clsProcessOnByte objByte;
            try
            {
                // Converter per call.
                objByte = new clsProcessOnByte();
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                // Produces the plaintext XML.
                bool vConvert = objByte.ConvertByteToFile(encfile, OrgName, XMLFilePath, f);
                if (!vConvert)
                {
                    if (objByte.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objByte.ErrLog;
                    }
                    File.Delete(XMLFilePath);
                    return vErrLog;
                }

                // The encrypted intermediate is deleted.
                File.Delete(OrgName);
                string vAccount = "";
                string vUserNm = "";
                string vPWd = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/AccountMaster/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    // A null value marks the request as failed, but parsing continues so that all
                    // four elements are read; the flag is acted on after the loops. An empty
                    // element is not null: its empty text reaches Convert.ToInt32 and throws.
                    if (xn.InnerText == null) { vAccount = ""; File.Delete(OrgName); vErrFlag = true; vErrLog = "Invalid or Empty Account Number"; }
                    else
                    {
                        vAccount = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccount);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/AccountMaster/UserName");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null) { vUserNm = ""; File.Delete(OrgName); vErrFlag = true; vErrLog = "Invalid or Empty User Name"; }
                    else
                        vUserNm = xn.InnerText;
                }
                XmlNodes = XmlLogDoc.SelectNodes("/AccountMaster/Password");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null) { vPWd = ""; File.Delete(OrgName); vErrFlag = true; vErrLog = "Invalid or Empty Password"; }
                    else
                        vPWd = xn.InnerText;

                }
                XmlNodes = XmlLogDoc.SelectNodes("/AccountMaster/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null) { vBranchIdText = ""; File.Delete(OrgName); vErrFlag = true; vErrLog = "Invalid or Empty Branch"; }
                    else
                    {
                        vBranchIdText = xn.InnerText;
                        // When the BranchId element is present, both the text and the field are
                        // set.
                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }


                // Stops here, before any database call, with the message of the last null value.
                if (vErrFlag)
                {
                    return vErrLog;
                }


                // Account check.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccount));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        return vErrLog;
                    }
                }

                // Credentials check.
                bool vChkUN_PWD = objDataHandler.CheckUserNamePassword(Convert.ToInt32(vAccount), vUserNm, vPWd);
                if (!vChkUN_PWD)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "UserName/Password not valid";
                        return vErrLog;
                    }
                }

                // This local hides the vUserId field, so the id found here is not stored on the
                // instance.
                int vUserId = objDataHandler.GetUserId(vAccountId, vUserNm, vPWd);
                // Zero means no user id; ErrFlag separates a lookup error from a missing user.
                if (vUserId == 0)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Failed to Get User Id";
                        return vErrLog;
                    }
                }

                // Empty text here can only mean that no BranchId element was present, because an
                // empty element would have thrown at conversion. Such a request is not tied to a
                // branch.
                if (vBranchIdText == string.Empty)
                {
                    // Rights only, for a logon without a branch.
                    clsCheckUserBranchAndRoll cbr1 = new clsCheckUserBranchAndRoll(vUserId, vAccountId);
                    bool vHasRights = cbr1.CheckUserRights();
                    if (!vHasRights)
                    {
                        if (cbr1.ErrFlag == true)
                        {
                            vErrFlag = true;
                            vErrLog = cbr1.ErrLog;
                            File.Delete(XMLFilePath);
                            return vErrLog;
                        }
                        else
                        {
                            File.Delete(XMLFilePath);
                            // The user exists but lacks the rights; this text is returned without
                            // setting vErrFlag.
                            return "User does not have rights to logon to the Utility";
                        }
                    }
                    File.Delete(XMLFilePath);
                    return "Success";
                }
                // Branch-specific logon: branch access is checked first and rights second, on the
                // same object.
                clsCheckUserBranchAndRoll cbr = new clsCheckUserBranchAndRoll(vUserId, vAccountId);
                // CheckUserBranch is given the branch number from the field.
                bool vHasBranch = cbr.CheckUserBranch(vBranchId);
                if (!vHasBranch)
                {
                    if (cbr.ErrFlag == true)
                    {
                        vErrFlag = true;
                        vErrLog = cbr.ErrLog;
                        File.Delete(XMLFilePath);
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        // The user has no access to this branch; returned as text.
                        return "User does not have right to access this branch";
                    }
                }
                else
                {
                    // Rights are checked only after branch access has passed.
                    bool vHasRights = cbr.CheckUserRights();
                    if (!vHasRights)
                    {
                        if (cbr.ErrFlag == true)
                        {
                            vErrFlag = true;
                            vErrLog = cbr.ErrLog;
                            File.Delete(XMLFilePath);
                            return vErrLog;
                        }
                        else
                        {
                            File.Delete(XMLFilePath);
                            return "User does not have rights to logon to the Utility";
                        }
                    }
                }
                // Both checks passed.
                File.Delete(XMLFilePath);
                return "Success";
            }
            catch (Exception e)
            {
                // On an exception: clean up, log, and return the message.
                File.Delete(XMLFilePath);
                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = e.Message;
                ObjError.GetErrorMessage("CheckUserLogin : " + e.Message, Convert.ToString(vAccountId));
                return vErrLog;
            }
        }

        /// <summary>
        /// Returns the branches a user may access as an encrypted byte array. CheckAccUNPwd
        /// authenticates an AccountMaster upload and stores vUserId, vAccountId, vKey and vIV.
        /// clsCheckUserBranchAndRoll.GetUserBranch then supplies the table, which is written with
        /// GenerateLogXMLFile, encrypted and returned.
        /// </summary>
        [WebMethod]
        public byte[] GetBranchOfUser(byte[] f)
        {
            string FilePath = string.Empty;
            string DataXMLFile = string.Empty;
            string EncryptedFileName = "";
            try
            {
                // The helper also resolves the user id that the branch query below needs.
                string vChkAccUnPwd = this.CheckAccUNPwd(f);
                if (vChkAccUnPwd != "Sucess")
                {
                    if (this.vErrFlag == true)
                        this.vErrFlag = true;

                    return null;
                }
                // Built from the user and account fields set by the helper.
                clsCheckUserBranchAndRoll cbr = new clsCheckUserBranchAndRoll(vUserId, vAccountId);
                DataTable dt = cbr.GetUserBranch();
                // For a null table, error text and a log entry are produced only when ErrFlag is
                // set.
                if (dt == null)
                {
                    if (cbr.ErrFlag == true)
                    {
                        this.vErrFlag = true;
                        this.vErrLog = cbr.ErrLog;
                        ObjError.GetErrorMessage(vErrLog, Convert.ToString(vAccountId));
                    }
                    return null;
                }
                else
                {
                    // Same generic XML writer as GetBranchOfCompany.
                    DataXMLFile = objDataHandler.GenerateLogXMLFile(dt);
                    EncryptedFileName = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                    FilePath = HostingEnvironment.MapPath("~/XMLFile/") + EncryptedFileName;

                    // Key and IV from the helper's decryption.
                    objEncryptor.sKey = vKey;
                    objEncryptor.sIV = vIV;
                    bool vIsDataFileEncryptedOk = objEncryptor.EncryptAESFile(DataXMLFile, FilePath);
                    if (!vIsDataFileEncryptedOk)
                    {
                        if (objEncryptor.ErrFlag == true)
                        {
                            File.Delete(DataXMLFile);
                            this.vErrFlag = true;
                            this.vErrLog = objEncryptor.ErrLog;
                        }
                        return null;
                    }
                    // The plaintext is deleted.
                    File.Delete(DataXMLFile);

                    FileStream objfilestream = null;
                    byte[] bFile = null;
                    // Reads the reply.
                    objfilestream = File.Open(FilePath, FileMode.Open, FileAccess.Read);
                    bFile = new Byte[objfilestream.Length];
                    objfilestream.Read(bFile, 0, Convert.ToInt32(objfilestream.Length));
                    objfilestream.Close();
                    File.Delete(FilePath);
                    return bFile;


                }
            }
            catch (Exception e)
            {
                // Cleans up, records the error, and returns null.
                if (File.Exists(DataXMLFile)) File.Delete(DataXMLFile);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                this.vErrFlag = true;
                this.vErrLog = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Checks an employee from plain integer arguments, with no file or encryption involved. It
        /// returns "101" when CheckEmployee finds the employee in the branch and account, "100"
        /// when it does not, and "102" for a zero argument or any error.
        /// </summary>
        [WebMethod]
        public string CheckEmployeeInfo(int vEmpId, int BranchId, int AccountId)
        {
            try
            {

                // A zero id, branch or account is rejected by throwing, so it ends as "102" with a
                // log entry.
                if (vEmpId == 0)
                {
                    throw new Exception("Invalid Employee");
                }
                if (BranchId == 0)
                {
                    throw new Exception("Invalid Branch");
                }
                if (AccountId == 0)
                {
                    throw new Exception("Invalid Account");
                }


                // Looks the employee up by employee, branch and account.
                bool CheckEmp = objDataHandler.CheckEmployee(vEmpId, BranchId, AccountId);
                if (!CheckEmp)
                {
                    // Database errors are thrown so they reach the same "102" path as invalid
                    // input.
                    if (objDataHandler.ErrFlag == true)
                    {
                        throw new Exception(objDataHandler.ErrLog);
                    }
                    return "100";
                }
                return "101";
            }
            catch (Exception ex)
            {
                // This log call passes the branch number where most other methods pass the account
                // number.
                ObjError.GetErrorMessage("CheckEmployeeInfo :" + ex.Message, Convert.ToString(BranchId));
                return "102";
            }
        }


        /// <summary>
        /// Inserts or updates device status records from a DeviceInformation file, authenticated by
        /// account and branch key. Each Info element holds nine values by position, and
        /// Devices.Device.CheckDeviceInfo picks StoreDeviceInfo for unknown devices and
        /// UpdateDeviceInfo for known ones. Failures do not stop the loop, so the result reflects
        /// the last element that produced one. Exceptions return "StoreDeviceInfo :" followed by
        /// the message.
        /// </summary>
        [WebMethod]
        public string StoreDeviceInfo(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            string vResult = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;

            try
            {
                // Unique temporary name.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    return vErrLog;
                }

                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                // Decrypts; no key or IV is kept, because nothing is encrypted back.
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }

                File.Delete(OrgName);

                string vAccId = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // DeviceInformation header values.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/DeviceInformation/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccId = "";
                    else
                    {
                        vAccId = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccId);
                    }
                }

                XmlNodes = XmlLogDoc.SelectNodes("/DeviceInformation/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;
                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/DeviceInformation/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;

                }

                // Account check, logging both kinds of failure.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccId));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("StoreDeviceInfo --> CheckAccId: " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        ObjError.GetErrorMessage("StoreDeviceInfo : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                }

                // Branch key gate, logged on failure.
                bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccId));
                if (!vBCh)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("StoreDeviceInfo --> CheckBranchKey: " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Branchkey is not valid";
                        ObjError.GetErrorMessage("StoreDeviceInfo " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                }
                else
                {
                    // Info children by position: 0 device id, 1 version, 2 connection status, 3
                    // last connection time, 4 admin setting, 5 employee count, 6 transaction
                    // count, 7 upload status, 8 UTSID.
                    XmlNodes = XmlLogDoc.SelectNodes("/DeviceInformation/Info");
                    string DeviceId = string.Empty;
                    string VersionInfo = string.Empty;
                    string ConnectionStatus = string.Empty;
                    string LastConnTS = string.Empty;
                    string AdminSet = string.Empty;
                    string EmployeeCount = string.Empty;
                    string TransacCount = string.Empty;
                    string UploadStatus = string.Empty;
                    string UTSID = string.Empty;
                    foreach (XmlNode xn in XmlNodes)
                    {
                        if (xn.ChildNodes[0].InnerText == null)
                            DeviceId = "";
                        else
                            DeviceId = xn.ChildNodes[0].InnerText;
                        if (xn.ChildNodes[1].InnerText == null)
                            VersionInfo = "";
                        else VersionInfo = xn.ChildNodes[1].InnerText;
                        if (xn.ChildNodes[2].InnerText == null)
                            ConnectionStatus = "";
                        else
                            ConnectionStatus = xn.ChildNodes[2].InnerText;
                        if (xn.ChildNodes[3].InnerText == null)
                            LastConnTS = "";
                        else
                            LastConnTS = xn.ChildNodes[3].InnerText;
                        if (xn.ChildNodes[4].InnerText == null)
                            AdminSet = "";
                        else
                            AdminSet = xn.ChildNodes[4].InnerText;
                        if (xn.ChildNodes[5].InnerText == null)
                            EmployeeCount = "";
                        else
                            EmployeeCount = xn.ChildNodes[5].InnerText;
                        if (xn.ChildNodes[6].InnerText == null)
                            TransacCount = "";
                        else
                            TransacCount = xn.ChildNodes[6].InnerText;
                        if (xn.ChildNodes[7].InnerText == null)
                            UploadStatus = "";
                        else
                            UploadStatus = xn.ChildNodes[7].InnerText;
                        if (xn.ChildNodes[8].InnerText == null)
                            UTSID = "";
                        else
                            UTSID = xn.ChildNodes[8].InnerText;

                        // A new Device object bound to the account is created for each element.
                        Devices.Device objDev = new Devices.Device(vAccountId);
                        // The device id is converted here; an empty value throws and ends the call
                        // through the catch.
                        bool vChkDeviceExits = objDev.CheckDeviceInfo(Convert.ToInt32(DeviceId));
                        if (!vChkDeviceExits)
                        {
                            if (objDev.ErrorFlag == true)
                            {
                                File.Delete(XMLFilePath);
                                vErrFlag = true;
                                vErrLog = objDev.ErrorLog;
                                ObjError.GetErrorMessage("StoreDeviceInfo --> CheckDeviceInfo: " + vErrLog, Convert.ToString(vAccountId));
                                vResult = vErrLog;
                            }
                            else
                            {
                                // Six of the nine values are converted to Int32 on the way in, so
                                // LastConnTS must be a whole number rather than date text.
                                // AdminSet, TransacCount and UTSID pass through as strings.
                                bool vStd = objDev.StoreDeviceInfo(Convert.ToInt32(DeviceId), Convert.ToInt32(VersionInfo),
                                    Convert.ToInt32(ConnectionStatus),
                                    Convert.ToInt32(LastConnTS), AdminSet, Convert.ToInt32(EmployeeCount),
                                    TransacCount, Convert.ToInt32(UploadStatus), UTSID);
                                // A failure with ErrorFlag sets vResult to the error, but the loop
                                // continues, and a later success replaces it with "Success".
                                if (!vStd)
                                {
                                    if (objDev.ErrorFlag == true)
                                    {
                                        File.Delete(XMLFilePath);
                                        vErrFlag = true;
                                        vErrLog = objDev.ErrorLog;
                                        ObjError.GetErrorMessage("StoreDeviceInfo --> StoreDeviceInfo: " + vErrLog, Convert.ToString(vAccountId));
                                        vResult = vErrLog;
                                    }
                                }
                                else
                                    vResult = "Success";
                            }
                        }
                        else
                        {
                            // For a known device the conversions are the same, with an update
                            // instead of an insert.
                            bool vStd = objDev.UpdateDeviceInfo(Convert.ToInt32(DeviceId), Convert.ToInt32(VersionInfo),
                                   Convert.ToInt32(ConnectionStatus),
                                   Convert.ToInt32(LastConnTS), AdminSet, Convert.ToInt32(EmployeeCount),
                                   TransacCount, Convert.ToInt32(UploadStatus), UTSID);
                            if (!vStd)
                            {
                                if (objDev.ErrorFlag == true)
                                {
                                    File.Delete(XMLFilePath);
                                    vErrFlag = true;
                                    vErrLog = objDev.ErrorLog;
                                    ObjError.GetErrorMessage("StoreDeviceInfo --> UpdateDeviceInfo: " + vErrLog, Convert.ToString(vAccountId));
                                    vResult = vErrLog;
                                }
                            }
                            else
                                vResult = "Success";
                        }

                    }
                }

                // Returns the last result, or an empty string when there are no Info elements.
                File.Delete(XMLFilePath);
                return vResult;
            }
            catch (Exception e)
            {
                // This catch deletes only the plaintext, if it exists, and adds the method name in
                // front of the returned message. vErrFlag and vErrLog are left unchanged.
                if (File.Exists(XMLFilePath)) File.Delete(XMLFilePath);
                ObjError.GetErrorMessage("Web Service --> StoreDeviceInfo : " + e.Message, Convert.ToString(vAccountId));
                return "StoreDeviceInfo :" + e.Message;
            }
        }

        /// <summary>
        /// Records a branch's application version and the status of its devices from a
        /// DeviceStatusInformation file, authenticated by account and branch key.
        /// UpdateBranchVersion runs first, and only when it succeeds are the StatusLog elements
        /// passed to StoreDeviceStatus. The result is the outcome of the last StatusLog element,
        /// error text, or an empty string.
        /// </summary>
        [WebMethod]
        public string SetDeviceStatus(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            string vResult = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;

            try
            {
                // Unique temporary name.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    return vErrLog;
                }

                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                // Plaintext XML for this request.
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }

                File.Delete(OrgName);

                string vAccId = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                string vVersion = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // Header values plus VersionInfo, which is kept as text.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/DeviceStatusInformation/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccId = "";
                    else
                    {
                        vAccId = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccId);
                    }
                }

                XmlNodes = XmlLogDoc.SelectNodes("/DeviceStatusInformation/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;
                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/DeviceStatusInformation/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;

                }
                // The last VersionInfo element wins; a missing one leaves an empty string for
                // UpdateBranchVersion.
                XmlNodes = XmlLogDoc.SelectNodes("/DeviceStatusInformation/VersionInfo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vVersion = "";
                    else
                        vVersion = xn.InnerText;

                }

                // Account check with logging.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccId));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("SetDeviceStatus --> CheckAccId : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        ObjError.GetErrorMessage("SetDeviceStatus : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                }

                // Branch key check with logging.
                bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccId));
                if (!vBCh)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("SetDeviceStatus --> CheckBranchKey : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Branchkey is not valid";
                        ObjError.GetErrorMessage("SetDeviceStatus : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                }
                else
                {
                    // The version is stored for the branch before any status rows.
                    bool vchVesion = objDataHandler.UpdateBranchVersion(vVersion, vBranchId, vAccountId);
                    // A false result without ErrFlag skips the status rows and falls through to
                    // return the empty vResult.
                    if (!vchVesion)
                    {
                        if (objDataHandler.ErrFlag == true)
                        {
                            File.Delete(XMLFilePath);
                            vErrFlag = true;
                            vErrLog = objDataHandler.ErrLog;
                            ObjError.GetErrorMessage("SetDeviceStatus --> UpdateBranchVersion : " + vErrLog, Convert.ToString(vAccountId));
                            return vErrLog;
                        }
                    }
                    else
                    {
                        // StatusLog children: 0 device id, 1 status id, 2 timestamp text.
                        // Everything except the timestamp stays as text.
                        XmlNodes = XmlLogDoc.SelectNodes("/DeviceStatusInformation/StatusLog");
                        foreach (XmlNode xn in XmlNodes)
                        {
                            string DeviceId = string.Empty;
                            if (xn.ChildNodes[0].InnerText == null)
                                DeviceId = string.Empty;
                            else
                                DeviceId = xn.ChildNodes[0].InnerText;

                            string StatusId = string.Empty;
                            if (xn.ChildNodes[1].InnerText == null)
                                StatusId = string.Empty;
                            else
                                StatusId = xn.ChildNodes[1].InnerText;

                            string LastStatusTS = string.Empty;
                            if (xn.ChildNodes[2].InnerText == null)
                                LastStatusTS = string.Empty;
                            else
                                LastStatusTS = xn.ChildNodes[2].InnerText;

                            DateTime dlastsstatus = new DateTime(1900, 01, 01, 00, 00, 00, 00);
                            // TryParseExact accepts only the exact yyyy-MM-dd HH:mm:ss pattern
                            // under the invariant culture. When it fails, the out parameter
                            // becomes DateTime.MinValue, not the 1900 value assigned on the line
                            // before, and that MinValue is what gets stored.
                            DateTime.TryParseExact(LastStatusTS, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dlastsstatus);

                            // Stores a status row with device, status, parsed time, branch and
                            // account.
                            bool vchLog = objDataHandler.StoreDeviceStatus(DeviceId, StatusId, dlastsstatus, vBranchId, vAccountId);
                            // Failures with ErrFlag set the result to the error, but later rows
                            // still run and can replace it.
                            if (!vchLog)
                            {
                                if (objDataHandler.ErrFlag == true)
                                {
                                    File.Delete(XMLFilePath);
                                    vErrFlag = true;
                                    vErrLog = objDataHandler.ErrLog;
                                    ObjError.GetErrorMessage("SetDeviceStatus -->StoreDeviceStatus : " + vErrLog, Convert.ToString(vAccountId));
                                    vResult = vErrLog;
                                }
                            }
                            else
                            {
                                vResult = "Success";
                            }
                        }
                    }

                }
                // Common exit.
                File.Delete(XMLFilePath);
                return vResult;
            }
            catch (Exception e)
            {
                // On an exception: delete both paths, record, log, and return the message.
                File.Delete(XMLFilePath);
                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = e.Message;
                ObjError.GetErrorMessage("SetDeviceStatus : " + e.Message, Convert.ToString(vAccountId));
                return vErrLog;
            }
        }

        /// <summary>
        /// Adds devices reported by a branch that are not yet known, from a DeviceMaster file
        /// authenticated by account and branch key. CheckDeviceDetails matches on name, model,
        /// serial number, type and branch. Unmatched devices are created through
        /// Devices.Device.AddDevice with the current server time; known devices are left unchanged.
        /// </summary>
        [WebMethod]
        public string SyncDevice(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;
            try
            {
                // Unique temporary name.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    return vErrLog;
                }

                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                // Plaintext output.
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }

                File.Delete(OrgName);

                string vAccId = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // Header values under DeviceMaster, the same root that StoreDeviceData reads, but
                // without credentials.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/DeviceMaster/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccId = "";
                    else
                    {
                        vAccId = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccId);
                    }
                }

                XmlNodes = XmlLogDoc.SelectNodes("/DeviceMaster/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;
                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/DeviceMaster/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;

                }

                // Account check with logging.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccId));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("SyncDevice --> CheckAccId : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        ObjError.GetErrorMessage("SyncDevice  : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                }

                // Branch key check with logging.
                bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccId));
                if (!vBCh)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("SyncDevice --> CheckBranchKey : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Branchkey is not valid";
                        ObjError.GetErrorMessage("SyncDevice : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                }
                else
                {
                    // Devices children, all read as text: 0 device id, 1 name, 2 model, 3 serial
                    // number, 4 device type.
                    XmlNodes = XmlLogDoc.SelectNodes("/DeviceMaster/Devices");
                    foreach (XmlNode xn in XmlNodes)
                    {
                        string DevId = string.Empty;
                        if (xn.ChildNodes[0].InnerText == null)
                            DevId = string.Empty;
                        else
                            DevId = xn.ChildNodes[0].InnerText;

                        string Name = string.Empty;
                        if (xn.ChildNodes[1].InnerText == null)
                            Name = string.Empty;
                        else
                            Name = xn.ChildNodes[1].InnerText;

                        string Model = string.Empty;
                        if (xn.ChildNodes[2].InnerText == null)
                            Model = string.Empty;
                        else
                            Model = xn.ChildNodes[2].InnerText;

                        string SrNo = string.Empty;
                        if (xn.ChildNodes[3].InnerText == null)
                            SrNo = string.Empty;
                        else
                            SrNo = xn.ChildNodes[3].InnerText;

                        string DevType = string.Empty;
                        if (xn.ChildNodes[4].InnerText == null)
                            DevType = string.Empty;
                        else
                            DevType = xn.ChildNodes[4].InnerText;


                        // Matching uses the text values, with the branch number turned back into
                        // text.
                        bool CheckDevice = objDataHandler.CheckDeviceDetails(Name, Model, SrNo, DevType, vBranchId.ToString(), vAccountId);
                        if (!CheckDevice)
                        {
                            if (objDataHandler.ErrFlag == true)
                            {
                                File.Delete(XMLFilePath);
                                vErrFlag = true;
                                vErrLog = objDataHandler.ErrLog;
                                ObjError.GetErrorMessage("SyncDevice --> CheckDeviceDetails : " + vErrLog, Convert.ToString(vAccountId));
                                return vErrLog;
                            }
                            else
                            {

                                // For an unknown device, a Device bound to the account creates it.
                                Devices.Device objDev = new Devices.Device(vAccountId);
                                // Serial number and device type must be integers here; text such
                                // as "SN-1" throws FormatException, which the catch handles.
                                var vDeviceAdded = objDev.AddDevice(Model, Name, Convert.ToInt32(SrNo), Convert.ToInt32(DevType), vBranchId, System.DateTime.Now);
                                if (!vDeviceAdded)
                                {
                                    if (objDev.ErrorFlag == true)
                                    {
                                        File.Delete(XMLFilePath);
                                        vErrFlag = true;
                                        vErrLog = objDev.ErrorLog;
                                        ObjError.GetErrorMessage("SyncDevice --> AddDevice : " + vErrLog,
                                            Convert.ToString(vAccountId));
                                        // A failed add with ErrorFlag returns immediately; without
                                        // it, the loop continues.
                                        return vErrLog;
                                    }
                                }
                                else
                                    vErrLog = "Success";
                            }
                        }
                        else
                            vErrLog = "Success";

                    }
                }

                // Returns "Success" if the last device was matched or added. Otherwise it returns
                // whatever vErrLog held before, which is empty when there is no device element.
                File.Delete(XMLFilePath);
                return vErrLog;
            }
            catch (Exception e)
            {
                // The returned text carries a "SyncDevice : " prefix that the stored vErrLog
                // lacks.
                File.Delete(XMLFilePath);
                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = e.Message;
                ObjError.GetErrorMessage("SyncDevice : " + e.Message, Convert.ToString(vAccountId));
                return "SyncDevice : " + e.Message;
            }
        }

        /// <summary>
        /// Returns all devices of a branch as an encrypted byte array. It authenticates through
        /// VerifyBranchKey and is filled from GetAllDevice and GenerateDeviceXMLFile.
        /// </summary>
        [WebMethod]
        public byte[] GetAllDevice(byte[] f)
        {
            string FilePath = string.Empty;
            string DataXMLFile = string.Empty;
            string EncryptedFileName = "";
            try
            {
                // Account and branch key only; sets the account, branch, key and IV.
                string vChkBranchKey = this.VerifyBranchKey(f);
                if (vChkBranchKey != "Sucess")
                {
                    if (this.vErrFlag == true)
                        this.vErrFlag = true;

                    return null;
                }

                // Devices by branch, then account.
                DataTable dt = objDataHandler.GetAllDevice(vBranchId, vAccountId);
                if (dt == null)
                {
                    // On a database error the message is logged but not copied into vErrLog.
                    if (objDataHandler.ErrFlag == true)
                    {
                        this.vErrFlag = true;
                        ObjError.GetErrorMessage("GetAllDevice -->GetAllDevice : " + objDataHandler.ErrLog, Convert.ToString(vAccountId));
                    }
                    return null;
                }
                else
                {
                    // The device XML is written to a file, whose path is returned.
                    DataXMLFile = objDataHandler.GenerateDeviceXMLFile(dt);
                    EncryptedFileName = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                    FilePath = HostingEnvironment.MapPath("~/XMLFile/") + EncryptedFileName;

                    // Puts the request's key and IV back into the encryptor.
                    objEncryptor.sKey = vKey;
                    objEncryptor.sIV = vIV;
                    bool vIsDataFileEncryptedOk = objEncryptor.EncryptAESFile(DataXMLFile, FilePath);
                    if (!vIsDataFileEncryptedOk)
                    {
                        if (objEncryptor.ErrFlag == true)
                        {
                            File.Delete(DataXMLFile);
                            this.vErrFlag = true;
                            this.vErrLog = objEncryptor.ErrLog;
                        }
                        return null;
                    }
                    // The plaintext is removed.
                    File.Delete(DataXMLFile);

                    FileStream objfilestream = null;
                    byte[] bFile = null;
                    // Reads the whole reply.
                    objfilestream = File.Open(FilePath, FileMode.Open, FileAccess.Read);
                    bFile = new Byte[objfilestream.Length];
                    objfilestream.Read(bFile, 0, Convert.ToInt32(objfilestream.Length));
                    objfilestream.Close();
                    File.Delete(FilePath);
                    return bFile;
                }
            }
            catch (Exception e)
            {
                // Cleans up, records and logs the error, and returns null.
                if (File.Exists(DataXMLFile)) File.Delete(DataXMLFile);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                this.vErrFlag = true;
                this.vErrLog = e.Message;
                ObjError.GetErrorMessage("GetAllDevice : " + e.Message, Convert.ToString(vAccountId));
                return null;
            }

        }

        /// <summary>
        /// Returns the devices of a branch as an encrypted byte array. It authenticates through
        /// CheckBranchAccount (credentials and branch key) and is filled from GetDevice and
        /// GenerateDevXMLFile. Encryption errors are thrown so that the catch logs them.
        /// </summary>
        [WebMethod]
        public byte[] GetBranchDevice(byte[] f)
        {
            string FilePath = "";
            string DataXMLFile = string.Empty;
            string EncryptedFileName = string.Empty;
            try
            {
                // Sets the account, branch, key and IV used below.
                string vChkBA = this.CheckBranchAccount(f);
                if (vChkBA != "Sucess")
                {
                    if (this.vErrFlag == true)
                        this.vErrFlag = true;

                    return null;
                }

                // Devices for the branch and account.
                DataTable dt = objDataHandler.GetDevice(vBranchId, vAccountId);
                if (dt == null)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        this.vErrFlag = true;
                        this.vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("GetBranchDevice --> GetDevice : " + vErrLog, Convert.ToString(vAccountId));
                    }
                    return null;
                }
                else
                {
                    DataXMLFile = objDataHandler.GenerateDevXMLFile(dt);

                    // An empty path from the XML writer is logged with the handler's message, and
                    // processing continues with it.
                    if (DataXMLFile == "")
                        ObjError.GetErrorMessage("GenerateDevXMLFile : " + objDataHandler.ErrLog, Convert.ToString(vAccountId));
                    EncryptedFileName = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                    FilePath = HostingEnvironment.MapPath("~/XMLFile/") + EncryptedFileName;
                    // Restores the key and IV.
                    objEncryptor.sKey = vKey;
                    objEncryptor.sIV = vIV;
                    bool vIsDataFileEncryptedOk = objEncryptor.EncryptAESFile(DataXMLFile, FilePath);
                    if (!vIsDataFileEncryptedOk)
                    {
                        if (objEncryptor.ErrFlag == true)
                        {
                            File.Delete(DataXMLFile);
                            this.vErrFlag = true;
                            this.vErrLog = objEncryptor.ErrLog;
                            // Thrown with a prefix so that the catch logs the encryption error.
                            throw new Exception("EncryptAESFile :" + vErrLog);
                        }
                        return null;
                    }
                    // The plaintext is removed.
                    File.Delete(DataXMLFile);

                    FileStream objfilestream = null;
                    byte[] bFile = null;
                    // Reads the reply.
                    objfilestream = File.Open(FilePath, FileMode.Open, FileAccess.Read);
                    bFile = new Byte[objfilestream.Length];
                    objfilestream.Read(bFile, 0, Convert.ToInt32(objfilestream.Length));
                    objfilestream.Close();
                    File.Delete(FilePath);
                    return bFile;
                }
            }
            catch (Exception e)
            {
                // The exception is logged before cleanup.
                ObjError.GetErrorMessage("GetBranchDevice : " + e.Message, Convert.ToString(vAccountId));
                if (File.Exists(DataXMLFile)) File.Delete(DataXMLFile);
                if (File.Exists(FilePath)) File.Delete(FilePath);
                this.vErrFlag = true;
                this.vErrLog = e.Message;
                return null;
            }

        }

        /// <summary>
        /// Returns the time of a branch's last super log as yyyy-MM-dd HH:mm:ss text, authenticated
        /// by account and branch key. The 1900 default text is a normal answer when no error
        /// occurred. A lookup error returns a message prefixed with the method and call names.
        /// </summary>
        [WebMethod]
        public string GetLastSuperLogTS(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;
            try
            {
                // Unique temporary name.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    return vErrLog;
                }
                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                // Key and IV are copied, as in the helpers.
                vKey = objEncryptor.sKey;
                vIV = objEncryptor.sIV;
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }

                File.Delete(OrgName);
                string vAccount = "";

                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // BranchAccountMaster header without credentials.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccount = "";
                    else
                    {
                        vAccount = xn.InnerText;

                        vAccountId = Convert.ToInt32(vAccount);
                    }
                }

                XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;

                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;
                }
                // Account check with logging.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccount));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("GetLastSuperLogTS --> CheckAccId : " + objDataHandler.ErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        ObjError.GetErrorMessage("GetLastSuperLogTS --> CheckAccId : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                }
                // Branch key check with logging.
                bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccount));
                if (!vBCh)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("GetLastSuperLogTS --> CheckBranchKey : " + objDataHandler.ErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Branchkey is not valid";
                        ObjError.GetErrorMessage("GetLastSuperLogTS --> CheckBranchKey : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                }

                // Lookup by branch, then account.
                DateTime vDate = objDataHandler.GetLastSuperLogTS(vBranchId, vAccountId);
                // For the default value, ErrFlag tells no history apart from a failed lookup.
                if (vDate.ToString("yyyy-MM-dd HH:mm:ss") == "1900-01-01 00:00:00")
                {
                    if (objDataHandler.ErrFlag == false)
                    {
                        File.Delete(XMLFilePath);
                        return vDate.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("GetLastSuperLogTS --> GetLastSuperLogTS : " + objDataHandler.ErrLog, Convert.ToString(vAccountId));
                        // The returned text names the method and call before the handler's
                        // message.
                        return "GetLastSuperLogTS --> GetLastSuperLogTS : " + vErrLog;
                    }
                }
                else
                {
                    File.Delete(XMLFilePath);
                    // The stored time, formatted to the second.
                    return vDate.ToString("yyyy-MM-dd HH:mm:ss");
                }
            }
            catch (Exception e)
            {
                // The exception is logged first, then cleaned up; the returned text is prefixed
                // with the method name.
                ObjError.GetErrorMessage("GetLastSuperLogTS : " + e.Message, Convert.ToString(vAccountId));
                File.Delete(XMLFilePath);

                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = "GetLastSuperLogTS :" + e.Message;
                return vErrLog;
            }
        }

        /// <summary>
        /// Stores a branch's super log rows from a SuperLogs file, authenticated by account and
        /// branch key. Each Log element gives version, device mode, biometric mode, employee
        /// status, company status, and start and end times. The first failed store returns its
        /// prefixed error. Otherwise the result is "Success", or whatever vErrLog held when there
        /// are no rows.
        /// </summary>
        [WebMethod]
        public string StoreSuperLogTS(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;

            try
            {
                // Unique temporary name.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    return vErrLog;
                }

                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                // Plaintext output.
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }

                File.Delete(OrgName);

                string vAccId = "";

                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // SuperLogs header values.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/SuperLogs/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccId = "";
                    else
                    {
                        vAccId = xn.InnerText;

                        vAccountId = Convert.ToInt32(vAccId);
                    }
                }

                XmlNodes = XmlLogDoc.SelectNodes("/SuperLogs/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;

                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/SuperLogs/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;
                }

                // Account check with logging.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccId));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("StoreSuperLogTS -->  CheckAccId : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        ObjError.GetErrorMessage("StoreSuperLogTS -->  CheckAccId : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                }

                // Branch key check with logging.
                bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccId));
                if (!vBCh)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("StoreSuperLogTS -->  CheckBranchKey : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Branchkey is not valid";
                        ObjError.GetErrorMessage("StoreSuperLogTS -->  CheckBranchKey : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                }
                else
                {

                    string ApplicationVersion = string.Empty;
                    string DeviceMode = string.Empty;
                    string BiometricMode = string.Empty;
                    string EmpStatus = string.Empty;
                    string CompanyStatus = string.Empty;
                    DateTime ApplicationStartTS = new DateTime(1900, 01, 01, 00, 00, 00, 00);
                    DateTime ApplicationEndTS = new DateTime(1900, 01, 01, 00, 00, 00, 00);
                    // Log children 0 to 4 stay text. Children 5 and 6 are the start and end times,
                    // parsed with Convert.ToDateTime under the server culture.
                    XmlNodes = XmlLogDoc.SelectNodes("/SuperLogs/Log");
                    foreach (XmlNode xn in XmlNodes)
                    {
                        if (xn.ChildNodes[0].InnerText == null)
                            ApplicationVersion = string.Empty;
                        else
                            ApplicationVersion = xn.ChildNodes[0].InnerText;
                        if (xn.ChildNodes[1].InnerText == null)
                            DeviceMode = string.Empty;
                        else
                            DeviceMode = xn.ChildNodes[1].InnerText;
                        if (xn.ChildNodes[2].InnerText == null)
                            BiometricMode = string.Empty;
                        else
                            BiometricMode = xn.ChildNodes[2].InnerText;
                        if (xn.ChildNodes[3].InnerText == null)
                            EmpStatus = string.Empty;
                        else
                            EmpStatus = xn.ChildNodes[3].InnerText;
                        if (xn.ChildNodes[4].InnerText == null)
                            CompanyStatus = string.Empty;
                        else
                            CompanyStatus = xn.ChildNodes[4].InnerText;
                        if (xn.ChildNodes[5].InnerText == null)
                            ApplicationStartTS = new DateTime(1900, 01, 01, 00, 00, 00, 00);
                        else
                            ApplicationStartTS = Convert.ToDateTime(xn.ChildNodes[5].InnerText);
                        if (xn.ChildNodes[6].InnerText == null)
                            ApplicationEndTS = new DateTime(1900, 01, 01, 00, 00, 00, 00);
                        else
                            ApplicationEndTS = Convert.ToDateTime(xn.ChildNodes[6].InnerText);

                        // Stored per row, with branch and account.
                        bool vStored = objDataHandler.StoreSuperLogTS(vBranchId, ApplicationVersion, DeviceMode, BiometricMode, EmpStatus, CompanyStatus,
                          ApplicationStartTS, ApplicationEndTS, vAccountId);
                        if (!vStored)
                        {
                            if (objDataHandler.ErrFlag == true)
                            {
                                File.Delete(XMLFilePath);
                                vErrFlag = true;
                                // The returned error text is prefixed with the method and call
                                // names, and the log entry repeats that prefix.
                                vErrLog = "StoreSuperLogTS -->  StoreSuperLogTS : " + objDataHandler.ErrLog;
                                ObjError.GetErrorMessage("StoreSuperLogTS -->  StoreSuperLogTS : " + vErrLog, Convert.ToString(vAccountId));
                                return vErrLog;
                            }
                        }
                        else
                        {
                            // The success word is set for each stored row.
                            vErrLog = "Success";
                        }
                    }
                }
                // Final cleanup, then the result.
                File.Delete(XMLFilePath);
                return vErrLog;
            }
            catch (Exception e)
            {
                // The exception is logged, then cleaned up.
                ObjError.GetErrorMessage("StoreSuperLogTS : " + e.Message, Convert.ToString(vAccountId));
                File.Delete(XMLFilePath);
                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = "StoreSuperLogTS :" + e.Message;
                return vErrLog;
            }
        }

        /// <summary>
        /// Stores device admin log entries from a DeviceAdminLog file, authenticated by account and
        /// branch key. Each Adminlog element gives a log id and a log timestamp, and both are
        /// converted to Int32 before StoreDevAdminlog is called. The first failure with ErrFlag
        /// returns at once.
        /// </summary>
        [WebMethod]
        public string StoreDeviceAdminLog(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;

            try
            {
                // Unique name.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    return vErrLog;
                }

                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                // Plaintext.
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }

                File.Delete(OrgName);

                string vAccId = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // Header values under DeviceAdminLog.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/DeviceAdminLog/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccId = "";
                    else
                    {
                        vAccId = xn.InnerText;

                        vAccountId = Convert.ToInt32(vAccId);
                    }
                }

                XmlNodes = XmlLogDoc.SelectNodes("/DeviceAdminLog/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;

                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/DeviceAdminLog/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;
                }

                // Account check.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccId));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("StoreDeviceAdminLog -->  CheckAccId : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        ObjError.GetErrorMessage("StoreDeviceAdminLog -->  CheckAccId : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                }

                // Branch key check.
                bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccId));
                if (!vBCh)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("StoreDeviceAdminLog -->  CheckBranchKey : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Branchkey is not valid";
                        ObjError.GetErrorMessage("StoreDeviceAdminLog -->  CheckBranchKey : " + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                }
                else
                {

                    string LogId = string.Empty;
                    string LogTS = string.Empty;
                    // Adminlog children: 0 log id, 1 timestamp. The element name is matched
                    // exactly, with "log" in lower case.
                    XmlNodes = XmlLogDoc.SelectNodes("/DeviceAdminLog/Adminlog");
                    foreach (XmlNode xn in XmlNodes)
                    {
                        if (xn.ChildNodes[0].InnerText == null)
                            LogId = string.Empty;
                        else
                            LogId = xn.ChildNodes[0].InnerText;
                        if (xn.ChildNodes[1].InnerText == null)
                            LogTS = string.Empty;
                        else
                            LogTS = xn.ChildNodes[1].InnerText;

                        // The timestamp is converted to Int32, so it must be a whole number, not
                        // date text.
                        bool vStored = objDataHandler.StoreDevAdminlog(vBranchId, Convert.ToInt32(LogId), Convert.ToInt32(LogTS), vAccountId);
                        if (!vStored)
                        {
                            if (objDataHandler.ErrFlag == true)
                            {
                                File.Delete(XMLFilePath);
                                vErrFlag = true;
                                vErrLog = "StoreDeviceAdminLog -->  StoreDevAdminlog : " + objDataHandler.ErrLog;
                                ObjError.GetErrorMessage("StoreDeviceAdminLog -->  StoreDevAdminlog : " + vErrLog, Convert.ToString(vAccountId));

                                return vErrLog;
                            }
                        }
                        else
                        {
                            // Success for each stored entry.
                            vErrLog = "Success";
                        }
                    }
                }
                // Returns "Success", an error, or the earlier vErrLog value when there are no
                // entries.
                File.Delete(XMLFilePath);
                return vErrLog;
            }
            catch (Exception e)
            {
                // Exception path: log, delete both paths, and return the prefixed message.
                ObjError.GetErrorMessage("StoreDeviceAdminLog : " + e.Message, Convert.ToString(vAccountId));
                File.Delete(XMLFilePath);
                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = "StoreDeviceAdminLog :" + e.Message;
                return vErrLog;
            }
        }

        /// <summary>
        /// Private twin of CheckAccountIdUserNamePassword that also resolves the user id. After the
        /// account and credential checks, it stores GetUserId's result in the vUserId field, which
        /// GetBranchOfUser needs. It returns "Sucess" or error text, and sets vAccountId, vKey and
        /// vIV on the way.
        /// </summary>
        private string CheckAccUNPwd(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;

            try
            {
                // Unique name.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    return vErrLog;
                }

                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                // The import must come before the decryption.
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                // Key and IV are kept for GetBranchOfUser's reply.
                vKey = objEncryptor.sKey;
                vIV = objEncryptor.sIV;
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }

                File.Delete(OrgName);

                string vAccID = "";
                string vUserNm = "";
                string vPWd = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // AccountMaster header.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/AccountMaster/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccID = "";
                    else
                    {
                        vAccID = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccID);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/AccountMaster/UserName");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vUserNm = "";
                    else
                        vUserNm = xn.InnerText;
                }
                XmlNodes = XmlLogDoc.SelectNodes("/AccountMaster/Password");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vPWd = "";
                    else
                        vPWd = xn.InnerText;

                }

                // Account check.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccID));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        return vErrLog;
                    }
                }

                // Credential check.
                bool vChkUN_PWD = objDataHandler.CheckUserNamePassword(Convert.ToInt32(vAccID), vUserNm, vPWd);
                if (!vChkUN_PWD)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "UserName/Password not valid";
                        return vErrLog;
                    }
                }

                // Assigns the field rather than a local, so the id outlives this method for the
                // caller.
                vUserId = objDataHandler.GetUserId(vAccountId, vUserNm, vPWd);
                if (vUserId == 0)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        // A zero id without a database error.
                        vErrLog = "Invalid User";
                        return vErrLog;
                    }
                }
                File.Delete(XMLFilePath);
                // Success token, with the same spelling the caller tests.
                return "Sucess";
            }
            catch (Exception e)
            {
                // Exception path.
                File.Delete(OrgName);
                File.Delete(XMLFilePath);
                vErrFlag = true;
                vErrLog = e.Message;
                return vErrLog;
            }
        }
        /// <summary>
        /// Private check used by GetBranchEmployee, GetDownloadTemplate, GetLastDownloadTimeStamp
        /// and GetBranchDevice. It decrypts a BranchAccountMaster upload, checks account,
        /// credentials and branch key in that order, and leaves vAccountId, vBranchId, vKey and vIV
        /// set. It returns "Sucess" or the text of the first failed step, and logs exceptions.
        /// </summary>
        private string CheckBranchAccount(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;

            try
            {
                // Unique name.
                encfile = "enc" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    return vErrLog;
                }

                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                // The import must come before the decryption.
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }
                filenm = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                // Key and IV for the callers' replies.
                vKey = objEncryptor.sKey;
                vIV = objEncryptor.sIV;
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    return vErrLog;
                }

                File.Delete(OrgName);
                string vAccount = "";
                string vUserNm = "";
                string vPWd = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // All five header elements are read.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccount = "";
                    else
                    {
                        vAccount = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccount);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/UserName");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vUserNm = "";
                    else
                        vUserNm = xn.InnerText;
                }
                XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/Password");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vPWd = "";
                    else
                        vPWd = xn.InnerText;

                }
                XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;
                        // Sets vBranchId for the callers.
                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;

                }

                // Account check.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccount));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        return vErrLog;
                    }
                }

                // Credential check.
                bool vChkUN_PWD = objDataHandler.CheckUserNamePassword(Convert.ToInt32(vAccount), vUserNm, vPWd);
                if (!vChkUN_PWD)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "UserName/Password not valid";
                        return vErrLog;
                    }
                }

                // Branch key check.
                bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccount));
                if (!vBCh)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Branchkey is not valid";
                        return vErrLog;
                    }
                }
                File.Delete(XMLFilePath);
                // Success token.
                return "Sucess";
            }
            catch (Exception e)
            {
                // The exception is logged first.
                ObjError.GetErrorMessage("CheckBranchAccount : " + e.Message, Convert.ToString(vAccountId));
                File.Delete(XMLFilePath);
                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = e.Message;
                return vErrLog;
            }
        }

        /// <summary>
        /// Private check used by GetHBQ and GetAllDevice that authenticates with account number and
        /// branch key only, without credentials. It sets vAccountId, vBranchId, vKey and vIV and
        /// logs each failed step before returning its text. Success returns "Sucess".
        /// </summary>
        private string VerifyBranchKey(byte[] f)
        {
            string RPK = "";
            string OrgName = "";
            string XMLFilePath = string.Empty;
            bool vGetFlag = false;
            bool vDecrypted = false;
            string encfile = string.Empty;
            string filenm = string.Empty;

            try
            {
                // "FF" adds up to two digits of hundredths of a second and omits trailing zeros,
                // so the timestamp part is 14 to 16 digits long. With the Guid, the name stays
                // unique either way.
                encfile = "enc" + System.DateTime.Now.ToString("yyyyMMddHHmmssFF") + Guid.NewGuid().ToString("N") + ".enc";
                bool vImport = this.UploadFile(f, encfile);
                if (!vImport)
                {
                    if (vErrFlag == true)
                        vErrFlag = true;
                    // The failure is logged with the step name after the prefix.
                    ObjError.GetErrorMessage("VerifyBranchKey--> : UploadFile" + vErrLog, Convert.ToString(vAccountId));
                    return vErrLog;
                }

                OrgName = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + encfile;
                RPK = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + "rprk.dll";
                // The import must come before the decryption.
                vGetFlag = objEncryptor.ImportPrivateKey(RPK);
                if (!vGetFlag)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    ObjError.GetErrorMessage("VerifyBranchKey--> : ImportPrivateKey" + vErrLog, Convert.ToString(vAccountId));
                    return vErrLog;
                }
                // Same timestamp form for the XML name.
                filenm = "XML" + System.DateTime.Now.ToString("yyyyMMddHHmmssFF") + Guid.NewGuid().ToString("N") + ".xml";
                XMLFilePath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + filenm;
                vDecrypted = objEncryptor.DecryptFile(OrgName, XMLFilePath);
                // Key and IV for the reply.
                vKey = objEncryptor.sKey;
                vIV = objEncryptor.sIV;
                if (!vDecrypted)
                {
                    if (objEncryptor.ErrFlag == true)
                    {
                        File.Delete(OrgName);
                        vErrFlag = true;
                        vErrLog = objEncryptor.ErrLog;
                    }
                    ObjError.GetErrorMessage("VerifyBranchKey--> : DecryptFile" + vErrLog, Convert.ToString(vAccountId));
                    return vErrLog;
                }

                File.Delete(OrgName);
                string vAccount = "";
                string vBranchIdText = "";
                string vBranchKey = "";
                XmlDocument XmlLogDoc = new XmlDocument();
                XmlLogDoc.XmlResolver = null;
                XmlLogDoc.Load(XMLFilePath);
                // Header values.
                XmlNodeList XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/AccountNo");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vAccount = "";
                    else
                    {
                        vAccount = xn.InnerText;
                        vAccountId = Convert.ToInt32(vAccount);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/BranchId");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchIdText = "";
                    else
                    {
                        vBranchIdText = xn.InnerText;
                        vBranchId = Convert.ToInt32(xn.InnerText);
                    }
                }
                XmlNodes = XmlLogDoc.SelectNodes("/BranchAccountMaster/BranchKey");
                foreach (XmlNode xn in XmlNodes)
                {
                    if (xn.InnerText == null)
                        vBranchKey = "";
                    else
                        vBranchKey = xn.InnerText;

                }
                // Account check.
                bool vChkAccId = objDataHandler.CheckAccId(Convert.ToInt32(vAccount));
                if (!vChkAccId)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("VerifyBranchKey--> : CheckAccId" + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Account Not Found";
                        ObjError.GetErrorMessage("VerifyBranchKey--> : CheckAccId" + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                }

                // Branch key check.
                bool vBCh = objDataHandler.CheckBranchKey(Convert.ToInt32(vBranchIdText), vBranchKey, Convert.ToInt32(vAccount));
                if (!vBCh)
                {
                    if (objDataHandler.ErrFlag == true)
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = objDataHandler.ErrLog;
                        ObjError.GetErrorMessage("VerifyBranchKey--> : CheckBranchKey" + vErrLog, Convert.ToString(vAccountId));
                        return vErrLog;
                    }
                    else
                    {
                        File.Delete(XMLFilePath);
                        vErrFlag = true;
                        vErrLog = "Branchkey is not valid";
                        ObjError.GetErrorMessage("VerifyBranchKey--> : CheckBranchKey" + vErrLog, Convert.ToString(vAccountId));

                        return vErrLog;
                    }
                }
                File.Delete(XMLFilePath);
                // Success token.
                return "Sucess";
            }
            catch (Exception e)
            {
                // Exception path; nothing is logged here.
                File.Delete(XMLFilePath);
                File.Delete(OrgName);
                vErrFlag = true;
                vErrLog = e.Message;
                return vErrLog;
            }
        }



        #region Private Function
        /// <summary>
        /// Upload Encrypted file to server
        /// </summary>
        private bool UploadFile(byte[] f, string name)
        {
            // Writes the posted bytes to ~/XMLFile/ under the given name and returns true. On
            // failure it records the exception in vErrFlag and vErrLog, logs it with "0" as the
            // account text, and returns false. A null array makes the MemoryStream constructor
            // throw ArgumentNullException, which takes the false path.
            MemoryStream MemByte = null;
            FileStream fs = null;
            string Path = null;
            try
            {
                MemByte = new MemoryStream(f);
                Path = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/") + name;
                if (File.Exists(Path))
                {
                    File.Delete(Path);
                }
                // FileMode.Create creates the file, or truncates one that already exists.
                fs = new FileStream(Path, FileMode.Create);
                // WriteTo copies the whole stream content into the file.
                MemByte.WriteTo(fs);
                MemByte.Close();
                // Closing the FileStream flushes the bytes to disk before the callers open the
                // file by path.
                fs.Close();
                fs.Dispose();
                return true;
            }
            catch (Exception e)
            {
                // Only the file stream is closed on failure.
                if (fs != null)
                    fs.Close();
                vErrFlag = true;
                vErrLog = e.Message;
                // Logged with the fixed account text "0".
                ObjError.GetErrorMessage(e.Message, "0");
                return false;
            }
        }
        #endregion
    }
}
