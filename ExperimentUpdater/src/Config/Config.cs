/*
 * Reads settings by section and key through one static entry point that forwards every call to a
 * replaceable ConfigAdapter, by default RealAdapter, which reads config.ini from the working
 * directory. The base adapter turns its single abstract lookup into typed reads with defaults. A
 * blank value, a failing lookup or a value that fails to parse all yield the supplied default
 * instead of throwing. FakeAdapter answers a fixed set of keys from code and ignores the section.
 */
using System.IO;

namespace IxneRix
{
    /// <summary>
    /// Trida pro centralni pristup ke konfig souboru
    /// </summary>
    static class Config
    {
        /// <summary>
        /// Shared by every Config call; the adapter class created here decides where all settings
        /// come from.
        /// </summary>
        static ConfigAdapter Adapter = new RealAdapter();

        public static string GetKeyValue(string section, string key)
        {
            // Unlike the OrDefault overloads, this passes on whatever the adapter returns,
            // including an empty string, and lets any exception through.
            return Adapter.GetKeyValue(section, key);
        }

        public static string GetKeyValueOrDefault(string section, string key, string defValue)
        {
            return Adapter.GetKeyValueOrDefault(section, key, defValue);
        }

        public static int GetKeyValueOrDefault(string section, string key, int defValue)
        {
            return Adapter.GetKeyValueOrDefault(section, key, defValue);
        }
        public static bool GetKeyValueOrDefault(string section, string key, bool defValue)
        {
            return Adapter.GetKeyValueOrDefault(section, key, defValue);
        }

    }

    abstract class ConfigAdapter
    {
        public abstract string GetKeyValue(string section, string key);

        public virtual string GetKeyValueOrDefault(string section, string key, string defValue)
        {
            string LSzVysl = string.Empty;
            try
            {
                LSzVysl = GetKeyValue(section, key);
                // A blank value counts as missing, so a key set only to spaces also gives
                // defValue.
                if (string.IsNullOrWhiteSpace(LSzVysl)) LSzVysl = defValue;
            }
            catch
            {
                LSzVysl = defValue;
            }
            return LSzVysl;
        }

        public virtual int GetKeyValueOrDefault(string section, string key, int defValue)
        {
            int LNVysl = defValue;
            try
            {
                string LSzKeyVal = GetKeyValue(section, key);
                // int.Parse accepts only a plain integer: "42" gives 42, while "4.2" or "abc"
                // throw and the catch returns defValue.
                if (!string.IsNullOrWhiteSpace(LSzKeyVal)) LNVysl = int.Parse(LSzKeyVal);
            }
            catch
            {
                LNVysl = defValue;
            }

            return LNVysl;
        }

        public virtual bool GetKeyValueOrDefault(string section, string key, bool defValue)
        {
            bool LBVysl = defValue;
            try
            {
                string LSzKeyVal = GetKeyValue(section, key);
                // bool.Parse accepts "true" or "false" in any letter case; "1" or "yes" throws, so
                // defValue is returned.
                if (!string.IsNullOrWhiteSpace(LSzKeyVal)) LBVysl = bool.Parse(LSzKeyVal);
            }
            catch
            {
                LBVysl = defValue;
            }
            return LBVysl;
        }
           
    }


    /// <summary>
    /// fake adapter for testing purposes
    /// </summary>
    class FakeAdapter : ConfigAdapter
    {
        /// <summary>
        /// Matches on the key alone, so the same value comes back for any section; a key not listed
        /// gives an empty string, which the OrDefault overloads treat as missing.
        /// </summary>
        public override string GetKeyValue(string section, string key)
        {
            string value = string.Empty;
            switch (key)
            {
                case "rootFolder":
                    value = @"C:\Users\jdoe\Desktop\experiments";

                    break;

                case "hostname":
                    value = "192.168.3.84";
                    break;
                case "database":
                    value = "sampletest";
                    break;
                case "user":
                    value = "root";
                    break;
                case "password":
                    value = "<PASSWORD>";
                    break;
            }
            return value;
        }

    }

    class RealAdapter : ConfigAdapter
    {
        /// <summary>
        /// Resolved once against the working directory when the class is first initialized, so
        /// config.ini is looked up in whatever folder the program was started from.
        /// </summary>
        public static readonly string Ruta = Path.Combine(Directory.GetCurrentDirectory(), "config.ini");
        IniIO Ini;

        public RealAdapter()
        {
            Ini = new IniIO();
        }

        public override string GetKeyValue(string section, string key)
        {
            return Ini.IniReadValue(Ruta, section, key);
        }
    }
}
