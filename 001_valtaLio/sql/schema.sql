-- schema.sql: the tables of the welraLia workflow API (001_valtaLio), for MariaDB/MySQL.
-- The columns are the ones that the SQL in 001_valtaLio/src reads and writes.
-- Load it into the project database (start-db.sh does so); it can be loaded again:
-- tables are created only if missing, seed rows are inserted only if missing.
-- Types: ids are VARCHAR (never CHAR(36), which MySql.Data reads as Guid); columns that
-- can receive .NET DateTime text are VARCHAR; flags read as bool are TINYINT(1);
-- XML is LONGTEXT. The server needs lower_case_table_names=1 and a sql_mode without
-- STRICT_TRANS_TABLES (see start-db.sh).

CREATE TABLE IF NOT EXISTS deDefinitions (
  defID VARCHAR(64) NOT NULL PRIMARY KEY,
  defName VARCHAR(255),
  defXML LONGTEXT,
  version INT,
  createdOn DATETIME,
  createdBy VARCHAR(64),
  updatedOn DATETIME,
  updatedBy VARCHAR(64)
);

CREATE TABLE IF NOT EXISTS deDefinitionSnapshots (
  snapshotID VARCHAR(64) NOT NULL PRIMARY KEY,
  defID VARCHAR(64),
  snapshotName VARCHAR(255),
  defXML LONGTEXT,
  createdBy VARCHAR(64),
  createdOn DATETIME,
  updatedOn DATETIME,
  KEY ix_snapshots_def (defID)
);

-- endDateTime is VARCHAR: deRuntime.processInstanceItems writes '{DateTime.Now}' into it.
-- executeParent/passVariablesToParent: deRuntime.runEngine tests executeParent=1 and
-- converts passVariablesToParent to bool, so neither may be NULL.
CREATE TABLE IF NOT EXISTS deInstances (
  instanceID VARCHAR(64) NOT NULL PRIMARY KEY,
  instanceName VARCHAR(255),
  defID VARCHAR(64),
  instanceXML LONGTEXT,
  inputParms LONGTEXT,
  status VARCHAR(50),
  waitSteps TEXT DEFAULT '',
  createdOn DATETIME,
  createdBy VARCHAR(64),
  updatedOn DATETIME,
  startDateTime DATETIME,
  endDateTime VARCHAR(64),
  parentInstanceID VARCHAR(64),
  parentStepID VARCHAR(255),
  parentStepIteration INT,
  executeParent TINYINT(1) DEFAULT 0,
  passVariablesToParent TINYINT(1) DEFAULT 0,
  KEY ix_instances_def (defID),
  KEY ix_instances_parent (parentInstanceID)
);

-- executeDateTime is compared with NOW() in deRuntime.runEngine, so it is DATETIME.
CREATE TABLE IF NOT EXISTS deEngineAlerts (
  alertID VARCHAR(64) NOT NULL PRIMARY KEY,
  instanceID VARCHAR(64),
  startStep VARCHAR(255),
  status VARCHAR(50),
  returnValue VARCHAR(255),
  inputParms LONGTEXT,
  requestCreated DATETIME,
  requestProcessed DATETIME,
  executeDateTime DATETIME,
  KEY ix_alerts_instance (instanceID),
  KEY ix_alerts_status (status)
);

-- deTaskDueDate is VARCHAR: deRuntime.extendTask writes DateTime.ToString() into it.
-- deTaskStarted is VARCHAR too: deTaskStep writes DateTime.Now into it.
-- deTaskName, deTaskBody, deRoutedItem are read by the site (viewTask) through getTask.
CREATE TABLE IF NOT EXISTS deTasks (
  deTaskID VARCHAR(64) NOT NULL PRIMARY KEY,
  deInstanceID VARCHAR(64),
  deStepID VARCHAR(255),
  deIteration INT,
  deTaskName VARCHAR(255),
  deTaskBody TEXT,
  deRoutedItem VARCHAR(255),
  deTaskAssignedTo VARCHAR(64),
  deTaskChoices VARCHAR(1000),
  deWaitForAll TINYINT(1),
  deTaskStatus VARCHAR(50),
  deTaskComment TEXT,
  deTaskStarted VARCHAR(64),
  deTaskDueDate VARCHAR(64),
  deTaskCompleted DATETIME,
  KEY ix_tasks_instance (deInstanceID),
  KEY ix_tasks_assigned (deTaskAssignedTo)
);

