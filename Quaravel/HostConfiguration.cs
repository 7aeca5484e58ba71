/*
 * Describes the server the SDK talks to: the API host, chat host and port, URI scheme, and a set
 * of resource paths. The paths live in a PathConfiguration, which the internal PathConfiguration
 * property exposes. Every public path property, including the obsolete Url ones, reads and writes
 * through to that object. Three preset configurations are built on first access and then shared,
 * so a change made to a preset is seen by every later reader of that property. Custom servers use
 * the public constructor, which sets all values at once.
 */
using System;

namespace Quaravel {
    /// <summary>The webserver configurations use under the hood to execute the web service calls against</summary>
    public class HostConfiguration {
        #region Members

        /// <summary>
        /// Backing fields for the presets. Each stays null until its property is first read.
        /// </summary>
        private static HostConfiguration _productionHost;
        private static HostConfiguration _developmentHost;
        private static HostConfiguration _testHost;
        /// <summary>
        /// Both constructors create this object, so the path properties always have a target.
        /// </summary>
        private PathConfiguration _pathConfiguration;

        /// <summary>The base URL to connect to</summary>
        public string Host;
        /// <summary>Host of the chat service</summary>
        public string ChatHost;
        /// <summary>Uri scheme used for the web service calls</summary>
        public string UriScheme = "https";
        /// <summary>Port of the chat service</summary>
        public int Port = 443;

        #endregion // Members

        #region Constructors

        /// <summary>Create a host configuration to define the server you want to connect to</summary>
        /// <param name="pHost">Base URL of the host</param>
        /// <param name="pAuthPath">Authentication path</param>
        /// <param name="pSubscriberPath">Subscriber path</param>
        /// <param name="pLeaderboardPath">Leaderboard path</param>
        /// <param name="pAchievementPath">Achievement path</param>
        /// <param name="pGroupPath">Group path</param>
        /// <param name="pPaymentPath">Payment path</param>
        /// <param name="pUriScheme">Uri scheme</param>
        /// <param name="pChatHost">Base URL of the chat server</param>
        /// <param name="pGameEventPath">Game Event Path</param>
        /// <param name="pPort">Port of the chat service</param>
        public HostConfiguration(string pHost, string pAuthPath, 
            string pSubscriberPath, string pLeaderboardPath, string pAchievementPath, string pGroupPath, 
            string pPaymentPath, string pUriScheme, string pChatHost, string pGameEventPath, int pPort)
        {
            // Arguments are stored as given, with no checks. pUriScheme and pPort replace the
            // field defaults of UriScheme and Port.
            _pathConfiguration = new PathConfiguration();
            Host = pHost;
            UriScheme = pUriScheme;
            Port = pPort;
            ChatHost = pChatHost;
            _pathConfiguration.AuthPath = pAuthPath;        
            _pathConfiguration.SubscriberPath = pSubscriberPath;
            _pathConfiguration.LeaderboardPath = pLeaderboardPath;
            _pathConfiguration.AchievementPath = pAchievementPath;
            _pathConfiguration.GroupPath = pGroupPath;
            _pathConfiguration.PaymentPath = pPaymentPath;
            // GameEventPath is assigned here. The presets below do not assign it, so in a preset
            // it keeps the value a new PathConfiguration starts with.
            _pathConfiguration.GameEventPath = pGameEventPath;
        }

        /// <summary>Default constructor. SHOULD NOT BE USED!</summary>
        private HostConfiguration()
        {
            // Used only by the presets, which set every other field after construction.
            _pathConfiguration = new PathConfiguration();
        }

        #endregion // Constructors

        #region Static HostConfiguration

        /// <summary>Production host</summary>
        /// <value>The production host.</value>
        public static HostConfiguration ProductionHost
        {
            get
            {
                // Built once on first read and then returned as the same instance, so setting a
                // property on it affects every later reader too.
                if(_productionHost == null)
                {
                    _productionHost = new HostConfiguration();
                    _productionHost.Host = "api.gameservice.example";
                    // Paths go through this class's properties, which forward them into
                    // _pathConfiguration.
                    _productionHost.AuthPath = "auth";
                    _productionHost.SubscriberPath = "resource/subscriber";
                    _productionHost.LeaderboardPath = "v2/resource/leaderboard";
                    _productionHost.AchievementPath = "v2/resource/achievement";
                    _productionHost.GroupPath = "resource/group";
                    _productionHost.PaymentPath = "v2/resource/payment";
                    _productionHost.UriScheme = "https";
                    _productionHost.Port = 443;
                    _productionHost.ChatHost = "chat.gameservice.example";
                }
                return _productionHost;
            }
        }

