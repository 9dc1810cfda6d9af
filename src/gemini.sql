-- The part of the Gemini database that Converter.cs reads.
CREATE DATABASE IF NOT EXISTS gemini;
USE gemini;

CREATE TABLE IF NOT EXISTS issues (
    issueid INT PRIMARY KEY,
    projcode VARCHAR(20) NOT NULL,
    summary VARCHAR(255) NOT NULL,
    longdesc TEXT,
    typedesc VARCHAR(50),
    statusdesc VARCHAR(50),
    prioritydesc VARCHAR(50),
    compname VARCHAR(100),
    reporteddesc VARCHAR(100),
    assigneddesc VARCHAR(100)
);

CREATE OR REPLACE VIEW issuesview AS
    SELECT issueid, projcode, summary, longdesc, typedesc, statusdesc, prioritydesc, compname, reporteddesc, assigneddesc
    FROM issues;

CREATE TABLE IF NOT EXISTS issuecomments (
    issueid INT NOT NULL,
    created DATETIME NOT NULL,
    username VARCHAR(100),
    comment TEXT
);

CREATE TABLE IF NOT EXISTS issueattachments (
    issueid INT NOT NULL,
    thefilename VARCHAR(255) NOT NULL,
    contentlength INT NOT NULL,
    filecontent LONGBLOB
);

CREATE TABLE IF NOT EXISTS issuelinks (
    issueid INT NOT NULL,
    otherissueid INT NOT NULL
);
