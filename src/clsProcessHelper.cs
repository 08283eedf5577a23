/*
 * Runs attendance processing for one account's branch selection. SetParams must be called first to
 * store the end date and the branch id string. ProcessAttndance then builds an XML list of the
 * branch ids and passes each active employee to PEIII.Start and each auxiliary-branch employee to
 * clsVariablePattern.AuxBranchStart. It then reruns PEIII.TransferStart for employees transferred
 * between the branch's last process and last download timestamps. Failures are not thrown: a
 * failed employee query stops the run, and other failures are logged with the account id while the
 * next step runs.
 */
using System;
using Devices;
using Employees;
using EmpAuxBranch;
using Organization;
using TimeManager.AttendanceProcess;
using System.Data.SqlClient;
using System.Data;

public class clsProcessHelper
{
	ErrorHandler.ErrorHandlerClass ObjError = new ErrorHandler.ErrorHandlerClass();
	Employee objEmp;
	MultiBranch objMBranch;
	Branch objBranch;
	DateTime EndDate;
	PEIII objPEIII;
	clsVariablePattern objVari;
	string Branches;
	int vAccountId=0;
	/// <summary>
	/// Every helper is built for the same account, and vAccountId is used only as the key passed to
	/// the error log.
	/// </summary>
	public clsProcessHelper(int AccountId)
	{
		objBranch = new Organization.Branch(AccountId);
		objEmp = new Employees.Employee(AccountId);
		objMBranch = new EmpAuxBranch.MultiBranch(AccountId);
		objPEIII = new TimeManager.AttendanceProcess.PEIII(AccountId);
		objVari=new TimeManager.AttendanceProcess.clsVariablePattern(AccountId);
		this.vAccountId=AccountId;
	}
	public void SetParams(DateTime vEndDate, string vBranches)
	{
		EndDate=vEndDate;
		Branches=vBranches;
	}
	public void ProcessAttndance()
	{
		try
		{
			string xmlStr = Generate_BranchXml(Branches);
			DataTable dt=objEmp.EmployeePopulateXML(xmlStr);//Gets an active Employee Details for the Selected Branch
			if(dt==null)
			{
				ObjError.GetErrorMessage(objEmp.ErrorLog,Convert.ToString(vAccountId));
			}
			else
			{
				foreach (DataRow dr in dt.Rows)
				{
					// Each row must carry numeric id and BranchId values; a missing or bad value
					// throws, and the outer catch ends the whole run.
					objPEIII.Start(Convert.ToUInt32(dr["id"]), EndDate,Convert.ToInt32(dr["BranchId"]));
				}
				DataTable dtAux = objMBranch.GetBranchAuxEmp(Convert.ToInt32(Branches));
				if(dtAux ==null)
				{
					ObjError.GetErrorMessage(objMBranch.ErrorLog,Convert.ToString(vAccountId));
				}
				else foreach (DataRow dr in dtAux.Rows)
				{
					bool bAuxBranch=objVari.AuxBranchStart(Convert.ToUInt32(dr["EmpId"]), EndDate,Convert.ToInt32(dr["DUID"]) ,Convert.ToInt32(dr["BranchId"]));
					if(bAuxBranch==false)
					{
						ObjError.GetErrorMessage(objVari.ErrorLog,Convert.ToString(vAccountId));
					}
				}
				DataTable dtbranch = objBranch.GetBranchTSInfo(Convert.ToInt32(Branches));
				if(dtbranch ==null)
				{
					ObjError.GetErrorMessage(objBranch.ErrorLog,Convert.ToString(vAccountId));
				}
				// The 1900-01-01 value means "no timestamp", and stays when the branch query fails;
				// when it returns several rows, the last row's values are the ones used.
				DateTime dtLastProcess=new DateTime(1900,1,1,0,0,0);
				DateTime dtLastDwnLd=new DateTime(1900,1,1,0,0,0);
				if(dtbranch !=null) foreach (DataRow dr in dtbranch.Rows)
				{
					dtLastProcess=Convert.ToDateTime(dr["LastProcessTS"]);
					dtLastDwnLd=Convert.ToDateTime(dr["LastDownLoadTS"]);
				}
				// Transfer Logic Starts from here
				if(dtLastDwnLd.ToString("yyyy-MM-dd")!="1900-01-01")
				{
					if(dtLastProcess.ToString("yyyy-MM-dd")=="1900-01-01")
					{
						// Without a last-process time, the branch creation time is used as the
						// start. If that is also unset, the error is logged and the 1900 value is
						// passed on.
						dtLastProcess=objBranch.GetBranchCreatedTS(Convert.ToInt32(Branches));	
						if(dtLastProcess.ToString("yyyy-MM-dd")=="1900-01-01")
						{
							ObjError.GetErrorMessage(objBranch.ErrorLog,Convert.ToString(vAccountId));
						}
					}
					DataTable dt1=objEmp.GetTransferEmployee(dtLastProcess,dtLastDwnLd,Convert.ToInt32(Branches));
					if(dt1==null)
					{
						ObjError.GetErrorMessage(objEmp.ErrorLog,Convert.ToString(vAccountId));
					}
					else if(dt1.Rows.Count>0)
					{
						foreach(DataRow dr in dt1.Rows)
						{
							int id=Convert.ToInt32(dr["EmpId"]);
							DateTime dtTransferDate=Convert.ToDateTime(dr["TransferDate"]);
							bool bTrans=false;
							// A transfer dated after the last download is processed up to the last
							// download. Otherwise processing ends the day before the transfer, but
							// never before the last process date. Example: with a last process
							// date of 10 Mar, a transfer on 12 Mar gives an end of 11 Mar, and a
							// transfer on 10 Mar gives 9 Mar, raised to 10 Mar.
							if(dtTransferDate.Date>dtLastDwnLd.Date)
							{
								bTrans=objPEIII.TransferStart(Convert.ToUInt32(id), dtLastProcess, dtLastDwnLd,Convert.ToInt32(Branches));
							}
							else
							{
								dtTransferDate=dtTransferDate.AddDays(-1);
								if(dtTransferDate.Date<dtLastProcess.Date)
								{
									dtTransferDate=dtLastProcess.Date;
								}
								bTrans=objPEIII.TransferStart(Convert.ToUInt32(id), dtLastProcess, dtTransferDate,Convert.ToInt32(Branches));
							}
							if(bTrans==false)
							{
								ObjError.GetErrorMessage(objPEIII.ErrorLog,Convert.ToString(vAccountId));
							}
						}
					}
				}
			}
		}
		catch(Exception ex)
		{
			ObjError.GetErrorMessage(ex.Message,Convert.ToString(vAccountId));
		}
	}
	/// <summary>
	/// Wraps each comma-separated id unchanged, so "3,7" becomes
	/// &lt;Branch&gt;&lt;id&gt;3&lt;/id&gt;&lt;id&gt;7&lt;/id&gt;&lt;/Branch&gt;; spaces around
	/// commas are kept, and an empty string gives one empty id element.
	/// </summary>
	private string Generate_BranchXml(string vStrId)
	{
		string[] strid;
		strid = vStrId.Split(',');
		int rowCount = strid.Length;
		string strXmldata = "<Branch>";
		for (int i = 0; i < rowCount ; i++)
		{
			strXmldata = strXmldata + "<id>" + strid[i] + "</id>";
		}
		strXmldata = strXmldata + "</Branch>";
		return strXmldata;
	} 
}