-- deAdmin: deUser.isAdmin runs bool.Parse on it, so it must not be NULL.
CREATE TABLE IF NOT EXISTS deUsers (
  deUserID VARCHAR(64) NOT NULL PRIMARY KEY,
  deExternalUserName VARCHAR(255),
  deExternalUserFullName VARCHAR(255),
  deEmail VARCHAR(255),
  deAdmin TINYINT(1) DEFAULT 0,
  KEY ix_users_external (deExternalUserName)
);

CREATE TABLE IF NOT EXISTS deXLinks (
  instanceID VARCHAR(64),
  stepID VARCHAR(255),
  iteration INT,
  KEY ix_xlinks_instance (instanceID)
);

CREATE TABLE IF NOT EXISTS deStepCategories (
  stepCategoryID VARCHAR(64) NOT NULL PRIMARY KEY,
  stepCategoryName VARCHAR(255),
  UNIQUE KEY ux_step_category_name (stepCategoryName)
);

CREATE TABLE IF NOT EXISTS deStepDefs (
  stepID VARCHAR(64) NOT NULL PRIMARY KEY,
  stepName VARCHAR(255),
  stepDescription VARCHAR(1000),
  stepIndex INT,
  stepCategory VARCHAR(64),
  stepNamespace VARCHAR(255),
  stepDLLPath VARCHAR(1000),
  UNIQUE KEY ux_step_name (stepName)
);

-- stepInputRequired is TINYINT(1): it comes back as a bool, which the config writes as
-- required='true'/'false'.
CREATE TABLE IF NOT EXISTS deStepInputs (
  stepInputID VARCHAR(64) NOT NULL PRIMARY KEY,
  stepID VARCHAR(64),
  stepInputName VARCHAR(255),
  stepInputDescription VARCHAR(1000),
  stepInputDataType VARCHAR(64),
  stepInputRequired TINYINT(1) DEFAULT 0,
  stepInputCategory VARCHAR(255),
  stepInputIndex INT,
  KEY ix_step_inputs_step (stepID)
);

CREATE TABLE IF NOT EXISTS deStepReturns (
  stepReturnID VARCHAR(64) NOT NULL PRIMARY KEY,
  stepID VARCHAR(64),
  stepReturnValue VARCHAR(255),
  stepReturnDescription VARCHAR(1000),
  KEY ix_step_returns_step (stepID)
);

CREATE TABLE IF NOT EXISTS deStepDataTypes (
  dataTypeID VARCHAR(64) NOT NULL PRIMARY KEY,
  dataTypeName VARCHAR(255),
  dataTypeNamespace VARCHAR(255),
  dataTypeDLLPath VARCHAR(1000)
);

CREATE TABLE IF NOT EXISTS deEventDefinitions (
  eventDefID VARCHAR(64) NOT NULL PRIMARY KEY,
  eventName VARCHAR(255),
  eventCategory VARCHAR(255),
  createDateTime DATETIME
);

CREATE TABLE IF NOT EXISTS deEventHandlerDefinitions (
  eventHandlerDefID VARCHAR(64) NOT NULL PRIMARY KEY,
  eventHandlerDefName VARCHAR(255),
  dllNameSpace VARCHAR(255),
  dllPath VARCHAR(1000),
  createdDateTime DATETIME
);

CREATE TABLE IF NOT EXISTS deEventSubscribers (
  eventSubID VARCHAR(64) NOT NULL PRIMARY KEY,
  eventDefID VARCHAR(64),
  eventHandlerID VARCHAR(64),
  createdDateTime DATETIME
);

CREATE TABLE IF NOT EXISTS deEventPublisher (
  eventID VARCHAR(64) NOT NULL PRIMARY KEY,
  eventDefID VARCHAR(64),
  eventSource VARCHAR(255),
  eventParms LONGTEXT,
  eventPriority INT,
  eventUserID VARCHAR(64),
  eventStatus VARCHAR(50),
  eventCreateDateTime DATETIME,
  eventProcessedDateTime DATETIME,
  errors TEXT
);

-- Seed rows the code presumes.
-- The 'Engine' category: importStep files new steps under it and Guid.Parse()s its id
-- (so the id is a GUID in lower case, as Guid.ToString() writes it); removeStepCategory
-- refuses to remove it and moves orphaned steps to it.
INSERT IGNORE INTO deStepCategories (stepCategoryID, stepCategoryName)
  VALUES ('00000000-0000-0000-0000-000000000001', 'Engine');

-- The 'start' step (the figure every definition begins with; the engine runs it itself,
-- so it has no DLL). getStepsForCategory and getAllSteps leave it out of their lists.
INSERT IGNORE INTO deStepDefs (stepID, stepName, stepDescription, stepIndex, stepCategory, stepNamespace, stepDLLPath)
  VALUES ('00000000-0000-0000-0000-000000000002', 'start', 'Start', 0,
          '00000000-0000-0000-0000-000000000001', '', '');

