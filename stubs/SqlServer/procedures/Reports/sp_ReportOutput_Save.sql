INSERT INTO ReportOutput (Seq, ReportID, ReportName, ReportParams, ReportType, FileData, Extension)
VALUES (@Seq, @ReportID, @ReportName, @ReportParams, @ReportType, @fileData, @extension);
