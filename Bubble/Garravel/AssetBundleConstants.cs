/*
 * String constants shared by the asset bundle code: error description keys, project paths for
 * bundle output and info files, the prefix separator, short keys for entries in the bundles info
 * data, and the platform name.
 */
namespace Garravel
{
    public static class AssetBundleConstants
    {
        public const string ERROR_DESCRIPTION_INVALID_ASSET_BUNDLE_NAME = "asset_bundle.invalid_name";
        public const string ERROR_DESCRIPTION_CANT_LOAD_ASSET_BUNDLE_DEPENDENCY = "asset_bundle.cant_load_dependency";
        public const string ERROR_DESCRIPTION_ASSET_BUNDLE_LOADING_CANCELED = "asset_bundle.loading_canceled";
        public const string ERROR_DESCRIPTION_INVALID_ASSET_BUNDLE = "asset_bundle.loading_fail_invalid";
        public const string ERROR_DESCRIPTION_CANT_SAVE_FILE_ON_DISK = "asset_bundle.cant_save_file_on_disk";

        public const string REMOTE_BUNDLES_OUTPUT_DIRECOTRY = "Assets/AssetBundles/";
        /// <summary>
        /// StreamingAssets is the Unity folder that is copied into the built player unchanged.
        /// </summary>
        public const string BUILD_IN_BUNDLES_OUTPUT_DIRECTORY = "Assets/StreamingAssets";
        /// <summary>
        /// Names the same file as ASSET_BUNDLES_INFO_ABSOLUTE_PATH, but relative to the Resources
        /// folder and without the .txt extension, which is the form Unity's Resources.Load expects:
        /// Assets/Resources/Config/AssetBundlesInfo.txt becomes Config/AssetBundlesInfo.
        /// </summary>
        public const string ASSET_BUNDLES_INFO_IN_RESOURCES_PATH = "Config/AssetBundlesInfo";
        public const string ASSET_BUNDLES_INFO_ABSOLUTE_PATH = "Assets/Resources/Config/AssetBundlesInfo.txt";
        public const string ASSET_BUNDLES_ORG_ASSETS_INFO_ABSOLUTE_PATH = "Assets/AssetBundlesOrgAssetsInfo.txt";
        public const string ASSET_BUNDLES_ORG_ASSETS_DEPENDENCY_INFO = "Assets/AssetBundlesOrgAssetsDependencies.txt";

        public const string PREFIX_SEPARATOR = "-";

        public const string KEY_ASSET_BUNDLES_INFO_AVAILABLE_VARIANTS = "av";
        public const string KEY_ASSET_BUNDLES_INFO_USED_PREFIXES = "p";
        public const string KEY_ASSET_BUNDLES_INFO_DEPENDENCY = "d";
        public const string KEY_ASSET_BUNDLES_INFO_OPT_KEEP_IN_MEM = "kim";
        public const string KEY_ASSET_BUNDLES_INFO_OPT_BUILD_IN = "bi";
        public const string KEY_ASSET_BUNDLES_INFO_OPT_DOWNLOAD_ON_START = "ds";
        /// <summary>
        /// Holds the same string, p, as KEY_ASSET_BUNDLES_INFO_USED_PREFIXES.
        /// </summary>
        public const string KEY_ASSET_BUNDLES_INFO_VARIANT_PREFIXES = "p";
        public const string KEY_ASSET_BUNDLES_INFO_VARIANT_SIZE = "s";

        public const string PLATFORM_NAME = "Android";
    }
}
