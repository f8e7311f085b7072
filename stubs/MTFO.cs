// Stand-in for MTFO's ConfigManager, which points at the rundown's custom data folder.
using System.IO;

namespace MTFO.Managers
{
    public static class ConfigManager
    {
        public static string CustomPath { get; set; }

        public static bool HasCustomContent => Directory.Exists(CustomPath);
    }
}
