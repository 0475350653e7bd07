-- ObviVo's database (SQLite), applied when its tables are missing.
-- Sessions are written by the web application at login (a denied user's session with IsDenied = 1);
-- ObviVo reads, updates and deletes them. DateTime columns hold 'yyyy-MM-dd HH:mm:ss' local time.
CREATE TABLE IF NOT EXISTS Sessions (
    ID        TEXT PRIMARY KEY COLLATE NOCASE,
    UserName  TEXT NOT NULL,
    DateTime  TEXT,
    IsDenied  INTEGER NOT NULL DEFAULT 0,
    IPAddress TEXT
);

CREATE TABLE IF NOT EXISTS ResourceHistory (
    CombinedID    TEXT PRIMARY KEY,
    SessionID     TEXT,
    ConnectionKey TEXT,
    ChannelID     TEXT,
    UserName      TEXT,
    DateTime      TEXT
);

-- Account is 'DOMAIN\user' (or the group's address where IsGroup = 1).
CREATE TABLE IF NOT EXISTS Users (
    Account     TEXT PRIMARY KEY,
    DisplayName TEXT,
    GivenName   TEXT,
    Email       TEXT,
    IsGroup     INTEGER NOT NULL DEFAULT 0,
    IsAdmin     INTEGER NOT NULL DEFAULT 0
);
