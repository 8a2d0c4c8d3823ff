-- Stand-in for the maker's AccessTrack SQL Server database: the SQLite schema the AccessLogic stand-in uses.
-- Run by AccessTrack when it opens the database. Ids are TEXT (GUID strings), booleans INTEGER 0/1,
-- dates TEXT 'yyyy-MM-dd HH:mm:ss', times of day TEXT 'HH:mm'.

-- Parameters (one row)
CREATE TABLE IF NOT EXISTS Parameters (
    isAntiPassbackReset INTEGER NOT NULL DEFAULT 0,
    antiPassbackTime TEXT NOT NULL DEFAULT '00:00',
    lanvotixConverter INTEGER NOT NULL DEFAULT 0,
    inemConverter INTEGER NOT NULL DEFAULT 0
);

-- Devices (type: a DeviceConnection.DevicesType name; timeTrackType: a TimeTrackDevicesType name or empty)
CREATE TABLE IF NOT EXISTS Devices (
    idDevices TEXT PRIMARY KEY,
    name TEXT NOT NULL DEFAULT '',
    ip TEXT NOT NULL DEFAULT '',
    port TEXT NOT NULL DEFAULT '',
    machineNumber INTEGER NOT NULL DEFAULT 1,
    enable INTEGER NOT NULL DEFAULT 1,
    type TEXT NOT NULL,
    timeTrackType TEXT,
    supremaMode INTEGER NOT NULL DEFAULT 0,
    deleteMovimentsAfterImport INTEGER NOT NULL DEFAULT 0,
    manualClosing INTEGER NOT NULL DEFAULT 0,
    getFingerPrints INTEGER NOT NULL DEFAULT 0,
    getFaces INTEGER NOT NULL DEFAULT 0,
    getPalm INTEGER NOT NULL DEFAULT 0,
    timeZoneDevice INTEGER NOT NULL DEFAULT 0,
    idTimeZones TEXT,
    openTime INTEGER NOT NULL DEFAULT 5
);

-- Doors of a device (movimentType: '-1' for the device schedule, or a moviment type oid; doorMovimentType: a direction oid)
CREATE TABLE IF NOT EXISTS Doors (
    idDoors TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    doorNumber INTEGER NOT NULL,
    movimentType TEXT NOT NULL DEFAULT '-1',
    doorMovimentType TEXT NOT NULL DEFAULT ''
);

