// Stand-in for the DNN (DotNetNuke) host program: only the members that the download page calls, with portal 0's values.
// Sign-in is the host's too: the request's cookie "user" names the signed-in user (none: anonymous, in no role),
// and the site's web.config appSettings hold each user's roles, comma-separated.
using System.Linq;
using System.Web;
using System.Web.Configuration;

namespace DotNetNuke.Framework
{
    public class CDefault : System.Web.UI.Page
    {
        public DotNetNuke.Entities.Portals.PortalSettings PortalSettings { get; } = new DotNetNuke.Entities.Portals.PortalSettings();
    }
}

namespace DotNetNuke.Entities.Portals
{
    public class PortalSettings
    {
        public string HomeDirectory { get; } = "/Portals/0/";
        public string AdministratorRoleName { get; } = "Administrators";
    }
}

namespace DotNetNuke.Entities.Users
{
    public class UserInfo
    {
        private readonly string[] roles;

        public UserInfo(string[] roles)
        {
            this.roles = roles;
        }

        public bool IsSuperUser
        {
            get { return IsInRole("SuperUsers"); }
        }

        public bool IsInRole(string role)
        {
            return roles.Contains(role);
        }
    }

    public class UserController
    {
        public static UserInfo GetCurrentUserInfo()
        {
            HttpCookie user = HttpContext.Current.Request.Cookies["user"];
            string roles = user == null ? null : WebConfigurationManager.AppSettings[user.Value];
            return new UserInfo(roles == null ? new string[0] : roles.Split(','));
        }
    }
}

namespace ASP
{
    // The site's application class, which ASP.NET makes from a DNN site's Global.asax.
    public class global_asax : HttpApplication
    {
    }
}
