/*
 * Reads and writes single INI keys through the Windows profile-string functions in kernel32, with
 * each call holding a lock on its IniIO instance.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace IxneRix
{
    public class IniIO
    {
        public void IniWriteValue(string file, string section, string key, string value)
        {
            lock (this)
            {
                WritePrivateProfileString(section, key, value, file);
            }
        }

        public string IniReadValue(string file, string section, string key)
        {
            lock (this)
            {
                StringBuilder temp = new StringBuilder(255);
                // A missing key or file gives the empty default; the buffer holds 255 characters
                // including the terminator, so longer values come back cut short.
                GetPrivateProfileString(section, key, "", temp, 255, file);
                return temp.ToString();
            }
        }

        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
    }
}
