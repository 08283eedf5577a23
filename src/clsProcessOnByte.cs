/*
 * Writes an uploaded byte array into the web application's ~/XMLFile/ folder, then uses the
 * encryptor to import a private key from a file in that folder and decrypt an encrypted file into
 * an XML file. Errors are reported through ErrFlag and ErrLog rather than thrown, and
 * ConvertByteToFile returns false on any failure.
 */
using System;
using System.IO;

namespace AttendanceHandlerService
{
	/// <summary>
	/// Saves an uploaded encrypted file and decrypts it to XML.
	/// </summary>
	public class clsProcessOnByte
	{
		ErrorHandler.ErrorHandlerClass ObjError = new ErrorHandler.ErrorHandlerClass();
		encryptor objEncryptor= new encryptor();

		string vErrLog=string.Empty;
		bool vErrFlag=false;
		int vAccountId;
		byte[] vKey;
		byte[] vIV;
		public bool ErrFlag
		{
			get
			{
				return vErrFlag;
			}
			set
			{
				vErrFlag=value;
			}
		}
		public string ErrLog
		{
			get
			{
				return vErrLog;
			}
			set
			{
				vErrLog=value;
			}
		}
		public int AccountId
		{
			get
			{
				return vAccountId;
			}
			set
			{
				vAccountId=value;
			}
		}

		/// <summary>
		/// The steps run in order (write, import key, decrypt), and the first failure stops the
		/// rest. When the encryptor reports an error, the file at EncFilePath is deleted and the
		/// encryptor's ErrLog is copied. A false result without ErrFlag set returns false and
		/// leaves ErrLog unchanged.
		/// </summary>
		public bool ConvertByteToFile(string encFileName,string EncFilePath,string XmlFilepath,byte[] f)
		{
			string sPath="";
			bool blnResult=false;
			try
			{
				// to write the Encrypted File
				bool bWritten=UploadFile(f,encFileName);
				if(bWritten==false)
				{
					if(vErrFlag==true)
					{
						vErrFlag=true;
					}
					return false;
				}
				// to import the private key
				sPath = System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/")+@"rprk.dll";
				blnResult = objEncryptor.ImportPrivateKey(sPath);
				if(blnResult== false)
				{
					if(objEncryptor.ErrFlag==true)
					{
						System.IO.File.Delete(EncFilePath);
						vErrFlag=true;
						vErrLog=objEncryptor.ErrLog;
					}
					return false;
				}
				// to decrypt the file
				blnResult=objEncryptor.DecryptFile(EncFilePath, XmlFilepath);
				// The key and IV the encryptor exposes are stored here even when decryption fails.
				vKey=objEncryptor.sKey; 
				vIV=objEncryptor.sIV;
				if(blnResult== false)
				{
					if(objEncryptor.ErrFlag==true)
					{
						System.IO.File.Delete(EncFilePath);
						vErrFlag=true;
						vErrLog=objEncryptor.ErrLog;
					}
					return false;
				}
				return true;
			}
			catch (Exception ex)
			{
				vErrFlag=true;
				vErrLog=ex.Message;
				ObjError.GetErrorMessage("ConvertByteToFile : "+ex.Message,Convert.ToString(vAccountId));
				return false;
			}  
		}

		/// <summary>
		/// Copies the bytes to a file with the given name inside ~/XMLFile/, replacing any existing
		/// file. It returns false, with ErrFlag and ErrLog set, on a rejected name or any I/O
		/// error.
		/// </summary>
		private bool UploadFile(byte[] f,string name)
		{
			MemoryStream MemByte =null;
			FileStream fs=null;
			string filename=null;			
			try
			{
				MemByte= new MemoryStream(f);
				string baseDir = Path.GetFullPath(System.Web.Hosting.HostingEnvironment.MapPath("~/XMLFile/"));
				// The trailing separator makes the prefix check below match only paths inside the
				// folder, not a sibling folder whose name merely starts the same way.
				if(!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					baseDir = baseDir + Path.DirectorySeparatorChar;
				}
				filename = Path.GetFullPath(Path.Combine(baseDir, name));
				// The name is rejected if, after normalising, the full path escapes the base
				// folder, for example "..\x", or names the private key kept in it.
				if(!filename.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || filename.Equals(baseDir+"rprk.dll", StringComparison.OrdinalIgnoreCase))
				{
					vErrFlag=true;
					vErrLog="Invalid file name : "+name;
					ObjError.GetErrorMessage(vErrLog,"0");
					return false;
				}
				// Deleting first and then opening with FileMode.Create leaves only the new bytes
				// in the file.
				if( System.IO.File.Exists(filename)) 
				{ 
					System.IO.File.Delete(filename); 
				} 
				fs = new System.IO.FileStream(filename, System.IO.FileMode.Create); 
				MemByte.WriteTo(fs); 
				MemByte.Close(); 
				fs.Close(); 
				fs.Dispose(); 
				return true;
			}
			catch (Exception ex)
			{
				if(fs!=null)
				{
					fs.Close();
				}
				vErrFlag=true;
				vErrLog=ex.Message;
				ObjError.GetErrorMessage(ex.Message,"0");
				return false;
			}
		}
	}
}
