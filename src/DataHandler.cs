/*
 * Serves an attendance service's SQL Server data needs: account and login checks, device punch
 * storage, reads and writes of branch, region, employee, device and fingerprint-template data, and
 * XML export files. Each database method gets a connection string from MakeConnectstring, runs its
 * SQL through SqlHelper or the parameterized static helpers at the end of the class, and turns the
 * result into a bool, scalar, DateTime or DataTable. Most catch blocks set the shared ErrFlag and
 * ErrLog and return a fallback (false, null, 0, an empty string or 1900-01-01), so callers read
 * ErrFlag to tell a failure from an ordinary negative result. Several Get methods name their
 * DataTable columns exactly as a matching Generate...XMLFile method reads them. Those writers save
 * one element per row into a uniquely named file under ~/XMLFile/ and return its full path.
 */
using System;
using System.Web;
using System.Web.Hosting;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Net.Sockets;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using ErrorHandler;

namespace AttendanceHandlerService
{
    /// <summary>
    /// Each instance holds one error slot and three helper objects. Apart from that error state,
    /// the public methods do not depend on one another's calls. The static helpers at the end of
    /// the class take everything they need as arguments.
    /// </summary>
    public class DataHandler
    {
        #region Declarations

        /// <summary>
        /// Text of the latest caught failure, usually "DB_" plus the method name, a colon and the
        /// exception message. Some XML writers store the bare message instead.
        /// </summary>
        private string vErrLog = string.Empty;
        /// <summary>
        /// Set to true by a catch block and left that way until ClearErrors runs. Methods that skip
        /// ClearErrors therefore leave an earlier failure visible even when they succeed
        /// themselves.
        /// </summary>
        private bool vErrFlag = false;
        /// <summary>
        /// Besides ErrLog, this object receives error text from GenerateLogXMLFile, GetDUIDByEmpId,
        /// StoreDUIDConflict, UpdateEmpEnrollPat and UpdateEmpDevPwd. The other methods record
        /// failures in ErrLog alone.
        /// </summary>
        ErrorHandlerClass objErr = new ErrorHandlerClass();
        /// <summary>
        /// Runs the SQL text assembled in this class: opening and closing connections, readers,
        /// scalars and non-queries for every statement that carries no SqlParameter.
        /// </summary>
        SqlHelper objSQLHelper = new SqlHelper();
        /// <summary>
        /// Supplies connection strings. VerifyUser and CheckAccId use AccountString. The rest build
        /// theirs with tmSAASString from the account id converted to text, so each account's data
        /// is reached through its own string.
        /// </summary>
        MakeConnectstring MConstr = new MakeConnectstring();
        #endregion

        #region Error Hndling

        /// <summary>
        /// Check this after a call. A false, null, 0 or 1900 result alone cannot tell "not found"
        /// from "failed"; for example, CheckDevice returns false in both cases.
        /// </summary>
        public bool ErrFlag
        {
            get { return vErrFlag; }
            set { vErrFlag = value; }
        }

        /// <summary>
        /// Pairs with ErrFlag. It has text after a caught exception, or after a caller assigns it
        /// through the setter.
        /// </summary>
        public string ErrLog
        {
            get { return vErrLog; }
            set { vErrLog = value; }
        }
        /// <summary>
        /// Most methods call this on entry, so the flag and log describe only the latest call on
        /// this instance. Two calls running at once on the same instance overwrite each other's
        /// error state.
        /// </summary>
        public void ClearErrors()
        {
            vErrFlag = false;
            vErrLog = string.Empty;
        }

        #endregion

        #region Verify User

