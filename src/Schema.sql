CREATE TABLE Department (
    idDepartment int PRIMARY KEY,
    name nvarchar(100),
    deletedAt datetime
);

CREATE TABLE Employees (
    idEmployees int PRIMARY KEY,
    number int,
    name nvarchar(100),
    rhEmployeeNumber nvarchar(50),
    idDepartment int,
    enable bit,
    typeOfApproval int,
    isPensioner bit,
    isDeceased bit,
    deletedAt datetime
);

CREATE TABLE EmployeesProofOfLife (
    idEmployeesProofOfLife int PRIMARY KEY,
    idEmployees int,
    dateProofOfLife datetime,
    dateNextProofOfLife datetime,
    dateRealProofOfLife datetime,
    notes nvarchar(500),
    valid bit,
    deletedAt datetime
);
