/*
 * Decides whether a local file differs from a remote copy and, when it does, fetches, checks and
 * queues the replacement. UpdateFile compares the expected hash with a per-path MD5 cache, reading
 * the file only when needed. It then pulls content through the caller's delegate, checks that
 * content's MD5 against the expected hash, and enqueues an UpdateFile work item on Startup.Updates
 * for RunUpdates to run later. All callers share the static cache, keyed by uppercased path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WebService.Workers.Tasks;
using LinqToDB.Data;
using System.Web;
using System.Web.Configuration;
using LinqToDB;
namespace WebService.Workers
{
    class FileManager
    {
        private static Dictionary<string,string> FileCachedHash = new Dictionary<string,string>();
        public static void UpdateFile<T>(T state, string path, long size, string hash, Func<T,byte[]> getContent)
        {
            // A null hash becomes an empty string here, which UpdateNeeded treats as nothing to
            // do.
            bool updateRequired = UpdateNeeded(path, size, (hash ?? "").ToUpper());
            if (updateRequired)
            {
                try
                {
                    byte[] remoteContent = getContent.Invoke(state);
                    string actualRemoteHash = remoteContent.GetMd5Hash().ToUpper();
                    // The fetched bytes must hash to the expected value, so mismatched content
                    // never reaches the update queue; both sides are uppercased so letter case
                    // does not matter.
                    if (hash.ToUpper() != actualRemoteHash)
                    {
                        StringBuilder msg = new StringBuilder();
                        msg.AppendLine("ERROR UPDATING FILE");
                        msg.Append("File: ").Append(path).AppendLine();
                        msg.Append("Provided Hash: ").Append(hash.ToUpper()).AppendLine();
                        msg.Append("Actual Hash:   ").Append(actualRemoteHash).AppendLine();
                        msg.AppendLine("UPDATE CANCELED");
                        ErrorLog.Write(msg.ToString());
                        return;
                    }
                    //update the cached hash codes immediately, don't wait for background task
                    FileCachedHashUpdate(path, remoteContent);
                    UpdateFile task = new UpdateFile(path, remoteContent);
                    Startup.Updates.Enqueue(task);
                }
                catch (Exception ex)
                {
                    ErrorLog.WriteLine_Log("FileManager.UpdateFile method - " + ex.ToString());
                }
            }
        }
        private static bool UpdateNeeded(string path, long size, string hash)
        {
            try
            {
                // The checks run in this order: no expected hash means no update; a missing file
                // means update; a cached hash equal to the expected one means no update, without
                // reading the disk. Otherwise the file is rehashed and updated only if it still
                // differs. Any exception also returns false, so an unreadable file is skipped.
                if (string.IsNullOrWhiteSpace(hash)) return false;
                if (!File.Exists(path)) return true;
                string localHash = GetLocalFileHash(path, false);
                if (localHash == hash) return false;
                localHash = GetLocalFileHash(path, true);
                if (localHash != hash) return true;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex);
            }
            return false;
        }
        private static string GetLocalFileHash(string path, bool force_refresh)
        {
            string result = "";
            // Uppercasing the path makes C:\A.dll and c:\a.dll share one cache entry.
            string key = path.ToUpper();
            if (!force_refresh)
            {
                if (FileCachedHash.TryGetValue(key, out result))
                {
                    return result;
                }
            }
            byte[] localBytes = File.ReadAllBytes(path);
            result = localBytes.GetMd5Hash().ToUpper();
            FileCachedHashUpdate(path, localBytes);
            return result;
        }
        public static void FileCachedHashUpdate(string path, byte[] bytes)
        {
            string key = path.ToUpper();
            string result = bytes.GetMd5Hash().ToUpper();
            // Both branches store the new value, so the most recently hashed bytes always set the
            // cached hash for that path.
            if (FileCachedHash.ContainsKey(key))
            {
                FileCachedHash[key] = result;
            }
            else
            {
                FileCachedHash.Add(key, result);
            }
        }
        private static long GetLocalFileSize(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                return fi.Length;
            }
            catch
            {
                return 0;
            }
        }
    }
}
