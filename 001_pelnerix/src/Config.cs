/*
 * Fixed settings: the brand registry location, the database file name, server addresses and the
 * embedded image resource path.
 */
namespace pelnerix
{
    class Config
    {
        // persistent registry
        public static readonly string REGISTRY_KEY_LOCATION = Brand.RegistryKey;

        // database file
        public const string APP_DB_NAME = "PelnerixDb.db";

        public const string HOST = "https://shortlink.example/node/";
        /// <summary>
        /// Appended without a separator, so it relies on HOST ending in a slash.
        /// </summary>
        public const string HOST_API = HOST + "api/v1";
        public const string BANNER_PATH = "https://cdn.brand-b.example/img/win/banner-windowsapp.png";
        public const string MEDIA_DIR = "/ValreNia;component/Images/";

    }
}
