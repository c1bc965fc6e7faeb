using System.Drawing;

namespace Sony.Utilities.Presentation.ResourceManager
{
    /// <summary>
    /// SPMgr's strings and icons, from ResourceLoader.resx.
    /// </summary>
    static class ResourceLoader
    {
        private static System.Resources.ResourceManager m_ResourceManager = new System.Resources.ResourceManager(typeof(ResourceLoader));

        public static string GetString(string name)
        {
            return m_ResourceManager.GetString(name);
        }

        public static Icon GetIcon(string name)
        {
            return (Icon)m_ResourceManager.GetObject(name);
        }
    }
}
