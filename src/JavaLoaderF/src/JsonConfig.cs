/*
 * Config read from the remote JSON: launcher has the form "file@crc", and each Java map links a
 * relative path to its CRC hex.
 */
using System.Collections.Generic;

namespace JavaLoaderF.src
{
    class JsonConfig
    {
        public string loaderName = "ValraVan.ru.exe";
        public string launcher = "ValraVan.ru.jar@<CRC32>";
        public Dictionary<string, string> java64;
        public Dictionary<string, string> java32;
        public string version;
    }
}
