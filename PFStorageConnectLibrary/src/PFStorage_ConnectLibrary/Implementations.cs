/*
 * Wraps an IFileStorage service channel, either passed in or built by Connector from a URL, behind
 * file-level operations. Uploads turn a local path or stream into a FileData message whose body is
 * the stream itself. Downloads request a file by name and address and copy the returned body
 * stream to disk in chunks. Progress goes to a callback as a whole percentage. The async variants
 * run the synchronous methods on a pool task, so all calls share the one channel.
 */
using System;  
using System.Collections.Generic;  
using System.IO;  
using System.Threading.Tasks;  

namespace MelbeVex
{  
    public class FileStorage
    {
        private IFileStorage _iService;

        public FileStorage(IFileStorage serviceInterface)
        {
            _iService = serviceInterface;
        }

        public FileStorage(string url)
        {
            _iService = (new Connector()).Connect(url);
        }
        
        /// <summary>
        /// The file is saved under saveFileAdress with the requested name. The directory is created
        /// if needed, and any existing file there is removed first.
        /// </summary>
        public void DownloadFile(string requestFileName, string requestFileAdress, string saveFileAdress, Action<int> progress)
        {
            DownloadRequest request = new DownloadRequest();
            request.FileName = requestFileName;
            request.FileAdress = requestFileAdress;

            FileData myFileData = _iService.DownloadFile(request);

            Stream fileStream = myFileData.FileByteStream;
            long totalLength = myFileData.Length;

            if (!Directory.Exists(saveFileAdress))
            {
                Directory.CreateDirectory(saveFileAdress);
            }

            if (File.Exists(Path.Combine(saveFileAdress, request.FileName)))
            {
                File.Delete(Path.Combine(saveFileAdress, request.FileName));
            }

            using (FileStream fs = new FileStream(Path.Combine(saveFileAdress, request.FileName), FileMode.Create, FileAccess.Write))
            {
                // Copies in 64 KB chunks. After each chunk the percentage is bytes written times
                // 100 over the length sent by the server. With 131072 of 524288 bytes written,
                // that gives 25.
                int bufferSize = 64 * 1024;
                byte[] buffer = new byte[bufferSize];
                while (true)
                {
                    int read = fileStream.Read(buffer, 0, bufferSize);
                    // A zero read marks the end of the service stream.
                    if (read == 0)
                        break;
                    fs.Write(buffer, 0, read);
                    if (progress != null)
                        progress((int)(fs.Position * 100 / totalLength));
                }
                fs.Close();
            }
            // Disposes the response stream, which is not covered by the using block.
            fileStream.Dispose();
        }

        /// <summary>
        /// Progress comes from the wrapper's ProgressChanged events. For example, 3 of 12 MB read
        /// reports 25. The handler ignores events with zero length.
        /// </summary>
        public string UploadFile(string filePath, Action<int> progress)
        {
            string fileName = Path.GetFileName(filePath);
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                using (StreamWithProgress stream = new StreamWithProgress(fileStream, progress))
                {
                    stream.ProgressChanged += (object sender, StreamWithProgress.ProgressChangedEventArgs e) =>
                    {
                        if (e.Length == 0)
                            return;
                        if (progress != null)
                            progress((int)(e.BytesRead * 100 / e.Length));
                    };
                    FileInfo fileInfo = new FileInfo(filePath);
                    FileData myFileData = new FileData();
                    myFileData.FileName = fileName;
                    // An empty file is not sent. A message string comes back through the same
                    // return value as a successful server path.
                    if (fileInfo.Length == 0)
                        return "Upload failed: size of file is 0";
                    myFileData.Length = fileInfo.Length;
                    myFileData.FileByteStream = stream;
                    UploadResponse response = _iService.UploadFile(myFileData);
                    return response.filePath;
                }
            }
        }

        /// <summary>
        /// Sends the raw file stream with no progress reporting. Otherwise it follows the same
        /// empty-file rule.
        /// </summary>
        public string UploadFile(string filePath)
        {
            string fileName = Path.GetFileName(filePath);
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                FileInfo fileInfo = new FileInfo(filePath);
                FileData myFileData = new FileData();
                myFileData.FileName = fileName;

                if (fileInfo.Length == 0)
                    return "Upload failed: size of file is 0";

                myFileData.Length = fileInfo.Length;
                myFileData.FileByteStream = fileStream;
                UploadResponse response = _iService.UploadFile(myFileData);
                return response.filePath;
            }
        }

        /// <summary>
        /// Reads stream.Length, so the stream must support seeking. The empty check and upload use
        /// the caller's stream length, not the wrapper's.
        /// </summary>
        public string UploadFile(Stream stream, string name, Action<int> progress)
        {
            using (StreamWithProgress str = new StreamWithProgress(stream, progress))
            {
                str.ProgressChanged += (object sender, StreamWithProgress.ProgressChangedEventArgs e) =>
                {
                    if (progress != null)
                        progress((int)(e.BytesRead * 100 / e.Length));
                };

                FileData myFileData = new FileData();
                myFileData.FileName = name;
                if (stream.Length == 0)
                    return "Upload failed: size of file is 0";
                myFileData.Length = stream.Length;
                myFileData.FileByteStream = str;
                UploadResponse response = _iService.UploadFile(myFileData);
                return response.filePath;
            }
        }

        /// <summary>
        /// Reuses the download request and upload response message types for deletion. The server's
        /// returned path gets ": Deleted" appended.
        /// </summary>
        public string DeleteFile(string requestFileName, string requestFileAdress)
        {
            DownloadRequest request = new DownloadRequest();
            request.FileAdress = requestFileAdress;
            request.FileName = requestFileName;
            UploadResponse response = _iService.DeleteFile(request);
            return response.filePath + ": Deleted";
        }

        /// <summary>
        /// Exceptions from the download are stored in the returned Task rather than thrown here.
        /// </summary>
        public Task DownloadFileAsync(string requestFileName, string requestFileAdress, string saveFileAdress, Action<int> progress)
        {
            return Task.Factory.StartNew(() => DownloadFile(requestFileName, requestFileAdress, saveFileAdress, progress));
        }
      
        public Task<string> UploadFileAsync(string filePath, Action<int> progress)
        {
            return Task<string>.Factory.StartNew(() => UploadFile(filePath, progress));
        }

        public int FreeHDDSpace()
        {
            return _iService.FreeHDDSpace();
        }
    }
}  
