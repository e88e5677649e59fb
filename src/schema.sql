-- Tables the task manager reads: the tasks (DETask) and their e-mail recipients.
create table DETask (
	ID int not null primary key,
	TaskName nvarchar(100) null,
	SiteCode nvarchar(50) null,
	SchemaFile nvarchar(260) null,
	Period int null,
	ExceptionPeriod int null,
	LastRun datetime null,
	IsRunOnce int null,
	StartTime datetime null,
	TaskStatusID int null,
	EventTable nvarchar(1000) null,
	EventKeys nvarchar(1000) null,
	StoredProc nvarchar(128) null,
	LastResult int null,
	SourceProvider int null,
	DestProvider int null,
	SrcDataProviderCode nvarchar(50) null,
	DstDataProviderCode nvarchar(50) null,
	SourceConnectionName nvarchar(100) null,
	DestConnectionName nvarchar(100) null,
	TaskCode nvarchar(50) null,
	CleanBeforeFill int null,
	FullSynchroFirstTime int null,
	LastFullSynchroTime datetime null,
	FullSynchroPeriod int null,
	LastFullSynchroStatusID int null,
	ConfigurationList nvarchar(1000) null,
	AbsoluteSchedulingTime datetime null,
	ExecuteEveryType int null,
	ExecuteEveryNumber int null,
	TaskSpecificData nvarchar(4000) null,
	EmailNotificationsEnabled int null,
	MonitoringEnabled int null,
	EmailRecepientType int null,
	Blocked int not null default 0
);

create table DETaskEmails (
	TaskID int not null,
	Email nvarchar(255) null
);

create table adr00 (
	SiteID int null,
	addrtype int null,
	addrno int null,
	email nvarchar(255) null
);
