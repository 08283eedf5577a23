-- Test data of every account: two regions with a branch each, employees of both branches, the
-- users' branch assignments and one device type.
INSERT INTO Region (id, RegionName, RegionCode, ParentId) VALUES (1, 'North', 'N', NULL);
INSERT INTO Region (id, RegionName, RegionCode, ParentId) VALUES (2, 'South', 'S', 1);
INSERT INTO Branch_Master (id, Branch_Name, Branch_Code, BranchKey, Region_Id, Created_TS) VALUES (1, 'Head Office', 'HO', 'KEY-1', 1, '2026-01-01 00:00:00');
INSERT INTO Branch_Master (id, Branch_Name, Branch_Code, BranchKey, Region_Id, Created_TS) VALUES (2, 'Harbour', 'HB', 'KEY-2', 2, '2026-01-01 00:00:00');
INSERT INTO BranchTS (BranchId, HeartFlag) VALUES (1, 0);
INSERT INTO BranchTS (BranchId, HeartFlag) VALUES (2, 0);
INSERT INTO Departments (id, Department) VALUES (1, 'Sales');
INSERT INTO Employees (Id, Emp_Code, Branch_Id, Status) VALUES (1, 'E001', 1, 1);
INSERT INTO Employees (Id, Emp_Code, Branch_Id, Status) VALUES (2, 'E002', 1, 1);
INSERT INTO Employees (Id, Emp_Code, Branch_Id, Status) VALUES (3, 'E003', 2, 1);
INSERT INTO Employees (Id, Emp_Code, Branch_Id, Status) VALUES (4, 'E004', 2, 1);
INSERT INTO Emp_Login (Emp_Id, Password) VALUES (1, 'pw1');
INSERT INTO Emp_Login (Emp_Id, Password) VALUES (3, 'pw3');
INSERT INTO Emp_Login (Emp_Id, Password) VALUES (4, 'pw4');
INSERT INTO EmployeePersonalDetails (Emp_Id, FirstName, LastName) VALUES (1, 'Ann', 'Admin');
INSERT INTO EmployeePersonalDetails (Emp_Id, FirstName, LastName) VALUES (2, 'Bob', 'Baker');
INSERT INTO EmployeePersonalDetails (Emp_Id, FirstName, LastName) VALUES (3, 'Cy', 'Cook');
INSERT INTO EmployeePersonalDetails (Emp_Id, FirstName, LastName) VALUES (4, 'Di', 'Dent');
INSERT INTO EmployeeBioDetails (Emp_Id, DUID, RFIDCard, Password, DisplayName) VALUES (1, 101, 'RF1', 1111, 'Ann');
INSERT INTO EmployeeBioDetails (Emp_Id, DUID, RFIDCard, Password, DisplayName) VALUES (2, 102, 'RF2', 2222, 'Bob');
INSERT INTO EmployeeBioDetails (Emp_Id, DUID, RFIDCard, Password, DisplayName) VALUES (3, 103, 'RF3', 3333, 'Cy');
INSERT INTO EmployeeBioDetails (Emp_Id, DUID, RFIDCard, Password, DisplayName) VALUES (4, 104, 'RF4', 4444, 'Di');
INSERT INTO Employee_Designation (Emp_Id, Dept_Id) VALUES (1, 1);
INSERT INTO Employee_Designation (Emp_Id, Dept_Id) VALUES (2, 1);
INSERT INTO Employee_Designation (Emp_Id, Dept_Id) VALUES (3, 1);
INSERT INTO Employee_Designation (Emp_Id, Dept_Id) VALUES (4, 1);
-- Cy of the Harbour also works at the Head Office, as device user 203 there.
INSERT INTO EmpAuxBranch (Emp_Id, Branch_Id, DUID) VALUES (3, 1, 203);
-- Ann may use every branch, Cy the Head Office only, Di every branch of the South region.
INSERT INTO UserBranchRegion (User_Id, Region_Id, Branch_Id) VALUES (1, 0, 0);
INSERT INTO UserBranchRegion (User_Id, Region_Id, Branch_Id) VALUES (3, 1, 1);
INSERT INTO UserBranchRegion (User_Id, Region_Id, Branch_Id) VALUES (4, 2, 0);
INSERT INTO DeviceType (Id, DeviceType_Name) VALUES (1, 'Finger');
INSERT INTO DeviceType (Id, DeviceType_Name) VALUES (2, 'Face');
