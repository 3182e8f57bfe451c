using R = AutoMate.Resources.Plugins.Cryptography.R;

namespace AutoMate.Plugins.Cryptography
{
    /// <summary>
    /// Plugin class for PGPEncryption plug-in
    /// </summary>
    public class CryptographyPlugin : PluginInfo
    {
        /// <summary>
        /// The group name comes from the localized resources.
        /// </summary>
        public override string Group
        {
            get { return R.PluginGroup; }
        }
    }
}
