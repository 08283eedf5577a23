/*
 * Exercises the service's device calls end to end: each test builds a request body from
 * pipe-separated records, sends it through the Account's client, and checks the reply text and
 * then the stored rows. The stored rows are read back either through GetAllDevice or by direct
 * SQL. Records and Rows mirror each other: one turns "a|b" into <V>a</V><V>b</V> children and the
 * other turns nodes back into pipe text, so expected rows are written in the same pipe form as the
 * input. Most tests repeat a call with branch 1 paired with branch 2's key and expect "Branchkey
 * is not valid".
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace AttendanceHandler.Tests
{
    /// <summary>Devices, device information and status, super logs and device admin logs.</summary>
    public class DeviceTests
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so each test works with its own
        /// Account.
        /// </summary>
        readonly Account acc = new Account();

        /// <summary>
        /// Wraps each record in a &lt;name&gt; element and each pipe-separated value in a &lt;V&gt;
        /// child, so Records("Devices", new[] { "7|Gate" }) gives
        /// &lt;Devices&gt;&lt;V&gt;7&lt;/V&gt;&lt;V&gt;Gate&lt;/V&gt;&lt;/Devices&gt;.
        /// </summary>
        static string Records(string name, string[] records)
        {
            return string.Concat(records.Select(r => "<" + name + ">" + string.Concat(r.Split('|').Select(v => "<V>" + v + "</V>")) + "</" + name + ">"));
        }

        /// <summary>
        /// Flattens each node that xpath matches into one string of its children's inner texts
        /// joined by '|', in document order, so a device row reads "1|M110|Front gate|5001|2|1".
        /// </summary>
        static string[] Rows(XmlDocument doc, string xpath)
        {
            return doc.SelectNodes(xpath).Cast<XmlNode>().Select(d => string.Join("|", d.ChildNodes.Cast<XmlNode>().Select(c => c.InnerText))).ToArray();
        }

        /// <summary>
        /// Adds a branch id and key to the user credentials; the key defaults to "KEY-" plus the
        /// branch number, and passing another branch's key produces the rejected case.
        /// </summary>
        string UserAuth(int branch = 1, string key = null)
        {
            return acc.User() + "<BranchId>" + branch + "</BranchId><BranchKey>" + (key ?? "KEY-" + branch) + "</BranchKey>";
        }

        /// <summary>
        /// Reads the branch's devices back with columns
        /// DeviceId|ipAddress|refName|Machine_num|Device_Type_id|Branch_Id, as the rows seeded in
        /// GetAllDevice_gives_only_the_branchs_devices show.
        /// </summary>
        string[] AllDevices(int branch = 1)
        {
            return Rows(acc.Client.CallForXml("GetAllDevice", "<BranchAccountMaster>" + acc.BranchKey(branch) + "</BranchAccountMaster>"), "/DeviceMaster/Device");
        }

        /// <summary>Devices as "DeviceId|DuplicateId|Model|SrNo|DeviceTypeId".</summary>
        string StoreDeviceData(string auth, params string[] devices)
        {
            return acc.Client.Call("StoreDeviceData", "<DeviceMaster>" + auth + Records("Devices", devices) + "</DeviceMaster>");
        }

        [Fact]
        public void StoreDeviceData_adds_a_new_device_and_updates_a_known_one()
        {
            // Devices 7 and 8 are unknown, so both are added.
            Assert.Equal("Sucess", StoreDeviceData(UserAuth(), "7|Gate|M100|5001|1", "8|Back door|M200|5002|2"));
            // This sends device 7 again with serial 5001, so the existing row changes instead of a
            // third row appearing.
            Assert.Equal("Sucess", StoreDeviceData(UserAuth(), "7|Front gate|M110|5001|2"));
            // Row ids are 1 and 2, not the sent 7 and 8. The sent Model lands in the ipAddress
            // column and SrNo in Machine_num, and the first row holds the second call's values.
            Assert.Equal(new[] { "1|M110|Front gate|5001|2|1", "2|M200|Back door|5002|2|1" }, AllDevices());
            Assert.Equal("Branchkey is not valid", StoreDeviceData(UserAuth(1, "KEY-2"), "9|x|y|1|1"));
            // With no device records the reply is an empty string, not "Sucess".
            Assert.Equal("", StoreDeviceData(UserAuth()));
        }

        /// <summary>Devices as "DevId|Name|Model|SrNo|DevType".</summary>
        string SyncDevice(string auth, params string[] devices)
        {
            return acc.Client.Call("SyncDevice", "<DeviceMaster>" + auth + Records("Devices", devices) + "</DeviceMaster>");
        }

        [Fact]
        public void SyncDevice_adds_only_unknown_devices()
        {
            // Seeds one device so that the first sync record below matches it.
            StoreDeviceData(UserAuth(), "7|Gate|M100|5001|1");
            // This record repeats the stored name, model, serial and type with id 0, so nothing is
            // added.
            Assert.Equal("Success", SyncDevice(acc.BranchKey(), "0|Gate|M100|5001|1"));
            Assert.Single(AllDevices());
            // A new name, model and serial add a second row with the next id.
            Assert.Equal("Success", SyncDevice(acc.BranchKey(), "0|Lobby|M300|5003|2"));
            Assert.Equal(new[] { "1|M100|Gate|5001|1|1", "2|M300|Lobby|5003|2|1" }, AllDevices());
            Assert.Equal("Branchkey is not valid", SyncDevice(acc.BranchKey(1, "KEY-2"), "0|Hall|M400|5004|1"));
        }

        [Fact]
        public void GetAllDevice_gives_only_the_branchs_devices()
        {
            // Seeds one device in each branch directly, without going through the store calls.
            acc.Execute("INSERT INTO Devices (DeviceId, ipAddress, refName, Machine_num, Device_Type_id, Branch_Id) VALUES (1, '10.0.0.1', 'Gate', '11', 1, 1);" +
                "INSERT INTO Devices (DeviceId, ipAddress, refName, Machine_num, Device_Type_id, Branch_Id) VALUES (2, '10.0.0.2', 'Dock', '12', 2, 2)");
            Assert.Equal(new[] { "1|10.0.0.1|Gate|11|1|1" }, AllDevices(1));
            Assert.Equal(new[] { "2|10.0.0.2|Dock|12|2|2" }, AllDevices(2));
            // A wrong key yields no document at all, not an empty device list.
            Assert.Null(acc.Client.CallForXml("GetAllDevice", "<BranchAccountMaster>" + acc.BranchKey(1, "KEY-2") + "</BranchAccountMaster>"));
        }

        [Fact]
        public void GetBranchDevice_gives_the_branchs_devices_with_their_type()
        {
            acc.Execute("INSERT INTO Devices (DeviceId, ipAddress, refName, Machine_num, Device_Type_id, Branch_Id) VALUES (1, '10.0.0.1', 'Gate', '11', 2, 1)");
            var doc = acc.Client.CallForXml("GetBranchDevice", "<BranchAccountMaster>" + UserAuth() + "</BranchAccountMaster>");
            // This call orders its columns differently from GetAllDevice: id, name, ipAddress,
            // type, machine number.
            Assert.Equal(new[] { "1|Gate|10.0.0.1|2|11" }, Rows(doc, "/DeviceMaster/Device"));
        }

        /// <summary>Info as "DeviceId|VersionInfo|ConnectionStatus|LastConnTS|AdminSet|EmployeeCount|TransacCount|UploadStatus|UTSID".</summary>
        string StoreDeviceInfo(string auth, params string[] infos)
        {
            return acc.Client.Call("StoreDeviceInfo", "<DeviceInformation>" + auth + Records("Info", infos) + "</DeviceInformation>");
        }

        [Fact]
        public void StoreDeviceInfo_stores_the_first_report_and_updates_it_later()
        {
            // Lists the files under src/XMLFile, sorted, so the test can check that a successful
            // store leaves that folder unchanged.
            string[] Files() => Directory.GetFiles(Path.Combine(BranchClient.Root, "src/XMLFile")).OrderBy(f => f).ToArray();
            string[] before = Files();
            Assert.Equal("Success", StoreDeviceInfo(acc.BranchKey(), "7|3|1|20|Y|12|340|1|U1"));
            Assert.Equal(before, Files());
            // A second report for device 7 overwrites the first; the query below finds a single
            // row holding only these values.
            Assert.Equal("Success", StoreDeviceInfo(acc.BranchKey(), "7|4|0|21|N|13|350|0|U2"));
            Assert.Equal(new[] { "7|4|0|21|N|13|350|0|U2" }, acc.Rows("Select DeviceId, VersionInfo, ConnectionStatus, LastConnTS, AdminSet, " +
                "EmployeeCount, TransacCount, UploadStatus, UTSID From DeviceInfo"));
            Assert.Equal("Branchkey is not valid", StoreDeviceInfo(acc.BranchKey(1, "KEY-2"), "8|3|1|20|Y|12|340|1|U1"));
            // Rejections are also written to ErrorLog, prefixed with the method name.
            Assert.Contains("StoreDeviceInfo Branchkey is not valid", acc.Rows("Select ErrorMsg From ErrorLog"));
        }

        [Fact]
        public void StoreDeviceInfo_reports_a_failing_store()
        {
            // Dropping the table makes the database step fail, so its error text comes back as the
            // reply and is logged with the call chain.
            acc.Execute("DROP TABLE DeviceInfo");
            Assert.StartsWith("DB_CheckDeviceInfo :", StoreDeviceInfo(acc.BranchKey(), "7|3|1|20|Y|12|340|1|U1"));
            Assert.Contains(acc.Rows("Select ErrorMsg From ErrorLog"), m => m.StartsWith("StoreDeviceInfo --> CheckDeviceInfo: DB_CheckDeviceInfo :"));
        }

        [Fact]
        public void SetDeviceStatus_stores_the_version_and_each_status()
        {
            // The version appears once at the top, and each StatusLog record holds three values.
            string xml = "<DeviceStatusInformation>" + acc.BranchKey() + "<VersionInfo>2.5</VersionInfo>" +
                Records("StatusLog", new[] { "7|1|2026-03-01 08:00:00", "8|0|2026-03-01 08:01:00" }) + "</DeviceStatusInformation>";
            Assert.Equal("Success", acc.Client.Call("SetDeviceStatus", xml));
            // The version goes to branch 1's BranchTS row, and each status record becomes one
            // DeviceStatusLog row.
            Assert.Equal(new[] { "2.5" }, acc.Rows("Select VersionInfo From BranchTS Where BranchId=1"));
            Assert.Equal(2, acc.Rows("Select * From DeviceStatusLog Where Branch_Id=1").Length);
            // Swapping the key text inside the body works only because acc.BranchKey() writes
            // "KEY-1".
            Assert.Equal("Branchkey is not valid", acc.Client.Call("SetDeviceStatus", xml.Replace("KEY-1", "KEY-2")));
        }

        string LastSuperLog()
        {
            return acc.Client.Call("GetLastSuperLogTS", "<BranchAccountMaster>" + acc.BranchKey() + "</BranchAccountMaster>");
        }

        string StoreSuperLog(string auth, params string[] logs)
        {
            return acc.Client.Call("StoreSuperLogTS", "<SuperLogs>" + auth + Records("Log", logs) + "</SuperLogs>");
        }

        [Fact]
        public void GetLastSuperLogTS_gives_the_newest_stored_log()
        {
            // With no logs stored, the call answers a fixed floor date.
            Assert.Equal("1900-01-01 00:00:00", LastSuperLog());
            StoreSuperLog(acc.BranchKey(), "1.0|D|B|E|C|2026-03-02 08:00:00|2026-03-02 18:00:00", "1.0|D|B|E|C|2026-03-03 08:00:00|2026-03-03 18:00:00");
            // A later log stored under branch 2 must not change branch 1's answer.
            StoreSuperLog(acc.BranchKey(2), "1.0|D|B|E|C|2026-04-01 08:00:00|2026-04-01 18:00:00");
            // The answer is the newest sixth field among branch 1's logs, not the seventh.
            Assert.Equal("2026-03-03 08:00:00", LastSuperLog());
        }

        [Fact]
        public void StoreSuperLogTS_stores_each_log()
        {
            Assert.Equal("Success", StoreSuperLog(acc.BranchKey(), "1.0|D|B|E|C|2026-03-02 08:00:00|2026-03-02 18:00:00"));
            // Of the seven fields, the first is stored as MacNum, the sixth as LogTS and the
            // seventh as IDateTS; the branch comes from the key.
            Assert.Equal(new[] { "1.0|2026-03-02 08:00:00|1|2026-03-02 18:00:00" }, acc.Rows("Select MacNum, LogTS, Branch_Id, IDateTS From SuperLog"));
            Assert.Equal("Branchkey is not valid", StoreSuperLog(acc.BranchKey(1, "KEY-2"), "1.0|D|B|E|C|2026-03-02 08:00:00|2026-03-02 18:00:00"));
        }

        [Fact]
        public void StoreDeviceAdminLog_stores_each_admin()
        {
            string xml = "<DeviceAdminLog>" + acc.BranchKey() + Records("Adminlog", new[] { "7|101", "7|102" }) + "</DeviceAdminLog>";
            Assert.Equal("Success", acc.Client.Call("StoreDeviceAdminLog", xml));
            // Each Adminlog record "device|DUID" becomes one row tagged with the key's branch.
            Assert.Equal(new[] { "7|101|1", "7|102|1" }, acc.Rows("Select Device_Id, DUID, Branch_Id From DevAdminLog Order By DUID"));
            Assert.Equal("Branchkey is not valid", acc.Client.Call("StoreDeviceAdminLog", xml.Replace("KEY-1", "KEY-2")));
        }
    }
}
