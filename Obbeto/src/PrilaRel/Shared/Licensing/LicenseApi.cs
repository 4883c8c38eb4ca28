/*
 * Licensing server endpoint paths, the trial length in days, and license kind and state values.
 */
namespace PrilaRel.Shared.Licensing
{
    internal static class LicenseApi
    {
        public const string ActivatePath = "api/v1/activate";
        public const string TrialPath = "api/v1/trial";
        public const int TrialDays = 3;
    }

    internal enum LicenseKind { Full, Trial }
    internal enum LicenseState { NotActivated, Trial, TrialExpired, Licensed, Invalid }
}
