/*
 * Looks up localized strings in the assembly's embedded StringTable resources. The public
 * constants are the resource keys, each equal to its own name, and are passed to GetString. Each
 * constructor call replaces the shared static ResourceManager, so every instance reads through the
 * same one.
 */
using System;
using System.Text;
using System.Reflection;
using System.Resources;

namespace Sony.Utilities.VPM.SPMDeviceWizard
{
    class StringTable
    {
        /// <summary>
        /// Base name of the embedded resource set, given with its full namespace so ResourceManager
        /// can locate it in this assembly.
        /// </summary>
        private const string RESOURCE_NAME = "Sony.Utilities.VPM.SPMDeviceWizard.StringTable";

        //表示字体
        public const string IDS_FONT_FAMILY = "IDS_FONT_FAMILY";
        public const string IDS_FONT_SIZE = "IDS_FONT_SIZE";


        // 界面状态描述
        public const string IDS_STATEDESC_AC = "IDS_STATEDESC_AC";
        public const string IDS_STATEDESC_DC = "IDS_STATEDESC_DC";


        //窗体标题
        public const string IDS_FORMTILE = "IDS_FORMTILE";

        // 设备功能描述文本
        public const string IDS_FUNCDESC_HEADER = "IDS_FUNCDESC_HEADER";
        public const string IDS_FUNCDESC_OPT = "IDS_FUNCDESC_OPT";
        public const string IDS_FUNCDESC_ILINK = "IDS_FUNCDESC_ILINK";
        public const string IDS_FUNCDESC_MSCARDSLOT = "IDS_FUNCDESC_MSCARDSLOT";
        public const string IDS_FUNCDESC_PCCARDSLOT = "IDS_FUNCDESC_PCCARDSLOT";
        public const string IDS_FUNCDESC_MODEM = "IDS_FUNCDESC_MODEM";
        public const string IDS_FUNCDESC_COLORQUANLITY = "IDS_FUNCDESC_COLORQUANLITY";
        public const string IDS_FUNCDESC_REFRESHRATE = "IDS_FUNCDESC_REFRESHRATE";


        // 按钮标题
        public const string IDS_BUTTON_NEXT = "IDS_BUTTON_NEXT";
        public const string IDS_BUTTON_PREVIOUS = "IDS_BUTTON_PREVIOUS";
        public const string IDS_BUTTON_CANCEL = "IDS_BUTTON_CANCEL";
        public const string IDS_BUTTON_FINISH = "IDS_BUTTON_FINISH";


        static private ResourceManager m_ResourceManager;


        /// <summary>
        /// Any existing instance loses its own manager here, since the field is static.
        /// </summary>
        public StringTable()
        {
            m_ResourceManager = new ResourceManager(RESOURCE_NAME, Assembly.GetExecutingAssembly());
        }


        public string GetString(string stringID)
        {
            string retStr = String.Empty;

            // An exception, such as a missing resource set, yields the empty string; a key that is
            // absent from the resources yields null, which is what ResourceManager.GetString
            // returns for it.
            try
            {
                retStr = m_ResourceManager.GetString(stringID);
            }
            catch
            {
            }
            return retStr;
        }
    }
}
