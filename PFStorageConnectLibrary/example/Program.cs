/*
 * Command-line demo of the storage client: given a service URL, a local file and a save folder, it
 * prints free space, uploads the file, downloads it back by its bare name with an empty address,
 * then prints the delete result.
 */
using System;
using System.IO;

namespace MelbeVexExample
{
    /**
     *  Пример: dotnet run --project PFStorageConnectLibrary/example -- URL FILE SAVE_FOLDER
     */
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: Example URL FILE SAVE_FOLDER");
                return -1;
            }
            MelbeVex.FileStorage storage = new MelbeVex.FileStorage(args[0]);
            Console.WriteLine("Free space: {0} MB", storage.FreeHDDSpace());

            // .Result and Wait() block Main until each task ends; the leading \r makes every
            // progress report overwrite the same console line.
            string stored = storage.UploadFileAsync(args[1], percent => Console.Write("\rUpload: {0} %", percent)).Result;
            Console.WriteLine();
            Console.WriteLine("Stored: " + stored);

            string name = Path.GetFileName(args[1]);
            storage.DownloadFileAsync(name, "", args[2], percent => Console.Write("\rDownload: {0} %", percent)).Wait();
            Console.WriteLine();
            Console.WriteLine("Downloaded: " + Path.Combine(args[2], name));

            Console.WriteLine(storage.DeleteFile(name, ""));
            return 0;
        }
    }
}
