namespace Belrador.ConfigurationParasite
{
    /// <summary>
    ///     Bag of optional hints travelling on a config entry through the ConfigurationManager API.
    ///     The field names are the API's fixed contract and must not be renamed: ConfigurationManager
    ///     reads them by name.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>Drawer-only visibility. Files and any other reader see the entry anyway.</summary>
        public bool? Browsable;

        /// <summary>Category the ConfigurationManager draws the entry under.</summary>
        public string Category;

        /// <summary>Display order within the category.</summary>
        public int? Order;

        /// <summary>Display name override.</summary>
        public string DispName;

        /// <summary>Tooltip override, otherwise the configuration description is used.</summary>
        public string Description;
    }
}
