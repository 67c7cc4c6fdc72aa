// Stand-in for the PFStorage file-storage WCF service (the contract MelbeVex.IFileStorage describes).
// .NET has no WCF service host, so this is a small HttpListener program that reads and writes
// SOAP 1.1 MTOM messages with the MTOM encoder of System.ServiceModel.Primitives and keeps the
// files in the folder given on its command line.
// Start: dotnet run --project stubs/FileStorageServer -- http://127.0.0.1:PORT/ STORAGE_DIR
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace FileStorageServer
{
    class Program
    {
        const string Ns = "http://tempuri.org/";
        static readonly MessageVersion Version = MessageVersion.Soap11;
        static readonly MessageEncoder Encoder = new MtomMessageEncodingBindingElement(Version, Encoding.UTF8).CreateMessageEncoderFactory().Encoder;
        static string Root;

        static void Main(string[] args)
        {
            Root = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(Root);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("FileStorageServer listening on {0}, storage {1}", args[0], Root);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => Handle(context));
            }
        }

        static void Handle(HttpListenerContext context)
        {
            Message reply;
            string operation = (context.Request.Headers["SOAPAction"] ?? "").Trim('"').Replace(Ns + "IFileStorage/", "");
            try
            {
                Message request = Encoder.ReadMessage(context.Request.InputStream, 64 * 1024, context.Request.ContentType);
                reply = Dispatch(operation, request);
                context.Response.StatusCode = 200;
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0}: {1}", operation, ex.Message);
                reply = Message.CreateMessage(Version, new FaultCode("Server"), ex.Message, null);
                context.Response.StatusCode = 500;
            }
            // The encoder writes the MIME headers in front of the parts: they become the HTTP Content-Type.
            MemoryStream buffer = new MemoryStream();
            Encoder.WriteMessage(reply, buffer);
            string text = Encoding.ASCII.GetString(buffer.GetBuffer(), 0, (int)Math.Min(buffer.Length, 4096));
            int end = text.IndexOf("\r\n\r\n");
            foreach (string line in text.Substring(0, end).Split("\r\n"))
                if (line.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                    context.Response.ContentType = line.Substring(13).Trim();
            context.Response.OutputStream.Write(buffer.GetBuffer(), end + 4, (int)buffer.Length - end - 4);
            context.Response.Close();
        }

        static Message Dispatch(string operation, Message request)
        {
            string path = Path.Combine(Root, Header(request, "FileAdress") ?? "", Header(request, "FileName") ?? "");
            switch (operation)
            {
                case "UploadFile":
                    using (XmlDictionaryReader body = request.GetReaderAtBodyContents())
                    using (FileStream file = File.Create(path))
                    {
                        body.ReadToDescendant("FileByteStream", Ns);
                        byte[] chunk = new byte[64 * 1024];
                        int read;
                        while ((read = body.ReadElementContentAsBase64(chunk, 0, chunk.Length)) > 0)
                            file.Write(chunk, 0, read);
                    }
                    break;
                case "DownloadFile":
                    FileInfo info = new FileInfo(path);
                    Message download = Message.CreateMessage(Version, Ns + "IFileStorage/DownloadFileResponse", new FileBodyWriter(info));
                    download.Headers.Add(MessageHeader.CreateHeader("FileName", Ns, info.Name));
                    download.Headers.Add(MessageHeader.CreateHeader("Length", Ns, info.Length));
                    return download;
                case "DeleteFile":
                    if (!File.Exists(path))
                        throw new FileNotFoundException("File not found: " + path);
                    File.Delete(path);
                    break;
                case "FreeHDDSpace":
                    long free = new DriveInfo(Root).AvailableFreeSpace / (1024 * 1024);
                    return Reply(operation, new XElement(XName.Get("FreeHDDSpaceResponse", Ns), new XElement(XName.Get("FreeHDDSpaceResult", Ns), (int)Math.Min(free, int.MaxValue))));
                default:
                    throw new InvalidOperationException("Unknown operation: " + operation);
            }
            // UploadFile and DeleteFile answer the file's path (UploadResponse)
            return Reply(operation, new XElement(XName.Get("UploadResponse", Ns), new XElement(XName.Get("filePath", Ns), path)));
        }

        static string Header(Message message, string name)
        {
            int index = message.Headers.FindHeader(name, Ns);
            return index < 0 ? null : message.Headers.GetHeader<string>(index);
        }

        static Message Reply(string operation, XElement body)
        {
            return Message.CreateMessage(Version, Ns + "IFileStorage/" + operation + "Response", body.CreateReader());
        }

        // Body of FileData: <FileData><FileByteStream>file bytes</FileByteStream></FileData>, written in chunks.
        class FileBodyWriter : BodyWriter
        {
            FileInfo File;

            public FileBodyWriter(FileInfo file) : base(false)
            {
                File = file;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement("FileData", Ns);
                writer.WriteStartElement("FileByteStream", Ns);
                using (FileStream stream = File.OpenRead())
                {
                    byte[] chunk = new byte[64 * 1024];
                    int read;
                    while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                        writer.WriteBase64(chunk, 0, read);
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}
