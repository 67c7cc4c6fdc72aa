using System.IO;  
using System.ServiceModel;  

namespace MelbeVex
{  
    [MessageContract]
    public class DownloadRequest
    {
        [MessageHeader]
        public string FileName;
        /// <summary>
        /// The receiving side must process this header or reject the message.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public string FileAdress;
    }      

    /**
     *  Файл, передаваемый потоком: имя и длина в заголовках, содержимое в теле сообщения.
     */
    [MessageContract]
    public class FileData
    {
        [MessageHeader]
        public string FileName;
        /// <summary>
        /// The size goes in a header because a streamed body cannot report it; download progress
        /// divides by it.
        /// </summary>
        [MessageHeader]
        public long Length;
        [MessageBodyMember]
        public Stream FileByteStream;
    }

    /**
     *  Класс описывает отсылаемый клиенту результат загрузки файла на сервер.
     */
    [MessageContract]
    public class UploadResponse
    {
        [MessageBodyMember]
        public string filePath { get; set; }
    } 
}  
