using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Zalnetra.QuasaLin.UnifiedInstaller;

namespace Zalnetra.RevitToolbar.Installer
{
    /// <summary>
    /// Retires the Together Agent that older releases bundled under the install root: its
    /// automatic start, its Start menu shortcut, its running process, its network rules and its
    /// files. Device identity, trust and settings under the Together data root are left as they
    /// are. Each step that cannot finish is reported in Pending and retried on a later run.
    /// </summary>
    internal sealed class LegacyTogetherCleanup
    {
        private readonly string installRoot;
        private readonly string togetherRoot;
        private readonly string programsFolder;
        private readonly ILegacyCleanupEnvironment environment;
        private readonly Version currentVersion;

        internal LegacyTogetherCleanup(string installRoot, string togetherRoot, string programsFolder,
            ILegacyCleanupEnvironment environment, Version currentVersion)
        {
            this.installRoot = installRoot;
            this.togetherRoot = togetherRoot;
            this.programsFolder = programsFolder;
            this.environment = environment;
            this.currentVersion = currentVersion;
        }

        internal LegacyCleanupResult Run(Action<string> log)
        {
            LegacyCleanupResult result = new LegacyCleanupResult();
            string agentDirectory = Path.Combine(installRoot, Program.TogetherAgentDirectoryName);
            string agent = Path.Combine(agentDirectory, Program.TogetherAgentFileName);
            Step(result, log, "automatic start", delegate
            {
                string command = environment.ReadAutoStart();
                if (command == null || command.IndexOf(agent, StringComparison.OrdinalIgnoreCase) < 0) return false;
                environment.RemoveAutoStart(command);
                return true;
            });
            Step(result, log, "shortcut", delegate
            {
                string shortcut = Path.Combine(programsFolder, Program.TogetherShortcutFileName);
                EnsureNotRedirected(shortcut);
                if (!File.Exists(shortcut) || !string.Equals(environment.ReadShortcut(shortcut), agent, StringComparison.OrdinalIgnoreCase)) return false;
                File.Delete(shortcut);
                return true;
            });
            EnsureNotRedirected(agentDirectory);
            if (!Directory.Exists(agentDirectory)) return result;
            // An agent newer than this release is not the old bundled one.
            Version agentVersion;
            if (File.Exists(agent) && Version.TryParse(FileVersionInfo.GetVersionInfo(agent).FileVersion, out agentVersion) &&
                agentVersion > new Version(currentVersion.Major, currentVersion.Minor, Math.Max(0, currentVersion.Build), Math.Max(0, currentVersion.Revision)))
                return result;
            Step(result, log, "process", delegate
            {
                bool stopped = false;
                foreach (LegacyAgentProcess process in environment.Agents())
                    if (string.Equals(process.Path, agent, StringComparison.OrdinalIgnoreCase))
                    {
                        environment.StopAgent(process, ReadDeviceId());
                        stopped = true;
                    }
                return stopped;
            });
            // The rules name the agent program, so they go before its files.
            if (!Step(result, log, "network rules", delegate { environment.CleanFirewall(); return true; })) return result;
            Step(result, log, "files", delegate
            {
                IList<string> files = Files(agentDirectory, "*", SearchOption.AllDirectories).ToList();
                IList<string> users = environment.RuntimeUsers(files);
                if (users.Count != 0)
                    throw new IOException("They are used by " + string.Join(", ", users.ToArray()) + ". Close the listed application normally, then retry.");
                Directory.Delete(agentDirectory, true);
                return true;
            });
            return result;
        }

        /// <summary>
        /// Runs one cleanup step; true when it finished. A step that did something is logged, one
        /// that failed is added to Pending.
        /// </summary>
        private static bool Step(LegacyCleanupResult result, Action<string> log, string what, Func<bool> step)
        {
            try
            {
                if (step())
                {
                    string message = "Retired the old Together Agent " + what + ".";
                    result.Messages.Add(message);
                    if (log != null) log(message);
                }
                return true;
            }
            catch (Exception exception)
            {
                result.Pending.Add("Old Together Agent " + what + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// The enrolled device's identity, kept in the Together data root; null when this device
        /// was never enrolled.
        /// </summary>
        private string ReadDeviceId()
        {
            string path = Path.Combine(togetherRoot, "device-id");
            EnsureNotRedirected(path);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        internal static string ToIoPath(string path)
        {
            return ZentanorModularBundleInstaller.ToIoPath(path);
        }

        /// <summary>
        /// Throws when the path or any existing folder above it is a link or junction.
        /// </summary>
        internal static void EnsureNotRedirected(string path)
        {
            ZentanorModularBundleInstaller.EnsureOrdinaryPath(path);
        }

        /// <summary>
        /// Throws when the folder, or anything inside it, is a link or junction; no link is
        /// followed on the way down.
        /// </summary>
        internal static void EnsureTreeNotRedirected(string root)
        {
            EnsureNotRedirected(root);
            if (!Directory.Exists(root)) return;
            foreach (string entry in Directory.GetFileSystemEntries(root))
            {
                if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Redirected ZENTANOR path is not allowed: " + entry);
                if (Directory.Exists(entry)) EnsureTreeNotRedirected(entry);
            }
        }

        /// <summary>
        /// The files under root that match the pattern, after the tree is checked for links; none
        /// when root does not exist.
        /// </summary>
        internal static IEnumerable<string> Files(string root, string pattern, SearchOption option)
        {
            if (option == SearchOption.AllDirectories) EnsureTreeNotRedirected(root);
            else EnsureNotRedirected(root);
            return Directory.Exists(root) ? Directory.GetFiles(root, pattern, option) : new string[0];
        }
    }
}
