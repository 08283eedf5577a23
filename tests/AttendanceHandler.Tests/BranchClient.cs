using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

// Tests go one at a time; the tests of concurrent requests make their own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AttendanceHandler.Tests
{
    /// <summary>
    /// Calls the running service as a branch client does: the request XML encrypted under the
    /// service's public key in the layout that encryptor.EncryptFile writes, sent as the SOAP byte[]
    /// argument; a byte[] reply is decrypted with the request's own key and IV.
    /// </summary>
    public class BranchClient
    {
        static readonly string Url = Environment.GetEnvironmentVariable("SERVICE_URL") ?? "http://127.0.0.1:8080/AttendanceHandler.asmx";
        public static readonly string Root = Environment.GetEnvironmentVariable("REPO_ROOT") ?? Path.GetFullPath("../../../..");
        const string Ns = "http://ws1.attendance.example/";
        byte[] key, iv;

        public byte[] Encrypt(string xml)
        {
            using (RijndaelManaged aes = new RijndaelManaged { KeySize = 256, BlockSize = 256, Mode = CipherMode.CBC })
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                key = aes.Key;
                iv = aes.IV;
                rsa.FromXmlString(File.ReadAllText(Path.Combine(Root, "src/XMLFile/rpuk.xml")));
                byte[] wrapped = rsa.Encrypt(key, false);
                byte[] body = Encoding.UTF8.GetBytes(xml);
                body = aes.CreateEncryptor().TransformFinalBlock(body, 0, body.Length);
                MemoryStream ms = new MemoryStream();
                ms.Write(BitConverter.GetBytes(wrapped.Length), 0, 4);
                ms.Write(BitConverter.GetBytes(iv.Length), 0, 4);
                ms.Write(wrapped, 0, wrapped.Length);
                ms.Write(iv, 0, iv.Length);
                ms.Write(body, 0, body.Length);
                return ms.ToArray();
            }
        }

        /// <summary>Sends the XML, encrypted, to a method that takes byte[] f; returns the reply text.</summary>
        public string Call(string method, string xml)
        {
            return Soap(method, "<f>" + Convert.ToBase64String(Encrypt(xml)) + "</f>");
        }

        /// <summary>Calls a method that replies byte[]; returns the decrypted reply, or null for a null reply.</summary>
        public XmlDocument CallForXml(string method, string xml)
        {
            string reply = Call(method, xml);
            if (reply == null)
                return null;
            byte[] data = Convert.FromBase64String(reply);
            using (RijndaelManaged aes = new RijndaelManaged { KeySize = 256, BlockSize = 256, Mode = CipherMode.CBC })
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(Encoding.UTF8.GetString(aes.CreateDecryptor(key, iv).TransformFinalBlock(data, 0, data.Length)).TrimStart('\uFEFF'));
                return doc;
            }
        }

        /// <summary>Posts a SOAP 1.1 request whose body holds the given argument elements; returns the result's text, null when nil or absent.</summary>
        public static string Soap(string method, string args)
        {
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                "<soap:Body><" + method + " xmlns=\"" + Ns + "\">" + args + "</" + method + "></soap:Body></soap:Envelope>";
            using (WebClient web = new WebClient())
            {
                web.Headers["Content-Type"] = "text/xml; charset=utf-8";
                web.Headers["SOAPAction"] = "\"" + Ns + method + "\"";
                string response = Encoding.UTF8.GetString(web.UploadData(Url, Encoding.UTF8.GetBytes(envelope)));
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);
                XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
                nsm.AddNamespace("a", Ns);
                XmlNode result = doc.SelectSingleNode("//a:" + method + "Result", nsm);
                return result == null ? null : result.InnerText;
            }
        }
    }

    /// <summary>
    /// A fresh account for each test: its database made from Database/Account.sql (copied from the
    /// template that tests/run.sh creates), its Account_Master row, and seed.sql's branches and
    /// employees.
    /// </summary>
    public class Account
    {
        static readonly string Data = Environment.GetEnvironmentVariable("SQL_DATA");
        static int next = 100;
        public readonly int Id;
        public readonly BranchClient Client = new BranchClient();

        public Account()
        {
            Id = Interlocked.Increment(ref next);
            File.Copy(Path.Combine(Data, "WMS_Template.db"), Path.Combine(Data, "WMS_" + Id + ".db"), true);
            using (SqlConnection cnn = new SqlConnection(new AttendanceHandlerService.MakeConnectstring().AccountString()))
            using (SqlCommand cmd = new SqlCommand("Insert into Account_Master (Acc_Id,Acc_Name,Status) values (@Id,'Test',1)", cnn))
            {
                cmd.Parameters.AddWithValue("@Id", Id);
                cnn.Open();
                cmd.ExecuteNonQuery();
            }
            Execute(File.ReadAllText("seed.sql"));
        }

        public void Execute(string sql)
        {
            using (SqlConnection cnn = new SqlConnection(new AttendanceHandlerService.MakeConnectstring().tmSAASString(Id.ToString())))
            using (SqlCommand cmd = new SqlCommand(sql, cnn))
            {
                cnn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>The rows of a query, each as its values joined by '|' (times as yyyy-MM-dd HH:mm:ss).</summary>
        public string[] Rows(string sql)
        {
            using (SqlConnection cnn = new SqlConnection(new AttendanceHandlerService.MakeConnectstring().tmSAASString(Id.ToString())))
            using (SqlCommand cmd = new SqlCommand(sql, cnn))
            {
                cnn.Open();
                var rows = new System.Collections.Generic.List<string>();
                using (SqlDataReader dr = cmd.ExecuteReader())
                    while (dr.Read())
                    {
                        object[] values = new object[dr.FieldCount];
                        dr.GetValues(values);
                        rows.Add(string.Join("|", Array.ConvertAll(values, v => v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss") : v.ToString())));
                    }
                return rows.ToArray();
            }
        }

        /// <summary>The branch part of a request: account, branch and its key.</summary>
        public string BranchKey(int branch = 1, string key = null)
        {
            return "<AccountNo>" + Id + "</AccountNo><BranchId>" + branch + "</BranchId><BranchKey>" + (key ?? "KEY-" + branch) + "</BranchKey>";
        }

        /// <summary>The user part of a request: account, user name and password.</summary>
        public string User(string user = "E001", string password = "pw1")
        {
            return "<AccountNo>" + Id + "</AccountNo><UserName>" + user + "</UserName><Password>" + password + "</Password>";
        }
    }
}
