using DortaLia;
using System.Collections.Generic;
using System.Drawing;

namespace DortaLia
{
    /// <summary>
    /// A place to track data to avoid disk I/O
    /// </summary>
    internal static class helpercache
    {



        public static string isdebug = ""; // "Debug" or "";
        public static  System.Collections.Concurrent.ConcurrentDictionary<string, string> CardSerials = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        public static  string DatafolderCache = "";
        public static  string RemoteDataFolderCache = "";
        public static  bool RemoteDataFolderNotAvailable = false;
        public static Dictionary<string, bool> CopiedAlready = new Dictionary<string, bool>();
        public static System.Drawing.Bitmap TileImage = null;

        public static bool SoftwareIsLicensed = false;



    }

}
