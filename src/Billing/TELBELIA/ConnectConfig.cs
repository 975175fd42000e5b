/*
 * Reads the cloud flag from app settings. A missing setting means false, and text bool.Parse
 * cannot read throws.
 */
using System.Configuration;

namespace TELBELIA
{
    public static class ConnectConfig
    {
        public static bool ConnectToCloud
        {
            get { return bool.Parse(ConfigurationManager.AppSettings["TELBELIA.ConnectConfig.ConnectToCloud"] ?? "false"); }
        }
    }
}
