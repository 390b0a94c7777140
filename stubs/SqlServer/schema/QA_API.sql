-- QA_API database of the SQL Server stand-in: API routes and the request log.
CREATE TABLE API_Route (Path nvarchar(400) PRIMARY KEY, DataProc nvarchar(256), Params nvarchar(1000), Method nvarchar(10), LogResponse bit);
CREATE TABLE API_RequestLog (ID integer PRIMARY KEY, Route nvarchar(400), DataProc nvarchar(256), Params nvarchar, Request nvarchar, Response nvarchar, CreatedOn datetime DEFAULT CURRENT_TIMESTAMP);
