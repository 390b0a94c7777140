UPDATE BackgroundWorkerQueue SET Status = 'Processing', ModifiedOn = CURRENT_TIMESTAMP
WHERE Seq = (SELECT MIN(Seq) FROM BackgroundWorkerQueue WHERE Status = 'Waiting')
RETURNING Seq, SessionID, BackgroundWorkerKey, BackgroundWorkerFileName, BackgroundWorkerTypeName, BackgroundWorkerParams, CreatedOn, CreatedBy;
