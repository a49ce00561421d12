/*
 * Reads the server_ip and exclude_admin appSettings once, on the first GetInstance call, and keeps
 * them in one shared instance. IsValid lets a caller check the server list before using it.
 */
using System;
using System.Configuration;

namespace NordazaLib
{
    // The appSettings of the program's config file.
    public class Config
    {
        private static Config instance;

        private String[] serverArr;
        public bool excludeAdmin;

        private Config()
        {
            String serverIp = ConfigurationManager.AppSettings["server_ip"] ?? "";
            serverArr = Array.ConvertAll(serverIp.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries), s => s.Trim());
            // An absent or unparseable value leaves excludeAdmin false, because TryParse sets its
            // out argument to false on failure.
            bool.TryParse(ConfigurationManager.AppSettings["exclude_admin"], out excludeAdmin);
        }

        public static Config GetInstance()
        {
            if (instance == null)
            {
                instance = new Config();
            }
            return instance;
        }

        public String[] GetServerArr()
        {
            return serverArr;
        }

        public bool IsValid()
        {
            return serverArr.Length > 0 && Array.TrueForAll(serverArr, Lib.IsValidIPv4);
        }

        public override String ToString()
        {
            return String.Format("Config, server_ip = {0}, exclude_admin = {1}.", String.Join(",", serverArr), excludeAdmin);
        }
    }
}
