using NORDALIN;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// A caller's part: connects to a server, lists a folder, uploads a file into it and downloads it back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Example.exe URL FOLDER_ID FILE [NAME:PASSWORD]: Basic sign-in when a name and password are given,
        /// else Negotiate.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: Example.exe URL FOLDER_ID FILE [NAME:PASSWORD]");
                return 2;
            }
            var ecmParams = new EcmParams(args[0]);
            if (args.Length > 3)
            {
                string[] user = args[3].Split(new[] { ':' }, 2);
                ecmParams.AuthType = EcmAuthType.Basic;
                ecmParams.BasicAuthParams = new EcmBasicAuthParams(user[0], user[1]);
            }
            using (var ecm = new Ecm(ecmParams))
            {
                EcmFolder folder = await ecm.GetFolder(args[1]);
                Console.WriteLine($"Folder {folder.Name} ({folder.Id})");
                foreach (EcmIdAndType child in await ecm.GetFolderChildren(args[1]))
                {
                    Console.WriteLine($"  {child.Type} {child.Id}");
                }
                EcmDocument document = await ecm.GetDocument(ecm.UploadDocument(new EcmUploadDocumentParams(args[1], args[2])));
                Console.WriteLine($"Uploaded {document}: {document.Extension}, {document.FileSize} bytes");
                Console.WriteLine($"Downloaded to {await ecm.DownloadDocument(document, Path.GetTempPath())}");
            }
            return 0;
        }
    }
}
