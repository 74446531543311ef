/*
 * Fixes the three built-in accounts the setup grants rights to, and lays out from one root every
 * path the service uses; nothing here touches the disk.
 */
using System.IO;
using System.Security.Principal;

// The service's folder and its own rights.
namespace Jalvovio.ShopService {
    internal static partial class Setup {
        // Everything is in SYSTEM's and the administrators' name and nobody else's.
        static readonly SecurityIdentifier SystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        /// <summary>
        /// Set as the owner of every folder the setup creates or takes over, both by Security and
        /// by the resets done after copying.
        /// </summary>
        static readonly SecurityIdentifier AdminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        /// <summary>
        /// Given read-and-execute only where Security is asked for it, as on the root.
        /// </summary>
        static readonly SecurityIdentifier UsersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

        /// <summary>
        /// Everything but Mark and Bin sits under Service, so the tighter rights set on that one
        /// folder cover the app, data, hand-over, hand-back, logs, stop file and configuration
        /// together.
        /// </summary>
        sealed class Dirs {
            public string Root;
            public string Mark;
            public string Bin;
            public string Service;
            public string App;
            public string Data;
            public string HandOver;
            public string HandBack;
            public string HandBackWanted;
            public string StopFile;
            public string Logs;
            public string Conf;
            public Dirs(string root) {
                Root = root;
                Mark = Path.Combine(root, "shop-service.json");
                Bin = Path.Combine(root, "bin");
                Service = Path.Combine(root, "service");
                App = Path.Combine(Service, "app");
                Data = Path.Combine(Service, "data");
                HandOver = Path.Combine(Service, "handover");
                HandBack = Path.Combine(Service, "handback");
                HandBackWanted = Path.Combine(Service, "handback-wanted");
                StopFile = Path.Combine(Service, "stop-requested");
                Logs = Path.Combine(Service, "logs");
                Conf = Path.Combine(Service, "service.conf");
            }
        }
    }
}
