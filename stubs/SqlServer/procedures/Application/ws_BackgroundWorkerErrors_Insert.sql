INSERT INTO BackgroundWorkerErrors (Seq, BackgroundWorkerKey, BackgroundWorkerFileName, BackgroundWorkerTypeName, BackgroundWorkerParams, Message)
VALUES (@Seq, @BackgroundWorkerKey, @BackgroundWorkerFileName, @BackgroundWorkerTypeName, @BackgroundWorkerParams, @message);
