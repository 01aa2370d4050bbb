/*
 * Serves a file from the portal as a download, only to administrators or superusers. Page_Load
 * reads the "file" and "type" query values, maps them to a physical path under one of several
 * folders, and confirms the file exists. It also requires the resolved path to contain one of four
 * folder segments, then hands off to PageResponse. PageResponse clears the response, and
 * ResponseFile writes the bytes with attachment headers. Any failure before the file is sent ends
 * in an empty plain-text response.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.IO;


namespace EvriRen.Modules.LanraVexNews
{
    public class FileDownload : DotNetNuke.Framework.CDefault, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Typed views of the context's profile and application instance, obtained by casting the
        /// untyped values on Context.
        /// </summary>
        protected new System.Web.Profile.DefaultProfile Profile
        {
            get { return (System.Web.Profile.DefaultProfile)this.Context.Profile; }
        }
        protected new ASP.global_asax ApplicationInstance
        {
            get
            {
                return (ASP.global_asax)this.Context.ApplicationInstance;
            }
        }

		public void Page_Load (object sender, EventArgs e)
		{
			// Plain text is the default, so every early return yields an empty text response.
			// ResponseFile replaces this content type when a file is actually sent.
			Response.ContentType = "text/plain";
			try
			{
				if (Request["file"] != null)
				{
					// Verify They Are Admin
					if (PortalSettings == null) return;
					DotNetNuke.Entities.Users.UserInfo objUserInfo = DotNetNuke.Entities.Users.UserController.GetCurrentUserInfo();
					if (objUserInfo == null) return;
					// Returns unless the user is in the portal's administrator role or is a
					// superuser.
					if (!objUserInfo.IsInRole(PortalSettings.AdministratorRoleName) & objUserInfo.IsSuperUser == false) return;
					string strFileName = Request["file"].Trim();
					// A name without a dot, such as "readme", ends the request with nothing sent.
					if (strFileName.Contains(".") == false) return;
					// Get The File Map Path
					string strFilePath = string.Empty;
					// Path
					if (Request["type"] == null)
					{
						strFilePath = Server.MapPath(PortalSettings.HomeDirectory + "LanraVexNewsExport/CustomFields/" + strFileName);
					}
					else if (Request["type"].ToLower() == "preset")
					{
						strFilePath = Server.MapPath("/DesktopModules/LanraVexnews/Presets/CustomFields/" + strFileName);
					}
					else if (Request["type"].ToLower() == "export")
					{
						strFilePath = Server.MapPath(PortalSettings.HomeDirectory + "LanraVexNewsExport/NewsExport/" + strFileName);
					}
					else if (Request["type"].ToLower() == "template")
					{
						if (Request["path"] != null)
						{
							// The caller-supplied path is prefixed directly to the name. Without
							// "path", strFilePath stays empty, File.Exists returns false, and
							// nothing is sent.
							strFilePath = Server.MapPath(Request["path"] + strFileName);
						}
					}
					else
					{
						// An unrecognised type value falls back to the same CustomFields folder as
						// a missing type.
						strFilePath = Server.MapPath(PortalSettings.HomeDirectory + "LanraVexNewsExport/CustomFields/" + strFileName);
					}
					// Check That It Exists
					if (File.Exists(strFilePath))
					{
						FileInfo theFile = new FileInfo(strFilePath);
						// The full path is lower-cased and forward slashes are turned into
						// backslashes before matching. For example,
						// "C:/Site/Portals/0/LanraVexNewsExport/NewsExport/a.xml" matches the
						// second segment.
						if (theFile.FullName.ToLowerInvariant().Replace('/', '\\').Contains("\\lanravexnewsexport\\customfields\\") 
							|| theFile.FullName.ToLowerInvariant().Replace('/', '\\').Contains("\\lanravexnewsexport\\newsexport\\") 
							|| theFile.FullName.ToLowerInvariant().Replace('/', '\\').Contains("\\desktopmodules\\lanravexnews\\templates\\")
							|| theFile.FullName.ToLowerInvariant().Replace('/', '\\').Contains("\\desktopmodules\\lanravexnews\\presets\\customfields\\"))
						{
							PageResponse(strFileName, strFilePath);
						}
					}
				}
			}
			catch
			{
				// Exception
			}
		}

        private void PageResponse(string fileName, string filePath)
        {
            this.Page.Response.Clear();
            bool success = ResponseFile(this.Page.Request, this.Page.Response, fileName, filePath, 1024000);
            if (!success)
            {
                Response.Write("Downloading Error!");
            }
            // Ending the response stops the page from appending any markup after the file bytes.
            this.Page.Response.End();
        }

        /// <summary>
        /// Returns false if opening, reading or writing throws. The outer catch covers failures to
        /// open the stream, before the inner finally exists.
        /// </summary>
        private static bool ResponseFile(HttpRequest _Request, HttpResponse _Response, string _fileName, string _fullPath, long _speed)
        {
            try
            {
                // FileShare.ReadWrite lets the file open even while another handle has it open for
                // writing.
                FileStream myFile = new FileStream(_fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader br = new BinaryReader(myFile);
                try
                {
                    _Response.AddHeader("Accept-Ranges", "bytes");

                    // With buffering off, output goes to the client as it is written.
                    // Content-Length comes from the stream length.
                    _Response.Buffer = false;
                    _Response.AddHeader("Content-Length", myFile.Length.ToString());
                    _Response.AddHeader("Connection", "Keep-Alive");
                    _Response.ContentType = "application/octet-stream";
                    // The name is URL-encoded as UTF-8, so "my file.xml" is sent as "my+file.xml".
                    _Response.AddHeader("Content-Disposition", "attachment;filename=" + HttpUtility.UrlEncode(_fileName, System.Text.Encoding.UTF8));
                    _Response.Charset = System.Text.Encoding.UTF8.WebName;
                    _Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");

                    long fileLength = myFile.Length;
                    // The whole file is read into one buffer and sent with a single BinaryWrite
                    // call.
                    byte[] fileBuffer = new byte[(int)fileLength];
                    myFile.Read(fileBuffer, 0, (int)fileLength);
                    myFile.Close();
                    _Response.BinaryWrite(fileBuffer);
                    return true;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    br.Close();
                    myFile.Close();
                }
            }
            catch
            {
                return false;
            }
        }

    }
}
