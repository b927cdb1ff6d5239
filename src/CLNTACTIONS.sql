-- The local table of per-client promotions that the module reads: ACTIONSDATA holds the UTF-8 JSON of
-- ActionsData; a row with DELFLAG other than 0 is deleted.
CREATE TABLE CLNTACTIONS (
    CLNTID INTEGER NOT NULL,
    DELFLAG INTEGER NOT NULL DEFAULT 0,
    ACTIONSDATA BLOB
);
