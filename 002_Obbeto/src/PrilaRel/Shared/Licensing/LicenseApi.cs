namespace PrilaRel.Shared.Licensing
{
    /// <summary>
    /// Sends a licensing request to a relative path and returns the server's response.
    /// </summary>
    internal interface ILicenseTransport
    {
        System.Threading.Tasks.Task<LicenseResponse> PostAsync(string path, object request);
    }

    internal static class LicenseApi
    {
        /// <summary>
        /// Relative request paths that the transport combines with its server address.
        /// </summary>
        public const string ActivatePath = "api/v1/activate";
        public const string TrialPath = "api/v1/trial";
        /// <summary>
        /// Length of a trial licence in days.
        /// </summary>
        public const int TrialDays = 3;
    }

    internal enum LicenseKind { Full, Trial }
    internal enum LicenseState { NotActivated, Trial, TrialExpired, Licensed, Invalid }
}
