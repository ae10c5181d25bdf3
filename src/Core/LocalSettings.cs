/*
 * Declares license states and the outcomes an update attempt can report.
 */
namespace TalleZa.Installer.Core
{
    public enum LicenseState { None, Active, Denied, Expired }
    public enum UpdateOutcome { Started, RolledBack, Stuck, Busy }
}
