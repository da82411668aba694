/*
 * Serves a stored document as an HTTP download after it resolves the caller from a token and
 * checks the View or Get right on the file's parent. The query values token, obj and language must
 * all parse as integers before anything is loaded. The file body then comes either from a database
 * record, whose download counter is raised, or from disk under a path built from the file's
 * templatepath property. Every response gets a status of 200, 404 or 403 and two cookies before it
 * is ended: one tells whether the download succeeded and one echoes the token.
 */
using System;
using System.Web;
using System.Web.Services;
using Renmenex.ContentUpdate;
using System.IO;

namespace WSDocumentManager
{
    public class GetFile : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            // Set only when bytes were actually written, and it decides between 200 and 404
            // further down.
            bool foundFile = false;
            // Starts true and is cleared only after the rights check passes, so a missing token,
            // an unparsable value or a denied right all end as 403 rather than 404.
            bool notAuthorized = true;

            // Get Token or temporary token (ticket)
            string token = context.Request.QueryString["token"];
            string obj = context.Request.QueryString["obj"];
            string language = context.Request.QueryString["language"];
            DevLog.Write("WSDocumentManager", "GetFile.cs", "ProcessRequest", String.Format("objValue={0}, languageValue={1}", obj, language));
            if (!String.IsNullOrEmpty(token) && !String.IsNullOrEmpty(obj))
            {
                string userId = SiteUserToken.GetUserID(token);
                int userIdResult = -1;
                int objId = -1;
                int languageId = -1;
                // All three values must parse, so a request without language fails here even when
                // token and obj are valid.
                if (Int32.TryParse(userId, out userIdResult) && Int32.TryParse(obj, out objId) && Int32.TryParse(language, out languageId))
                {
                    Renmenex.ContentUpdate.File file = new Renmenex.ContentUpdate.File();
                    file.Load(objId);
                    file.LanguageCode = languageId;
                    DevLog.Write("WSDocumentManager", "GetFile.cs", "ProcessRequest", String.Format("objID={0}, userId={1}", objId, userIdResult));
                    // Either View or Get is enough, and both are checked against the parent id
                    // rather than against the file itself.
                    if (Helpers.Security.IsAllowedToDoAction(userIdResult, Renmenex.ContentUpdate.CUBusinessLogic.Action.ActionEnum.View, file.ParentId) || Helpers.Security.IsAllowedToDoAction(userIdResult, Renmenex.ContentUpdate.CUBusinessLogic.Action.ActionEnum.Get, file.ParentId))
                    {
                        DevLog.Write("WSDocumentManager", "GetFile.cs", "ProcessRequest", "Allows download");
                        notAuthorized = false;

                        // Authorization comes first, so a file whose Id is not positive after Load
                        // still clears notAuthorized but skips both branches, which yields 404.
                        if (file.Id > 0)
                        {
                            
                            if (file.FileStore == FileStoreStatus.dbfile)
                            {
                                // File is stored in the database
                                Obj master = file.ParentObjects[file.ParentObjects.Count];
                                // ContactId is set to the caller before CategoryMatch is read;
                                // when the match fails nothing is written and the response becomes
                                // 404.
                                master.ContactId = userIdResult;
                                if (master.CategoryMatch)
                                {
                                    DBFile dbFile = new DBFile();
                                    dbFile.Path = file.Properties["templatepath"].Value;
                                    dbFile.Filename = file.FileName;
                                    // The lookup key is the templatepath property plus the file
                                    // name, and an ID that is not positive afterwards is treated
                                    // as not found.
                                    dbFile.Search();
                                    if (dbFile.ID > 0)
                                    {
                                        // The counter is raised and saved before any bytes go out.
                                        dbFile.Counter = dbFile.Counter + 1;
                                        dbFile.Update();
                                        context.Response.AppendHeader("Content-disposition", "attachment;filename=" + dbFile.Filename);
                                        context.Response.AppendHeader("Content-Length", dbFile.Size.ToString());
                                        context.Response.AppendHeader("Content-Type", dbFile.ContentType);
                                        context.Response.BinaryWrite(dbFile.File);

                                        foundFile = true;
                                    }
                                }
                            }
                            else
                            {
                                // File is stored on the filesystem
                                string filepath = HttpContext.Current.Server.MapPath(file.Properties["templatepath"].Value) + file.FileName;
                                // The mapped directory and the file name are joined by plain
                                // concatenation, not Path.Combine.
                                FileInfo fileInfo = new System.IO.FileInfo(filepath);
                                if (fileInfo.Exists == true)
                                {
                                    long FileSize = fileInfo.Length;
                                    // Drops any body already buffered so that only the file bytes
                                    // follow the headers.
                                    context.Response.ClearContent();
                                    // The content type comes from the file extension through
                                    // MimeType and falls back to application/octet-stream.
                                    context.Response.ContentType = MimeType(Path.GetExtension(filepath));
                                    context.Response.AddHeader("Content-Disposition",
                                        string.Format("attachment; filename = {0}",
                                        Path.GetFileName(filepath)));
                                    // "F0" formats the long length with no decimals, so 1234
                                    // becomes "1234".
                                    context.Response.AddHeader("Content-Length", FileSize.ToString("F0"));
                                    // TransmitFile writes the file to the response without loading
                                    // it into a byte array first.
                                    context.Response.TransmitFile(filepath);

                                    foundFile = true;
                                }
                            }
                        }
                    }
                }
            }
            HttpCookie cookie = new HttpCookie("fileDownloadSuccess");
            cookie.Domain = ".fileportal.example";
                
            // Both outcomes send the same cookie name; only its value differs, "true" or "false".
            if(foundFile) {
                context.Response.StatusCode = 200;
                cookie.Value = "true";
                context.Response.AppendCookie(cookie);
            } else {
                context.Response.StatusCode = 404;
                cookie.Value = "false";
                context.Response.AppendCookie(cookie);
            }

            // Runs after the 200/404 choice so that 403 overrides it whenever the rights check
            // never passed.
            if (notAuthorized)
            {
                context.Response.StatusCode = 403;
            }

            // The raw token from the query string is echoed back; it is null when the request
            // carried none.
            HttpCookie successCookie = new HttpCookie("fileDownloadToken", context.Request.QueryString["token"]);
            successCookie.Domain = ".fileportal.example";
            
            
            context.Response.AppendCookie(successCookie);

            // Ends the response immediately; nothing after this call runs for the request.
            context.Response.End();
        }

        /// <summary>
        /// Find Mime Type according to the registry and the file extension.
        /// </summary>
        /// <param name="Extension">The extension of the file.</param>
        /// <returns></returns>
        private static string MimeType(string Extension)
        {
            // Returned unchanged for an empty extension or when the registry has no usable entry.
            string mime = "application/octet-stream";
            if (string.IsNullOrEmpty(Extension))
                return mime;
            string ext = Extension.ToLower();
            // Path.GetExtension includes the dot, so ".PDF" becomes ".pdf" and is looked up under
            // that key in HKEY_CLASSES_ROOT, which is read through its "Content Type" value.
            using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ext))
                if (rk != null && rk.GetValue("Content Type") != null)
                    mime = rk.GetValue("Content Type").ToString();
            return mime;
        }


        /// <summary>
        /// False, so ASP.NET creates a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
