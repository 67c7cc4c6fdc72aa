using System.ServiceModel;  

namespace MelbeVex
{  
    [MessageContract]
    public class DownloadRequest
    {
        [MessageHeader]
        public string FileName;
        [MessageHeader(MustUnderstand = true)]
        public string FileAdress;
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
