/*
 * Checks the account-level calls: password login, branch access per user, branch and region lists,
 * branch employees, and the DUID and fingerprint template stores. Each test sends XML built from
 * acc.User or acc.BranchKey through the Account's client and reads the reply as text or as an
 * XmlDocument. CallForXml gives null when the credentials or branch key are refused, and several
 * tests assert exactly that. The expected values are the data each Account starts with: users such
 * as E001/pw1, E003/pw3 and E004/pw4, branches Head Office and Harbour with keys KEY-1 and KEY-2,
 * and employees 1 to 3.
 */
using System.Linq;
using System.Xml;
using Xunit;

namespace AttendanceHandler.Tests
{
    /// <summary>Login, branches, regions, employees and finger templates.</summary>
    public class LoginAndBranchTests
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so each test works with its own
        /// Account.
        /// </summary>
        readonly Account acc = new Account();

        /// <summary>
        /// Returns the inner text of every node that xpath matches, in document order, so the order
        /// of each expected list is the reply's order.
        /// </summary>
        static string[] Texts(XmlDocument doc, string xpath)
        {
            return doc.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        string Login(string user, string password)
        {
            // acc.User supplies the account number, user name and password elements for the given
            // login.
            return acc.Client.Call("CheckAccountIdUserNamePassword", "<AccountMaster>" + acc.User(user, password) + "</AccountMaster>");
        }

        [Fact]
        public void CheckAccountIdUserNamePassword_checks_account_user_and_password()
        {
            // A right user and password get "Sucess". A wrong password and another user's valid
            // password both get the same message.
            Assert.Equal("Sucess", Login("E001", "pw1"));
            Assert.Equal("UserName/Password not valid", Login("E001", "wrong"));
            Assert.Equal("UserName/Password not valid", Login("E002", "pw1"));
            // An unknown account number gets its own message even with a valid user and password.
            Assert.Equal("Account Not Found", acc.Client.Call("CheckAccountIdUserNamePassword",
                "<AccountMaster><AccountNo>99999</AccountNo><UserName>E001</UserName><Password>pw1</Password></AccountMaster>"));
        }

        [Fact]
        public void An_inactive_account_is_not_found()
        {
            // Marks the account inactive directly in the account database, using the service's own
            // connection-string builder and passing the id as a parameter.
            using (var cnn = new System.Data.SqlClient.SqlConnection(new AttendanceHandlerService.MakeConnectstring().AccountString()))
            {
                cnn.Open();
                var cmd = new System.Data.SqlClient.SqlCommand("Update Account_Master set Status=0 Where Acc_Id=@Id", cnn);
                cmd.Parameters.AddWithValue("@Id", acc.Id);
                cmd.ExecuteNonQuery();
            }
            // An inactive account is answered exactly like a missing one.
            Assert.Equal("Account Not Found", Login("E001", "pw1"));
        }

        [Fact]
        public void CheckUserLogin_checks_the_users_branches()
        {
            string Check(string user, string password, string branch) => acc.Client.Call("CheckUserLogin",
                "<AccountMaster>" + acc.User(user, password) + branch + "</AccountMaster>");
            // With no BranchId element, only the login itself is checked.
            Assert.Equal("Success", Check("E003", "pw3", ""));
            Assert.Equal("Success", Check("E003", "pw3", "<BranchId>1</BranchId>"));
            // E003 may use branch 1 only and E004 branch 2 only, while E001 also passes for branch
            // 2.
            Assert.Equal("User does not have right to access this branch", Check("E003", "pw3", "<BranchId>2</BranchId>"));
            Assert.Equal("Success", Check("E004", "pw4", "<BranchId>2</BranchId>"));
            Assert.Equal("User does not have right to access this branch", Check("E004", "pw4", "<BranchId>1</BranchId>"));
            Assert.Equal("Success", Check("E001", "pw1", "<BranchId>2</BranchId>"));
            // A wrong password gets the login message, not the branch one.
            Assert.Equal("UserName/Password not valid", Check("E003", "pw1", ""));
        }

        [Fact]
        public void GetBranchOfCompany_lists_the_branches()
        {
            var doc = acc.Client.CallForXml("GetBranchOfCompany", "<AccountMaster>" + acc.User() + "</AccountMaster>");
            Assert.Equal(new[] { "1", "2" }, Texts(doc, "/BranchMaster/Branch/BranchId"));
            Assert.Equal(new[] { "Head Office", "Harbour" }, Texts(doc, "/BranchMaster/Branch/BranchName"));
            // A wrong password gives no document.
            Assert.Null(acc.Client.CallForXml("GetBranchOfCompany", "<AccountMaster>" + acc.User("E001", "no") + "</AccountMaster>"));
        }

        [Fact]
        public void GetAllBranchOfCompany_lists_codes_and_keys()
        {
            var doc = acc.Client.CallForXml("GetAllBranchOfCompany", "<AccountMaster>" + acc.User() + "</AccountMaster>");
            Assert.Equal(new[] { "HO", "HB" }, Texts(doc, "/BranchMaster/Branch/BranchCode"));
            // These keys match the KEY-n values that the other tests send.
            Assert.Equal(new[] { "KEY-1", "KEY-2" }, Texts(doc, "/BranchMaster/Branch/BranchKey"));
        }

        [Fact]
        public void GetAllRegionOfCompany_lists_the_regions()
        {
            var doc = acc.Client.CallForXml("GetAllRegionOfCompany", "<AccountMaster>" + acc.User() + "</AccountMaster>");
            Assert.Equal(new[] { "North", "South" }, Texts(doc, "/RegionMaster/Region/RegionName"));
            // The top region still has an empty ParentId element, so Texts returns two entries
            // rather than one.
            Assert.Equal(new[] { "", "1" }, Texts(doc, "/RegionMaster/Region/ParentId"));
        }

        [Fact]
        public void GetAllBranchWithRegion_gives_each_branchs_region()
        {
            var doc = acc.Client.CallForXml("GetAllBranchWithRegion", "<AccountMaster>" + acc.User() + "</AccountMaster>");
            Assert.Equal(new[] { "1", "2" }, Texts(doc, "/BranchMaster/Branch/RegionId"));
        }

        [Fact]
        public void GetBranchOfUser_follows_the_users_assignment()
        {
            string[] Branches(string user, string password) => Texts(acc.Client.CallForXml("GetBranchOfUser",
                "<AccountMaster>" + acc.User(user, password) + "</AccountMaster>"), "/BranchMaster/Branch/BranchName");
            // E001 sees both branches while E003 and E004 each see one, matching their
            // CheckUserLogin rights.
            Assert.Equal(new[] { "Head Office", "Harbour" }, Branches("E001", "pw1"));
            Assert.Equal(new[] { "Harbour" }, Branches("E004", "pw4"));
            Assert.Equal(new[] { "Head Office" }, Branches("E003", "pw3"));
        }

        [Fact]
        public void GetBranchEmployee_gives_home_and_auxiliary_employees()
        {
            // Employee 3, with FID 203, is listed for branch 1 alongside employees 1 and 2.
            var doc = acc.Client.CallForXml("GetBranchEmployee", "<BranchAccountMaster>" + acc.User() + "<BranchId>1</BranchId><BranchKey>KEY-1</BranchKey></BranchAccountMaster>");
            Assert.Equal(new[] { "1", "2", "3" }, Texts(doc, "/EmployeeMaster/Employee/EmployeeId"));
            Assert.Equal(new[] { "101", "102", "203" }, Texts(doc, "/EmployeeMaster/Employee/FID"));
            Assert.Equal(new[] { "E001", "E002", "E003" }, Texts(doc, "/EmployeeMaster/Employee/EmpCode"));
            // Branch 1 with branch 2's key gives no document.
            Assert.Null(acc.Client.CallForXml("GetBranchEmployee", "<BranchAccountMaster>" + acc.User() + "<BranchId>1</BranchId><BranchKey>KEY-2</BranchKey></BranchAccountMaster>"));
        }

        [Fact]
        public void CheckEmployeeInfo_tells_whether_the_employee_belongs_to_the_branch()
        {
            // This call goes through the static SOAP helper with plain ids, not through a body
            // carrying user credentials.
            string Check(int emp, int branch, int account) => BranchClient.Soap("CheckEmployeeInfo",
                "<vEmpId>" + emp + "</vEmpId><BranchId>" + branch + "</BranchId><AccountId>" + account + "</AccountId>");
            // For branch 1, employees 1 and 3 both answer 101, employee 4 answers 100 and id 0
            // answers 102.
            Assert.Equal("101", Check(1, 1, acc.Id));
            Assert.Equal("101", Check(3, 1, acc.Id));
            Assert.Equal("100", Check(4, 1, acc.Id));
            Assert.Equal("102", Check(0, 1, acc.Id));
        }

        string Templates(string method, string auth, params string[] records)
        {
            // Wraps records the same way as DeviceTests.Records, but in fixed DownloadTemplate
            // elements: "101|1|T-1|F" gives
            // <DownloadTemplate><V>101</V><V>1</V><V>T-1</V><V>F</V></DownloadTemplate>.
            return acc.Client.Call(method, "<DownloadTemplateMaster>" + auth + string.Concat(records.Select(r =>
                "<DownloadTemplate>" + string.Concat(r.Split('|').Select(v => "<V>" + v + "</V>")) + "</DownloadTemplate>")) + "</DownloadTemplateMaster>");
        }

        string[] StoredTemplates(int branch = 1, string key = "KEY-1")
        {
            // Reads the stored templates back as DUID|FingerIndex|template|device type for the
            // given branch and key.
            var doc = acc.Client.CallForXml("GetDownloadTemplate", "<BranchAccountMaster>" + acc.User() + "<BranchId>" + branch + "</BranchId><BranchKey>" + key + "</BranchKey></BranchAccountMaster>");
            return doc.SelectNodes("/TemplateMaster/Template").Cast<XmlNode>().Select(t => string.Join("|", t.ChildNodes.Cast<XmlNode>().Select(c => c.InnerText))).ToArray();
        }

        [Fact]
        public void GetDownloadTemplate_gives_the_branchs_templates()
        {
            // One template is seeded per branch, so each branch's read shows only its own.
            acc.Execute("INSERT INTO DownloadFIDTemplate (DUID, FingerIndex, FingerTemplateStr, DeviceType, BranchId) VALUES (101, 0, 'T-A', 'F', 1);" +
                "INSERT INTO DownloadFIDTemplate (DUID, FingerIndex, FingerTemplateStr, DeviceType, BranchId) VALUES (103, 0, 'T-C', 'F', 2)");
            Assert.Equal(new[] { "101|0|T-A|F" }, StoredTemplates());
            Assert.Equal(new[] { "103|0|T-C|F" }, StoredTemplates(2, "KEY-2"));
        }

        [Fact]
        public void TMDownloadingTemplate_adds_new_templates_once()
        {
            string auth = acc.User() + "<BranchId>1</BranchId><BranchKey>KEY-1</BranchKey>";
            Assert.Equal("Sucess", Templates("TMDownloadingTemplate", auth, "101|1|T-1|F", "102|1|T-2|F"));
            // Resending a template that is already stored adds nothing and gets an empty reply.
            Assert.Equal("", Templates("TMDownloadingTemplate", auth, "101|1|T-1|F"));
            Assert.Equal(new[] { "101|1|T-1|F", "102|1|T-2|F" }, StoredTemplates());
            // The key check distinguishes case: "key-1" is refused where "KEY-1" passes.
            Assert.Equal("Branchkey is not valid", Templates("TMDownloadingTemplate", acc.User() + "<BranchId>1</BranchId><BranchKey>key-1</BranchKey>", "101|2|T-3|F"));
        }

        [Fact]
        public void StoreTemplateAndPassword_adds_a_new_template_and_updates_a_changed_one()
        {
            Assert.Equal("Sucess", Templates("StoreTemplateAndPassword", acc.BranchKey(), "101|1|T-1|F", "102|1|T-2|F"));
            // The same DUID and finger index with a new template and device type replace the
            // stored row rather than adding another.
            Assert.Equal("Sucess", Templates("StoreTemplateAndPassword", acc.BranchKey(), "101|1|T-1b|G"));
            Assert.Equal(new[] { "101|1|T-1b|G", "102|1|T-2|F" }, StoredTemplates());
            Assert.Equal("Branchkey is not valid", Templates("StoreTemplateAndPassword", acc.BranchKey(1, "KEY-2"), "101|1|x|F"));
        }

        string Employees(string method, string auth, params string[] records)
        {
            // Wraps records the same way in Employees elements, one per pipe-separated employee
            // record.
            return acc.Client.Call(method, "<EmployeeMaster>" + auth + string.Concat(records.Select(r =>
                "<Employees>" + string.Concat(r.Split('|').Select(v => "<V>" + v + "</V>")) + "</Employees>")) + "</EmployeeMaster>");
        }

        [Fact]
        public void UpdateEmpDUID_sets_the_employees_device_user_ids()
        {
            string auth = acc.User() + "<BranchId>1</BranchId><BranchKey>KEY-1</BranchKey>";
            // Records are "employee id|DUID"; employee 3 is not sent and keeps 203.
            Assert.Equal("Sucess", Employees("UpdateEmpDUID", auth, "1|501", "2|502"));
            var doc = acc.Client.CallForXml("GetBranchEmployee", "<BranchAccountMaster>" + auth + "</BranchAccountMaster>");
            Assert.Equal(new[] { "501", "502", "203" }, Texts(doc, "/EmployeeMaster/Employee/FID"));
        }

        [Fact]
        public void SyncEmpDUID_sets_device_user_id_and_password()
        {
            string auth = acc.User() + "<BranchId>1</BranchId><BranchKey>KEY-1</BranchKey>";
            // The record sets employee 2's FID to 602 and password to 9876, while employees 1 and
            // 3 keep 101/1111 and 203/3333.
            Assert.Equal("Sucess", Employees("SyncEmpDUID", auth, "2|602|0|9876"));
            var doc = acc.Client.CallForXml("GetBranchEmployee", "<BranchAccountMaster>" + auth + "</BranchAccountMaster>");
            Assert.Equal(new[] { "101", "602", "203" }, Texts(doc, "/EmployeeMaster/Employee/FID"));
            Assert.Equal(new[] { "1111", "9876", "3333" }, Texts(doc, "/EmployeeMaster/Employee/Password"));
            // Wrong user credentials refuse the whole call before any record is applied.
            Assert.Equal("UserName/Password not valid", Employees("SyncEmpDUID", acc.User("E001", "x") + "<BranchId>1</BranchId><BranchKey>KEY-1</BranchKey>", "2|1|0|1"));
        }
    }
}
