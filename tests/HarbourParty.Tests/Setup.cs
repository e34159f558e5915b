using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace HarbourParty.Tests {
    /// <summary>
    /// Runs before any test: beacons stay on this machine, and needs files go to a folder of
    /// this run's own.
    /// </summary>
    internal static class Setup {
        [ModuleInitializer]
        internal static void Initialize() {
            Environment.SetEnvironmentVariable("HARBOURPARTY_BROADCAST", "127.255.255.255");
            string config = Path.Combine(Path.GetTempPath(), "harbourparty-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(config);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        }
    }

    internal static class Wait {
        /// <summary>Runs step and polls until the condition holds, failing after the deadline.</summary>
        public static void Until(Func<bool> condition, Action step = null, int seconds = 10) {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition()) {
                if (DateTime.UtcNow > deadline) {
                    throw new TimeoutException("The condition did not hold in " + seconds + " s.");
                }
                step?.Invoke();
                Thread.Sleep(10);
            }
        }
    }
}
