-- Company IDs (IČO) allowed to run SQLBenchmark against this database; cIcoVerifier looks the
-- /ICO value up here. The database's owner creates the table once and inserts each ID.
CREATE TABLE dbo.ksbench_ico (ico char(8) NOT NULL PRIMARY KEY);
