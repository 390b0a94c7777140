INSERT INTO ReportErrors (Seq, ReportID, ReportName, ReportParams, ReportType, ReportProgID, ReportDataProc, ErrorDetails, Message)
VALUES (@Seq, @ReportID, @ReportName, @ReportParams, @ReportType, @ReportProgID, @ReportDataProc, @ErrorDetails, @message);
