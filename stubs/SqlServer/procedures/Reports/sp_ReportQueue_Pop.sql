UPDATE ReportQueue SET Status = 'Processing', ModifiedOn = CURRENT_TIMESTAMP
WHERE Seq = (SELECT MIN(Seq) FROM ReportQueue WHERE Status = 'Waiting')
RETURNING Seq, Status, ReportID, ReportName, ReportParams, ReportType, ReportProgID, ReportDataProc;