-- The task step (welraLia.valtaLio.deTaskStep): it writes one open deTasks row and waits
-- until deRuntime.completeTask moves it on. start-db.sh fills in the path of the DLL the
-- build writes on this machine.
INSERT IGNORE INTO deStepDefs (stepID, stepName, stepDescription, stepIndex, stepCategory, stepNamespace, stepDLLPath)
  VALUES ('00000000-0000-0000-0000-000000000003', 'task', 'Task for a person', 1,
          '00000000-0000-0000-0000-000000000001', 'welraLia.valtaLio.deTaskStep', '');
INSERT IGNORE INTO deStepInputs (stepInputID, stepID, stepInputName, stepInputDescription, stepInputDataType, stepInputRequired, stepInputCategory, stepInputIndex)
  VALUES ('00000000-0000-0000-0003-000000000001', '00000000-0000-0000-0000-000000000003', 'taskName', 'Task name', '', 1, '', 1),
         ('00000000-0000-0000-0003-000000000002', '00000000-0000-0000-0000-000000000003', 'taskBody', 'Task text', '', 0, '', 2),
         ('00000000-0000-0000-0003-000000000003', '00000000-0000-0000-0000-000000000003', 'dueDate', 'Due date', '', 0, '', 3),
         ('00000000-0000-0000-0003-000000000004', '00000000-0000-0000-0000-000000000003', 'routedItem', 'Routed item', '', 0, '', 4),
         ('00000000-0000-0000-0003-000000000005', '00000000-0000-0000-0000-000000000003', 'assignedTo', 'Assigned to (workflow user id)', '', 1, '', 5),
         ('00000000-0000-0000-0003-000000000006', '00000000-0000-0000-0000-000000000003', 'choices', 'Choices, separated by |', '', 0, '', 6),
         ('00000000-0000-0000-0003-000000000007', '00000000-0000-0000-0000-000000000003', 'waitForAll', 'Wait for all tasks (true/false)', '', 0, '', 7);
INSERT IGNORE INTO deStepReturns (stepReturnID, stepID, stepReturnValue, stepReturnDescription)
  VALUES ('00000000-0000-0000-0004-000000000001', '00000000-0000-0000-0000-000000000003', 'completed', 'Completed'),
         ('00000000-0000-0000-0004-000000000002', '00000000-0000-0000-0000-000000000003', 'rejected', 'Rejected');

-- The change notice definition the site submits to (its appSettings CNDefinition): the start
-- declares CNID, the task goes to the submitting user (initiatorID) with the notice as its
-- routed item; its returns 'completed' and 'rejected' end the run.
INSERT IGNORE INTO deDefinitions (defID, defName, defXML, version, createdOn, createdBy, updatedOn, updatedBy)
  VALUES ('00000000-0000-0000-0001-000000000001', 'ChangeNotice',
'<process><figure id=''start'' type=''start'' name=''Start'' x=''20'' y=''40''><properties><property name=''variables''>CNID:String</property></properties></figure><figure id=''approve'' type=''task'' name=''Approve change notice'' x=''160'' y=''40''><properties><property name=''taskName''>Approve change notice variable.CNID</property><property name=''taskBody''>Approve or reject change notice variable.CNID.</property><property name=''dueDate''></property><property name=''routedItem''>variable.CNID</property><property name=''assignedTo''>variable.initiatorID</property><property name=''choices''>completed|rejected</property><property name=''waitForAll''>true</property></properties></figure><connection srcParentID=''start'' trgParentID=''approve'' label='''' router=''ManhattanConnectionRouter''><properties><property name=''link''></property></properties><line><point x=''60'' y=''60''/><point x=''160'' y=''60''/></line></connection></process>',
          1, NOW(), '', NOW(), '');

-- The change notices of the site (003_ChangeNoticeTracking), in the order NewCN inserts them;
-- the two dates arrive as .NET DateTime text.
CREATE TABLE IF NOT EXISTS cnData (
  cnID VARCHAR(64) NOT NULL PRIMARY KEY,
  cnNumber BIGINT,
  cnName VARCHAR(255),
  cnDescription TEXT,
  cnStatus VARCHAR(50),
  cnCreatedOn VARCHAR(64),
  cnCreatedBy VARCHAR(255),
  cnUpdatedOn VARCHAR(64),
  cnUpdatedBy VARCHAR(255)
);
