-- Tables of DatabaseRepository, in the same SQLite file as the Identity tables and ReportTemplates.
-- Dates are text in the form yyyy-MM-dd HH:mm:ss, so that report SQL can compare them with @MinDate and @MaxDate.
CREATE TABLE IF NOT EXISTS Groups (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT
);

CREATE TABLE IF NOT EXISTS Terminals (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    GroupId INTEGER NOT NULL,
    InternalId INTEGER NOT NULL,
    Name TEXT,
    Info TEXT,
    Blocked INTEGER,
    TimeZone INTEGER NOT NULL DEFAULT 0,
    SessionKey TEXT,
    SessionKeyExpiration TEXT,
    ApiKey TEXT
);

CREATE TABLE IF NOT EXISTS Refunds (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TerminalId INTEGER NOT NULL,
    Info TEXT,
    Text TEXT,
    DateTime TEXT NOT NULL,
    Sum REAL NOT NULL,
    State INTEGER NOT NULL,
    CardNo TEXT,
    LastManualOp TEXT,
    RefundCode TEXT,
    CloseOnTerminalId INTEGER,
    ExternalId TEXT
);

CREATE TABLE IF NOT EXISTS RefundOps (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RefundId INTEGER NOT NULL,
    DataTime TEXT NOT NULL,
    TerminalId INTEGER NOT NULL,
    Comment TEXT
);

CREATE TABLE IF NOT EXISTS EmailSettings (
    Id INTEGER PRIMARY KEY CHECK (Id = 1),
    SmtpServer TEXT,
    SmtpPort INTEGER NOT NULL,
    EnableSsl INTEGER NOT NULL,
    SmtpUsername TEXT,
    SmtpPassword TEXT,
    FromEmail TEXT
);
