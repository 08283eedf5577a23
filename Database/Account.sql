-- WMS_<accountId>: one database per account.
-- Every table and stored procedure that the live web methods reach.
-- Procedures are called positionally (EXEC sp 'a','b',...), so parameter order is what matters.
-- Datetimes are written as 'yyyy-MM-dd HH:mm:ss'.

------------------------------------------------------------------------------
-- Tables: employees and logins
------------------------------------------------------------------------------

-- Status 1 = active. Emp_Code is the login name.
CREATE TABLE Employees (
    Id int PRIMARY KEY,
    Emp_Code nvarchar(50) NULL,
    Branch_Id int NULL,
    Status int NULL
)
GO

-- Plain-text password; Emp_Id is also the "user id" of spGetUserBranchRegion.
CREATE TABLE Emp_Login (
    Emp_Id int PRIMARY KEY,
    Password nvarchar(100) NULL
)
GO

CREATE TABLE EmployeePersonalDetails (
    Emp_Id int PRIMARY KEY,
    FirstName nvarchar(50) NULL,
    LastName nvarchar(50) NULL
)
GO

-- DUID = device user id (sent to clients as FID); Password = numeric device password.
CREATE TABLE EmployeeBioDetails (
    Emp_Id int PRIMARY KEY,
    DUID int NULL,
    RFIDCard nvarchar(50) NULL,
    Password int NULL,
    DisplayName nvarchar(50) NULL
)
GO

CREATE TABLE Employee_Designation (
    Emp_Id int PRIMARY KEY,
    Dept_Id int NOT NULL
)
GO

CREATE TABLE Departments (
    id int PRIMARY KEY,
    Department nvarchar(100) NULL
)
GO

-- Employees of other branches assigned to Branch_Id, with their device user id there.
CREATE TABLE EmpAuxBranch (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Emp_Id int NOT NULL,
    Branch_Id int NOT NULL,
    DUID int NULL
)
GO

-- Which branches a user (Emp_Login.Emp_Id) may use:
-- (0,0) all branches, (r,0) every branch of region r, (r,b) branch b.
CREATE TABLE UserBranchRegion (
    Id int IDENTITY(1,1) PRIMARY KEY,
    User_Id int NOT NULL,
    Region_Id int NOT NULL DEFAULT 0,
    Branch_Id int NOT NULL DEFAULT 0
)
GO

------------------------------------------------------------------------------
-- Tables: branches and regions
------------------------------------------------------------------------------

CREATE TABLE Region (
    id int PRIMARY KEY,
    RegionName nvarchar(100) NULL,
    RegionCode nvarchar(50) NULL,
    ParentId int NULL
)
GO

-- BranchKey is compared exactly (case-sensitive) in C#.
CREATE TABLE Branch_Master (
    id int PRIMARY KEY,
    Branch_Name nvarchar(100) NULL,
    Branch_Code nvarchar(50) NULL,
    BranchKey nvarchar(50) NULL,
    Region_Id int NULL,
    Created_TS datetime NULL
)
GO

-- One row per branch. HeartFlag <> 0 means queued work (HeartBeat answers 202).
CREATE TABLE BranchTS (
    BranchId int PRIMARY KEY,
    LastDownLoadTS datetime NULL,
    LastProcessTS datetime NULL,
    LastRollBackTS datetime NULL,
    VersionInfo nvarchar(100) NULL,
    HeartFlag int NOT NULL DEFAULT 0
)
GO

------------------------------------------------------------------------------
-- Tables: attendance
------------------------------------------------------------------------------

-- Raw punches. FID is the device user id (DUID).
CREATE TABLE Rawattendancelog (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Machine_num int NULL,
    FID int NULL,
    Verification int NULL,
    [TimeStamp] datetime NULL,
    Branch_Id int NULL
)
GO

-- Processed attendance: one row per employee and day.
CREATE TABLE Attendance (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Emp_Id int NULL,
    Branch_Id int NULL,
    AttDate datetime NULL,
    InTime datetime NULL,
    OutTime datetime NULL
)
GO

------------------------------------------------------------------------------
-- Tables: devices and templates
------------------------------------------------------------------------------

-- id is what clients receive as "DeviceId"; DeviceId is the client's own device number.
CREATE TABLE Devices (
    id int IDENTITY(1,1) PRIMARY KEY,
    DeviceId int NULL,
    ipAddress nvarchar(50) NULL,
    refName nvarchar(100) NULL,
    Machine_num nvarchar(50) NULL,
    Device_Type_id int NULL,
    Branch_Id int NULL,
    Created_TS datetime NULL
)
GO

