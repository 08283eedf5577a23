/*
 * Exercises the attendance web service end to end for each test's fresh account: punches go up
 * through the encrypted branch client, and the results are read back from the account database.
 * Upload turns pipe-separated punches into the AttendanceLog request XML after a branch or user
 * header, while Punches and Processed read stored rows in a fixed order so whole arrays can be
 * compared. The tests cover duplicate punches, wrong branch keys, the newest-punch timestamp,
 * day-by-day attendance processing with transfers, and SqlHelper's parameter handling.
 */
using System;
using System.Linq;
using Xunit;

namespace AttendanceHandler.Tests
{
    /// <summary>Attendance upload, last-download times, attendance processing and SqlHelper's parameters.</summary>
    public class AttendanceTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own Account with a
        /// newly copied database and seed data.
        /// </summary>
        readonly Account acc = new Account();

        /// <summary>Punches as "EmpId|DUID|SrNo|yyyy-MM-dd HH:mm:ss".</summary>
        string Upload(string method, string auth, params string[] punches)
        {
            // A punch "1|101|1|2026-03-01 08:00:00" becomes
            // <Log><V>1</V><V>101</V><V>1</V><V>2026-03-01 08:00:00</V></Log>. With no punches,
            // the request holds only the auth header.
            return acc.Client.Call(method, "<AttendanceLog>" + auth + string.Concat(punches.Select(p =>
                "<Log>" + string.Concat(p.Split('|').Select(v => "<V>" + v + "</V>")) + "</Log>")) + "</AttendanceLog>");
        }

        /// <summary>
        /// The key defaults to "KEY-" plus the branch, so Auth(1, "KEY-2") gives a key that does
        /// not match its branch.
        /// </summary>
        string Auth(int branch = 1, string key = null)
        {
            return acc.User() + "<BranchId>" + branch + "</BranchId><BranchKey>" + (key ?? "KEY-" + branch) + "</BranchKey>";
        }

        string[] Punches()
        {
            // Rows come back as DUID|time|branch, sorted so the expected arrays do not depend on
            // insert order.
            return acc.Rows("Select FID, [TimeStamp], Branch_Id From Rawattendancelog Order By FID, [TimeStamp]");
        }

        [Fact]
        public void GetAttandance_stores_each_punch_once()
        {
            Assert.Equal("Sucess", Upload("GetAttandance", Auth(), "1|101|1|2026-03-01 08:00:00", "2|102|2|2026-03-01 08:05:00"));
            // The first punch repeats one already sent. Only three rows are expected below, so an
            // identical punch must not be stored twice.
            Assert.Equal("Sucess", Upload("GetAttandance", Auth(), "1|101|1|2026-03-01 08:00:00", "1|101|3|2026-03-01 17:00:00"));
            Assert.Equal(new[] { "101|2026-03-01 08:00:00|1", "101|2026-03-01 17:00:00|1", "102|2026-03-01 08:05:00|1" }, Punches());
            // A rejected key must store nothing; the count of three is checked again after the
            // empty upload.
            Assert.Equal("Branchkey is not valid", Upload("GetAttandance", Auth(1, "KEY-2"), "1|101|1|2026-03-02 08:00:00"));
            Assert.Equal("", Upload("GetAttandance", Auth()));
            Assert.Equal(3, Punches().Length);
            // Both the first and third values are above 32767. The query below expects them stored
            // unchanged as Machine_num and Verification.
            Assert.Equal("Sucess", Upload("GetAttandance", Auth(), "40000|107|40001|2026-03-02 08:00:00"));
            Assert.Equal(new[] { "40000|40001" }, acc.Rows("Select Machine_num, Verification From Rawattendancelog Where FID=107"));
        }

