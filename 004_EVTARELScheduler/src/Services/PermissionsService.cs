/*
 * Turns a project member's permission code from the team list into the role label the pane shows.
 */
namespace EVTAREL.Scheduler.Services
{
    public class PermissionsService
    {
        public static string RoleLabel(string permission)
        {
            switch ((permission ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "owner": return "Owner";
                case "admin": return "Admin";
                case "edit":
                case "editor":
                case "write": return "Editor";
                case "view":
                case "viewer":
                case "read": return "Viewer";
                case "": return "Member";
                default: return char.ToUpperInvariant(permission.Trim()[0]) + permission.Trim().Substring(1);
            }
        }
    }
}