CREATE TABLE DeviceType (
    Id int PRIMARY KEY,
    DeviceType_Name nvarchar(50) NULL
)
GO

CREATE TABLE DeviceInfo (
    Id int IDENTITY(1,1) PRIMARY KEY,
    DeviceId int NULL,
    VersionInfo int NULL,
    ConnectionStatus int NULL,
    LastConnTS int NULL,
    AdminSet nvarchar(50) NULL,
    EmployeeCount int NULL,
    TransacCount nvarchar(50) NULL,
    UploadStatus int NULL,
    UTSID nvarchar(50) NULL,
    UpdatedTS datetime NULL
)
GO

-- Rows written by spStoreDeviceStatus (IpAddress holds the client's StatusLog DeviceId).
CREATE TABLE DeviceStatusLog (
    Id int IDENTITY(1,1) PRIMARY KEY,
    IpAddress nvarchar(50) NULL,
    Status nvarchar(50) NULL,
    StatusTS datetime NULL,
    Branch_Id int NULL
)
GO

-- Rows written by spStoreSuperLogTS; spGetLastSuperLogTS returns MAX(LogTS) of a branch.
CREATE TABLE SuperLog (
    Id int IDENTITY(1,1) PRIMARY KEY,
    MacNum nvarchar(100) NULL,
    SDUID nvarchar(100) NULL,
    GDUID nvarchar(100) NULL,
    Manipulation nvarchar(100) NULL,
    BackNum nvarchar(100) NULL,
    LogTS datetime NULL,
    Branch_Id int NULL,
    IDateTS datetime NULL
)
GO

-- Admin DUIDs found on a device (spStoreDevAdminlog).
CREATE TABLE DevAdminLog (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Device_Id int NULL,
    DUID int NULL,
    Branch_Id int NULL,
    LogTS datetime NULL
)
GO

-- The account's device-administrator DUID and password (one row; none on a fresh account).
CREATE TABLE DeviceAdmin (
    Id int IDENTITY(1,1) PRIMARY KEY,
    AdminDUID int NOT NULL,
    AdminPassword int NOT NULL
)
GO

-- Finger templates; logical key BranchId + DUID + FingerIndex.
CREATE TABLE DownloadFIDTemplate (
    Id int IDENTITY(1,1) PRIMARY KEY,
    DUID int NOT NULL,
    FingerIndex int NOT NULL,
    FingerTemplateStr nvarchar(max) NULL,
    DeviceType nvarchar(50) NULL,
    BranchId int NOT NULL
)
GO

------------------------------------------------------------------------------
-- Tables: heartbeat queue and the requests it points to
------------------------------------------------------------------------------

-- Status: NULL = pending (sent by GetHBQ), 1 = completed, 0 = not completed
-- (reason in HeartBeatQueueLog). Either acknowledgement closes the item, so once the
-- last pending item is acknowledged StoreRequestLog clears BranchTS.HeartFlag.
-- HeartType_Id points to Employee_Transfer_Log.ID (Transfer), DUIDChangeRequest.Id
-- (DUIDChange) or DeviceRequest.Id (Device).
CREATE TABLE HeartBeatQueue (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Branch_Id int NOT NULL,
    Heart_Type nvarchar(20) NOT NULL,
    HeartType_Id int NOT NULL,
    Status int NULL,
    CommOn datetime NULL
)
GO

CREATE TABLE HeartBeatQueueLog (
    Id int IDENTITY(1,1) PRIMARY KEY,
    HBQ_Id int NULL,
    HBLog nvarchar(max) NULL,
    LogTS datetime NULL
)
GO

-- Status 1 = non-verified dept transfer, 2 = verified dept, 3 = verified branch,
-- 4 = non-verified branch. DUID is the new DUID.
CREATE TABLE Employee_Transfer_Log (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Emp_Id int NULL,
    Old_BranchId int NOT NULL,
    New_BranchId int NOT NULL,
    OldDUID int NOT NULL,
    DUID int NOT NULL,
    Transfer_Date datetime NULL,
    Status int NULL,
    TransferBy int NULL,
    CommOn datetime NULL
)
GO

-- Columns follow the procedure's parameter names; StoreRequestLog actually sends the
-- client's TransferConflict children [0] HBID, [1] EmpId, [2] DUID, [3] FBranchId,
-- [4] FromBranch, [5] ToBranch, [6] TBranchId, [7] StartTime in this order.
CREATE TABLE TransferConflict (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Request_Id int NULL,
    Emp_Id int NULL,
    Branch_Id int NULL,
    DUID int NULL,
    Con_Emp_Id int NULL,
    Con_DUID int NULL,
    User_Id int NULL,
    Conflict_Date datetime NULL
)
GO

CREATE TABLE DUIDChangeRequest (
    Id int IDENTITY(1,1) PRIMARY KEY,
    EmpId int NOT NULL,
    BranchId int NOT NULL,
    OldDUID int NOT NULL,
    NewDUID int NOT NULL,
    Request_Type int NULL,
    UserId int NULL,
    CommOn datetime NULL
)
GO

CREATE TABLE DUIDChangeLog (
    Id int IDENTITY(1,1) PRIMARY KEY,
    EmpId int NULL,
    BranchId int NULL,
    OldDUID int NULL,
    NewDUID int NULL,
    ChangeOn datetime NULL
)
GO

-- Device_Id is Devices.id; it may be NULL for types 4, 5, 14, 15, 18 (branch-wide requests).
CREATE TABLE DeviceRequest (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Device_Id int NULL,
    Branch_Id int NULL,
    RequestType int NULL,
    CommOn datetime NULL
)
GO

-- New settings of an edit-device request (type 2).
CREATE TABLE EditDeviceLog (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Request_Id int NOT NULL,
    IpAddress nvarchar(50) NULL,
    MacNum nvarchar(50) NULL,
    DeviceType_Id int NULL,
    DeviceName nvarchar(100) NULL
)
GO

-- Employees to set or clear as device admins (types 7/8).
CREATE TABLE DevReqAdmin (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Request_Id int NOT NULL,
    Emp_Id int NOT NULL,
    DUID int NOT NULL
)
GO

-- Employees to enrol on the device (types 4/18).
CREATE TABLE DevReqEnroll (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Request_Id int NOT NULL,
    Emp_Id int NOT NULL,
    DUID int NOT NULL,
    PassWord int NULL
)
GO

-- DUIDs to delete from the device (type 6).
CREATE TABLE DevReqDelUser (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Request_Id int NOT NULL,
    DUID int NOT NULL
)
GO

-- Employees to delete from the device (type 5).
CREATE TABLE DevReqDelEmp (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Request_Id int NOT NULL,
    EmpId int NOT NULL,
    DUID int NOT NULL
)
GO

------------------------------------------------------------------------------
-- Tables: service logs
------------------------------------------------------------------------------

CREATE TABLE ErrorLog (
    Id int IDENTITY(1,1) PRIMARY KEY,
    ErrorMsg nvarchar(max) NULL,
    ErrorTS datetime NULL
)
GO

CREATE TABLE ConnectLog (
    Id int IDENTITY(1,1) PRIMARY KEY,
    ConnectMsg nvarchar(max) NULL,
    ConnectTS datetime NULL
)
GO

------------------------------------------------------------------------------
-- Procedures: attendance, employees, templates
------------------------------------------------------------------------------

-- Stores a punch once (a repeat is ignored), then moves the branch's LastDownLoadTS
-- to its newest punch.
CREATE PROCEDURE spAddRawAttendanceLog @MachineNum int, @FID int, @Verification int, @TimeStamp datetime, @BranchId int AS
INSERT INTO Rawattendancelog (Machine_num, FID, Verification, [TimeStamp], Branch_Id)
SELECT @MachineNum, @FID, @Verification, @TimeStamp, @BranchId
WHERE NOT EXISTS (SELECT 1 FROM Rawattendancelog R WHERE R.FID = @FID AND R.[TimeStamp] = @TimeStamp AND R.Branch_Id = @BranchId);
UPDATE BranchTS SET LastDownLoadTS = (SELECT MAX([TimeStamp]) FROM Rawattendancelog WHERE Branch_Id = @BranchId) WHERE BranchId = @BranchId;
GO

-- Same columns as DataHandler.GetBranchEmployee's direct query; DUID is the aux DUID.
CREATE PROCEDURE spGetAuxEmpByBranch @BranchId int AS
SELECT EPD.Emp_Id, EPD.FirstName, EPD.LastName, E.Emp_Code, A.DUID, EBD.RFIDCard, EBD.Password,
       EBD.DisplayName, ED.Dept_Id, D.Department, E.Status
FROM EmpAuxBranch A
INNER JOIN Employees E ON E.Id = A.Emp_Id
INNER JOIN EmployeePersonalDetails EPD ON EPD.Emp_Id = A.Emp_Id
INNER JOIN EmployeeBioDetails EBD ON EBD.Emp_Id = A.Emp_Id
INNER JOIN Employee_Designation ED ON ED.Emp_Id = A.Emp_Id
INNER JOIN Departments D ON D.id = ED.Dept_Id
WHERE A.Branch_Id = @BranchId;
GO

CREATE PROCEDURE spUpdateDUIDTemplate @DUID int, @FingerIndex int, @FingerTemplateStr nvarchar(max), @DeviceType nvarchar(50), @BranchId int AS
UPDATE DownloadFIDTemplate SET FingerTemplateStr = @FingerTemplateStr, DeviceType = @DeviceType
WHERE BranchId = @BranchId AND DUID = @DUID AND FingerIndex = @FingerIndex;
GO

CREATE PROCEDURE spUpdateEmpDUId @EmpId int, @DUID int AS
UPDATE EmployeeBioDetails SET DUID = @DUID WHERE Emp_Id = @EmpId;
GO

-- A row when the employee's home branch is @BranchId or they are assigned to it.
CREATE PROCEDURE spCheckEmployeeBranch @EmpId int, @BranchId int AS
SELECT E.Id FROM Employees E
WHERE E.Id = @EmpId
  AND (E.Branch_Id = @BranchId
       OR EXISTS (SELECT 1 FROM EmpAuxBranch A WHERE A.Emp_Id = @EmpId AND A.Branch_Id = @BranchId));
GO

-- The user's assignment rows; the C# expands (0,0) / (r,0) / (r,b).
CREATE PROCEDURE spGetUserBranchRegion @UserId int AS
SELECT U.Region_Id, U.Branch_Id, B.Branch_Name
FROM UserBranchRegion U
LEFT JOIN Branch_Master B ON B.id = U.Branch_Id
WHERE U.User_Id = @UserId;
GO

------------------------------------------------------------------------------
-- Procedures: branches and devices
------------------------------------------------------------------------------

CREATE PROCEDURE spCheckBranchAvail @BranchId int AS
SELECT id FROM Branch_Master WHERE id = @BranchId;
GO

-- 0 also when the branch has no BranchTS row.
CREATE PROCEDURE spgetBranchHeartFlag @BranchId int AS
SELECT ISNULL(MAX(HeartFlag), 0) AS HeartFlag FROM BranchTS WHERE BranchId = @BranchId;
GO

CREATE PROCEDURE spUpdateHeartBeatFlag @BranchId int, @Flag int AS
UPDATE BranchTS SET HeartFlag = @Flag WHERE BranchId = @BranchId;
GO

CREATE PROCEDURE spUpdateBranchVersion @VerInfo nvarchar(100), @BranchId int AS
UPDATE BranchTS SET VersionInfo = @VerInfo WHERE BranchId = @BranchId;
GO

-- All arguments arrive as nvarchar; @DevTypeId is not part of the match.
CREATE PROCEDURE spCheckDevice @RefName nvarchar(100), @IpAddress nvarchar(50), @MacNum nvarchar(50), @DevTypeId nvarchar(50), @BranchId nvarchar(50) AS
SELECT id FROM Devices
WHERE Branch_Id = @BranchId AND refName = @RefName AND ipAddress = @IpAddress AND Machine_num = @MacNum;
GO

-- Used by the GetAllDevice web method.
CREATE PROCEDURE spGetDevices @BranchId int AS
SELECT id, ipAddress, refName, Machine_num, Device_Type_id, Branch_Id
FROM Devices WHERE Branch_Id = @BranchId;
GO

-- Used by the GetBranchDevice web method.
CREATE PROCEDURE spGetAllDevice @BranchId int AS
SELECT D.ipAddress, D.Machine_num, T.DeviceType_Name, D.refName, D.id, D.Device_Type_id
FROM Devices D
LEFT JOIN DeviceType T ON T.Id = D.Device_Type_id
WHERE D.Branch_Id = @BranchId;
GO

CREATE PROCEDURE spGetDeviceInfo @DevId int AS
SELECT D.ipAddress, D.Machine_num, T.DeviceType_Name, D.refName
FROM Devices D
LEFT JOIN DeviceType T ON T.Id = D.Device_Type_id
WHERE D.id = @DevId;
GO

CREATE PROCEDURE spStoreDeviceStatus @IpAddress nvarchar(50), @Status nvarchar(50), @StatusTS datetime, @BranchId int AS
INSERT INTO DeviceStatusLog (IpAddress, Status, StatusTS, Branch_Id) VALUES (@IpAddress, @Status, @StatusTS, @BranchId);
GO

-- NULL (no log yet) reads as 1900-01-01 00:00:00 in the C#.
CREATE PROCEDURE spGetLastSuperLogTS @BranchId int AS
SELECT MAX(LogTS) AS LogTS FROM SuperLog WHERE Branch_Id = @BranchId;
GO

-- Note @BranchId is the 7th argument.
CREATE PROCEDURE spStoreSuperLogTS @MacNum nvarchar(100), @SDUID nvarchar(100), @GDUID nvarchar(100), @Manipulation nvarchar(100), @BackNum nvarchar(100), @LogTS datetime, @BranchId int, @IDateTS datetime AS
INSERT INTO SuperLog (MacNum, SDUID, GDUID, Manipulation, BackNum, LogTS, Branch_Id, IDateTS)
VALUES (@MacNum, @SDUID, @GDUID, @Manipulation, @BackNum, @LogTS, @BranchId, @IDateTS);
GO

CREATE PROCEDURE spStoreDevAdminlog @DeviceId int, @DUID int, @BranchId int AS
INSERT INTO DevAdminLog (Device_Id, DUID, Branch_Id, LogTS) VALUES (@DeviceId, @DUID, @BranchId, GETDATE());
GO

CREATE PROCEDURE spGetDevDUIDPWD AS
SELECT AdminDUID, AdminPassword FROM DeviceAdmin;
GO

CREATE PROCEDURE spGetDeviceTemplate @BranchId int AS
SELECT DUID, FingerIndex, FingerTemplateStr, DeviceType FROM DownloadFIDTemplate WHERE BranchId = @BranchId;
GO

CREATE PROCEDURE spGetDistinctDUID @BranchId int AS
SELECT DISTINCT DUID FROM DownloadFIDTemplate WHERE BranchId = @BranchId;
GO

------------------------------------------------------------------------------
-- Procedures: heartbeat queue
------------------------------------------------------------------------------

-- Pending items only (Status NULL).
CREATE PROCEDURE spGetHeartBeatQueue @BranchId int AS
SELECT Id, Heart_Type, HeartType_Id FROM HeartBeatQueue
WHERE Branch_Id = @BranchId AND Status IS NULL
ORDER BY Id;
GO

-- No row -> the C# reads 0 and skips the item.
CREATE PROCEDURE spGetHBTId @HBQId int, @HBQType nvarchar(20) AS
SELECT HeartType_Id FROM HeartBeatQueue WHERE Id = @HBQId AND Heart_Type = @HBQType;
GO

-- @Status: 1 completed, 0 not completed; both take the item out of the pending queue.
CREATE PROCEDURE spUpdateHBQ @HBQId int, @CommOn datetime, @Status int AS
UPDATE HeartBeatQueue SET Status = @Status, CommOn = @CommOn WHERE Id = @HBQId;
GO

CREATE PROCEDURE spStoreHBQLog @HBQId int, @HBLog nvarchar(max) AS
INSERT INTO HeartBeatQueueLog (HBQ_Id, HBLog, LogTS) VALUES (@HBQId, @HBLog, GETDATE());
GO

------------------------------------------------------------------------------
-- Procedures: transfers
------------------------------------------------------------------------------

-- Transfer item details; Reference is the employee code.
CREATE PROCEDURE spGetHeartBeatQueueLog @HTId int AS
SELECT T.Emp_Id AS EmpId, E.Emp_Code AS Reference, P.FirstName, P.LastName, T.OldDUID, T.DUID,
       B.DisplayName, T.Old_BranchId, T.New_BranchId, T.Status, G.Dept_Id, D.Department, T.TransferBy
FROM Employee_Transfer_Log T
LEFT JOIN Employees E ON E.Id = T.Emp_Id
LEFT JOIN EmployeePersonalDetails P ON P.Emp_Id = T.Emp_Id
LEFT JOIN EmployeeBioDetails B ON B.Emp_Id = T.Emp_Id
LEFT JOIN Employee_Designation G ON G.Emp_Id = T.Emp_Id
LEFT JOIN Departments D ON D.id = G.Dept_Id
WHERE T.ID = @HTId;
GO

CREATE PROCEDURE spGetTransferStatus @HTId int AS
SELECT Status FROM Employee_Transfer_Log WHERE ID = @HTId;
GO

CREATE PROCEDURE spUpdateETDevRequest @HTId int, @CommOn datetime AS
UPDATE Employee_Transfer_Log SET CommOn = @CommOn WHERE ID = @HTId;
GO

CREATE PROCEDURE spStoreTransferConflict @RequestId int, @EmpId int, @BranchId int, @DUID int, @ConEmpId int, @ConDUID int, @UserId int, @ConflictDate datetime AS
INSERT INTO TransferConflict (Request_Id, Emp_Id, Branch_Id, DUID, Con_Emp_Id, Con_DUID, User_Id, Conflict_Date)
VALUES (@RequestId, @EmpId, @BranchId, @DUID, @ConEmpId, @ConDUID, @UserId, @ConflictDate);
GO

------------------------------------------------------------------------------
-- Procedures: DUID change requests
------------------------------------------------------------------------------

-- DUIDChange item details; Request_Type goes to the client's Status field.
CREATE PROCEDURE spGetDUIDChReqLog @HTId int AS
SELECT R.EmpId, E.Emp_Code AS Reference, P.FirstName, P.LastName, R.OldDUID, R.NewDUID,
       B.DisplayName, R.BranchId, R.Request_Type, G.Dept_Id, D.Department, R.UserId
FROM DUIDChangeRequest R
LEFT JOIN Employees E ON E.Id = R.EmpId
LEFT JOIN EmployeePersonalDetails P ON P.Emp_Id = R.EmpId
LEFT JOIN EmployeeBioDetails B ON B.Emp_Id = R.EmpId
LEFT JOIN Employee_Designation G ON G.Emp_Id = R.EmpId
LEFT JOIN Departments D ON D.id = G.Dept_Id
WHERE R.Id = @HTId;
GO

CREATE PROCEDURE spGetDUIDChgReqDetails @HTId int AS
SELECT EmpId, OldDUID, NewDUID, BranchId FROM DUIDChangeRequest WHERE Id = @HTId;
GO

CREATE PROCEDURE spUpdateDUIDChReqLog @HTId int, @CommOn datetime AS
UPDATE DUIDChangeRequest SET CommOn = @CommOn WHERE Id = @HTId;
GO

CREATE PROCEDURE spStoreDUIDChangeLog @EmpId int, @BranchId int, @OldDUID int, @NewDUID int, @ChangeOn datetime AS
INSERT INTO DUIDChangeLog (EmpId, BranchId, OldDUID, NewDUID, ChangeOn) VALUES (@EmpId, @BranchId, @OldDUID, @NewDUID, @ChangeOn);
GO

------------------------------------------------------------------------------
-- Procedures: device requests
------------------------------------------------------------------------------

CREATE PROCEDURE spGetDeviceReqLog @HTId int AS
SELECT Device_Id, Branch_Id, RequestType FROM DeviceRequest WHERE Id = @HTId;
GO

CREATE PROCEDURE spUpdateDeviceRequest @HTId int, @CommOn datetime AS
UPDATE DeviceRequest SET CommOn = @CommOn WHERE Id = @HTId;
GO

CREATE PROCEDURE spGetEditDeviceLog @HTId int AS
SELECT L.IpAddress, L.MacNum, T.DeviceType_Name, L.DeviceName
FROM EditDeviceLog L
LEFT JOIN DeviceType T ON T.Id = L.DeviceType_Id
WHERE L.Request_Id = @HTId;
GO

CREATE PROCEDURE spGetDeviceAdminLog @HTId int AS
SELECT Emp_Id, DUID FROM DevReqAdmin WHERE Request_Id = @HTId;
GO

CREATE PROCEDURE spGetDeviceEnrollLog @HTId int AS
SELECT Emp_Id, DUID, PassWord FROM DevReqEnroll WHERE Request_Id = @HTId;
GO

CREATE PROCEDURE spGetDelDevUser @HTId int AS
SELECT DUID FROM DevReqDelUser WHERE Request_Id = @HTId;
GO

CREATE PROCEDURE spGetDelEmpDevUser @HTId int AS
SELECT EmpId, DUID FROM DevReqDelEmp WHERE Request_Id = @HTId;
GO
