SELECT DataProc, Params, Method, LogResponse FROM API_Route WHERE Path = @Path;
