-- The stand-in database's events table, with the columns that check_avira_smc reads.
CREATE TABLE events (
    Event_ID INTEGER PRIMARY KEY,
    Event_Type INTEGER,
    Event_Level INTEGER,
    Issue_Time TEXT,
    Issue_Time2 TEXT,
    Msg TEXT
);
