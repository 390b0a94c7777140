/*
 * Writes a byte array to a file path when run, creating the folder first if needed and overwriting
 * any existing file.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Hosting;

using LinqToDB;
using DataModels;

namespace WebService.Workers.Tasks
{
    class UpdateFile : WorkItem
    {
        public string Path { get; set; }

        public byte[] Content { get; set; }

        public UpdateFile(string path, byte[] content)
        {
            this.Path = path;
            this.Content = content;
        }

        public override void Run()
        {
            Debug.WriteLine("Updating File: " + Path);
            // System.IO.Path is spelled out because the Path property hides the class. A bare file
            // name gives an empty folder string, which CreateDirectory rejects.
            var folder = System.IO.Path.GetDirectoryName(Path);
            if (Directory.Exists(folder) == false) Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path, Content);
        }
    }
}