-- Hours of the day a device lets people through
CREATE TABLE IF NOT EXISTS DevicesSchedules (
    idDevices TEXT NOT NULL,
    startTime TEXT NOT NULL,
    endTime TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS DeviceRestrictTimezones (
    idDevices TEXT NOT NULL,
    idTimeZones TEXT NOT NULL
);

-- Time zones and their intervals (dayOfWeek 0-6, Sunday 0; one interval a day)
CREATE TABLE IF NOT EXISTS TimeZones (
    idTimeZones TEXT PRIMARY KEY,
    number INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS TimeZoneIntervals (
    idTimeZones TEXT NOT NULL,
    dayOfWeek INTEGER NOT NULL,
    startTime TEXT NOT NULL,
    endTime TEXT NOT NULL,
    PRIMARY KEY (idTimeZones, dayOfWeek)
);

-- Employees and their cards and fingers
CREATE TABLE IF NOT EXISTS Employees (
    idEmployees TEXT PRIMARY KEY,
    number INTEGER NOT NULL,
    name TEXT NOT NULL DEFAULT '',
    password TEXT NOT NULL DEFAULT '',
    enable INTEGER NOT NULL DEFAULT 1,
    hasAccess INTEGER NOT NULL DEFAULT 1,
    privilege INTEGER NOT NULL DEFAULT 0,
    usePassword INTEGER NOT NULL DEFAULT 0,
    useCard INTEGER NOT NULL DEFAULT 1,
    useFingerPrint INTEGER NOT NULL DEFAULT 0,
    idTimeZones TEXT
);

CREATE TABLE IF NOT EXISTS Cards (
    idCards TEXT PRIMARY KEY,
    idEmployees TEXT NOT NULL,
    number TEXT NOT NULL,
    customID INTEGER NOT NULL DEFAULT 0,
    active INTEGER NOT NULL DEFAULT 1
);

-- template: Base64; one of idEmployees / idVisitors is set
CREATE TABLE IF NOT EXISTS FingerPrints (
    idEmployees TEXT,
    idVisitors TEXT,
    fingerIndex INTEGER NOT NULL,
    template TEXT NOT NULL,
    password INTEGER NOT NULL DEFAULT 0
);

-- Queues of work for the devices
CREATE TABLE IF NOT EXISTS EmployeesToDelete (
    number INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS EmployeesToReactivate (
    number INTEGER NOT NULL
);

-- activeOrDisable: 0 activate, 1 disable
CREATE TABLE IF NOT EXISTS UsersToProcess (
    idUsersToProcess TEXT PRIMARY KEY,
    card TEXT NOT NULL,
    code TEXT NOT NULL,
    activeOrDisable INTEGER NOT NULL DEFAULT 0,
    processed INTEGER NOT NULL DEFAULT 0,
    message TEXT
);

-- Visitors
CREATE TABLE IF NOT EXISTS Visitors (
    idVisitors TEXT PRIMARY KEY,
    number INTEGER NOT NULL,
    name TEXT NOT NULL DEFAULT '',
    password TEXT NOT NULL DEFAULT '',
    allowAccess INTEGER NOT NULL DEFAULT 1,
    idVisitorCardRequisition TEXT
);

CREATE TABLE IF NOT EXISTS VisitorCardRequisitions (
    idVisitorCardRequisition TEXT PRIMARY KEY,
    cardNumber TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS VisitorPrintTickets (
    idVisitorPrintTickets TEXT PRIMARY KEY,
    idVisitors TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS VisitorGroups (
    idGroups TEXT NOT NULL,
    idVisitors TEXT NOT NULL
);

-- Access schedules: one of idEmployees / idVisitors / idGroups is set
CREATE TABLE IF NOT EXISTS AccessSchedules (
    idEmployees TEXT,
    idVisitors TEXT,
    idGroups TEXT,
    idDevices TEXT,
    idTimeZones TEXT NOT NULL,
    startDate TEXT NOT NULL,
    endDate TEXT NOT NULL
);

-- Access zones
CREATE TABLE IF NOT EXISTS AccessZones (
    idAccessZones TEXT PRIMARY KEY,
    code TEXT NOT NULL,
    maxCapacity INTEGER NOT NULL DEFAULT 0,
    enable INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS AccessZonesDevices (
    idAccessZones TEXT NOT NULL,
    idDevices TEXT NOT NULL
);

-- inBio authorizations taken off a device while its zone is full
CREATE TABLE IF NOT EXISTS DevicesInbioAuthorizations (
    idDevicesInbioAuthorizations TEXT PRIMARY KEY,
    idDevices TEXT NOT NULL,
    strData TEXT NOT NULL
);

-- Who is on which device
CREATE TABLE IF NOT EXISTS EmployeesDevices (
    idEmployees TEXT NOT NULL,
    idDevices TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS VisitorsDevices (
    idVisitors TEXT NOT NULL,
    idDevices TEXT NOT NULL
);

-- Moviments
CREATE TABLE IF NOT EXISTS EmployeeMoviments (
    idEmployees TEXT NOT NULL,
    date TEXT NOT NULL,
    movType TEXT,
    idDevices TEXT,
    movInfo TEXT,
    idDoors TEXT,
    doorMovimentType TEXT,
    doorID INTEGER,
    eventType INTEGER,
    workCode TEXT
);

CREATE TABLE IF NOT EXISTS EmployeeMovimentsLogs (
    idEmployees TEXT NOT NULL,
    date TEXT NOT NULL,
    verifyMethod INTEGER,
    idDevices TEXT,
    idDoors TEXT,
    doorMovimentType TEXT
);

CREATE TABLE IF NOT EXISTS VisitorMoviments (
    idVisitors TEXT NOT NULL,
    date TEXT NOT NULL,
    movType TEXT,
    idDevices TEXT,
    movInfo TEXT,
    idDoors TEXT,
    doorMovimentType TEXT,
    cardNumber TEXT,
    doorID INTEGER
);

CREATE TABLE IF NOT EXISTS VisitorMovimentsLogs (
    idVisitors TEXT NOT NULL,
    date TEXT NOT NULL,
    verifyMethod INTEGER,
    idDevices TEXT,
    idDoors TEXT,
    doorMovimentType TEXT,
    cardNumber TEXT
);

-- A device's log as downloaded (imported: 1 once the maker's attendance import has taken the row)
CREATE TABLE IF NOT EXISTS MovimentsFromDevice (
    idDevices TEXT NOT NULL,
    dwEnrollNumber INTEGER,
    dwVerifyMode INTEGER,
    dwInOUTMode INTEGER,
    dwWorkCode TEXT,
    dwDate TEXT NOT NULL,
    doorID INTEGER,
    tnaEvent INTEGER,
    eventType INTEGER,
    imported INTEGER NOT NULL DEFAULT 0,
    createdAt TEXT
);

-- Users of the POS system (stand-in)
CREATE TABLE IF NOT EXISTS POSUsers (
    number INTEGER PRIMARY KEY,
    name TEXT NOT NULL DEFAULT ''
);
