-- The tables and columns that the web application's SQL names, with no rows.
create table BRABEVIOUser (
	UserID varchar(20) primary key,
	UserFullName varchar(50) not null,
	Password int not null,
	DomainUserName varchar(50)
);
create table BRABEVIOUserGroup (
	GroupID int primary key,
	GroupType int not null,
	AllowFinModeler int not null
);
create table BRABEVIOUserToUserGroup (
	UserID varchar(20) not null,
	GroupID int not null,
	primary key (UserID, GroupID)
);
create table BRABEVIOConfigAccountLevel (
	AccountStructureName varchar(50) not null,
	AccountLevel int not null,
	StartPosition int not null,
	AccountLength int not null,
	AccountDescription varchar(50) not null,
	primary key (AccountStructureName, AccountLevel)
);
create table BRABEVIOUserGroupAccountStructure (
	GroupID int not null,
	AccountStructureName varchar(50) not null,
	GroupDefault int not null,
	primary key (GroupID, AccountStructureName)
);
create table cimsconfigoptions (
	PropertyName varchar(50) primary key,
	PropertyValue varchar(255)
);
create table BRABEVIOCalendar (
	Year int not null,
	Period int not null,
	PeriodBeginDate date not null,
	PeriodEndDate date not null,
	primary key (Year, Period)
);
create table BRABEVIORate (
	RateTable varchar(20) not null,
	RateCode char(10) not null,
	Description varchar(50) not null,
	RateValue numeric(18,4),
	RateValue2 varchar(1),
	primary key (RateTable, RateCode)
);
create table BRABEVIOSummary (
	AccountCode varchar(32) not null,
	RateTable varchar(20) not null,
	RateCode char(10) not null,
	EndDate date not null,
	RateValue numeric(18,4),
	BillFlag2 varchar(1),
	ResourceUnits numeric(18,4) not null,
	MoneyValue numeric(18,2) not null
);
create table BRABEVIOClient (
	AccountCode varchar(32) primary key,
	AccountName varchar(50) not null
);
