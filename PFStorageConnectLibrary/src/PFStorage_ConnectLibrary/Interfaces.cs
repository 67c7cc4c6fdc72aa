/*
 * WCF service contract for the storage service. It covers download, upload, delete and a free disk
 * space query. Files travel in message contracts, so their bodies can be streams.
 */
using System.ServiceModel;  

namespace MelbeVex
{  
    /**
     *  Интерфейс WCF сервиса, описывающий загрузку и скачиванию файлов.
     */
    [ServiceContract]
    public interface IFileStorage
    {
        [OperationContract]
        FileData DownloadFile(DownloadRequest downloadRequest);

        [OperationContract]
        UploadResponse UploadFile(FileData uploadRequest);

        [OperationContract]
        UploadResponse DeleteFile(DownloadRequest deleteRequest);

        [OperationContract]
        int FreeHDDSpace();
    }
}
