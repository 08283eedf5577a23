/*
 * Keeps an XmlDocument and a DataHandler, both created by the constructor, along with an error
 * flag and message that callers read through ErrFlag and ErrLog and reset with ClearErrors.
 */
namespace AttendanceHandlerService
{
    using System.Xml;

    using Microsoft.Win32;

    public class DownloadTemplate
    {
        private XmlNodeList xlnd;
        private XmlNodeList xlnc;
        private XmlDocument xldoc;
        private DataHandler objDataHandler;

        private string vErrLog = string.Empty;
        private bool vErrFlag = false;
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
        /// Resets the flag and the message together, so a later check of ErrFlag reflects only work
        /// done after this call.
        /// </summary>
        public void ClearErrors()
        {
            vErrFlag = false;
            vErrLog = string.Empty;
        }

        public DownloadTemplate()
        {
            this.xldoc = new XmlDocument();
            this.objDataHandler = new DataHandler();
        }
    }
}
