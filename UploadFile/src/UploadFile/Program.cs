/*
 * Connects to the service address given as the first argument, then uploads the file path given as
 * the second, printing the result or an error and returning 0 only when both succeed.
 */
using System;

namespace UploadConsole
{
    class Program
    {
        static MelbeVex.IFileStorage filestorage;
        /// <summary>
        /// Filled by Connect; Upload uses it, so Connect must succeed first.
        /// </summary>
        static MelbeVex.FileStorage _streaming;
        static int Main(String[] args)
        {

            // Null or fewer than two arguments returns -1 without connecting.
            if (args != null && args.Length >= 2)
            {
                if (!Connect(args[0]))
                    return -1;
                if (Upload(args[1]))
                    return 0;
            }

            return -1;
        }

        private static bool Connect(String serviceAdress)
        {
            MelbeVex.Connector connect = new MelbeVex.Connector();
            try
            {
                filestorage = connect.Connect(serviceAdress);
                _streaming = new MelbeVex.FileStorage(filestorage);

                return true;
            }
            catch (Exception ex)
            {
                Console.Write("Error: " + ex.Message);
                return false;
            }
        }
        static bool Upload(String filePath)
        {
            try
            {
                Console.Write(_streaming.UploadFile(filePath));
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are printed, not rethrown, so Main returns -1.
                Console.Write("Error:" + ex.Message);
                return false;
            }
        }
    }
}
