/*
 * The Scheduler add-in's own licence texts and identifiers: plan names, desktop-seat states, the
 * status lines and prompts LicenseService shows, and the cloud address used when no session names
 * one. The build identity and deadline stand in LicenseConstants.cs, shared with the setup.
 */
namespace EVTAREL.Scheduler.Models
{
    public static partial class LicenseConstants
    {
        public const string ProductIdDesktop = "desktop-scheduler";
        /// <summary>
        /// Same text as AppSettings.DefaultServerUrl.
        /// </summary>
        public const string ProductionCloudUrl = "https://app.suite.example";
        /// <summary>
        /// A path starting with a slash, not a full address.
        /// </summary>
        public const string UpgradeUrlSuffix = "/pricing";

        // Plan tiers as the server names them, and their short labels.
        public const string PlanFree = "FREE";
        /// <summary>
        /// Tier names are upper case, as the server sends them; the short labels below are title
        /// case.
        /// </summary>
        public const string PlanTrial = "TRIAL";
        public const string PlanLite = "LITE";
        public const string PlanPro = "PRO";
        public const string PlanEnterprise = "ENTERPRISE";
        public const string PlanLiteShort = "Lite";
        public const string PlanProShort = "Pro";
        public const string PlanEnterpriseShort = "Enterprise";
        /// <summary>
        /// Same text as ManagedSeatTokenOwnerPrefix: a middle dot with a space on each side.
        /// </summary>
        public const string PlanSeparator = " · ";
        /// <summary>
        /// The {0:0} format rounds to a whole number, so 4.6 gives "Trial (5 days left)".
        /// </summary>
        public const string RemainingDaysFormat = "Trial ({0:0} days left)";

        // Desktop seat states kept in the session vault.
        public const string DesktopSeatActive = "active";
        /// <summary>
        /// Seat states are lower-case snake_case, while CodeSeatRemoved is an upper-case code.
        /// </summary>
        public const string DesktopSeatSignedOut = "signed_out";
        public const string DesktopSeatLicenseExpired = "license_expired";
        public const string DesktopSeatLicenseRevoked = "license_revoked";
        public const string DesktopSeatReauthRequired = "reauth_required";
        public const string DesktopSeatDefaultLabel = "Desktop seat";
        public const string DesktopSeatErrorNoSeat = "No desktop seat is assigned to this account.";
        public const string CodeSeatRemoved = "SEAT_REMOVED";

        // Status lines and messages.
        public const string ActiveMessage = "Licence active.";
        public const string DeveloperStatus = "Developer Edition";
        public const string DeveloperMessage = "Developer machine: every feature is enabled.";
        public const string ManagedSeatTokenOwnerPrefix = " · ";
        /// <summary>
        /// GenericServicePrefix and SuitePrefix hold the same text.
        /// </summary>
        public const string GenericServicePrefix = "Signed in: ";
        public const string SuitePrefix = "Signed in: ";
        public const string SignedInNoDesktopSeatStatus = " (no desktop seat)";
        /// <summary>
        /// Together these wrap a company name as " (name)".
        /// </summary>
        public const string CompanyPrefix = " (";
        public const string CompanySuffix = ")";
        public const string EmptyCompany = "";
        public const string ClosingBracket = ")";
        public const string DefaultUserFallback = "user";
        /// <summary>
        /// {0} and {1} are inserted as they are, and {2:0} rounds the days. With "user", an empty
        /// second part and 2.4, this gives "Signed in: user - offline grace period, 2 days left".
        /// </summary>
        public const string DisplayGraceWarningFormat = "Signed in: {0}{1} - offline grace period, {2:0} days left";
        /// <summary>
        /// The status ends in an open bracket, which ClosingBracket closes; the soft re-auth status
        /// likewise has a prefix and suffix around its text.
        /// </summary>
        public const string ExpiredLicenseStatus = "Licence expired (";
        public const string SoftReauthStatusPrefix = "Session paused (";
        public const string SoftReauthStatusSuffix = "): sign in again";
        public const string SignedOut = "Signed out";
        public const string SignedOutMessage = "Sign in to use EVTAREL Scheduler.";
        public const string ExpiredTrialStatus = "Trial expired";
        /// <summary>
        /// {0} is the length of the trial in days.
        /// </summary>
        public const string ExpiredTrialMessageFormat = "The {0}-day trial has ended. Sign in with a licensed account to continue.";
        public const string ClockRollbackStatus = "Clock changed";
        public const string ClockRollbackMessage = "The system clock was set back. Correct the date and time, or sign in.";
        /// <summary>
        /// Neither placeholder has a number format, so each prints as given.
        /// </summary>
        public const string DisplayTrialFormat = "Trial ({0} days): {1} days left";
        public const string TrialActivatedMessage = "Trial active.";
        public const string RevokedVaultMessage = "This desktop seat was removed from your account.";
        public const string RevokedVaultMessageDefault = "This desktop seat is no longer active.";
        public const string PromptSessionExpiredReason = "Your session has expired. Please sign in again.";

        // Upgrade prompts.
        public const string UpgradeRequiredTitle = "Upgrade required";
        /// <summary>
        /// The three parts wrap an account name; each "\n\n" leaves a blank line in the prompt.
        /// </summary>
        public const string NoSeatPromptPrefix = "The account ";
        public const string NoSeatPromptMid = " has no desktop seat.\n\n";
        public const string NoSeatPromptSuffix = "\n\nOpen the account settings now?";
        public const string UpgradeFeaturePromptPrefix = "";
        /// <summary>
        /// Both suffixes begin with a space so they read on after a feature name such as "S-Curve".
        /// </summary>
        public const string UpgradeFeaturePromptSuffix = " needs a signed-in EVTAREL licence.\n\nSign in now?";
        public const string ProOnlySuffix = " is part of the Pro plan.\n\nSee the plans now?";
        public const string ProFeatureTitle = "Pro feature";
    }
}
