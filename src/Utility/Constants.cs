namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility
{
    using Sitecore.Data;

    /// <summary>
    /// Defines the Constants type.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Id of Bucket template field [IsBucket]
        /// </summary>
        public static readonly ID IS_BUCKET_FIELD_ID = new ID("{D312103C-B36C-4CA5-864A-C85F9ABDA503}");
    }
}