        /// <summary>Development host</summary>
        /// <value>The development host.</value>
        public static HostConfiguration DevelopmentHost
        {
            get
            {
                if(_developmentHost == null)
                {
                    _developmentHost = new HostConfiguration();
                    // Differs from the production preset only in Host. The paths, scheme, port and
                    // chat host are the same.
                    _developmentHost.Host = "dev.gameservice.example";
                    _developmentHost.AuthPath = "auth";
                    _developmentHost.SubscriberPath = "resource/subscriber";
                    _developmentHost.LeaderboardPath = "v2/resource/leaderboard";
                    _developmentHost.AchievementPath = "v2/resource/achievement";
                    _developmentHost.GroupPath = "resource/group";
                    _developmentHost.PaymentPath = "v2/resource/payment";
                    _developmentHost.UriScheme = "https";
                    _developmentHost.Port = 443;
                    _developmentHost.ChatHost = "chat.gameservice.example";
                }
                return _developmentHost;
            }
        }

        /// <summary>Test host</summary>
        /// <value>The test host.</value>
        public static HostConfiguration TestHost
        {
            get
            {
                if(_testHost == null)
                {
                    _testHost = new HostConfiguration();
                    // Differs from the production preset in Host and in a ChatHost string that
                    // carries its own port suffix. Port itself stays 443.
                    _testHost.Host = "test.gameservice.example";
                    _testHost.AuthPath = "auth";
                    _testHost.SubscriberPath = "resource/subscriber";
                    _testHost.LeaderboardPath = "v2/resource/leaderboard";
                    _testHost.AchievementPath = "v2/resource/achievement";
                    _testHost.GroupPath = "resource/group";
                    _testHost.PaymentPath = "v2/resource/payment";
                    _testHost.UriScheme = "https";
                    _testHost.Port = 443;
                    _testHost.ChatHost = "test.gameservice.example:3003";
                }
                return _testHost;
            }
        }

        #endregion // Static HostConfiguration

        #region Properties

        /// <summary>
        /// Gives SDK internals the path set directly. It is the same object that the public path
        /// properties edit.
        /// </summary>
        internal PathConfiguration PathConfiguration
        {
            get {
                return _pathConfiguration;
            }
        }

        /// <summary>
        /// Each obsolete Url property is an alias of the matching Path property, so the old and new
        /// names always read and write the same value.
        /// </summary>
        [Obsolete("Use AuthPath")]
        public string AuthUrl
        {
            get {
                return AuthPath;
            }
            set {
                AuthPath = value;
            }
        }

        [Obsolete("Use SubscriberPath")]
        public string SubscriberUrl
        {
            get {
                return SubscriberPath;
            }
            set {
                SubscriberPath = value;
            }
        }

        [Obsolete("Use LeaderboardPath")]
        public string LeaderboardUrl
        {
            get {
                return LeaderboardPath;
            }
            set {
                LeaderboardPath = value;
            }
        }

        [Obsolete("Use AchievementPath")]
        public string AchievementUrl
        {
            get {
                return AchievementPath;
            }
            set {
                AchievementPath = value;
            }
        }

        [Obsolete("Use GroupPath")]
        public string GroupUrl
        {
            get {
                return GroupPath;
            }
            set {
                GroupPath = value;
            }
        }

        [Obsolete("Use PaymentPath")]
        public string PaymentUrl
        {
            get {
                return PaymentPath;
            }
            set {
                PaymentPath = value;
            }
        }

        /// <summary>
        /// Path properties keep no state of their own. They forward to _pathConfiguration, so a
        /// value set here shows in PathConfiguration at once.
        /// </summary>
        public string AuthPath
        {
            get {
                return _pathConfiguration.AuthPath;
            }
            set {
                _pathConfiguration.AuthPath = value;
            }
        }

        public string SubscriberPath
        {
            get {
                return _pathConfiguration.SubscriberPath;
            }
            set {
                _pathConfiguration.SubscriberPath = value;
            }
        }

        public string LeaderboardPath
        {
            get {
                return _pathConfiguration.LeaderboardPath;
            }
            set {
                _pathConfiguration.LeaderboardPath = value;
            }
        }

        public string AchievementPath
        {
            get {
                return _pathConfiguration.AchievementPath;
            }
            set {
                _pathConfiguration.AchievementPath = value;
            }
        }

        public string GroupPath
        {
            get {
                return _pathConfiguration.GroupPath;
            }
            set {
                _pathConfiguration.GroupPath = value;
            }
        }

        /// <summary>
        /// This class has no GameEventPath property, so the public constructor is the way to set
        /// that path here.
        /// </summary>
        public string PaymentPath
        {
            get {
                return _pathConfiguration.PaymentPath;
            }
            set {
                _pathConfiguration.PaymentPath = value;
            }
        }

        #endregion // Properties
    }
}
