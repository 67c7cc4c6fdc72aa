/*
 * Builds a WCF channel to a file storage service over basic HTTP, set up for streamed MTOM
 * transfers of very large files with long timeouts, and checks the service answers before
 * returning the channel.
 */
using System;  
using System.ServiceModel;  
using System.ServiceModel.Channels;  
using System.ServiceModel.Description;  

namespace MelbeVex
{  
    public class Connector
    {  
        public string ServiceAdress { get; set; }
        
        /// <summary>
        /// Records the address before the check call, so ServiceAdress is set even when that call
        /// throws.
        /// </summary>
        public IFileStorage Connect(string serviceAdress)
        {  
            BasicHttpBinding binding = GetBinding();
            EndpointAddress endPoint = new EndpointAddress(serviceAdress);
            ChannelFactory<IFileStorage> myChannelFactory = new ChannelFactory<IFileStorage>(binding, endPoint);
            IFileStorage myServiceChannel = myChannelFactory.CreateChannel();
            this.ServiceAdress = serviceAdress;
            // The result is discarded; this round trip makes an unreachable or misconfigured
            // endpoint fail inside Connect rather than on first use.
            myServiceChannel.FreeHDDSpace();
            return myServiceChannel;
        }

        private BasicHttpBinding GetBinding()
        {
            BasicHttpBinding binding = new BasicHttpBinding();
            // Twenty minutes per operation leaves time for large files over slow links.
            binding.SendTimeout = new TimeSpan(0, 20, 0);
            binding.ReceiveTimeout = new TimeSpan(0, 20, 0);
            binding.CloseTimeout = new TimeSpan(0, 20, 0);
            binding.OpenTimeout = new TimeSpan(0, 20, 0);
            binding.MaxBufferPoolSize = int.MaxValue;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            // Streamed mode lets bodies be read in chunks instead of buffered whole, and MTOM
            // sends the stream as binary rather than base64 text.
            binding.TransferMode = TransferMode.Streamed;
            binding.MessageEncoding = WSMessageEncoding.Mtom;

            return binding;
        }
    }  
}  
