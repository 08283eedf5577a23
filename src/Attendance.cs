/*
 * Keeps an error flag and error log behind public properties that ClearErrors resets together,
 * plus an XML document, two node lists and a DataHandler created with each instance.
 */
using System.Data.SqlClient;
using System.Web.Services;
using System.Xml;
using System.Xml.Serialization;
using System.Data.SqlTypes;

namespace AttendanceHandlerService
{
    /// <summary>
    /// Summary description for Attendance.
    /// </summary>
    public class Attendance
    {
        XmlNodeList xnd, xnc;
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
        /// Resets both error values at once, leaving the flag false and the log empty.
        /// </summary>
        public void ClearErrors()
        {
            vErrFlag = false;
            vErrLog = string.Empty;
        }


        XmlDocument xdoc = new XmlDocument();

        DataHandler objDataHandler = new DataHandler();
        /// <summary>
        /// Starts in the same state that ClearErrors restores.
        /// </summary>
        private string vErrLog = string.Empty;
        private bool vErrFlag = false;

    }
}
