/*
 * Drives the heartbeat cycle a branch follows: HeartBeat polls whether the branch has work, GetHBQ
 * fetches the queued items with their details, and StoreRequestLog reports which items were done,
 * applying each completed change to the tables. QueueWork seeds one item of each kind and sets the
 * branch's HeartFlag, so tests that call it start with four pending items whose ids 1 to 4 follow
 * insert order. HeartBeat goes through the static SOAP helper with an account_branch string. The
 * other calls go through the Account's client with a branch key.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace AttendanceHandler.Tests
{
    /// <summary>The heartbeat queue: HeartBeat, GetHBQ and StoreRequestLog.</summary>
    public class HeartBeatTests
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so each test has its own
        /// Account.
        /// </summary>
        readonly Account acc = new Account();

        /// <summary>
        /// The account's administration queues four items for the Head Office: Bob's transfer to the
        /// Harbour (queue item 1), Ann's DUID change from 101 to 111 (2), an edit of the gate device (3)
        /// and an enrolment of Bob on it (4).
        /// </summary>
        void QueueWork()
        {
            // Queue items 3 and 4 point through HeartType_Id at DeviceRequest rows 1 and 2, which
            // carry the edit and the enrolment. The templates for DUIDs 101 and 102 are what the
            // completed transfer and DUID change later rewrite.
            acc.Execute(
                "INSERT INTO DownloadFIDTemplate (DUID, FingerIndex, FingerTemplateStr, DeviceType, BranchId) VALUES (101, 0, 'T-A', 'F', 1);" +
                "INSERT INTO DownloadFIDTemplate (DUID, FingerIndex, FingerTemplateStr, DeviceType, BranchId) VALUES (102, 0, 'T-B', 'F', 1);" +
                "INSERT INTO Employee_Transfer_Log (Emp_Id, Old_BranchId, New_BranchId, OldDUID, DUID, Transfer_Date, Status, TransferBy) VALUES (2, 1, 2, 102, 302, '2026-03-02 00:00:00', 3, 1);" +
                "INSERT INTO DUIDChangeRequest (EmpId, BranchId, OldDUID, NewDUID, Request_Type, UserId) VALUES (1, 1, 101, 111, 2, 1);" +
                "INSERT INTO Devices (DeviceId, ipAddress, refName, Machine_num, Device_Type_id, Branch_Id) VALUES (7, 'M100', 'Gate', '5001', 1, 1);" +
                "INSERT INTO DeviceRequest (Device_Id, Branch_Id, RequestType) VALUES (1, 1, 2);" +
                "INSERT INTO EditDeviceLog (Request_Id, IpAddress, MacNum, DeviceType_Id, DeviceName) VALUES (1, 'M110', '5009', 2, 'Front gate');" +
                "INSERT INTO DeviceRequest (Device_Id, Branch_Id, RequestType) VALUES (1, 1, 4);" +
                "INSERT INTO DevReqEnroll (Request_Id, Emp_Id, DUID, PassWord) VALUES (2, 2, 102, 2222);" +
                "INSERT INTO HeartBeatQueue (Branch_Id, Heart_Type, HeartType_Id) VALUES (1, 'Transfer', 1);" +
                "INSERT INTO HeartBeatQueue (Branch_Id, Heart_Type, HeartType_Id) VALUES (1, 'DUIDChange', 1);" +
                "INSERT INTO HeartBeatQueue (Branch_Id, Heart_Type, HeartType_Id) VALUES (1, 'Device', 1);" +
                "INSERT INTO HeartBeatQueue (Branch_Id, Heart_Type, HeartType_Id) VALUES (1, 'Device', 2);" +
                "UPDATE BranchTS SET HeartFlag = 1 WHERE BranchId = 1");
        }

        string HeartBeat(string account, int branch)
        {
            // The body is the account id and branch number joined by '_'; one test also sends the
            // id alone.
            return BranchClient.Soap("HeartBeat", "<vGetStatus>" + account + "_" + branch + "</vGetStatus>");
        }

        string StoreRequestLog(string key, string records)
        {
            // A null key is passed to acc.BranchKey unchanged, and the tests use it for every call
            // they expect to succeed.
            return acc.Client.Call("StoreRequestLog", "<BranchAccountMaster>" + acc.BranchKey(1, key) + records + "</BranchAccountMaster>");
        }

        static string Completed(int id, string type)
        {
            // Every completion carries the same end time; only the queue id and the type vary.
            return "<CompletedRequest><HBID>" + id + "</HBID><Type>" + type + "</Type><EndTime>2026-03-03 10:00:00</EndTime></CompletedRequest>";
        }

        [Fact]
        public void HeartBeat_answers_by_the_branchs_flag()
        {
            // Before any work is queued, branch 1 answers 201. Once HeartFlag is set it answers
            // 202, while branch 2, never flagged, stays at 201.
            Assert.Equal("201", HeartBeat(acc.Id.ToString(), 1));
            QueueWork();
            Assert.Equal("202", HeartBeat(acc.Id.ToString(), 1));
            Assert.Equal("201", HeartBeat(acc.Id.ToString(), 2));
            // An unknown account and an unknown branch each get a text reply, and an id with no
            // branch part gets 203.
            Assert.Equal("Account Not Found", HeartBeat("99999", 1));
            Assert.Equal("Branch Not Found", HeartBeat(acc.Id.ToString(), 9));
            Assert.Equal("203", BranchClient.Soap("HeartBeat", "<vGetStatus>" + acc.Id + "</vGetStatus>"));
        }

        [Fact]
        public void GetHBQ_gives_each_queued_item_with_its_data()
        {
            QueueWork();
            XmlDocument doc = acc.Client.CallForXml("GetHBQ", "<BranchAccountMaster>" + acc.BranchKey() + "</BranchAccountMaster>");
            string Text(string xpath) => doc.SelectSingleNode(xpath)?.InnerText;
            // Items come back in queue order, each with its type and an HBInfo block built from
            // the row that its type and HeartType_Id point at.
            Assert.Equal(new[] { "Transfer", "DUIDChange", "Device", "Device" },
                doc.SelectNodes("/HeartBeatQ/QueueLog/HBType").Cast<XmlNode>().Select(n => n.InnerText));
            Assert.Equal("2", Text("/HeartBeatQ/QueueLog[HBID=1]/HBInfo/EmpId"));
            Assert.Equal("102", Text("/HeartBeatQ/QueueLog[HBID=1]/HBInfo/OldDUID"));
            Assert.Equal("302", Text("/HeartBeatQ/QueueLog[HBID=1]/HBInfo/DUID"));
            Assert.Equal("111", Text("/HeartBeatQ/QueueLog[HBID=2]/HBInfo/DUID"));
            Assert.Equal("2", Text("/HeartBeatQ/QueueLog[HBID=2]/HBInfo/Status"));
            // Device items nest the request's own data under Data: the edit's new address and name
            // for item 3, and the enrolment's DUID and password for item 4.
            Assert.Equal("2", Text("/HeartBeatQ/QueueLog[HBID=3]/HBInfo/RequestType"));
            Assert.Equal("M110", Text("/HeartBeatQ/QueueLog[HBID=3]/HBInfo/Data/IpAddress"));
            Assert.Equal("Front gate", Text("/HeartBeatQ/QueueLog[HBID=3]/HBInfo/Data/DeviceName"));
            Assert.Equal("4", Text("/HeartBeatQ/QueueLog[HBID=4]/HBInfo/RequestType"));
            Assert.Equal("102", Text("/HeartBeatQ/QueueLog[HBID=4]/HBInfo/Data/EnrollLog/DUID"));
            Assert.Equal("2222", Text("/HeartBeatQ/QueueLog[HBID=4]/HBInfo/Data/EnrollLog/PWD"));
            Assert.Null(acc.Client.CallForXml("GetHBQ", "<BranchAccountMaster>" + acc.BranchKey(1, "KEY-2") + "</BranchAccountMaster>"));
            // Two branch clients asking at once each get the whole queue.
            var calls = new[] { 1, 2 }.Select(i => Task.Run(() => new BranchClient().CallForXml("GetHBQ",
                "<BranchAccountMaster>" + acc.BranchKey() + "</BranchAccountMaster>").SelectNodes("/HeartBeatQ/QueueLog").Count)).ToArray();
            // Both parallel answers hold all four items, so reading the queue does not consume it.
            Assert.Equal(new[] { 4, 4 }, calls.Select(t => t.Result));
            // Once a table that one item depends on is gone, the whole call yields no document
            // rather than a partial queue.
            acc.Execute("DROP TABLE EditDeviceLog");
            Assert.Null(acc.Client.CallForXml("GetHBQ", "<BranchAccountMaster>" + acc.BranchKey() + "</BranchAccountMaster>"));
        }

        [Fact]
        public void StoreRequestLog_applies_completed_requests_and_clears_the_flag_with_the_queue()
        {
            QueueWork();
            Assert.Equal("Branchkey is not valid", StoreRequestLog("KEY-2", Completed(1, "Transfer")));
            // Items 1 and 2 are answered but 3 and 4 are still open, so the flag stays set and
            // HeartBeat keeps answering 202.
            Assert.Equal("Success", StoreRequestLog(null, Completed(1, "Transfer") + Completed(2, "DUIDChange")));
            Assert.Equal("202", HeartBeat(acc.Id.ToString(), 1));
            // The transfer moved DUID 102's template to 302 on branch 2, and the DUID change
            // renamed 101 to 111 both here and in EmployeeBioDetails.
            Assert.Equal(new[] { "111|0|T-A|1", "302|0|T-B|2" }, acc.Rows("Select DUID, FingerIndex, FingerTemplateStr, BranchId From DownloadFIDTemplate Order By DUID"));
            Assert.Equal(new[] { "111" }, acc.Rows("Select DUID From EmployeeBioDetails Where Emp_Id=1"));
            // An uncompleted answer is logged with its error text against queue id 4 rather than
            // applied.
            Assert.Equal("Success", StoreRequestLog(null, Completed(3, "Device") +
                "<UnCompletedRequest><HBID>4</HBID><Type>Device</Type><Error>device offline</Error></UnCompletedRequest>"));
            // The completed edit wrote its new address, name, machine number and type into the
            // device row.
            Assert.Equal(new[] { "M110|Front gate|5009|2" }, acc.Rows("Select ipAddress, refName, Machine_num, Device_Type_id From Devices"));
            Assert.Equal(new[] { "4|device offline" }, acc.Rows("Select HBQ_Id, HBLog From HeartBeatQueueLog"));
            // With every item answered, whether completed or not, the flag is cleared and
            // HeartBeat returns to 201.
            Assert.Equal("201", HeartBeat(acc.Id.ToString(), 1));
        }

        [Fact]
        public void StoreRequestLog_records_a_transfer_conflict()
        {
            QueueWork();
            // A conflict is sent in place of a completion for the transfer item.
            Assert.Equal("Success", StoreRequestLog(null, "<TransferConflict><HBID>1</HBID><EmpId>2</EmpId><DUID>302</DUID><FBranchId>1</FBranchId>" +
                "<FromBranch>1</FromBranch><ToBranch>2</ToBranch><TBranchId>2</TBranchId><StartTime>2026-03-03 09:00:00</StartTime><Type>Transfer</Type></TransferConflict>"));
            Assert.Equal(new[] { "1|2" }, acc.Rows("Select Request_Id, Emp_Id From TransferConflict"));
            // The conflict is stored against request 1 and employee 2, and the queue item's Status
            // becomes 1.
            Assert.Equal(new[] { "1" }, acc.Rows("Select Status From HeartBeatQueue Where Id=1"));
        }
    }
}
