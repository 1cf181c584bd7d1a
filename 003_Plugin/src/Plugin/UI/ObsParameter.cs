/*
 * Reads the OBS launch arguments from the command line into an immutable holder. The version
 * arrives as one packed integer and is unpacked into dotted text; the process id, exit event name
 * and window flag are copied as they are.
 */
using Calabash.Common;

namespace Plugin.UI
{
    public class ObsParameter
    {
        public ObsParameter(string version, string processId, string eventId,string showMain)
        {
            Version = version;
            ProcessId = processId;
            EventId = eventId;
            ShowMain = showMain;
        }

        /// <summary>
        /// A missing --obs-version leaves Version empty. A value that is present but not an integer
        /// makes int.Parse throw, so no parameter object is returned.
        /// </summary>
        public static ObsParameter GetObsParameter(IAppCommandLineArgs args)
        {
            var version = string.Empty;
            if (args.TryGetValue("--obs-version", out string obsVersion))
            {
                var packedVersion = int.Parse(obsVersion);

                // The top 8 bits hold the first part, the next 8 the second part, and the low 16
                // bits the third. For example, 469762050 (0x1C000002) gives 28, 0 and 2, which
                // becomes "28.0.2".
                var main = packedVersion >> 24;
                var major = (packedVersion >> 16) & 0xFF;
                var minor = packedVersion & 0xFFFF;

                version = $"{main}.{major}.{minor}";
            }
            // The success flags of these three lookups are ignored, so each property gets whatever
            // TryGetValue leaves in its out value when an argument is absent.
            args.TryGetValue("--obs-process-id", out var processId);
            args.TryGetValue("--obs-exit-event-name", out var eventId);
            args.TryGetValue("--show_window", out var showMain);

            return new ObsParameter(version, processId, eventId, showMain);
        }

        public string Version { get; }

        public string ProcessId { get; }

        public string EventId { get; }

        public string ShowMain { get; }
    }
}
