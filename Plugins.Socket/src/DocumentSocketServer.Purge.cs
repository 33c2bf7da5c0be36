namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        /// <summary>
        /// Drops the entries of both caches whose sliding expiry has passed.
        /// </summary>
        private void PurgeExpired()
        {
            DocumentCacheById.PurgeExpired();
            DocumentCacheByProcessName.PurgeExpired();
        }
    }
}
