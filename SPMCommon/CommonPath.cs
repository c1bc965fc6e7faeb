using System;
using System.IO;

namespace Sony.Utilities.VPM.SPMCommon
{
    /// <summary>
    /// Where the programs and their configuration are.
    /// </summary>
    public static class CommonPath
    {
        /// <summary>
        /// Environment variable that points the config folder elsewhere.
        /// </summary>
        public const string CFG_FOLDER_VARIABLE = "SPM_CONFIG_FOLDER";

        /// <summary>
        /// The folder of the programs, with its trailing separator.
        /// </summary>
        public static string SPMPath
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string SPMDamPath
        {
            get { return Path.Combine(SPMPath, "SPMDam.dll"); }
        }

        /// <summary>
        /// The Config folder beside the programs, unless SPM_CONFIG_FOLDER names another.
        /// </summary>
        public static string SPMCfgFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(CFG_FOLDER_VARIABLE);
                return string.IsNullOrEmpty(folder) ? Path.Combine(SPMPath, "Config") : folder;
            }
        }
    }
}
