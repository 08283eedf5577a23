-- WMSAccountMaster: the account master database.
-- Read only by DataHandler.CheckAccId: Select Acc_Id,Status From Account_Master Where Acc_Id='<acc>'
-- Status must be an int (1 = active); a bit or NULL makes Convert.ToInt32 throw.

CREATE TABLE Account_Master (
    Acc_Id int PRIMARY KEY,
    Acc_Name nvarchar(100) NULL,
    Status int NOT NULL
)
GO