        [Fact]
        public void GetAttandanceForWin_stores_punches_by_branch_key()
        {
            // No user header is sent here: the branch comes from the key part, and each stored row
            // is expected to carry branch 2.
            Assert.Equal("Sucess", Upload("GetAttandanceForWin", acc.BranchKey(2), "3|103|1|2026-03-01 09:00:00"));
            Assert.Equal("Sucess", Upload("GetAttandanceForWin", acc.BranchKey(2), "3|103|1|2026-03-01 09:00:00", "4|104|1|2026-03-01 09:30:00"));
            Assert.Equal(new[] { "103|2026-03-01 09:00:00|2", "104|2026-03-01 09:30:00|2" }, Punches());
            Assert.Equal("Branchkey is not valid", Upload("GetAttandanceForWin", acc.BranchKey(2, "KEY-1"), "3|103|1|2026-03-02 09:00:00"));
            Assert.Equal("Sucess", Upload("GetAttandanceForWin", acc.BranchKey(1), "40000|107|40001|2026-03-02 08:00:00"));
            Assert.Equal(new[] { "40000|40001" }, acc.Rows("Select Machine_num, Verification From Rawattendancelog Where FID=107"));
        }

        [Fact]
        public void GetLastDownloadTimeStamp_follows_the_newest_punch_and_logs_the_connection()
        {
            string Last() => acc.Client.Call("GetLastDownloadTimeStamp", "<BranchAccountMaster>" + Auth() + "</BranchAccountMaster>");
            // With no punches yet, the reply is the 1900-01-01 floor value.
            Assert.Equal("1900-01-01 00:00:00", Last());
            Upload("GetAttandance", Auth(), "1|101|1|2026-03-02 17:00:00", "2|102|1|2026-03-01 08:00:00");
            // The newest punch wins even though it was sent first in the batch.
            Assert.Equal("2026-03-02 17:00:00", Last());
            Upload("GetAttandance", Auth(), "2|102|1|2026-03-02 07:00:00");
            // An upload of older punches must not move the timestamp back.
            Assert.Equal("2026-03-02 17:00:00", Last());
            // Exactly three messages ending " , 1" are expected, one for each Last call so far.
            Assert.Equal(3, acc.Rows("Select ConnectMsg From ConnectLog").Count(m => m.EndsWith(" , 1")));
            Assert.Equal("Branchkey is not valid", acc.Client.Call("GetLastDownloadTimeStamp", "<BranchAccountMaster>" + Auth(1, "KEY-2") + "</BranchAccountMaster>"));
        }

        [Fact]
        public void GetLastDownloadTimeStampForWin_gives_the_branchs_newest_punch()
        {
            string Last() => acc.Client.Call("GetLastDownloadTimeStampForWin", "<BranchAccountMaster>" + acc.BranchKey(2) + "</BranchAccountMaster>");
            Assert.Equal("1900-01-01 00:00:00", Last());
            // The later punch comes first, and the reply must be the maximum, 18:30.
            Upload("GetAttandanceForWin", acc.BranchKey(2), "3|103|1|2026-03-05 18:30:00", "3|103|1|2026-03-05 08:30:00");
            Assert.Equal("2026-03-05 18:30:00", Last());
            Assert.Equal("Branchkey is not valid", acc.Client.Call("GetLastDownloadTimeStampForWin", "<BranchAccountMaster>" + acc.BranchKey(2, "x") + "</BranchAccountMaster>"));
        }

        string[] Processed()
        {
            return acc.Rows("Select Emp_Id, AttDate, InTime, OutTime From Attendance Where Branch_Id=1 Order By Emp_Id, AttDate");
        }

