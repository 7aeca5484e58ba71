using UnityEngine;

namespace Quaravel
{
    /// <summary>
    /// The game's identity as the player build states it.
    /// </summary>
    internal class ProjectMetaData
    {
        public string BundleIdentifier { get { return Application.bundleIdentifier; } }

        public string BundleVersion { get { return Application.version; } }

        public string ProductName { get { return Application.productName; } }
    }
}
