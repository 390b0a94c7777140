UPDATE BackgroundWorkerQueue SET Status = @status, ModifiedOn = CURRENT_TIMESTAMP WHERE Seq = @Seq;
