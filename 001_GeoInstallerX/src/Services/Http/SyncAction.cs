namespace GeoInstallerX.Services.Http
{
    /// <summary>
    /// Sync actions that have a localised text: each member Name pairs with a TranslatedText
    /// property DataSyncAction&lt;Name&gt; (see ApiResultExtensions). TranslatedText has no such
    /// property yet, so there is no member; one is added together with its text.
    /// </summary>
    public enum SyncAction
    {
    }
}