        [Fact]
        public void ProcessAttndance_makes_one_row_per_employee_and_day()
        {
            // Eve (DUID 105 at the Head Office) moved to the Harbour on March 2nd, and Fay (DUID 106) on
            // March 10th, after the last punch: Eve is processed up to March 1st, Fay up to the last punch.
            acc.Execute("INSERT INTO Employees (Id, Emp_Code, Branch_Id, Status) VALUES (5, 'E005', 2, 1);" +
                "INSERT INTO Employees (Id, Emp_Code, Branch_Id, Status) VALUES (6, 'E006', 2, 1);" +
                "INSERT INTO Employee_Transfer_Log (Emp_Id, Old_BranchId, New_BranchId, OldDUID, DUID, Transfer_Date, Status) VALUES (5, 1, 2, 105, 305, '2026-03-02 00:00:00', 3);" +
                "INSERT INTO Employee_Transfer_Log (Emp_Id, Old_BranchId, New_BranchId, OldDUID, DUID, Transfer_Date, Status) VALUES (6, 1, 2, 106, 306, '2026-03-10 00:00:00', 3)");
            // Employee 3's day spans only the DUID 203 punches: the 11:00 punch under DUID 103 is
            // not in its row. Employee 5's punch on March 2nd is also left out.
            Upload("GetAttandance", Auth(), "1|101|1|2026-03-01 08:00:00", "1|101|1|2026-03-01 12:00:00", "1|101|1|2026-03-01 17:00:00",
                "2|102|1|2026-03-01 09:00:00", "1|101|1|2026-03-02 08:30:00", "1|101|1|2026-03-02 16:30:00", "2|102|1|2026-03-02 10:00:00",
                "3|203|1|2026-03-02 07:00:00", "3|203|1|2026-03-02 15:00:00", "3|103|1|2026-03-02 11:00:00",
                "5|105|1|2026-03-01 06:00:00", "5|105|1|2026-03-01 14:00:00", "5|105|1|2026-03-02 06:00:00",
                "6|106|1|2026-03-02 09:00:00", "6|106|1|2026-03-02 13:00:00");
            var helper = new clsProcessHelper(acc.Id);
            helper.SetParams(new DateTime(2026, 3, 2), "1");
            // Each row takes the day's first punch as InTime and its last as OutTime. For example,
            // employee 1's 08:00, 12:00 and 17:00 give 08:00 and 17:00, and employee 2's single
            // punch gives the same time for both.
            helper.ProcessAttndance();
            string[] expected = {
                "1|2026-03-01 00:00:00|2026-03-01 08:00:00|2026-03-01 17:00:00", "1|2026-03-02 00:00:00|2026-03-02 08:30:00|2026-03-02 16:30:00",
                "2|2026-03-01 00:00:00|2026-03-01 09:00:00|2026-03-01 09:00:00", "2|2026-03-02 00:00:00|2026-03-02 10:00:00|2026-03-02 10:00:00",
                "3|2026-03-02 00:00:00|2026-03-02 07:00:00|2026-03-02 15:00:00",
                "5|2026-03-01 00:00:00|2026-03-01 06:00:00|2026-03-01 14:00:00",
                "6|2026-03-02 00:00:00|2026-03-02 09:00:00|2026-03-02 13:00:00" };
            Assert.Equal(expected, Processed());
            // A second run over the same period must leave exactly the same rows, with no
            // duplicates.
            helper.ProcessAttndance();
            Assert.Equal(expected, Processed());
        }

        [Fact]
        public void SqlHelper_runs_a_command_with_the_parameters_added_to_it()
        {
            var helper = new AttendanceHandlerService.SqlHelper();
            // This is the same per-account connection string that Account.Rows reads through.
            string cnn = new AttendanceHandlerService.MakeConnectstring().tmSAASString(acc.Id.ToString());
            helper.AddParameterToSQLCommand("@Id", System.Data.SqlDbType.Int);
            helper.AddParameterToSQLCommand("@Code", System.Data.SqlDbType.VarChar, 10);
            helper.SetSQLCommandParameterValue("@Id", 2);
            helper.SetSQLCommandParameterValue("@Code", "E042");
            helper.GetExecuteNonQueryByCommand(cnn, "Update Employees Set Emp_Code=@Code Where Id=@Id");
            Assert.Equal(new[] { "1|E001", "2|E042" }, acc.Rows("Select Id, Emp_Code From Employees Where Branch_Id=1 Order By Id"));
            // The scalar query adds and sets @Id again before it runs, rather than counting on the
            // earlier parameters.
            helper.AddParameterToSQLCommand("@Id", System.Data.SqlDbType.Int);
            helper.SetSQLCommandParameterValue("@Id", 2);
            Assert.Equal("E042", helper.GetExecuteScalarByCommand(cnn, "Select Emp_Code From Employees Where Id=@Id"));
        }
    }
}
