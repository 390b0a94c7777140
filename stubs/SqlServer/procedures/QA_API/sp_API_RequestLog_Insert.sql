-- v1 sends path, apiDataProc, dataProcParams, requestParams, responseStr; v2 Route, DataProc, Params, Request, Response.
INSERT INTO API_RequestLog (Route, DataProc, Params, Request, Response)
VALUES (COALESCE(@Route, @path), COALESCE(@DataProc, @apiDataProc), COALESCE(@Params, @dataProcParams), COALESCE(@Request, @requestParams), COALESCE(@Response, @responseStr));
