UPDATE ReportQueue SET Status = @status, ModifiedOn = CURRENT_TIMESTAMP WHERE Seq = @seq;
