namespace Zalnetra.RevitToolbar.Installer
{
    /// <summary>
    /// Result of a readiness check, shown by the readiness lamp. CanInstall defaults to false, so
    /// a result that says nothing blocks the install.
    /// </summary>
    internal sealed class InstallationReadiness
    {
        public InstallationReadiness()
        {
        }

        public InstallationReadiness(bool canInstall, string message, string detail,
            string installedVersion, bool requiresRevitClose)
        {
            CanInstall = canInstall;
            Message = message;
            Detail = detail;
            InstalledVersion = installedVersion;
            RequiresRevitClose = requiresRevitClose;
        }

        public bool CanInstall { get; set; }
        public bool RequiresRevitClose { get; set; }
        public bool NeedsAttention { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }
        public string InstalledVersion { get; set; }
    }
}
