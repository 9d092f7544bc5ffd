namespace Zalnetra.RevitToolbar.Installer
{
    /// <summary>
    /// What the user asked for Together on this install. This release installs no Together
    /// components, so the options are carried but not acted on.
    /// </summary>
    internal sealed class TogetherEnrollmentOptions
    {
        public TogetherEnrollmentOptions()
        {
        }

        public TogetherEnrollmentOptions(bool enableTogether, bool trustPublisherCertificate)
        {
            EnableTogether = enableTogether;
            TrustPublisherCertificate = trustPublisherCertificate;
        }

        public bool EnableTogether { get; set; }
        public bool TrustPublisherCertificate { get; set; }
        public string FriendlyName { get; set; }
        public bool EnableRevitLaunch { get; set; }
        public bool ConfigureWindowsEnvironment { get; set; }
    }

    /// <summary>
    /// How Together setup ended. An outcome nobody requested has nothing left to verify.
    /// </summary>
    internal sealed class TogetherEnrollmentOutcome
    {
        public bool Requested { get; set; }
        public bool Succeeded { get; set; }
        public bool Verified { get; set; }
        public string ErrorCode { get; set; }
        public string Message { get; set; }
        public string Detail { get { return Message; } }

        public static TogetherEnrollmentOutcome NotRequested()
        {
            return new TogetherEnrollmentOutcome { Succeeded = true, Verified = true };
        }
    }
}