        /// <summary>
        /// Compares the caller's id and password with the Customer_id and Password of the
        /// SystemParameter row whose id is '1', in the account database. Both comparisons use
        /// string.Equals, which is ordinal and case-sensitive. A mismatch and an error both return
        /// false; ErrFlag tells them apart.
        /// </summary>
        public bool VerifyUser(string idno, string password)
        {
            bool vFlag = false;
            string vQry, vInstId, vPassword;
            vQry = "select Customer_id,Password from SystemParameter where id='1'";
            vInstId = ""; vPassword = "";
            string connectionString;
            connectionString = MConstr.AccountString();
            // The connection is opened before the try, so a failure to open reaches the caller as
            // an exception instead of setting ErrFlag. The finally block releases the connection
            // on both the success and the catch path.
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, vQry);
                // If the query yields more than one row, the loop keeps the values from the last
                // row read.
                while (dr.Read())
                {
                    vInstId = dr["Customer_id"].ToString();
                    vPassword = dr["Password"].ToString();
                }
                dr.Close();
                // A null idno throws NullReferenceException here. The catch turns it into false
                // with ErrFlag set and ErrLog starting "DB_VerifyUser :".
                if (idno.Equals(vInstId) && password.Equals(vPassword))
                {
                    vFlag = true;
                }
                objSQLHelper.CloseConnection(ref cnn);
                return vFlag;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_VerifyUser :" + ex.Message;
                return false;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Reports whether the Account_Master row for AccId has Status equal to 1. It returns false
        /// for a missing account, for any other status value, or after an error.
        /// </summary>
        public bool CheckAccId(int AccId)
        {
            string connectionString;
            connectionString = MConstr.AccountString();
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            bool retVal = false;
            try
            {
                ClearErrors();
                string sqlqry;
                // AccId is an int, so the quoted text holds only digits and an optional minus
                // sign. For example, 42 gives "Where Acc_Id='42'", and SQL Server compares that
                // literal with the column under its own type rules.
                sqlqry = "Select Acc_Id,Status From Account_Master Where Acc_Id='" + AccId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                // HasRows only chooses between running the loop and setting false directly. The
                // reader is closed on both branches before returning.
                if (dr.HasRows == true)
                {
                    while (dr.Read())
                    {

                        // Status is read as text and then parsed. A NULL status, which becomes
                        // empty text, or any non-numeric status throws FormatException, and the
                        // method returns false with ErrFlag set. With several rows for one id, the
                        // last row read decides.
                        if (Convert.ToInt32(dr["Status"].ToString()) == 1)
                        {
                            retVal = true;
                        }
                        else
                        {
                            retVal = false;
                        }
                    }
                    dr.Close();
                }
                else
                {
                    retVal = false;
                    dr.Close();
                }
                return retVal;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_CheckAccId :" + ex.Message;
                return false;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Looks for an Emp_Login row, joined to Employees, whose employee code and stored password
        /// both equal the given values in the account's own database. HasRows alone decides the
        /// result, so duplicate matches change nothing. Both values go in as parameters through
        /// TextParam, so a null argument is compared as empty text.
        /// </summary>
        public bool CheckUserNamePassword(int AccID, string UserName, string vPassword)
        {
            string connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(AccID));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            bool retVal = false;
            try
            {
                ClearErrors();
                string sqlqry;
                // SQL Server decides password equality under the column's collation, so case
                // sensitivity depends on the database settings, not on this C# code.
                sqlqry = "SELECT E.Emp_Code, EL.Password FROM Emp_Login EL INNER JOIN Employees E ON EL.Emp_Id = E.Id WHERE E.Emp_Code=@UserName And EL.Password=@Password";

                // The command and reader come from GetReaderWithParams on this same connection.
                // The reader is closed on both branches before the finally block releases the
                // connection.
                SqlDataReader dr = GetReaderWithParams(cnn, sqlqry, TextParam("@UserName", UserName), TextParam("@Password", vPassword));
                if (dr.HasRows == true)
                {
                    retVal = true;
                    dr.Close();
                }
                else
                {
                    retVal = false;
                    dr.Close();
                }
                return retVal;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_CheckUserNamePassword :" + ex.Message;
                return false;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Returns the Emp_Id of the matching login, or 0 when nothing matches or an error occurs.
        /// ExecuteScalarWithParams opens and disposes its own connection, so this method needs no
        /// finally block.
        /// </summary>
        public int GetUserId(int AccId, string UserName, string vPassword)
        {
            int vUserId = 0;
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "SELECT EL.Emp_Id FROM Emp_Login EL INNER JOIN Employees E ON EL.Emp_Id = E.Id Where E.Emp_Code=@UserName And EL.Password=@Password";
                String connectionString = MConstr.tmSAASString(Convert.ToString(AccId));
                // When no login matches, ExecuteScalar returns null and Convert.ToInt32(null) is
                // 0. When several match, the first row returned wins, and the query does not fix
                // its order.
                vUserId = Convert.ToInt32(ExecuteScalarWithParams(connectionString, sqlqry, TextParam("@UserName", UserName), TextParam("@Password", vPassword)));
                return vUserId;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetUserId :" + ex.Message;
                // vUserId is still 0 here, because the assignment that threw never completed.
                return vUserId;
            }
        }

        #endregion

        #region Authenticate Password

        /// <summary>
        /// Encrypts the password with Rijndael (AES, 256-bit key, CBC mode) and returns the
        /// ciphertext as Base64. The key and IV are derived from fixed values on every call, so one
        /// password always produces the same string. Two encodings of the same password can
        /// therefore be compared as plain strings.
        /// </summary>
        public string CreateHash(string vPassWord)
        {
            try
            {
                // The salt is the UTF-8 bytes of a fixed string. Changing it, the passphrase or
                // the iteration count changes every stored result, and earlier outputs will no
                // longer match.
                byte[] salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");
                // PBKDF2 with 1000 iterations. The same derivation object hands out the 32 key
                // bytes first and then the next 16 bytes as the IV, so swapping the two GetBytes
                // calls would change every output.
                Rfc2898DeriveBytes objEKey = new Rfc2898DeriveBytes("PASSPHRASE_PLACEHOLDER", salt, 1000);
                byte[] key = objEKey.GetBytes(32);
                byte[] iv = objEKey.GetBytes(16);
                // The 32-byte key matches KeySize 256. The block size stays at the default 128
                // bits, which is why the IV is 16 bytes, and the padding stays at the default
                // PKCS7.
                RijndaelManaged objRijndaelManaged = new RijndaelManaged();
                objRijndaelManaged.KeySize = 256;
                objRijndaelManaged.Mode = CipherMode.CBC;
                objRijndaelManaged.Key = key;
                objRijndaelManaged.IV = iv;
                byte[] pswrdStrByteArray = UTF8Encoding.UTF8.GetBytes(vPassWord);

                // Worked sizes: a 5-byte password pads to one 16-byte block, which Base64 encodes
                // as 24 characters. A password of exactly 16 bytes gains a whole padding block,
                // giving 32 bytes and 44 characters.
                MemoryStream msEncrypt = new MemoryStream();
                CryptoStream csEncrypt = new CryptoStream(msEncrypt, objRijndaelManaged.CreateEncryptor(), CryptoStreamMode.Write);
                csEncrypt.Write(pswrdStrByteArray, 0, pswrdStrByteArray.Length);
                // Closing the CryptoStream writes the final padded block into msEncrypt; reading
                // the array before this would miss it. MemoryStream.ToArray still works after the
                // stream has been closed.
                csEncrypt.Close();
                byte[] encrypted = msEncrypt.ToArray();
                return Convert.ToBase64String(encrypted);
            }
            catch (Exception ex)
            {
                // On failure, the exception's message is returned in place of Base64, and ErrFlag
                // and ErrLog are left as they were.
                return ex.Message;
            }
        }

        #endregion

        #region Method to Store Device Logs

        /// <summary>
        /// Passes one device punch to spAddRawAttendanceLog in the account database. A true result
        /// means only that the command completed without an exception; it says nothing about what
        /// the procedure did with the row.
        /// </summary>
        public bool InsertintoAttandance(int AccID, int Machine_num, int FID, int Verification, DateTime TimeStamp, int vBranchId)
        {
            string connectionString = string.Empty;
            try
            {
                ClearErrors();
                connectionString = MConstr.tmSAASString(Convert.ToString(AccID));
                string sqlqry;
                // Worked text: Machine_num 3, FID 120, Verification 1 and vBranchId 7 give "Exec
                // spAddRawAttendanceLog 3,120,1,'<timestamp>','7'". In the format, HH is the
                // 24-hour clock, ':' is the current culture's time separator, and '-' is a
                // literal.
                sqlqry = "Exec spAddRawAttendanceLog " + Machine_num + "," + FID + "," + Verification + ",'" + TimeStamp.ToString("yyyy-MM-dd HH:mm:ss") + "','" + vBranchId + "'";

                objSQLHelper.GetExecuteNonQueryByCommand(connectionString, sqlqry);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_InsertintoAttandance :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Copies the newest raw log timestamp of the branch into BranchTS.LastDownLoadTS.
        /// Afterwards GetBranchLastDownloadTs returns the value GetLastDownloadTS computes at this
        /// moment. This method does not call ClearErrors, so an earlier failure stays flagged after
        /// a success.
        /// </summary>
        public bool LastUpdateTimeStamp(int AccId, int vBranchId)
        {
            string connectionString = string.Empty;
            try
            {
                connectionString = MConstr.tmSAASString(Convert.ToString(AccId));
                string sqlqry;
                // MAX over zero rows is NULL. ISNULL turns a branch with no logs into 1900-01-01
                // 00:00:00, so the scalar converts to that date rather than failing.
                sqlqry = "Select ISNULL(max([TimeStamp]), '1900-01-01 00:00:00') as TS from Rawattendancelog Where Branch_Id='" + vBranchId + "'";
                DateTime TS = Convert.ToDateTime(objSQLHelper.GetExecuteScalarByCommand(connectionString, sqlqry));
                connectionString = MConstr.tmSAASString(Convert.ToString(AccId));
                // The read and this update are two separate commands, so a log inserted between
                // them is not reflected in the stored value. In "yyyy/MM/dd" the '/' is replaced
                // by the current culture's date separator.
                sqlqry = "Update BranchTS set LastDownLoadTS='" + TS.ToString("yyyy/MM/dd HH:mm:ss") + "' Where BranchId='" + vBranchId + "'";
                objSQLHelper.GetExecuteNonQueryByCommand(connectionString, sqlqry);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_LastUpdateTimeStamp :" + ex.Message;
                return false;
            }
        }

        #endregion

        #region Get Branch, Region and Employee

        /// <summary>
        /// Lists every Branch_Master row as BranchId and BranchName, the two columns
        /// GenerateLogXMLFile reads. It returns null on error and does not call ClearErrors.
        /// </summary>
        public DataTable GetBranch(int AccID)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(AccID));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                DataTable tblBranch = new DataTable();
                tblBranch.Columns.Add("BranchId", typeof(int));
                tblBranch.Columns.Add("BranchName");

                string sqlqry;
                sqlqry = "Select id,Branch_Name From Branch_Master";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    // Rows.Add fills columns by position: id goes into the int BranchId column and
                    // Branch_Name into BranchName.
                    tblBranch.Rows.Add(dr["id"], dr["Branch_Name"]);
                }
                dr.Close();
                return tblBranch;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetBranch :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Same source as GetBranch with BranchCode and BranchKey added. These are the four columns
        /// GenerateAllBranchXMLFile reads.
        /// </summary>
        public DataTable GetAllBranch(int AccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(AccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                DataTable tblBranch = new DataTable();
                tblBranch.Columns.Add("BranchId", typeof(int));
                tblBranch.Columns.Add("BranchName");
                tblBranch.Columns.Add("BranchCode");
                tblBranch.Columns.Add("BranchKey");

                string sqlqry;
                sqlqry = "Select Id,Branch_Code,Branch_Name,BranchKey from Branch_Master";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    // Arguments must follow the table's column order (Id, Name, Code, Key), not
                    // the SELECT order (Id, Code, Name, Key). Swapping them would silently
                    // exchange code and name.
                    tblBranch.Rows.Add(dr["Id"], dr["Branch_Name"], dr["Branch_Code"], dr["BranchKey"]);
                }
                dr.Close();
                objSQLHelper.CloseConnection(ref cnn);
                return tblBranch;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetAllBranch :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Adds Region_Id to GetAllBranch's four columns, matching what
        /// GenerateAllBranchRegionXMLFile reads.
        /// </summary>
        public DataTable GetAllBranchWithRegion(int AccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(AccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                DataTable tblBranch = new DataTable();
                tblBranch.Columns.Add("BranchId", typeof(int));
                tblBranch.Columns.Add("BranchName");
                tblBranch.Columns.Add("BranchCode");
                tblBranch.Columns.Add("BranchKey");
                tblBranch.Columns.Add("RegionId", typeof(int));
                string sqlqry;
                sqlqry = "Select id,Branch_Code,Branch_Name,BranchKey,Region_Id from Branch_Master";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    // A NULL Region_Id is stored as DBNull in the int column. The XML writer later
                    // emits it as an empty RegionId element.
                    tblBranch.Rows.Add(dr["id"], dr["Branch_Name"], dr["Branch_Code"], dr["BranchKey"], dr["Region_Id"]);
                }
                dr.Close();
                return tblBranch;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetAllBranchWithRegion :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Reads the whole Region table, including ParentId, into the four columns
        /// GenerateAllRegionXMLFile reads. It returns null on error and does not call ClearErrors.
        /// </summary>
        public DataTable GetAllRegion(int AccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(AccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                DataTable tblRegion = new DataTable();
                tblRegion.Columns.Add("RegionId", typeof(int));
                tblRegion.Columns.Add("RegionName");
                tblRegion.Columns.Add("RegionCode");
                tblRegion.Columns.Add("ParentId", typeof(int));

                string sqlqry;
                sqlqry = "Select id,RegionName,RegionCode,ParentId From Region";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    // Values are passed as raw reader objects, so a NULL ParentId stays DBNull
                    // instead of failing the int column.
                    tblRegion.Rows.Add(dr["id"], dr["RegionName"], dr["RegionCode"], dr["ParentId"]);
                }
                dr.Close();
                return tblRegion;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetAllRegion :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Writes a BranchMaster document with one Branch element (BranchId, BranchName) per table
        /// row. It returns the saved file's full path, or an empty string on failure. A null table
        /// throws inside the try and also ends in the empty-string result.
        /// </summary>
        public string GenerateLogXMLFile(DataTable tblBranch)
        {
            string vFile = string.Empty;
            string vPath;
            try
            {
                ClearErrors();
                // The file name is "XML", then 14 digits of local time, then the 32 hex digits of
                // a new Guid, then ".xml": 53 characters in total. The Guid keeps two files
                // created in the same second from colliding.
                vFile = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                // Resolves the virtual folder ~/XMLFile/ to a physical path. The folder must
                // already exist, because XmlDocument.Save does not create directories and throws
                // for a missing one.
                vPath = HostingEnvironment.MapPath("~/XMLFile/");
                XmlDocument xmlDoc = new XmlDocument();
                // Encoding and standalone are passed as null, so the declaration names only the
                // XML version.
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", null, null);
                xmlDoc.AppendChild(xmldecl);

                // A document needs exactly one root element. The rows become its children in table
                // order.
                XmlElement xmlBranchList = xmlDoc.CreateElement("BranchMaster");
                xmlDoc.AppendChild(xmlBranchList);

                foreach (DataRow dr in tblBranch.Rows)
                {
                    XmlNode Branch, BranchId, BranchName;
                    Branch = xmlDoc.CreateElement("Branch");

                    BranchId = xmlDoc.CreateElement("BranchId");
                    // ToString turns DBNull into empty text, so a NULL column produces an empty
                    // element rather than a missing one.
                    BranchId.InnerText = dr["BranchId"].ToString();
                    Branch.AppendChild(BranchId);

                    BranchName = xmlDoc.CreateElement("BranchName");
                    BranchName.InnerText = dr["BranchName"].ToString();
                    Branch.AppendChild(BranchName);

                    xmlBranchList.AppendChild(Branch);

                }
                // Save replaces a file of the same name if one exists; the unique name makes that
                // unlikely.
                xmlDoc.Save(vPath + vFile);
                return vPath + vFile;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = ex.Message;
                // Among the XML writers, only this one also hands the message to
                // ErrorHandlerClass, with the literal "64" as the second argument. ErrLog here
                // holds the bare exception message without a method prefix.
                objErr.GetErrorMessage(vErrLog, "64");
                return string.Empty;
            }
        }

        /// <summary>
        /// Same layout as GenerateLogXMLFile, with BranchCode and BranchKey added to each Branch
        /// element. It expects the columns built by GetAllBranch, GetRegionBranch and
        /// GetBranchInfo.
        /// </summary>
        public string GenerateAllBranchXMLFile(DataTable tblBranch)
        {
            string vFile = string.Empty;
            string vPath;
            try
            {
                ClearErrors();
                vFile = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                vPath = HostingEnvironment.MapPath("~/XMLFile/");
                XmlDocument xmlDoc = new XmlDocument();
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", null, null);
                xmlDoc.AppendChild(xmldecl);

                XmlElement xmlBranchList = xmlDoc.CreateElement("BranchMaster");
                xmlDoc.AppendChild(xmlBranchList);

                foreach (DataRow dr in tblBranch.Rows)
                {
                    XmlNode Branch, BranchId, BranchName, BranchCode, BranchKey;
                    Branch = xmlDoc.CreateElement("Branch");

                    BranchId = xmlDoc.CreateElement("BranchId");
                    // Element order inside Branch follows this code, not the DataTable's column
                    // order: BranchId, BranchName, BranchCode, then BranchKey.
                    BranchId.InnerText = dr["BranchId"].ToString();
                    Branch.AppendChild(BranchId);

                    BranchName = xmlDoc.CreateElement("BranchName");
                    BranchName.InnerText = dr["BranchName"].ToString();
                    Branch.AppendChild(BranchName);

                    BranchCode = xmlDoc.CreateElement("BranchCode");
                    BranchCode.InnerText = dr["BranchCode"].ToString();
                    Branch.AppendChild(BranchCode);

                    BranchKey = xmlDoc.CreateElement("BranchKey");
                    BranchKey.InnerText = dr["BranchKey"].ToString();
                    Branch.AppendChild(BranchKey);

                    xmlBranchList.AppendChild(Branch);

                }
                xmlDoc.Save(vPath + vFile);
                return vPath + vFile;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Extends the branch layout with a RegionId element, read from the table
        /// GetAllBranchWithRegion builds.
        /// </summary>
        public string GenerateAllBranchRegionXMLFile(DataTable tblBranch)
        {
            string vFile;
            string vPath;
            try
            {
                ClearErrors();
                vFile = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                vPath = HostingEnvironment.MapPath("~/XMLFile/");
                XmlDocument xmlDoc = new XmlDocument();
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", null, null);
                xmlDoc.AppendChild(xmldecl);

                XmlElement xmlBranchList = xmlDoc.CreateElement("BranchMaster");
                xmlDoc.AppendChild(xmlBranchList);

                foreach (DataRow dr in tblBranch.Rows)
                {
                    XmlNode Branch, BranchId, BranchName, BranchCode, BranchKey, RegionId;
                    Branch = xmlDoc.CreateElement("Branch");

                    BranchId = xmlDoc.CreateElement("BranchId");
                    BranchId.InnerText = dr["BranchId"].ToString();
                    Branch.AppendChild(BranchId);

                    BranchName = xmlDoc.CreateElement("BranchName");
                    BranchName.InnerText = dr["BranchName"].ToString();
                    Branch.AppendChild(BranchName);

                    BranchCode = xmlDoc.CreateElement("BranchCode");
                    BranchCode.InnerText = dr["BranchCode"].ToString();
                    Branch.AppendChild(BranchCode);

                    BranchKey = xmlDoc.CreateElement("BranchKey");
                    BranchKey.InnerText = dr["BranchKey"].ToString();
                    Branch.AppendChild(BranchKey);

                    RegionId = xmlDoc.CreateElement("RegionId");
                    // A table without a RegionId column throws ArgumentException here on the first
                    // row, and the method returns an empty string with ErrFlag set.
                    RegionId.InnerText = dr["RegionId"].ToString();
                    Branch.AppendChild(RegionId);

                    xmlBranchList.AppendChild(Branch);

                }
                xmlDoc.Save(vPath + vFile);
                return vPath + vFile;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes a RegionMaster root holding one Region element per row, with RegionId,
        /// RegionName, RegionCode and ParentId. These match GetAllRegion's columns.
        /// </summary>
        public string GenerateAllRegionXMLFile(DataTable tblRegion)
        {
            string vFile;
            string vPath;
            try
            {
                ClearErrors();
                vFile = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                vPath = HostingEnvironment.MapPath("~/XMLFile/");
                XmlDocument xmlDoc = new XmlDocument();
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", null, null);
                xmlDoc.AppendChild(xmldecl);

                XmlElement xmlRegionList = xmlDoc.CreateElement("RegionMaster");
                xmlDoc.AppendChild(xmlRegionList);

                foreach (DataRow dr in tblRegion.Rows)
                {
                    XmlNode Region, RegionId, RegionName, RegionCode, ParentId;
                    Region = xmlDoc.CreateElement("Region");

                    RegionId = xmlDoc.CreateElement("RegionId");
                    RegionId.InnerText = dr["RegionId"].ToString();
                    Region.AppendChild(RegionId);

                    RegionName = xmlDoc.CreateElement("RegionName");
                    RegionName.InnerText = dr["RegionName"].ToString();
                    Region.AppendChild(RegionName);

                    RegionCode = xmlDoc.CreateElement("RegionCode");
                    RegionCode.InnerText = dr["RegionCode"].ToString();
                    Region.AppendChild(RegionCode);

                    ParentId = xmlDoc.CreateElement("ParentId");
                    // A NULL ParentId comes out as an empty ParentId element, so readers of the
                    // file see empty text there rather than a missing element.
                    ParentId.InnerText = dr["ParentId"].ToString();
                    Region.AppendChild(ParentId);

                    xmlRegionList.AppendChild(Region);

                }
                xmlDoc.Save(vPath + vFile);
                return vPath + vFile;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns true when the Branch_Master row with this id has a BranchKey equal to the given
        /// key. The comparison is an ordinal, case-sensitive string equality. It returns false for
        /// an unknown branch, a different key, or an error.
        /// </summary>
        public bool CheckBranchKey(int vBranchId, string vBranchKey, int AccID)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(AccID));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            bool retVal = false;
            try
            {
                ClearErrors();
                string sqlqry;
                // Worked text: vBranchId 12 gives "where Id='12'".
                sqlqry = "Select BranchKey From Branch_Master where Id='" + vBranchId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                if (dr.HasRows == true) //BRANCH EXISTS
                {
                    while (dr.Read())
                    {
                        string vBranKey = dr["BranchKey"].ToString();
                        // With several rows for one id, each pass overwrites retVal, so only the
                        // last row's comparison survives the loop.
                        if (vBranKey == vBranchKey)
                        {
                            retVal = true;
                        }
                        else
                        {
                            retVal = false;
                        }
                    }
                }
                else //BRANCH DOES NOT EXIST
                {
                    retVal = false;
                }
                dr.Close();
                return retVal;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_CheckBranchKey :" + ex.Message;
                return false;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Builds one branch's employee list from two sources on one connection: a join over
        /// Employees and its related tables, then the rows spGetAuxEmpByBranch returns. Both sets
        /// are appended to the same table without de-duplication, so an employee returned by both
        /// appears twice. The columns match GenerateEmpXMLFile. This method does not call
        /// ClearErrors.
        /// </summary>
        public DataTable GetBranchEmployee(int vBranchId, int AccID)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(AccID));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                DataTable tblEmployee = new DataTable();
                tblEmployee.Columns.Add("EmpId", typeof(int));
                tblEmployee.Columns.Add("EmpName");
                tblEmployee.Columns.Add("FID");
                tblEmployee.Columns.Add("CardNo");
                tblEmployee.Columns.Add("PassWord");
                tblEmployee.Columns.Add("DisplayName");
                tblEmployee.Columns.Add("DepartmentId", typeof(int));
                tblEmployee.Columns.Add("DepartmentName");
                tblEmployee.Columns.Add("Status");
                tblEmployee.Columns.Add("EmpCode");
                string sqlqry;
                // The inner joins leave out any employee lacking a personal, bio, designation or
                // department row. An employee with several designation rows produces one output
                // row per designation.
                sqlqry = "SELECT EPD.Emp_Id, EPD.FirstName, EPD.LastName, E.Emp_Code, EBD.DUID,EBD.RFIDCard, EBD.Password, EBD.DisplayName, ED.Dept_Id, D.Department, E.Status " +
                        "FROM Employees E INNER JOIN EmployeePersonalDetails EPD ON E.Id = EPD.Emp_Id INNER JOIN EmployeeBioDetails EBD ON E.Id = EBD.Emp_Id " +
                        "INNER JOIN Employee_Designation ED ON E.Id = ED.Emp_Id INNER JOIN Departments D ON ED.Dept_Id = D.id " +
                        "WHERE E.Branch_Id='" + vBranchId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    // EmpName is FirstName, a space and LastName; a NULL part becomes empty text
                    // around the space. EmpId and DepartmentId are int columns given text, so an
                    // empty or non-numeric value throws during Rows.Add and the whole call returns
                    // null.
                    tblEmployee.Rows.Add(dr["Emp_Id"].ToString(), dr["FirstName"].ToString() + ' ' + dr["LastName"].ToString(), dr["DUID"], dr["RFIDCard"].ToString(), dr["Password"].ToString(),
                            dr["DisplayName"].ToString(), dr["Dept_Id"].ToString(), dr["Department"].ToString(), dr["Status"].ToString(), dr["Emp_Code"].ToString());
                }
                // The first reader must be closed before the second query runs on the same
                // connection. A connection without MARS in its connection string allows only one
                // open reader at a time.
                dr.Close();

                sqlqry = string.Empty;

                // The procedure's result must expose the same column names read below. A missing
                // name makes the indexer throw, and the method returns null.
                sqlqry = "EXEC spGetAuxEmpByBranch '" + vBranchId + "'";
                dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblEmployee.Rows.Add(dr["Emp_Id"].ToString(), dr["FirstName"].ToString() + ' ' + dr["LastName"].ToString(), dr["DUID"], dr["RFIDCard"].ToString(), dr["Password"].ToString(),
                            dr["DisplayName"].ToString(), dr["Dept_Id"].ToString(), dr["Department"].ToString(), dr["Status"].ToString(), dr["Emp_Code"].ToString());
                }
                dr.Close();
                return tblEmployee;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetBranchEmployee :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Writes an EmployeeMaster document with one Employee element per row. On the way, EmpId
        /// is renamed EmployeeId and CardNo becomes RFIDNo.
        /// </summary>
        public string GenerateEmpXMLFile(DataTable tblEmployee)
        {
            string vFile = string.Empty;
            string vPath;
            try
            {
                ClearErrors();
                vFile = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                vPath = HostingEnvironment.MapPath("~/XMLFile/");
                XmlDocument xmlDoc = new XmlDocument();
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", null, null);
                xmlDoc.AppendChild(xmldecl);

                XmlElement xmlEmployeeList = xmlDoc.CreateElement("EmployeeMaster");
                xmlDoc.AppendChild(xmlEmployeeList);

                foreach (DataRow dr in tblEmployee.Rows)
                {
                    XmlNode Employee, EmployeeId, EmployeeName, FID, RFIDNo, Password, DisplayName;
                    XmlNode DepartmentId, DepartmentName, Status, EmpCode;
                    Employee = xmlDoc.CreateElement("Employee");

                    EmployeeId = xmlDoc.CreateElement("EmployeeId");
                    EmployeeId.InnerText = dr["EmpId"].ToString();
                    Employee.AppendChild(EmployeeId);

                    EmployeeName = xmlDoc.CreateElement("EmployeeName");
                    EmployeeName.InnerText = dr["EmpName"].ToString();
                    Employee.AppendChild(EmployeeName);

                    FID = xmlDoc.CreateElement("FID");
                    FID.InnerText = dr["FID"].ToString();
                    Employee.AppendChild(FID);

                    RFIDNo = xmlDoc.CreateElement("RFIDNo");
                    RFIDNo.InnerText = dr["CardNo"].ToString();
                    Employee.AppendChild(RFIDNo);

                    Password = xmlDoc.CreateElement("Password");
                    // The table built by GetBranchEmployee names this column PassWord. The lookup
                    // still finds it, because DataTable resolves a column name case-insensitively
                    // when there is no exact match.
                    Password.InnerText = dr["Password"].ToString();
                    Employee.AppendChild(Password);

                    DisplayName = xmlDoc.CreateElement("DisplayName");
                    DisplayName.InnerText = dr["DisplayName"].ToString();
                    Employee.AppendChild(DisplayName);

                    DepartmentId = xmlDoc.CreateElement("DepartmentId");
                    DepartmentId.InnerText = dr["DepartmentId"].ToString();
                    Employee.AppendChild(DepartmentId);

                    DepartmentName = xmlDoc.CreateElement("DepartmentName");
                    DepartmentName.InnerText = dr["DepartmentName"].ToString();
                    Employee.AppendChild(DepartmentName);

                    Status = xmlDoc.CreateElement("Status");
                    Status.InnerText = dr["Status"].ToString();
                    Employee.AppendChild(Status);

                    EmpCode = xmlDoc.CreateElement("EmpCode");
                    EmpCode.InnerText = dr["EmpCode"].ToString();
                    Employee.AppendChild(EmpCode);

                    xmlEmployeeList.AppendChild(Employee);

                }
                xmlDoc.Save(vPath + vFile);
                return vPath + vFile;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes a DeviceMaster document of Device elements carrying DeviceId, DeviceName,
        /// IpAddress, DeviceTypeId and MacNum. These are all column names in the table GetDevice
        /// builds; that table's DeviceType column is not written.
        /// </summary>
        public string GenerateDevXMLFile(DataTable tblDevice)
        {
            string vFile = string.Empty;
            string vPath;
            try
            {
                ClearErrors();
                vFile = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";

                vPath = HostingEnvironment.MapPath("~/XMLFile/");
                XmlDocument xmlDoc = new XmlDocument();
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", null, null);
                xmlDoc.AppendChild(xmldecl);

                XmlElement xmlDeviceList = xmlDoc.CreateElement("DeviceMaster");
                xmlDoc.AppendChild(xmlDeviceList);

                foreach (DataRow dr in tblDevice.Rows)
                {
                    XmlNode Device, DeviceId, DeviceName, IpAddress, DeviceTypeId, MacNum;
                    Device = xmlDoc.CreateElement("Device");

                    DeviceId = xmlDoc.CreateElement("DeviceId");
                    DeviceId.InnerText = dr["DeviceId"].ToString();
                    Device.AppendChild(DeviceId);

                    DeviceName = xmlDoc.CreateElement("DeviceName");
                    DeviceName.InnerText = dr["DeviceName"].ToString();
                    Device.AppendChild(DeviceName);

                    IpAddress = xmlDoc.CreateElement("IpAddress");
                    IpAddress.InnerText = dr["IpAddress"].ToString();
                    Device.AppendChild(IpAddress);

                    DeviceTypeId = xmlDoc.CreateElement("DeviceTypeId");
                    DeviceTypeId.InnerText = dr["DeviceTypeId"].ToString();
                    Device.AppendChild(DeviceTypeId);

                    MacNum = xmlDoc.CreateElement("MacNum");
                    MacNum.InnerText = dr["MacNum"].ToString();
                    Device.AppendChild(MacNum);

                    xmlDeviceList.AppendChild(Device);

                }
                xmlDoc.Save(vPath + vFile);
                return vPath + vFile;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes one Template element per fingerprint row (DUID, FingerIndex, FingerTemplateStr,
        /// DeviceType) under a TemplateMaster root. It needs a FingerTemplateStr column, which the
        /// table from GetBranchTemlate has.
        /// </summary>
        public string GenerateEmpTemplateXMLFile(DataTable tblTemplate)
        {
            string vFile = string.Empty;
            string vPath;
            try
            {
                ClearErrors();
                vFile = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                vPath = HostingEnvironment.MapPath("~/XMLFile/");
                XmlDocument xmlDoc = new XmlDocument();
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", null, null);
                xmlDoc.AppendChild(xmldecl);

                XmlElement xmlTemplateList = xmlDoc.CreateElement("TemplateMaster");
                xmlDoc.AppendChild(xmlTemplateList);

                foreach (DataRow dr in tblTemplate.Rows)
                {
                    XmlNode Template, DUID, FingerIndex, FingerTemplateStr, DeviceType;
                    Template = xmlDoc.CreateElement("Template");

                    DUID = xmlDoc.CreateElement("DUID");
                    DUID.InnerText = dr["DUID"].ToString();
                    Template.AppendChild(DUID);

                    FingerIndex = xmlDoc.CreateElement("FingerIndex");
                    FingerIndex.InnerText = dr["FingerIndex"].ToString();
                    Template.AppendChild(FingerIndex);

                    FingerTemplateStr = xmlDoc.CreateElement("FingerTemplateStr");
                    // Assigning InnerText makes XmlDocument escape markup characters in the
                    // template text when it saves, so the text cannot break the document
                    // structure.
                    FingerTemplateStr.InnerText = dr["FingerTemplateStr"].ToString();
                    Template.AppendChild(FingerTemplateStr);

                    DeviceType = xmlDoc.CreateElement("DeviceType");
                    DeviceType.InnerText = dr["DeviceType"].ToString();
                    Template.AppendChild(DeviceType);

                    xmlTemplateList.AppendChild(Template);

                }
                xmlDoc.Save(vPath + vFile);
                return vPath + vFile;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes a RequestChange document with one DUIDRequest element of fifteen fields per row,
        /// using the names and order of GetDUIDChangeRequest's columns. That table can hold several
        /// rows for one request, one per joined template, so a single request may produce several
        /// DUIDRequest elements.
        /// </summary>
        public string GenrateChangeRequestXMLFile(DataTable tblDUIDChangeRequest)
        {
            string vFile = string.Empty;
            string vPath;
            try
            {
                ClearErrors();
                vFile = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                vPath = HostingEnvironment.MapPath("~/XMLFile/");
                XmlDocument xmlDoc = new XmlDocument();
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", null, null);
                xmlDoc.AppendChild(xmldecl);

                XmlElement xmlRequestList = xmlDoc.CreateElement("RequestChange");
                xmlDoc.AppendChild(xmlRequestList);

                foreach (DataRow dr in tblDUIDChangeRequest.Rows)
                {
                    XmlNode DUIDRequest, RequestId, EmpId, EmpName, EmpCode, NewDUID, Password, DisplayName, DeptId, DeptName, EnrollPattern;
                    XmlNode FingerIndex, Template, BranchId, UserId, RequestType;
                    DUIDRequest = xmlDoc.CreateElement("DUIDRequest");

                    RequestId = xmlDoc.CreateElement("RequestId");
                    RequestId.InnerText = dr["RequestId"].ToString();
                    DUIDRequest.AppendChild(RequestId);

                    EmpId = xmlDoc.CreateElement("EmpId");
                    EmpId.InnerText = dr["EmpId"].ToString();
                    DUIDRequest.AppendChild(EmpId);

                    EmpName = xmlDoc.CreateElement("EmpName");
                    EmpName.InnerText = dr["EmpName"].ToString();
                    DUIDRequest.AppendChild(EmpName);

                    EmpCode = xmlDoc.CreateElement("EmpCode");
                    EmpCode.InnerText = dr["EmpCode"].ToString();
                    DUIDRequest.AppendChild(EmpCode);

                    NewDUID = xmlDoc.CreateElement("NewDUID");
                    NewDUID.InnerText = dr["NewDUID"].ToString();
                    DUIDRequest.AppendChild(NewDUID);

                    Password = xmlDoc.CreateElement("Password");
                    Password.InnerText = dr["Password"].ToString();
                    DUIDRequest.AppendChild(Password);

                    DisplayName = xmlDoc.CreateElement("DisplayName");
                    DisplayName.InnerText = dr["DisplayName"].ToString();
                    DUIDRequest.AppendChild(DisplayName);

                    DeptId = xmlDoc.CreateElement("DeptId");
                    DeptId.InnerText = dr["DeptId"].ToString();
                    DUIDRequest.AppendChild(DeptId);

                    DeptName = xmlDoc.CreateElement("DeptName");
                    DeptName.InnerText = dr["DeptName"].ToString();
                    DUIDRequest.AppendChild(DeptName);

                    EnrollPattern = xmlDoc.CreateElement("EnrollPattern");
                    EnrollPattern.InnerText = dr["EnrollPattern"].ToString();
                    DUIDRequest.AppendChild(EnrollPattern);

                    FingerIndex = xmlDoc.CreateElement("FingerIndex");
                    FingerIndex.InnerText = dr["FingerIndex"].ToString();
                    DUIDRequest.AppendChild(FingerIndex);

                    Template = xmlDoc.CreateElement("Template");
                    // Template holds fingerprint text that came through a LEFT JOIN. A request
                    // with no stored template yields empty Template and FingerIndex elements.
                    Template.InnerText = dr["Template"].ToString();
                    DUIDRequest.AppendChild(Template);

                    BranchId = xmlDoc.CreateElement("BranchId");
                    BranchId.InnerText = dr["BranchId"].ToString();
                    DUIDRequest.AppendChild(BranchId);

                    UserId = xmlDoc.CreateElement("UserId");
                    UserId.InnerText = dr["UserId"].ToString();
                    DUIDRequest.AppendChild(UserId);

                    RequestType = xmlDoc.CreateElement("RequestType");
                    RequestType.InnerText = dr["RequestType"].ToString();
                    DUIDRequest.AppendChild(RequestType);

                    xmlRequestList.AppendChild(DUIDRequest);

                }
                xmlDoc.Save(vPath + vFile);
                return vPath + vFile;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Wraps one timestamp in a LastDownloadTS root with a single LastTimeStamp child. The
        /// 1900-01-01 fallback from GetLastDownloadTS or GetBranchLastDownloadTs is written as
        /// 1900-01-01 00:00:00.
        /// </summary>
        public string GenrateLstDwnTSXMLFile(DateTime vLastDwnTS)
        {
            string vFile = string.Empty;
            string vPath;
            try
            {
                ClearErrors();
                vFile = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                vPath = HostingEnvironment.MapPath("~/XMLFile/");
                XmlDocument xmlDoc = new XmlDocument();
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", null, null);
                xmlDoc.AppendChild(xmldecl);

                XmlElement xmlTS = xmlDoc.CreateElement("LastDownloadTS");
                xmlDoc.AppendChild(xmlTS);

                XmlNode LastTimeStamp;
                LastTimeStamp = xmlDoc.CreateElement("LastTimeStamp");
                LastTimeStamp.InnerText = vLastDwnTS.ToString("yyyy-MM-dd HH:mm:ss");
                xmlTS.AppendChild(LastTimeStamp);

                xmlDoc.Save(vPath + vFile);
                return vPath + vFile;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns true when Devices has a row with this DeviceId in this branch. The selected
        /// columns are not read; only HasRows matters. False covers both a missing device and an
        /// error.
        /// </summary>
        public bool CheckDevice(int vDeviceId, int vBranchId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                bool vFlag;
                string sqlqry;
                // Worked text: vDeviceId 5 and vBranchId 7 give "Where DeviceId='5' And
                // Branch_Id='7'".
                sqlqry = "Select id,ipAddress,refName,Machine_num,Device_Type_id From Devices Where DeviceId='" + vDeviceId + "' And Branch_Id='" + vBranchId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                if (dr.HasRows == true) //Device EXISTS
                {
                    vFlag = true;
                }
                else
                {
                    vFlag = false;
                }
                dr.Close();
                return vFlag;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_CheckDevice :" + ex.Message;
                return false;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Adds a Devices row. The int values are formatted into the SQL text, while the three
        /// strings go in as parameters. Nothing here checks for an existing row, so repeating the
        /// call with the same DeviceId and branch adds another row unless a database constraint
        /// rejects it.
        /// </summary>
        public bool InsertDev(int vDeviceID, string vDevName, string vIPAdd, string vMacNum, int vDevTtpe, int vBranchId, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                // The columns differ from the argument names: vMacNum is stored in Machine_num and
                // vDevName in refName.
                sqlqry = "Insert into Devices(DeviceId,ipAddress,refName,Machine_num,Device_Type_id,Branch_Id)values('" + vDeviceID + "',@IpAddress,@RefName,@MacNum,'" + vDevTtpe + "','" + vBranchId + "')";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                ExecuteNonQueryWithParams(connectionString, sqlqry, TextParam("@IpAddress", vIPAdd), TextParam("@RefName", vDevName), TextParam("@MacNum", vMacNum));
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_InsertDev :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Updates the device identified by DeviceId and branch. It returns true even when no row
        /// matched, because ExecuteNonQueryWithParams discards the affected-row count.
        /// </summary>
        public bool UpdateDev(int vDeviceID, string vDevName, string vIPAdd, string vMacNum, int vDevTtpe, int vBranchId, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                // The WHERE clause uses the same DeviceId and Branch_Id pair that CheckDevice
                // tests, so the two methods agree on which device is meant.
                sqlqry = "Update Devices set ipAddress=@IpAddress,refName=@RefName,Machine_num=@MacNum,Device_Type_id='" + vDevTtpe + "' Where DeviceId='" + vDeviceID + "' And Branch_Id='" + vBranchId + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                ExecuteNonQueryWithParams(connectionString, sqlqry, TextParam("@IpAddress", vIPAdd), TextParam("@RefName", vDevName), TextParam("@MacNum", vMacNum));
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_UpdateDev :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes a new DUID and device password for one employee into EmployeeBioDetails. Both
        /// values are ints sent as quoted decimal text; for example, a password of 1234 is sent as
        /// '1234'.
        /// </summary>
        public bool UpdateSyncEmpDUID(int vEmpId, int vDUID, int vUPWD, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                // A matching Emp_Id with zero rows in the table changes nothing, and the method
                // still returns true.
                sqlqry = "Update EmployeeBioDetails set DUID='" + vDUID + "',Password='" + vUPWD + "' Where Emp_Id='" + vEmpId + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                objSQLHelper.GetExecuteNonQueryByCommand(connectionString, sqlqry);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_UpdateSyncEmpDUID :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Exact-match test: returns true only when a DownloadFIDTemplate row has this DUID,
        /// branch, finger index, template text and device type. A changed template for the same
        /// finger therefore returns false.
        /// </summary>
        public bool CheckDownloadTemplate(int vDUID, string vFingerIndex, string vFingerTemplateStr, string vDeviceType, int vBranchId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                bool vFlag;
                string sqlqry;
                // The three string values go in as parameters, so the template text is compared as
                // data, whatever characters it contains.
                sqlqry = "Select * from DownloadFIDTemplate Where DUID='" + vDUID + "' And FingerIndex=@FingerIndex And FingerTemplateStr=@FingerTemplateStr And DeviceType=@DeviceType And BranchId='" + vBranchId + "'";

                SqlDataReader dr = GetReaderWithParams(cnn, sqlqry, TextParam("@FingerIndex", vFingerIndex), TextParam("@FingerTemplateStr", vFingerTemplateStr), TextParam("@DeviceType", vDeviceType));
                if (dr.HasRows == true)
                {
                    vFlag = true;
                }
                else
                {
                    vFlag = false;
                }
                dr.Close();
                return vFlag;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_CheckDownloadTemplate :" + ex.Message;
                return false;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Looser than CheckDownloadTemplate: it matches on DUID, finger index and branch only. It
        /// tells whether that finger is stored for the DUID regardless of template content or
        /// device type.
        /// </summary>
        public bool CheckDwnTemp(int vDUID, string vFingerIndex, int vBranchId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                bool vFlag;
                string sqlqry;
                // FingerIndex arrives as text and is passed as an nvarchar parameter. SQL Server
                // compares it with the column under its own conversion rules.
                sqlqry = "Select * from DownloadFIDTemplate Where DUID='" + vDUID + "' And FingerIndex=@FingerIndex  And BranchId='" + vBranchId + "'";

                SqlDataReader dr = GetReaderWithParams(cnn, sqlqry, TextParam("@FingerIndex", vFingerIndex));
                if (dr.HasRows == true)
                {
                    vFlag = true;
                }
                else
                {
                    vFlag = false;
                }
                dr.Close();
                return vFlag;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_CheckDwnTemp :" + ex.Message;
                return false;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Inserts a template row unconditionally. CheckDwnTemp or CheckDownloadTemplate report
        /// whether an equal row already exists.
        /// </summary>
        public bool InsertDownloadTemplate(int vDUID, string vFingerIndex, string vFingerTemplateStr, string vDeviceType, int vBranchId, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "Insert Into DownloadFIDTemplate (DUID,FingerIndex,FingerTemplateStr,DeviceType,BranchId)values('" + vDUID + "',@FingerIndex,@FingerTemplateStr,@DeviceType,'" + vBranchId + "')";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                ExecuteNonQueryWithParams(connectionString, sqlqry, TextParam("@FingerIndex", vFingerIndex), TextParam("@FingerTemplateStr", vFingerTemplateStr), TextParam("@DeviceType", vDeviceType));
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_InsertDownloadTemplate :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Hands the same five values InsertDownloadTemplate stores to spUpdateDUIDTemplate. Which
        /// row changes is decided inside that procedure.
        /// </summary>
        public bool UpdateDownloadTemplate(int vDUID, string vFingerIndex, string vFingerTemplateStr, string vDeviceType, int vBranchId, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "EXEC spUpdateDUIDTemplate '" + vDUID + "',@FingerIndex,@FingerTemplateStr,@DeviceType,'" + vBranchId + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                ExecuteNonQueryWithParams(connectionString, sqlqry, TextParam("@FingerIndex", vFingerIndex), TextParam("@FingerTemplateStr", vFingerTemplateStr), TextParam("@DeviceType", vDeviceType));
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_UpdateDownloadTemplate :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns every template row stored for one branch, in the four columns
        /// GenerateEmpTemplateXMLFile reads. This method does not call ClearErrors.
        /// </summary>
        public DataTable GetBranchTemlate(int vBranchId, int AccID)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(AccID));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                DataTable tblTemplate = new DataTable();
                tblTemplate.Columns.Add("DUID", typeof(int));
                tblTemplate.Columns.Add("FingerIndex", typeof(int));
                tblTemplate.Columns.Add("FingerTemplateStr");
                tblTemplate.Columns.Add("DeviceType");


                string sqlqry;
                sqlqry = "Select DUID,FingerIndex,FingerTemplateStr,DeviceType From DownloadFIDTemplate Where BranchId='" + vBranchId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    // DUID and FingerIndex are converted to text and then into int columns. A NULL
                    // or non-numeric value throws, and the whole call returns null.
                    tblTemplate.Rows.Add(dr["DUID"].ToString(), dr["FingerIndex"].ToString(), dr["FingerTemplateStr"].ToString(), dr["DeviceType"].ToString());
                }
                dr.Close();
                return tblTemplate;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetBranchTemlate :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Computes the newest attendance timestamp stored for the branch, using the same query as
        /// LastUpdateTimeStamp. A result of 1900-01-01 midnight means either no logs or a failure;
        /// ErrFlag tells which.
        /// </summary>
        public DateTime GetLastDownloadTS(int vBranchId, int AccId)
        {
            DateTime vTS = new DateTime(1900, 1, 1, 0, 0, 0);
            try
            {
                ClearErrors();
                string sqlqry;
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(AccId));
                sqlqry = "Select ISNULL(max([TimeStamp]), '1900-01-01 00:00:00') as TS from Rawattendancelog Where Branch_Id='" + vBranchId + "'";
                // Convert.ToDateTime accepts a DateTime scalar unchanged. A string scalar would be
                // parsed using the current culture.
                vTS = Convert.ToDateTime(objSQLHelper.GetExecuteScalarByCommand(connectionString, sqlqry));
                return vTS;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetLastDownloadTS :" + ex.Message;
                return vTS;
            }
        }

        /// <summary>
        /// Reads the stored LastDownLoadTS that LastUpdateTimeStamp writes, instead of recomputing
        /// it from the log. IsNull covers a NULL column, and the catch returns the 1900 default.
        /// </summary>
        public DateTime GetBranchLastDownloadTs(int vBranchId, int AccId)
        {
            DateTime returnResult = new DateTime(1900, 1, 1, 0, 0, 0);
            try
            {
                ClearErrors();
                string sqlqry;
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(AccId));
                sqlqry = "Select IsNull(LastDownLoadTS,'1900-01-01 00:00:00') as TS From BranchTS Where BranchId='" + vBranchId + "'";
                // If the branch has no BranchTS row and the helper passes the null scalar through,
                // Convert.ToDateTime(null) yields DateTime.MinValue, not 1900-01-01.
                returnResult = Convert.ToDateTime(objSQLHelper.GetExecuteScalarByCommand(connectionString, sqlqry));
                return returnResult;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetBranchLastDownloadTs :" + ex.Message;
                return returnResult;
            }
        }

        /// <summary>
        /// Returns the BranchWorkPattern rows for one branch, with Fix, Shift and Variable as ints.
        /// The table is created before the try, but null is still returned on error. This method
        /// does not call ClearErrors.
        /// </summary>
        public DataTable GetBranchWorkPattern(int vBranchId, int AccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(AccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            DataTable tblWorkPattern = new DataTable();
            try
            {
                tblWorkPattern.Columns.Add("BranchId", typeof(int));
                tblWorkPattern.Columns.Add("FIX", typeof(int));
                tblWorkPattern.Columns.Add("Shift", typeof(int));
                tblWorkPattern.Columns.Add("Variable", typeof(int));

                string sqlqry;
                sqlqry = "Select Branch_Id,Fix,Shift,Variable From BranchWorkPattern Where Branch_Id='" + vBranchId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    // Each value is turned into text and then converted back to int by its column.
                    // A NULL Fix, Shift or Variable becomes empty text, throws, and the method
                    // returns null.
                    tblWorkPattern.Rows.Add(dr["Branch_Id"].ToString(), dr["Fix"].ToString(), dr["Shift"].ToString(), dr["Variable"].ToString());
                }
                dr.Close();
                return tblWorkPattern;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetBranchWorkPattern :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Reads BranchTS.LastRollBackTS with no ISNULL. A NULL value is therefore not mapped in
        /// SQL, unlike in GetBranchLastDownloadTs.
        /// </summary>
        public DateTime GetLastRollBackDate(int vBranchId, int AccId)
        {
            DateTime returnResult = new DateTime(1900, 1, 1, 0, 0, 0);
            try
            {
                ClearErrors();
                string sqlqry;
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(AccId));
                // If a NULL reaches Convert.ToDateTime as DBNull, the cast throws
                // InvalidCastException. The catch then returns the 1900 default with ErrFlag set.
                sqlqry = "Select LastRollBackTS From BranchTS Where BranchId='" + vBranchId + "'";
                returnResult = Convert.ToDateTime(objSQLHelper.GetExecuteScalarByCommand(connectionString, sqlqry));
                return returnResult;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetLastRollBackDate :" + ex.Message;
                return returnResult;
            }
        }

        /// <summary>
        /// Sets BranchTS.LastProcessTS for one branch and leaves LastRollBackTS untouched.
        /// UpdateLastProcRollBackDate sets both columns together.
        /// </summary>
        public bool UpdatelastProcessDate(int vBranchId, int AccId, DateTime LastProcDate)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                String connectionString;
                // The '/' and ':' in this format are the current culture's separators, so the SQL
                // date literal depends on the culture the service runs under.
                sqlqry = "Update BranchTS set LastProcessTS ='" + LastProcDate.ToString("yyyy/MM/dd HH:mm:ss") + "' Where BranchId='" + vBranchId + "'";
                connectionString = MConstr.tmSAASString(Convert.ToString(AccId));

                objSQLHelper.GetExecuteNonQueryByCommand(connectionString, sqlqry);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_UpdatelastProcessDate :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Both timestamps change in one UPDATE statement, so either both new values are stored or
        /// neither is.
        /// </summary>
        public bool UpdateLastProcRollBackDate(int vBranchId, int AccId, DateTime LastProcDate, DateTime LastRollDate)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                String connectionString;
                sqlqry = "Update BranchTS set LastProcessTS ='" + LastProcDate.ToString("yyyy/MM/dd HH:mm:ss") + "',LastRollBackTS='" + LastRollDate.ToString("yyyy/MM/dd HH:mm:ss") + "' Where BranchId='" + vBranchId + "'";
                connectionString = MConstr.tmSAASString(Convert.ToString(AccId));

                objSQLHelper.GetExecuteNonQueryByCommand(connectionString, sqlqry);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_UpdateLastProcRollBackDate :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Inserts a ClientLog_Master row holding the two counters and the branch id. The time
        /// recorded is the service host's local time when this runs, not a time sent by the client.
        /// </summary>
        public bool StoreClientLog(int vBranchId, int vAccId, int ConnectionLog, int DataLog)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                // Only the timestamp is formatted; the three ints are quoted as decimal text, for
                // example ConnectionLog 1 and DataLog 0 become '1' and '0'.
                sqlqry = "Insert into ClientLog_Master (Connection,Data_Received,Branch_Id,Log_TS)values('" + ConnectionLog + "','" + DataLog + "','" + vBranchId + "','" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                objSQLHelper.GetExecuteNonQueryByCommand(connectionString, sqlqry);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_StoreClientLog :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true when the branch has at least one DUID_Change_Request row with
        /// Request_Status '1'. GetDUIDChangeRequest loads the details of those same rows.
        /// </summary>
        public bool CheckDUIDChangeRequset(int vBranchId, int vAccID)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccID));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                string sqlqry;
                // The status filter is the same literal '1' that GetDUIDChangeRequest uses;
                // changing one without the other would make the check and the load disagree.
                sqlqry = "select * from DUID_Change_Request where BranchId='" + vBranchId + "' And Request_Status='1'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                if (dr.HasRows == true)
                {
                    dr.Close();
                    objSQLHelper.CloseConnection(ref cnn);
                    return true;
                }
                else
                {
                    dr.Close();
                    objSQLHelper.CloseConnection(ref cnn);
                    return false;
                }
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_CheckDUIDChangeRequset :" + ex.Message;
                return false;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Loads the branch's pending change requests, joined with employee, bio, department and
        /// template data, into fifteen columns named for GenrateChangeRequestXMLFile. It returns
        /// null on error.
        /// </summary>
        public DataTable GetDUIDChangeRequest(int vBranchId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                DataTable tblDUIDChangeRequest = new DataTable();
                tblDUIDChangeRequest.Columns.Add("RequestId", typeof(int));
                tblDUIDChangeRequest.Columns.Add("EmpId", typeof(int));
                tblDUIDChangeRequest.Columns.Add("EmpName");
                tblDUIDChangeRequest.Columns.Add("EmpCode");
                tblDUIDChangeRequest.Columns.Add("NewDUID", typeof(int));
                tblDUIDChangeRequest.Columns.Add("Password");
                tblDUIDChangeRequest.Columns.Add("DisplayName");
                tblDUIDChangeRequest.Columns.Add("DeptId");
                tblDUIDChangeRequest.Columns.Add("DeptName");
                tblDUIDChangeRequest.Columns.Add("EnrollPattern");
                tblDUIDChangeRequest.Columns.Add("FingerIndex", typeof(int));
                tblDUIDChangeRequest.Columns.Add("Template");
                tblDUIDChangeRequest.Columns.Add("BranchId", typeof(int));
                tblDUIDChangeRequest.Columns.Add("UserId", typeof(int));
                tblDUIDChangeRequest.Columns.Add("RequestType");


                string sqlqry;
                // The LEFT JOIN keeps requests whose employee has no stored template. It joins on
                // EmployeeBio_Details.FID = DownloadFIDTemplate.DUID with no branch condition, so
                // each template row of that DUID in any branch adds one output row.
                sqlqry = "SELECT DUID_Change_Request.id, DUID_Change_Request.EmpId, DUID_Change_Request.NewDUID, " +
                    "DownloadFIDTemplate.FingerIndex, DownloadFIDTemplate.FingerTemplateStr, DUID_Change_Request.BranchId, " +
                    "DUID_Change_Request.UserId, DUID_Change_Request.Request_Type, EmployeePersonal_Details.FirstName, " +
                    "EmployeePersonal_Details.LastName, EmployeePersonal_Details.Reference, EmployeeBio_Details.Password, " +
                    "EmployeeBio_Details.DisplayName, EmployeeBio_Details.VerificationId, Employees.Department_Id, " +
                    "Departments.Department From EmployeeBio_Details INNER JOIN DUID_Change_Request ON " +
                    "EmployeeBio_Details.Emp_Id = DUID_Change_Request.EmpId INNER JOIN Employees ON DUID_Change_Request.EmpId = Employees.Emp_Id " +
                    "INNER JOIN Departments ON Employees.Department_Id = Departments.id INNER JOIN EmployeePersonal_Details ON " +
                    "Employees.Emp_Id = EmployeePersonal_Details.Emp_Id LEFT JOIN DownloadFIDTemplate ON " +
                    "EmployeeBio_Details.FID = DownloadFIDTemplate.DUID Where DUID_Change_Request.BranchId='" + vBranchId + "' And DUID_Change_Request.Request_Status='1'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    // Columns are filled by position: Reference goes into EmpCode, Department_Id
                    // into DeptId, VerificationId into EnrollPattern, and FingerTemplateStr into
                    // Template. Object-plus-string concatenation turns a NULL name part into empty
                    // text.
                    tblDUIDChangeRequest.Rows.Add(dr["id"], dr["EmpId"], dr["FirstName"] + " " + dr["LastName"], dr["Reference"], dr["NewDUID"],
                        dr["Password"], dr["DisplayName"], dr["Department_Id"], dr["Department"], dr["VerificationId"],
                        dr["FingerIndex"], dr["FingerTemplateStr"], dr["BranchId"], dr["UserId"], dr["Request_Type"]);
                }
                dr.Close();
                objSQLHelper.CloseConnection(ref cnn);
                return tblDUIDChangeRequest;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetDUIDChangeRequest :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Records a transfer conflict through spStoreTransferConflict. The arguments are sent as
        /// quoted text in this order: the request's id, employee, branch and DUID; the conflicting
        /// employee and DUID; the user; and the conflict time.
        /// </summary>
        public bool StoreTransferConflict(int vRequestId, int vEmpId, int vBranchId, int vDUID, int ConEmpId, int ConDUID, int vUserId, DateTime vConflictDate, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "EXEC spStoreTransferConflict '" + vRequestId + "','" + vEmpId + "','" + vBranchId + "','" + vDUID + "','" +
                    ConEmpId + "','" + ConDUID + "','" + vUserId + "','" + vConflictDate.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                objSQLHelper.GetExecuteNonQueryByCommand(connectionString, sqlqry);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_StoreTransferConflict :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Logs an employee's DUID change, with the old and new values, branch and change time,
        /// through spStoreDUIDChangeLog.
        /// </summary>
        public bool StoreDUIDChangeLog(int vEmpId, int vBranchId, int vOldDUID, int vNewDUID, DateTime vChangeOn, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "EXEC spStoreDUIDChangeLog '" + vEmpId + "','" + vBranchId + "','" + vOldDUID + "','" + vNewDUID + "','" + vChangeOn.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                objSQLHelper.GetExecuteNonQueryByCommand(connectionString, sqlqry);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_StoreDUIDChangeLog :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the DUID from the first column of spGetDUIDbyEmpId's result, or 0 on failure.
        /// </summary>
        public int GetDUIDByEmpId(int vEmpId, int vAccId)
        {
            int vDUID = 0;
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "EXEC spGetDUIDbyEmpId '" + vEmpId + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
                // A DBNull result makes Convert.ToInt32 throw InvalidCastException. That ends in
                // the catch, which returns 0 with the error recorded.
                vDUID = Convert.ToInt32(objSQLHelper.GetExecuteScalarByCommand(connectionString, sqlqry));
                return vDUID;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetDUIDByEmpId :" + ex.Message;
                // The error also goes to ErrorHandlerClass, with the account id as text as the
                // second argument.
                objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccId));
                return vDUID;
            }
        }

        /// <summary>
        /// Sends twelve values to spStoreDUIDConflict in positional order. Failures are recorded
        /// both in ErrLog and through ErrorHandlerClass.
        /// </summary>
        public bool StoreDUIDConflict(int vRequestId, int vEmpId, int vBranchId, int vDUID, string vFingerTemplate, int vFingerIndex, int vPassword, int vEnrollPattern, int vUserId, DateTime vUserChangeDate, DateTime vConflicatDate, int vStatus, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                // Only the fingerprint template is a parameter. The ints are quoted text and both
                // dates use yyyy-MM-dd HH:mm:ss, so the argument order here must match the
                // procedure's declaration exactly.
                sqlqry = "EXEC spStoreDUIDConflict '" + vRequestId + "','" + vEmpId + "','" + vBranchId + "','" + vDUID + "',@FingerTemplate,'" + vFingerIndex + "','" + vPassword + "','" + vEnrollPattern + "','" + vUserId + "','" + vUserChangeDate.ToString("yyyy-MM-dd HH:mm:ss") + "','" + vConflicatDate.ToString("yyyy-MM-dd HH:mm:ss") + "','" + vStatus + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                ExecuteNonQueryWithParams(connectionString, sqlqry, TextParam("@FingerTemplate", vFingerTemplate));
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_StoreDUIDConflict :" + ex.Message;
                objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccId));
                return false;
            }
        }

        /// <summary>
        /// Stores the enroll pattern in VerificationId, the column GetDUIDChangeRequest later reads
        /// back as EnrollPattern. Failures are also reported through ErrorHandlerClass.
        /// </summary>
        public bool UpdateEmpEnrollPat(int vEmpId, int vEnPat, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "Update EmployeeBio_Details Set VerificationId='" + vEnPat + "' Where Emp_Id='" + vEmpId + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                objSQLHelper.GetExecuteNonQueryByCommand(connectionString, sqlqry);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_UpdateEmpEnrollPat :" + ex.Message;
                objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccId));
                return false;
            }
        }

        /// <summary>
        /// Sets the device password in EmployeeBio_Details.Password, the value GetDUIDChangeRequest
        /// reads back. Failures are also reported through ErrorHandlerClass.
        /// </summary>
        public bool UpdateEmpDevPwd(int vEmpId, int vPwd, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "Update EmployeeBio_Details Set Password='" + vPwd + "' Where Emp_Id='" + vEmpId + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                objSQLHelper.GetExecuteNonQueryByCommand(connectionString, sqlqry);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_UpdateEmpDevPwd :" + ex.Message;
                objErr.GetErrorMessage(vErrLog, Convert.ToString(vAccId));
                return false;
            }
        }

        /// <summary>
        /// Returns true when UserBranch links the user to the branch. HasRows is enough, so
        /// duplicate links change nothing.
        /// </summary>
        public bool CheckUserBranch(int vUserId, int vBranchId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "Select * from UserBranch Where User_Id='" + vUserId + "' And Branch_Id='" + vBranchId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                if (dr.HasRows == true) //BRANCH EXISTS
                {
                    dr.Close();
                    // Returning from inside the try still runs the finally block, which releases
                    // the connection.
                    return true;
                }
                else //BRANCH DOES NOT EXIST
                {
                    dr.Close();
                    return false;
                }
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_CheckUserBranch :" + ex.Message;
                return false;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Lists Region_Id from each of the user's UserBranch rows without DISTINCT. A region
        /// therefore repeats once for each of the user's branches in it.
        /// </summary>
        public DataTable GetUserRegion(int vUserId, int vAccId)
        {
            DataTable tblRegion = new DataTable();
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                tblRegion.Columns.Add("RegionId",typeof(int));
                string sqlqry;
                sqlqry = "Select Region_Id From UserBranch Where User_Id='" + vUserId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblRegion.Rows.Add(dr["Region_Id"]);
                }
                dr.Close();
                return tblRegion;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetUserRegion :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Lists one region's branches in the four columns GenerateAllBranchXMLFile reads. The
        /// table is created before the try, but null is still returned on error.
        /// </summary>
        public DataTable GetRegionBranch(int vRegId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            DataTable tblBranch = new DataTable();
            try
            {
                ClearErrors();
                tblBranch.Columns.Add("BranchId",typeof(int));
                tblBranch.Columns.Add("BranchName");
                tblBranch.Columns.Add("BranchCode");
                tblBranch.Columns.Add("BranchKey");
                
                string sqlqry;
                sqlqry = "Select id,Branch_Name,Branch_Code,BranchKey From Branch_Master where Region_Id='" + vRegId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblBranch.Rows.Add(dr["id"],dr["Branch_Name"], dr["Branch_Code"], dr["BranchKey"]);
                }
                dr.Close();
                return tblBranch;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetRegionBranch :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Loads the functions spGetRoleACLFunction returns for the user together with the literal
        /// 'TM-Utillity', as id and name pairs.
        /// </summary>
        public DataTable GetUserAclRole(int vUserId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            DataTable tblAcl = new DataTable();
            try
            {
                ClearErrors();
                tblAcl.Columns.Add("AclId");
                tblAcl.Columns.Add("AclName");
                
                string sqlqry;
                // The two columns have no declared type, so they default to string and the ids are
                // stored as text.
                sqlqry = "EXEC spGetRoleACLFunction '" + vUserId + "','TM-Utillity'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblAcl.Rows.Add(dr["id"], dr["FunctionName"]);
                }
                dr.Close();
                return tblAcl;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetUserAclRole :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Returns region id, branch id and branch name for each row spGetUserBranchRegion yields;
        /// the ids go into int columns.
        /// </summary>
        public DataTable GetUserBranchRegion(int vUserId, int vAccId)
        {
            DataTable tblBranchRegion = new DataTable();
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                tblBranchRegion.Columns.Add("RegionId",typeof(int));
                tblBranchRegion.Columns.Add("BranchId",typeof(int));
                tblBranchRegion.Columns.Add("BranchName");

                string sqlqry;
                sqlqry = "EXEC spGetUserBranchRegion '" + vUserId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblBranchRegion.Rows.Add(dr["Region_Id"],dr["Branch_Id"], dr["Branch_Name"]);
                }
                dr.Close();
                return tblBranchRegion;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetUserBranchRegion :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Same four columns as GetAllBranch, filtered to one id. An unknown branch gives an empty
        /// table rather than null.
        /// </summary>
        public DataTable GetBranchInfo(int vBranchId, int AccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(AccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                DataTable tblBranch = new DataTable();
                tblBranch.Columns.Add("BranchId",typeof(int));
                tblBranch.Columns.Add("BranchName");
                tblBranch.Columns.Add("BranchCode");
                tblBranch.Columns.Add("BranchKey");

                string sqlqry;
                sqlqry = "Select id,Branch_Code,Branch_Name,BranchKey from Branch_Master where id='" + vBranchId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblBranch.Rows.Add(dr["id"], dr["Branch_Name"], dr["Branch_Code"], dr["BranchKey"]);
                }
                dr.Close();
                return tblBranch;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetBranchInfo :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Returns the templates of one DUID in one branch. The template text goes into a column
        /// named FingerTemp, not FingerTemplateStr. This method does not call ClearErrors.
        /// </summary>
        public DataTable GetTempPWDDUIDBranch(int vBranchId, int vDUID, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                DataTable tblTemplate = new DataTable();
                tblTemplate.Columns.Add("DUID",typeof(int));
                tblTemplate.Columns.Add("FingerIndex",typeof(int));
                tblTemplate.Columns.Add("FingerTemp");
                tblTemplate.Columns.Add("DeviceType");
                
                string sqlqry;
                sqlqry = "Select * from DownloadFIDTemplate Where DUID='" + vDUID + "' and BranchId='" + vBranchId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    // Raw reader values are passed, so a NULL FingerIndex is stored as DBNull
                    // instead of failing the int column.
                    tblTemplate.Rows.Add(dr["DUID"],dr["FingerIndex"],dr["FingerTemplateStr"],dr["DeviceType"]);
                }
                dr.Close();
                return tblTemplate;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetTempPWDDUIDBranch :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Reads one Employee_Transfer_Log entry by ID and reshapes it into OldDUID, NewDUID,
        /// OldBranchId and NewBranchID.
        /// </summary>
        public DataTable GetTrnsDetails(int vHtId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                DataTable tblTran = new DataTable();
                tblTran.Columns.Add("OldDUID", typeof(int));
                tblTran.Columns.Add("NewDUID", typeof(int));
                tblTran.Columns.Add("OldBranchId", typeof(int));
                tblTran.Columns.Add("NewBranchID", typeof(int));
                string sqlqry;
                sqlqry = "select Old_BranchId,New_BranchId,OldDUID,DUID From Employee_Transfer_Log where ID='" + vHtId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    // Arguments are placed by position: the log's DUID becomes NewDUID, and the
                    // branch ids follow the two DUIDs.
                    tblTran.Rows.Add(dr["OldDUID"], dr["DUID"], dr["Old_BranchId"], dr["New_BranchId"]);
                }
                dr.Close();
                objSQLHelper.CloseConnection(ref cnn);
                return tblTran;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetTrnsDetails :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Deletes every template row of a DUID in a branch. It returns true even when no rows
        /// matched.
        /// </summary>
        public bool DeleteNewDUIDTemp(int vNewDUID, int vNewBranchId, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "Delete From  DownloadFIDTemplate where DUID='" + vNewDUID + "' And BranchId='" + vNewBranchId + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                objSQLHelper.GetExecuteNonQueryByCommand(connectionString, sqlqry);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_DeleteNewDUIDTemp :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Moves template rows from the old DUID and branch pair to the new pair in one UPDATE. If
        /// the new pair already has rows, both sets coexist afterwards. Running DeleteNewDUIDTemp
        /// on the new pair first leaves only the moved rows there.
        /// </summary>
        public bool UpdateDUIDTemp(int vNewDUID, int vNewBranchId, int vOldDUID, int vOldBranchId, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "Update DownloadFIDTemplate set DUID='" + vNewDUID + "',BranchId='" + vNewBranchId + "' where DUID='" + vOldDUID + "' And BranchId='" + vOldBranchId + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                objSQLHelper.GetExecuteNonQueryByCommand(connectionString, sqlqry);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_UpdateDUIDTemp :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Passes the id and a timestamp, formatted yyyy-MM-dd HH:mm:ss, to spUpdateDUIDChReqLog.
        /// </summary>
        public bool UpdateDUIDChangeRequest(int vHtId, DateTime vRequestCom, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "EXEC spUpdateDUIDChReqLog '" + vHtId + "','" + vRequestCom.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                objSQLHelper.GetExecuteNonQueryByCommand(connectionString, sqlqry);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_UpdateDUIDChangeRequest :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns EmpId, OldDUID, NewDUID and BranchId from spGetDUIDChgReqDetails as int columns.
        /// Raw values are passed, so NULLs are stored as DBNull.
        /// </summary>
        public DataTable GetDUIDChgReqDetails(int vHtId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                DataTable tblReq = new DataTable();
                tblReq.Columns.Add("EmpId",typeof(int));
                tblReq.Columns.Add("OldDUID",typeof(int));
                tblReq.Columns.Add("NewDUID",typeof(int));
                tblReq.Columns.Add("BranchId",typeof(int));
                string sqlqry;
                sqlqry = "EXEC spGetDUIDChgReqDetails '" + vHtId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblReq.Rows.Add(dr["EmpId"], dr["OldDUID"], dr["NewDUID"], dr["BranchId"]);
                }
                dr.Close();
                return tblReq;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetDUIDChgReqDetails :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Passes the employee id and new DUID to spUpdateEmpDUId. The effect on the tables is
        /// decided inside that procedure.
        /// </summary>
        public bool UpdateEmpDUID(int vEmpId, int vDUID, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "EXEC spUpdateEmpDUId '" + vEmpId + "','" + vDUID + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                objSQLHelper.GetExecuteNonQueryByCommand(connectionString, sqlqry);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_UpdateEmpDUID :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true when spCheckEmployeeBranch yields any row for this employee and branch. The
        /// row contents are not read.
        /// </summary>
        public bool CheckEmployee(int vEmpId, int vBranchId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "EXEC spCheckEmployeeBranch '" + vEmpId + "','" + vBranchId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                if (dr.HasRows == true)
                {
                    dr.Close();
                    return true;
                }
                else
                {
                    dr.Close();
                    return false;
                }
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_CheckEmployee :" + ex.Message;
                return false;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Returns the DUID and password pairs from spGetDevDUIDPWD. This method takes only the
        /// account id, so the data is per account rather than per branch.
        /// </summary>
        public DataTable GetAdminDUIDPWD(int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                DataTable tblAdmin = new DataTable();
                tblAdmin.Columns.Add("DUID",typeof(int));
                tblAdmin.Columns.Add("PWD", typeof(int));
                string sqlqry;
                sqlqry = "EXEC spGetDevDUIDPWD";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    // AdminDUID and AdminPassword go into int columns. A non-numeric value throws,
                    // and the method returns null.
                    tblAdmin.Rows.Add(dr["AdminDUID"], dr["AdminPassword"]);
                }
                dr.Close();
                return tblAdmin;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetAdminDUIDPWD :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Returns employee and DUID pairs from spGetDeviceAdminLog for the given id.
        /// </summary>
        public DataTable GetDeviceAdminLog(int vHTId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                DataTable tblAdmin = new DataTable();
                tblAdmin.Columns.Add("EmpId",typeof(int));
                tblAdmin.Columns.Add("DUID",typeof(int));
                string sqlqry;
                sqlqry = "EXEC spGetDeviceAdminLog '" + vHTId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblAdmin.Rows.Add(dr["Emp_Id"], dr["DUID"]);
                }
                dr.Close();
                return tblAdmin;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetDeviceAdminLog :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Returns employee id, DUID and password from spGetDeviceEnrollLog for the given id. The
        /// reader's PassWord column fills PWD as an int.
        /// </summary>
        public DataTable GetDeviceEnrollLog(int vHTId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                DataTable tblUsers = new DataTable();
                tblUsers.Columns.Add("EmpId",typeof(int));
                tblUsers.Columns.Add("DUID",typeof(int));
                tblUsers.Columns.Add("PWD",typeof(int));
                string sqlqry;
                sqlqry = "EXEC spGetDeviceEnrollLog '" + vHTId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblUsers.Rows.Add(dr["Emp_Id"], dr["DUID"], dr["PassWord"]);
                }
                dr.Close();
                return tblUsers;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetDeviceEnrollLog :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Returns the DUIDs spGetDelDevUser yields for the given id, one per row.
        /// </summary>
        public DataTable GetDelDevUser(int vHTID, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                DataTable tblDUID = new DataTable();
                tblDUID.Columns.Add("DUID", typeof(int));
                string sqlqry;
                sqlqry = "EXEC spGetDelDevUser '" + vHTID + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblDUID.Rows.Add(dr["DUID"]);
                }
                dr.Close();
                return tblDUID;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetDelDevUser :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Like GetDelDevUser, but each row also carries the employee id from spGetDelEmpDevUser.
        /// </summary>
        public DataTable GetDelEmpDevUser(int vHTID, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                DataTable tblDUID = new DataTable();
                tblDUID.Columns.Add("EmpId", typeof(int));
                tblDUID.Columns.Add("DUID", typeof(int));
                string sqlqry;
                sqlqry = "EXEC spGetDelEmpDevUser '" + vHTID + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblDUID.Rows.Add(dr["EmpId"],dr["DUID"]);
                }
                dr.Close();
                return tblDUID;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetDelEmpDevUser :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Returns the rows spGetDeviceTemplate yields for a branch. The template text is stored in
        /// a column named FingerTemp, the same layout GetTempPWDDUIDBranch uses.
        /// </summary>
        public DataTable GetDeviceTemplate(int BranchId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                DataTable tblTemplate = new DataTable();
                tblTemplate.Columns.Add("DUID", typeof(int));
                tblTemplate.Columns.Add("FingerIndex", typeof(int));
                tblTemplate.Columns.Add("FingerTemp");
                tblTemplate.Columns.Add("DeviceType");
                string sqlqry;
                sqlqry = "EXEC spGetDeviceTemplate '" + BranchId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblTemplate.Rows.Add(dr["DUID"],dr["FingerIndex"],dr["FingerTemplateStr"],dr["DeviceType"]);
                }
                dr.Close();
                return tblTemplate;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetDeviceTemplate :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Keeps the rows in the order spGetDistinctDUID returns them. No de-duplication happens in
        /// this method.
        /// </summary>
        public DataTable GetDistinctDUID(int BranchId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                DataTable tblTemplate = new DataTable();
                tblTemplate.Columns.Add("DUID", typeof(int));
                string sqlqry;
                sqlqry = "EXEC spGetDistinctDUID '" + BranchId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblTemplate.Rows.Add(dr["DUID"]);
                }
                dr.Close();
                return tblTemplate;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetDistinctDUID :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Returns the IP address, machine number, device type name and device name from
        /// spGetEditDeviceLog, in four string columns.
        /// </summary>
        public DataTable GetDeviceEditLog(int vHTID, int vAccId)
        {
            DataTable tblDev = new DataTable();
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                tblDev.Columns.Add("IpAddress");
                tblDev.Columns.Add("MacNum");
                tblDev.Columns.Add("DeviceType");
                tblDev.Columns.Add("DeviceName");
                string sqlqry;
                sqlqry = "EXEC spGetEditDeviceLog '" + vHTID + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblDev.Rows.Add(dr["IpAddress"], dr["MacNum"], dr["DeviceType_Name"], dr["DeviceName"]);
                }
                dr.Close();
                return tblDev;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetDeviceEditLog :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Maps spGetDeviceInfo's ipAddress, Machine_num, DeviceType_Name and refName onto the same
        /// four names GetDeviceEditLog uses, so both tables share one layout. This method does not
        /// call ClearErrors.
        /// </summary>
        public DataTable GetDeviceDetails(int vDevId, int vAccId)
        {
            DataTable tblDev = new DataTable();
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                tblDev.Columns.Add("IpAddress");
                tblDev.Columns.Add("MacNum");
                tblDev.Columns.Add("DeviceType");
                tblDev.Columns.Add("DeviceName");
                string sqlqry;
                sqlqry = "EXEC spGetDeviceInfo '" + vDevId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblDev.Rows.Add(dr["ipAddress"], dr["Machine_num"], dr["DeviceType_Name"], dr["refName"]);
                }
                dr.Close();
                return tblDev;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetDeviceDetails :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Stores a device status through spStoreDeviceStatus. The IP address and status are
        /// parameters, while the time and branch id are formatted into the SQL text.
        /// </summary>
        public bool StoreDeviceStatus(string vIpAddress, string vStatus, DateTime vStatusTS, int vBranchId, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "EXEC spStoreDeviceStatus @IpAddress,@Status,'" + vStatusTS.ToString("yyyy-MM-dd HH:mm:ss") + "','" + vBranchId + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));

                ExecuteNonQueryWithParams(connectionString, sqlqry, TextParam("@IpAddress", vIpAddress), TextParam("@Status", vStatus));
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_StoreDeviceStatus :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends the version text as a parameter and the branch id as quoted text to
        /// spUpdateBranchVersion.
        /// </summary>
        public bool UpdateBranchVersion(string VerInfo, int vBranchId, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "EXEC spUpdateBranchVersion @VerInfo,'" + vBranchId + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
                ExecuteNonQueryWithParams(connectionString, sqlqry, TextParam("@VerInfo", VerInfo));
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_UpdateBranchVersion :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Every argument, including the type and branch ids, goes to spCheckDevice as an nvarchar
        /// parameter; SQL Server converts each one to the procedure's declared type. The result is
        /// true when the procedure yields any row.
        /// </summary>
        public bool CheckDeviceDetails(string vRefName, string vIpAddress, string vMacNum, string vDevTypeId, string vBranchId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "EXEC spCheckDevice @RefName,@IpAddress,@MacNum,@DevTypeId,@BranchId";

                SqlDataReader dr = GetReaderWithParams(cnn, sqlqry, TextParam("@RefName", vRefName), TextParam("@IpAddress", vIpAddress),
                    TextParam("@MacNum", vMacNum), TextParam("@DevTypeId", vDevTypeId), TextParam("@BranchId", vBranchId));
                if (dr.HasRows == true) //Device EXISTS
                {
                    dr.Close();
                    return true;
                }
                else
                {
                    dr.Close();
                    return false;
                }
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_CheckDeviceDetails :" + ex.Message;
                return false;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Unlike most readers here, this method opens the connection inside the try, so a failure
        /// to open also ends with ErrFlag set and a null result.
        /// </summary>
        public DataTable GetAllDevice(int vBranchId, int vAccId)
        {
            // cnn starts as an unopened SqlConnection, so the finally block has a non-null
            // connection to close even when building the connection string fails.
            SqlConnection cnn = new SqlConnection();
            DataTable tblDevice = new DataTable();
            try
            {
                ClearErrors();
                tblDevice.Columns.Add("DeviceId");
                tblDevice.Columns.Add("ipAddress");
                tblDevice.Columns.Add("refName");
                tblDevice.Columns.Add("Machinenum");
                tblDevice.Columns.Add("DeviceTypeid");
                tblDevice.Columns.Add("BranchId");

                string sqlqry;
                sqlqry = "EXEC spGetDevices '" + vBranchId + "'";

                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
                cnn = objSQLHelper.OpenDatabaseConnection(connectionString);

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    // id fills DeviceId and Machine_num fills Machinenum. These column names are
                    // exactly what GenerateDeviceXMLFile reads.
                    tblDevice.Rows.Add(dr["id"], dr["ipAddress"], dr["refName"], dr["Machine_num"], dr["Device_Type_id"], dr["Branch_Id"]);
                }
                dr.Close();
                return tblDevice;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetAllDevice :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Writes GetAllDevice's table as Device elements whose names keep that table's casing
        /// (ipAddress, refName, Machinenum, DeviceTypeid). GenerateDevXMLFile uses different
        /// element names for similar device data.
        /// </summary>
        public string GenerateDeviceXMLFile(DataTable tblDevice)
        {
            try
            {
                ClearErrors();
                string vFile = "XML" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N") + ".xml";
                string vPath = HostingEnvironment.MapPath("~/XMLFile/");
                XmlDocument xmlDoc = new XmlDocument();
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", null, null);
                xmlDoc.AppendChild(xmldecl);

                XmlElement xmlDeviceList = xmlDoc.CreateElement("DeviceMaster");
                xmlDoc.AppendChild(xmlDeviceList);

                foreach (DataRow dr in tblDevice.Rows)
                {
                    XmlNode Device, DeviceId, IpAddress, RefName, Machinenum, DeviceTypeid, BranchId;
                    Device = xmlDoc.CreateElement("Device");

                    DeviceId = xmlDoc.CreateElement("DeviceId");
                    DeviceId.InnerText = dr["DeviceId"].ToString();
                    Device.AppendChild(DeviceId);

                    IpAddress = xmlDoc.CreateElement("ipAddress");
                    IpAddress.InnerText = dr["ipAddress"].ToString();
                    Device.AppendChild(IpAddress);

                    RefName = xmlDoc.CreateElement("refName");
                    RefName.InnerText = dr["refName"].ToString();
                    Device.AppendChild(RefName);

                    Machinenum = xmlDoc.CreateElement("Machinenum");
                    Machinenum.InnerText = dr["Machinenum"].ToString();
                    Device.AppendChild(Machinenum);

                    DeviceTypeid = xmlDoc.CreateElement("DeviceTypeid");
                    DeviceTypeid.InnerText = dr["DeviceTypeid"].ToString();
                    Device.AppendChild(DeviceTypeid);

                    BranchId = xmlDoc.CreateElement("BranchId");
                    BranchId.InnerText = dr["BranchId"].ToString();
                    Device.AppendChild(BranchId);

                    xmlDeviceList.AppendChild(Device);
                }
                xmlDoc.Save(vPath + vFile);
                return vPath + vFile;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                // ErrLog for this method starts with "GenerateEmpTemplateXMLFile : ", so that is
                // the text to search for when tracing its failures.
                vErrLog = "GenerateEmpTemplateXMLFile : " + ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns devices of a branch from spGetAllDevice in columns that cover everything
        /// GenerateDevXMLFile reads. DeviceId and DeviceTypeId come from the procedure's id and
        /// Device_Type_id.
        /// </summary>
        public DataTable GetDevice(int vBranchId, int vAccId)
        {
            String connectionString;
            connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
            SqlConnection cnn = objSQLHelper.OpenDatabaseConnection(connectionString);
            try
            {
                ClearErrors();
                DataTable tblDevice = new DataTable();
                tblDevice.Columns.Add("IpAddress");
                tblDevice.Columns.Add("MacNum");
                tblDevice.Columns.Add("DeviceType");
                tblDevice.Columns.Add("DeviceName");
                tblDevice.Columns.Add("DeviceId");
                tblDevice.Columns.Add("DeviceTypeId");

                string sqlqry;
                sqlqry = "EXEC spGetAllDevice '" + vBranchId + "'";

                SqlDataReader dr = objSQLHelper.GetReaderBySQL(cnn, sqlqry);
                while (dr.Read())
                {
                    tblDevice.Rows.Add(dr["ipAddress"], dr["Machine_num"], dr["DeviceType_Name"], dr["refName"], dr["id"], dr["Device_Type_id"]);
                }
                dr.Close();
                return tblDevice;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetDevice :" + ex.Message;
                return null;
            }
            finally
            {
                objSQLHelper.CloseConnection(ref cnn);
            }
        }

        /// <summary>
        /// Returns the procedure's timestamp, or the 1900-01-01 default when there is none or the
        /// call fails. This method does not call ClearErrors.
        /// </summary>
        public DateTime GetLastSuperLogTS(int vBranchId, int AccId)
        {
            DateTime returnResult = new DateTime(1900, 1, 1, 0, 0, 0);
            try
            {
                string sqlqry;
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(AccId));
                sqlqry = "EXEC spGetLastSuperLogTS '" + vBranchId + "'";
                // Converting to text first means both null and DBNull become "". A DateTime scalar
                // is turned into culture-formatted text and parsed back, which drops fractions of
                // a second.
                string RetDate = Convert.ToString(objSQLHelper.GetExecuteScalarByCommand(connectionString, sqlqry));
                // The empty-text case returns the default without attempting a parse, so a missing
                // value never reaches Convert.ToDateTime.
                if (RetDate == "")
                {
                    return returnResult;
                }
                else
                {
                    returnResult = Convert.ToDateTime(RetDate);
                    return returnResult;
                }
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetLastSuperLogTS :" + ex.Message;
                return returnResult;
            }
        }

        /// <summary>
        /// Stores a supervisor log entry through spStoreSuperLogTS. The five text values are
        /// parameters; the log time, branch id and second timestamp follow as formatted text, in
        /// that order.
        /// </summary>
        public bool StoreSuperLogTS(int vBranchId, string MacNum, string SDUID, string GDUID, string Manipulation, string BackNum, DateTime LogTS, DateTime IDateTS, int vAccId)
        {
            try
            {
                ClearErrors();
                string connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
                string sqlqry;
                sqlqry = "EXEC spStoreSuperLogTS @MacNum,@SDUID,@GDUID,@Manipulation,@BackNum,'" +
                    LogTS.ToString("yyyy-MM-dd HH:mm:ss") + "','" + vBranchId + "','" + IDateTS.ToString("yyyy-MM-dd HH:mm:ss") + "'";

                ExecuteNonQueryWithParams(connectionString, sqlqry, TextParam("@MacNum", MacNum), TextParam("@SDUID", SDUID), TextParam("@GDUID", GDUID),
                    TextParam("@Manipulation", Manipulation), TextParam("@BackNum", BackNum));
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_StoreSuperLogTS :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Records a device admin entry through spStoreDevAdminlog.
        /// </summary>
        public bool StoreDevAdminlog(int vBranchId, int vDeviceId, int vDUID, int vAccId)
        {
            try
            {
                ClearErrors();
                string connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
                string sqlqry;
                // The procedure receives device id, DUID and branch id in that order, which
                // differs from this method's parameter order.
                sqlqry = "EXEC spStoreDevAdminlog '" + vDeviceId + "','" + vDUID + "','" + vBranchId + "'";

                objSQLHelper.GetExecuteNonQueryByCommand(connectionString, sqlqry);
                return true;
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_StoreDevAdminlog :" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the first column of spGetTransferStatus's first row as text. No row, a NULL
        /// value and a failure all give an empty string; only ErrFlag marks the failure.
        /// </summary>
        public string GetTransferStatus(int vHttId, int vAccId)
        {
            try
            {
                ClearErrors();
                string sqlqry;
                sqlqry = "EXEC spGetTransferStatus '" + vHttId + "'";
                String connectionString;
                connectionString = MConstr.tmSAASString(Convert.ToString(vAccId));
                return Convert.ToString(objSQLHelper.GetExecuteScalarByCommand(connectionString, sqlqry));
            }
            catch (Exception ex)
            {
                vErrFlag = true;
                vErrLog = "DB_GetTransferStatus :" + ex.Message;
                return string.Empty;
            }
        }

        #endregion

        #region Parameterized Commands

        /// <summary>
        /// Wraps a string as a parameter for the parameterized helpers below.
        /// </summary>
        internal static SqlParameter TextParam(string name, string value)
        {
            // A null value becomes empty text. ADO.NET sends a parameter whose Value is a C# null
            // as no value at all rather than as SQL NULL, so this keeps every placeholder
            // supplied.
            return new SqlParameter(name, value ?? string.Empty);
        }

        /// <summary>
        /// Runs a parameterized query on a connection the caller has already opened and owns, and
        /// returns the open reader. The caller must close the reader before closing the connection.
        /// </summary>
        internal static SqlDataReader GetReaderWithParams(SqlConnection cnn, string sqlqry, params SqlParameter[] parameters)
        {
            // The command is not disposed here. The reader keeps the connection busy until the
            // caller closes it.
            SqlCommand cmd = new SqlCommand(sqlqry, cnn);
            cmd.Parameters.AddRange(parameters);
            // A SqlParameter can belong to only one command's collection at a time, which is why
            // each call site builds fresh parameters with TextParam.
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// Opens its own connection, loads the whole result into a DataTable and disposes the
        /// connection on exit. The caller gets in-memory rows with no reader or connection to
        /// close.
        /// </summary>
        internal static DataTable GetTableWithParams(string connectionString, string sqlqry, params SqlParameter[] parameters)
        {
            using (SqlConnection cnn = new SqlConnection(connectionString))
            {
                cnn.Open();
                DataTable dt = new DataTable();
                // Load consumes the reader inside the using block, so the rows are in memory
                // before the connection is disposed.
                dt.Load(GetReaderWithParams(cnn, sqlqry, parameters));
                return dt;
            }
        }

        /// <summary>
        /// Opens its own connection after attaching the parameters, runs the query, and disposes
        /// both the command and the connection when the using block ends.
        /// </summary>
        internal static object ExecuteScalarWithParams(string connectionString, string sqlqry, params SqlParameter[] parameters)
        {
            using (SqlConnection cnn = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand(sqlqry, cnn))
            {
                cmd.Parameters.AddRange(parameters);
                cnn.Open();
                // Returns the first column of the first row, or null when the query yields no
                // rows. GetUserId relies on Convert.ToInt32 turning that null into 0.
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Runs a parameterized statement on a connection of its own, which is closed by disposal
        /// even when the command throws. The exception still propagates to the caller's catch.
        /// </summary>
        internal static void ExecuteNonQueryWithParams(string connectionString, string sqlqry, params SqlParameter[] parameters)
        {
            using (SqlConnection cnn = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand(sqlqry, cnn))
            {
                cmd.Parameters.AddRange(parameters);
                cnn.Open();
                // The affected-row count is discarded, so a statement that changes nothing still
                // completes normally and the callers report true.
                cmd.ExecuteNonQuery();
            }
        }

        #endregion
    }
}
