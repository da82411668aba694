/*
 * Serves Web API actions for document lists: listing documents, reporting allowed actions,
 * redirecting downloads, check-out, deletion, metadata edits, file replacement, and single or
 * multiple uploads. The mutating actions check the token with Security.IsAllowedToDoAction for
 * their specific action. They then store the token's user id in the thread's "ContactId" named
 * data slot and clear it in a finally block. Uploads read the multipart body, write the file
 * through FileUpload.NewUpdateFile and copy posted properties onto fields matched against the
 * master container's detail definitions. Document rows come from merged table, detail and info
 * field definitions, rendered by the ConvertToJson overloads and replaceJsonString.
 */
namespace WSDocumentManager.Services
{
    using Renmenex.ContentUpdate;
    using Renmenex.ContentUpdate.CUBusinessLogic;
    using Renmenex.ContentUpdate.UI.EditorControls;
    using Renmenex.SessionState;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Http;
    using System.Web.Script.Serialization;
    using WSDocumentManager.Helpers;
    using WSDocumentManager.Services.Controllers;
    using CUAction = Renmenex.ContentUpdate.CUBusinessLogic.Action;
    using CUPostedFile = Renmenex.ContentUpdate.CUBusinessLogic.HttpPostedFile;
    using CUPostedFileProperty = Renmenex.ContentUpdate.CUBusinessLogic.HttpPostedFileProperty;

    /// <summary>
    /// define all the web methods for the drag and drop functionality.
    /// </summary>
    public class DocumentController : ApiController
    {
        /// <summary>
        /// replaces the json string.
        /// </summary>
        /// <param name="json">the json  string.</param>
        /// <returns>the correct json string.</returns>
        private static string replaceJsonString(string json)
        {
            // Turns line breaks into marker text so the returned string holds no raw line feed or
            // carriage return: line feeds become "_br_n" and carriage returns "_br_r". Line feeds
            // are replaced first, so "a\r\nb" becomes "a\r_br_nb" and then "a_br_r_br_nb".
            // Restoring the breaks means reversing these markers.
            return json.Replace("\n", "_br_n").Replace("\r", "_br_r");
        }

        /// <summary>
        /// Gets the docs to display.
        /// </summary>
        /// <param name="listID">The list ID.</param>
        /// <param name="userID">The user ID.</param>
        /// <param name="language">The language.</param>
        /// <returns>documents for a list in Json format</returns>
        private static string GetDocsToDisplay(int listID, int userID, int language)
        {
            // Any failure while loading or converting the table is logged and answered with the
            // text "[0]" instead of an exception, so the caller gets a one-element array rather
            // than an error.
            try
            {
                // Each inner list is one document row of key/value pairs; the keys decide how
                // ConvertToJson formats each value.
                List<List<KeyValuePair<string, string>>> table = DocumentManager.GetTableContent(listID, userID, language);

                List<string> rows = new List<string>();

                // Rows are converted one by one and joined with commas, so an empty table yields
                // "[]".
                foreach (List<KeyValuePair<string, string>> row in table)
                {
                    rows.Add(ConvertToJson(row));
                }

                // Values other than Actions are already escaped by JavaScriptStringEncode or are
                // numbers, so raw line breaks that reach replaceJsonString can only come from keys
                // or the unencoded Actions value.
                return replaceJsonString("[" + string.Join(",", rows) + "]");
            }
            catch (Exception ex)
            {
                // The format string puts the exception message in argument {3}, after list, user
                // and language.
                DevLog.Write("DocumentController", "GetDocsToDisplay", string.Empty, string.Format("Error GetDocsToDisplay: {3} - list :{0} - userID: {1} - language: {2}", listID, userID, language, ex.Message));
                return replaceJsonString("[0]");
            }
        }

        /// <summary>
        /// Converts to json.
        /// </summary>
        /// <param name="rows">The rows.</param>
        /// <returns>in json format.</returns>
        private static string ConvertToJson(List<List<KeyValuePair<string, string>>> rows)
        {
            // Builds an array from several rows by appending each row's object text after a comma.
            // The empty check only matches before the first row, because a converted row always
            // has braces and is never empty; two rows give "[{...},{...}]" and no rows give "[]".
            string tempString = string.Empty;

            foreach (List<KeyValuePair<string, string>> row in rows)
            {
                if (string.IsNullOrEmpty(tempString))
                {
                    tempString = ConvertToJson(row);
                }
                else
                {
                    tempString = string.Format("{0},{1}", tempString, ConvertToJson(row));
                }
            }

            return string.Format("[{0}]", tempString);
        }

        /// <summary>
        /// Converts to json.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <returns>in json format.</returns>
        private static string ConvertToJson(List<KeyValuePair<string, string>> row)
        {
            // Each pair becomes "Key : value" text with the key unquoted and most values in single
            // quotes, so the output is JavaScript object-literal text rather than strict JSON.
            List<string> returnString = new List<string>();

            foreach (KeyValuePair<string, string> item in row)
            {
                // Key matching is case-insensitive under the current culture. The Actions value is
                // inserted unquoted and unencoded, so it must already be valid script literal text
                // such as an array.
                if (item.Key.Equals("Actions", StringComparison.CurrentCultureIgnoreCase))
                {
                    returnString.Add(item.Key + " : " + item.Value);
                }
                else if (item.Key.Equals("Size", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Size is parsed as a decimal under the current culture's number format and
                    // divided by 1024 before the MB label is added. For example "1536" becomes 1.5
                    // and yields Size : '1.5 MB'. Math.Round on a decimal rounds midpoints to
                    // even, so 1.25 shows as 1.2. Text that does not parse is shown as '0 MB'.
                    decimal sizeDec = decimal.Zero;
                    if (decimal.TryParse(item.Value, out sizeDec))
                    {
                        sizeDec = (sizeDec / 1024);
                        returnString.Add(item.Key + " : '" + Math.Round(sizeDec, 1) + " MB'");
                    }
                    else
                    {
                        returnString.Add(item.Key + " : '0 MB'");
                    }
                }
                else if (item.Key.Equals("Author", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Author is escaped for a JavaScript string; a null or empty author is shown
                    // as "-" instead of an empty string.
                    string encodedString = HttpUtility.JavaScriptStringEncode(item.Value);
                    returnString.Add(item.Key + " : '" + (string.IsNullOrEmpty(encodedString) ? "-" : encodedString) + "'");
                }
                else
                {
                    // Every other key gets its value escaped with JavaScriptStringEncode, which
                    // also escapes quotes and line breaks, and wrapped in single quotes.
                    returnString.Add(item.Key + " : '" + HttpUtility.JavaScriptStringEncode(item.Value) + "'");
                }
            }

            return "{" + string.Join(",", returnString) + "}";
        }

        /// <summary>
        /// Gets Documents in a specific list folder for a specific language in a json format.
        /// </summary>
        /// <param name="token">The hash.</param>
        /// <param name="id">The identifier.</param>
        /// <param name="language">The language.</param>
        /// <returns>the documents that exist in a list in a json format</returns>
        public string GetDocumentsInList(string token, int id, int language)
        {
            try
            {
                // The token is mapped to a user id string. When that is not an integer, both log
                // lines are written, userID stays 0 and the list is still read for user 0.
                string strUserId = SiteUserToken.GetUserID(token);
                int userID = 0;
                if (!int.TryParse(strUserId, out userID))
                {
                    // The token itself is never written; the log shows only "Null" or "***".
                    DevLog.Write("DocumentController", "GetDocumentsInList", string.Empty, string.Format("Start GetDocumentsInList: - token :{0} - id: {1} - language: {2}", token == null ? "Null" : "***", id, language));
                    DevLog.Write("DocumentController", "GetDocumentsInList", string.Empty, string.Format("userID: {0}, strUserId:{1}", userID, strUserId ?? "null"));
                }
                
                return GetDocsToDisplay(id, userID, language);
            }
            catch (Exception ex)
            {
                // Unlike GetDocsToDisplay, which returns "[0]" on its own failures, a failure that
                // reaches this catch returns an empty string.
                DevLog.Write("DocumentController", "GetDocumentsInList", string.Empty, string.Format("Error GetDocumentsInList:{0}", ex.Message));
                return string.Empty;
            }
        }

        /// <summary>
        /// Finds the child file.
        /// </summary>
        /// <param name="newContainer">The new container.</param>
        /// <returns>an instance of file class for the specific container instance.</returns>
        public static File FindChildFile(Obj newContainer)
        {
            // Returns the first child whose class id is 9, loaded as a File by that child's id.
            // Later matches are ignored, and null is returned when no child relation matches.
            File newFile = null;

            foreach (Relation relation in newContainer.ChildRelations)
            {
                if (relation.ChildObj.ClassId == 9)
                {
                    newFile = new File();
                    newFile.Load(relation.ChildObj.Id);
                    break;
                }
            }

            return newFile;
        }

        /// <summary>
        /// Gets the File for a specific container Id and a specific language.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="id">The container identifier.</param>
        /// <param name="language">The language.</param>
        /// <returns>a response message containing the file.</returns>
        private HttpResponseMessage GetFile(string token, int id, int language)
        {
            // No Content (204) is the answer when the container has no class-9 child file; only a
            // found file turns it into a redirect.
            HttpResponseMessage httpResponseMessage = new HttpResponseMessage(HttpStatusCode.NoContent);

            // An empty or null user id for the token throws a 403 HttpResponseException with the
            // reason phrase "Token Not Found", ending the request before the container is loaded.
            // The message body echoes the token as passed.
            if (string.IsNullOrEmpty(SiteUserToken.GetUserID(token)))
            {
                var clientTokenInvalidMessage = new HttpResponseMessage(HttpStatusCode.Forbidden)
                {
                    Content = new StringContent(string.Format("the passed token '{0}' is not valid.", token)),
                    ReasonPhrase = "Token Not Found"
                };

                throw new HttpResponseException(clientTokenInvalidMessage);
            }            

            // The container for id is created with the requested language before its child
            // relations are searched.
            var newContainer = new Container(id)
            {
                LanguageCode = language
            };

            File file = FindChildFile(newContainer);            

            if (file != null)
            {
                string redirectUrl = string.Empty;

                // Both download handler URLs come from app settings. The chosen one becomes the
                // Location header through new Uri, so it must be an absolute URI. Both must be set
                // whenever a referrer is present, because ToLower is called on them.
                string PublishedFileDownloadHandler = ConfigurationManager.AppSettings[Renmenex.ContentUpdate.CUBusinessLogic.Constants.AppSettingKeys.DocumentManagement.PUBLISHED_FILE_DOWNLOAD_HANDLER];
                string FileDownloadHandler = ConfigurationManager.AppSettings[Renmenex.ContentUpdate.CUBusinessLogic.Constants.AppSettingKeys.DocumentManagement.FILE_DOWNLOAD_HANDLER];

                var context = HttpContext.Current;
                // The referrer is taken from HttpContext.Current, so this method must run on the
                // request's own thread.
                var httpRequest = context.Request;

                // The referrer's authority (host and port) decides which handler serves the file.
                // The match is a case-insensitive substring test of that authority inside each
                // handler URL, and the published handler is tested first. A referrer authority
                // "host:8080" selects the file handler only when it appears in that handler's URL
                // but not in the published one.
                if (httpRequest.UrlReferrer != null)
                {
                    DevLog.Write("WSDocumentManager", "DocumentController.cs", "GetFile", string.Format("PUBLISHED_FILE_DOWNLOAD_HANDLER = {0}", PublishedFileDownloadHandler));
                    DevLog.Write("WSDocumentManager", "DocumentController.cs", "GetFile", string.Format("FILE_DOWNLOAD_HANDLER = {0}", FileDownloadHandler));

                    DevLog.Write("WSDocumentManager", "DocumentController.cs", "GetFile", string.Format("UrlReferrer Authority = {0}", httpRequest.UrlReferrer.Authority));

                    if (PublishedFileDownloadHandler.ToLower().Contains(httpRequest.UrlReferrer.Authority.ToLower()))
                    {
                        // The published handler gets the file's parent id and the language, but no
                        // token.
                        redirectUrl = string.Format("{0}?obj={1}&language={2}", PublishedFileDownloadHandler, file.ParentId, language);
                    }
                    else if (FileDownloadHandler.ToLower().Contains(httpRequest.UrlReferrer.Authority.ToLower()))
                    {
                        // The file handler gets the file's own id together with the token and
                        // language.
                        redirectUrl = string.Format("{0}?obj={1}&token={2}&language={3}", FileDownloadHandler, file.Id, token, language);
                    }                  
                    else
                    {
                        // An unmatched referrer falls back to the published handler, the same as
                        // when there is no referrer at all.
                        redirectUrl = string.Format("{0}?obj={1}&language={2}", PublishedFileDownloadHandler, file.ParentId, language);
                    }
                }
                else
                {
                    redirectUrl = string.Format("{0}?obj={1}&language={2}", PublishedFileDownloadHandler, file.ParentId, language);
                }

                // Before logging, every occurrence of the token in the URL is replaced by "***".
                // An empty token skips the replacement because String.Replace rejects an empty
                // search string.
                DevLog.Write("WSDocumentManager", "DocumentController.cs", "GetFile", string.Format("RedirectUrl = {0}", string.IsNullOrEmpty(token) ? redirectUrl : redirectUrl.Replace(token, "***")));

                // The response is 302 Found with the built URL in Location, so the client fetches
                // the file from the handler rather than from this controller.
                httpResponseMessage = Request.CreateResponse(HttpStatusCode.Found);
                httpResponseMessage.Headers.Location = new System.Uri(redirectUrl);
            }

            return httpResponseMessage;
        }

        /// <summary>
        /// Finds the parent page object.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns>the page object that is parent of the given object.</returns>
        public static Obj FindParentPage(Obj obj)
        {
            // The search starts at the object's parent, never the object itself. It climbs until a
            // class id of 3 is found, or a class id of 0 stops it with null. Each ancestor must
            // have a parent until one of these ids is reached, since Parent is read without a null
            // check.
            Obj parent = obj.Parent;
            while (parent.ClassId != 0)
            {
                if (parent.ClassId == 3)
                {
                    return parent;
                }
                else
                {
                    parent = parent.Parent;
                }
            }

            return null;
        }

        /// <summary>
        /// Determines whether this instance is allowed to do action.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="id">The identifier.</param>
        /// <param name="language">The action.</param>
        /// <returns>
        ///   <c>true</c> if this instance is allowed to do action; otherwise, <c>false</c>.
        /// </returns>
        [HttpGet]
        public bool IsAllowedToDoAction(string token, int id, CUAction.ActionEnum language)
        {
            // The parameter named language carries the action enum value and is passed to Security
            // as the action for object id.
            return Security.IsAllowedToDoAction(token, language, id);
        }

        /// <summary>
        /// Gets the actions list.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="id">The identifier.</param>
        /// <param name="language">The language.</param>
        /// <returns>a list of possible actions on a specific container.</returns>
        [HttpGet]
        public List<int> GetActionsList(string token, int id, int language)
        {
            // Sleeps for the same random delay twice, once before and once after resolving the
            // user. Next(10, 200) yields 10 to 199, so each call waits between 20 and 398 ms in
            // total. A new Random is created per call.
            int sleeptime = 0;
            try
            {
                Random random = new Random();
                sleeptime = random.Next(10, 200);

                Thread.Sleep(sleeptime);
                // A token that gives no integer user id is logged, and the actions are then looked
                // up for user 0.
                string strUserId = SiteUserToken.GetUserID(token);
                int userID = 0;
                if (!int.TryParse(strUserId, out userID))
                {
                    DevLog.Write("DocumentController", "GetActionsList", string.Empty, string.Format("userID: {0}, strUserId:{1}, token:{2}, sleep: {3}", userID, strUserId ?? "null", token == null ? "null" : "***", sleeptime));
                }

                Thread.Sleep(sleeptime);

                return Security.GetActionsListObject(userID, id);
            }
            catch (Exception ex)
            {
                DevLog.Write("DocumentController", "GetActionsList", string.Empty, string.Format("token: {0}, id {1}, error: {2}, sleep: {3}", token == null ? "Null" : "***", id, ex.Message, sleeptime));
                // Any failure yields an empty list instead of an error response; the log keeps the
                // delay and masks the token.
                return new List<int> { };
            }
        }

        /// <summary>
        /// Check out the document (for edition) and download the file.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="id">The identifier.</param>
        /// <param name="language">The language.</param>
        /// <returns>
        /// a response message containing the file.
        /// </returns>
        [HttpGet]
        public HttpResponseMessage DownloadDocumentForEditing(string token, int id, int language)
        {
            // Modify permission is checked first. After that, int.Parse on the user id throws
            // outside the try block if the token yields no integer.
            if (!Security.IsAllowedToDoAction(token, CUAction.ActionEnum.Modify, id))
            {
                return Request.CreateResponse(HttpStatusCode.Forbidden);
            }

            bool checkoutFailed = false;
            int userID = int.Parse(SiteUserToken.GetUserID(token));
            // The user id goes into the thread's "ContactId" named data slot for the calls below,
            // and the finally block clears it so the thread does not keep it after this request.
            Thread.SetData(Thread.GetNamedDataSlot("ContactId"), userID); // thread safe
            try
            {
                var newContainer = new Container(id)
                {
                    LanguageCode = language
                };
                // The child file is looked up in the container built for the requested language,
                // and check-out works on that file.
                File newFile = FindChildFile(newContainer);

                // The file is checked out only when it is not already checked out, so repeating
                // the call does not check it out again. Any error here is logged and turns the
                // response into 500 without a download.
                if (!CheckoutController.IsCheckedout(newFile))
                {
                    CheckoutController.Checkout(token, newFile);
                }
            }
            catch (Exception ex)
            {
                DevLog.Write("WSDocumentManager", "DocumentController.cs", "DownloadDocumentForEditing", ex.Message);
                checkoutFailed = true;
            }
            finally
            {
                Thread.SetData(Thread.GetNamedDataSlot("ContactId"), null);
            }

            if (checkoutFailed)
            {
                return Request.CreateResponse(HttpStatusCode.InternalServerError);
            }
            else
            {
                // GetFile runs after the slot is cleared and validates the token again, returning
                // a redirect or 204.
                return GetFile(token, id, language);
            }
        }

        /// <summary>
        /// Downloads the document for view.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="id">The identifier.</param>
        /// <param name="language">The language.</param>
        /// <returns>a response message containing the file.</returns>
        [HttpGet]
        public HttpResponseMessage DownloadDocumentForViewing(string token, int id, int language)
        {
            // Read permission is enough for viewing, and no check-out is done.
            if (!Security.IsAllowedToDoAction(token, CUAction.ActionEnum.Read, id))
            {
                return Request.CreateResponse(HttpStatusCode.Forbidden);
            }

            return GetFile(token, id, language);
        }

        /// <summary>
        /// Deletes the document.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="id">The identifier.</param>
        /// <param name="language">The language.</param>
        /// <returns>a response message indicating if the delete happened successfully on the server or not.</returns>
        [HttpPost]
        public HttpResponseMessage DeleteDocument(string token, int id, int language)
        {
            // Delete permission is required before the user id is parsed or the container is
            // touched.
            if (!Security.IsAllowedToDoAction(token, CUAction.ActionEnum.Delete, id))
            {
                return Request.CreateResponse(HttpStatusCode.Forbidden);
            }

            HttpResponseMessage httpResponseMessage = Request.CreateResponse(HttpStatusCode.OK);

            // int.Parse throws when the token gives no integer user. This runs before the try
            // block, so ContactId has not been set yet.
            int userID = int.Parse(SiteUserToken.GetUserID(token));
            Thread.SetData(Thread.GetNamedDataSlot("ContactId"), userID); // thread safe
            try
            {
                var container = new Container(id);
                container.LanguageCode = language;

                // All statuses under the container are set to modified first. The favorites and
                // remarks updates read the container's "file" entry and "AnbieterId" property, so
                // they run before Delete removes the container.
                Renmenex.ContentUpdate.Utility.ChangeAllStatusToModified(container);

                // Both updates pass the parent id, the id of the file named "file" and the
                // "AnbieterId" property value, with true as the last argument.
                EventFavoritesRemarks.UpdateEventObject_Favorites(container.ParentId, container.Files["file"].Id, container.Properties["AnbieterId"].Value, true);
                EventFavoritesRemarks.UpdateEventObject_Remarks(container.ParentId, container.Files["file"].Id, container.Properties["AnbieterId"].Value, true);

                var containerEditor = new ContainerEditor();

                // ContainerEditor.Delete runs last, after the status change and the related-entry
                // updates.
                containerEditor.Delete(container);
            }
            catch (HttpResponseException exForbidden)
            {
                // An HttpResponseException is logged and rethrown, so its own status reaches the
                // client.
                DevLog.Write("WSDocumentManager", "DocumentController.cs", "web service call", exForbidden.Message);

                throw exForbidden;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and rethrown to the Web API pipeline.
                DevLog.Write("WSDocumentManager", "DocumentController.cs", "web service call", ex.Message);
                httpResponseMessage = Request.CreateResponse(HttpStatusCode.InternalServerError);

                throw;
            }
            finally
            {
                Thread.SetData(Thread.GetNamedDataSlot("ContactId"), null);
            }

            return httpResponseMessage;
        }

        /// <summary>
        /// Saves the field value.
        /// </summary>
        /// <param name="ContainerId">The container identifier.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="value">The value.</param>
        /// <param name="language">The language.</param>
        private void SaveFieldValue(int ContainerId, string fieldName, string value, int language)
        {
            // Finds the field id by name with a recursive search under the container, loads that
            // Field, then sets its language before assigning the value.
            int fieldId = ObjAdmin.findObjRecursion(ContainerId, fieldName);

            Field newField = new Field();
            newField.Load(fieldId);

            newField.LanguageCode = language;
            newField.Value = value;
        }

        /// <summary>
        /// Edits the document information.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="id">The identifier.</param>
        /// <param name="language">The language.</param>
        /// <returns>a response message indicating if the edit happened successfully on the server or not.</returns>
        [HttpPost]
        public HttpResponseMessage EditDocumentInformation(string token, int id, int language)
        {
            // Stays 200 OK when the first form value is empty; nothing is checked or changed in
            // that case.
            HttpResponseMessage httpResponseMessage = Request.CreateResponse(HttpStatusCode.OK);

            try
            {
                // The edit data is the first form field, HTML-decoded and then read as JSON.
                // JavaScriptSerializer turns a JSON object into a string-keyed dictionary that the
                // dynamic lookups below index into. A request with no form fields throws here and
                // ends as a rethrown failure.
                string serializedInfo = HttpUtility.HtmlDecode(HttpContext.Current.Request.Form[0]);

                if (!string.IsNullOrEmpty(serializedInfo))
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    object editInfoObj = serializer.DeserializeObject(serializedInfo);

                    // Permission is checked only after parsing, so a malformed body fails before
                    // the EditInformation check.
                    if (!Security.IsAllowedToDoAction(token, CUAction.ActionEnum.EditInformation, id))
                    {
                        return Request.CreateResponse(HttpStatusCode.Forbidden);
                    }

                    int userID = int.Parse(SiteUserToken.GetUserID(token));
                    Thread.SetData(Thread.GetNamedDataSlot("ContactId"), userID); // thread safe

                    // The container is edited in the requested language, with the user id already
                    // in ContactId for the field writes.
                    Container container = new Container(id);
                    container.LanguageCode = language;

                    // The JSON must include MasterEntryID. Its text is parsed as the id of the
                    // master container, whose detail field definitions decide which keys are read.
                    // A missing key throws KeyNotFoundException from the dictionary.
                    Container master = new Container();
                    master.Load(int.Parse(((dynamic)editInfoObj)["MasterEntryID"].ToString()));

                    List<DocumentManager_FieldToDisplay> fields = DocumentManager_FieldToDisplay.GetDetailFieldsByContainer(master, language);

                    // Every named detail definition reads its value from the JSON by field name,
                    // so each one must be present. The values pass through dynamic binding into
                    // SaveFieldValue's string parameter, so they must be JSON strings.
                    foreach (DocumentManager_FieldToDisplay field in fields)
                    {
                        if (!string.IsNullOrEmpty(field.FieldName))
                        {
                            if (field.FieldType == DocumentManager_FieldToDisplay.FieldDataOrigin.Field)
                            {
                                SaveFieldValue(container.Id, field.FieldName, ((dynamic)editInfoObj)[field.FieldName], language);
                            }
                            else if (field.FieldType == DocumentManager_FieldToDisplay.FieldDataOrigin.File)
                            {
                                // File-origin values are written to the named property of the
                                // container's file at index 1.
                                container.Files[1].Properties[field.FieldName].Value = ((dynamic)editInfoObj)[field.FieldName];
                            }
                        }
                    }
                }
            }
            catch (HttpResponseException hRe)
            {
                throw hRe;
            }
            catch (Exception)
            {
                httpResponseMessage = Request.CreateResponse(HttpStatusCode.InternalServerError);
                throw;
            }
            finally
            {
                // Clears ContactId on every exit, including the empty-body and forbidden returns
                // where it was never set.
                Thread.SetData(Thread.GetNamedDataSlot("ContactId"), null);
            }

            return httpResponseMessage;
        }

        /// <summary>
        /// Finds the document identifier.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="id">The identifier.</param>
        /// <returns>the document</returns>
        [HttpGet]
        public int FindExistingDocumentId(string token, int id)
        {
            // -1 is returned when no file of that name exists in the container.
            int existingDocumentId = -1;

            if (!Security.IsAllowedToDoAction(token, CUAction.ActionEnum.View, id))
            {
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.Forbidden));
            }

            try
            {
                // The filename query value is cleaned with GetValidFilename, with "file" as the
                // second argument, before the lookup. An ObjectSet with only its Id set represents
                // the container in the lookup.
                string strFileName = UtilCommon.GetValidFilename(HttpContext.Current.Request.QueryString["filename"], "file", false);
                FileUpload oFile = new FileUpload();
                ObjectSet container = new ObjectSet();
                container.Id = id;
                File existingFile = oFile.FindExistingFile(container, strFileName);

                if (existingFile != null)
                {
                    // The matching file's parent id is the value returned.
                    existingDocumentId = existingFile.ParentId;
                }
            }
            catch (Exception)
            {
                // Any lookup failure becomes a plain 500 without logging.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError));
            }

            return existingDocumentId;
        }

        /// <summary>
        /// This method is used to modify the file associated with a file container.
        /// It not only replaces the old file but also saves all its properties (incl. FormData).
        /// The goal of this method is to overwrite an existing file.
        /// </summary>
        /// <returns>
        /// the new document details.
        /// </returns>
        [HttpPost]
        public string ReplaceWithNewDocument()
        {
            // These start with defaults because the code after the try block reads them, including
            // on paths that skip the upload.
            Container container = null;
            var cLanguage = 0;
            var cUID = 0;
            var master = new Container();
            var oObjSet = new ObjectSet();
            // item keeps the detail definitions so the same list can be merged into the result
            // after the try block.
            List<DocumentManager_FieldToDisplay> item = new List<DocumentManager_FieldToDisplay>();
            try
            {
                // All upload work depends on the documentID query value. Without it, nothing is
                // uploaded and container stays null for the result-building code below.
                if (HttpContext.Current.Request.QueryString["documentID"] != null)
                {
                    int cID = int.Parse(HttpContext.Current.Request.QueryString["documentID"]);

                    string strToken = HttpContext.Current.Request.QueryString["token"];
                    cUID = int.Parse(SiteUserToken.GetUserID(strToken));
                    // Language defaults to the site default and is replaced only when the language
                    // query value parses as an integer; language=abc keeps the default.
                    cLanguage = UtilCommon.GetDefaultLanguage();
                    if (int.TryParse(HttpContext.Current.Request.QueryString["language"], out int queryLanguage)) cLanguage = queryLanguage;

                    // The user id is parsed before the Replace permission check, so a token with
                    // no integer user ends as a 500 rather than a 403.
                    if (!Security.IsAllowedToDoAction(strToken, CUAction.ActionEnum.Replace, cID))
                    {
                        throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.Forbidden));
                    }

                    // ContactId is set only after the permission check, for the upload and the
                    // field writes below.
                    Thread.SetData(Thread.GetNamedDataSlot("ContactId"), cUID); // thread safe
                    container = new Container(cID);
                    container.LanguageCode = cLanguage;

                    // The master container comes from the list that holds this document, loaded by
                    // the container's parent id. Its detail definitions decide which posted
                    // properties are stored.
                    oObjSet.Load(container.ParentId);
                    master = oObjSet.GetMaster();

                    item = DocumentManager_FieldToDisplay.GetDetailFieldsByContainer(master, cLanguage);

                    /// allows to handle large files
                    IEnumerable<HttpContent> parts = null;
                    // The multipart body is read on a separate long-running task on the default
                    // scheduler, and Wait blocks this request thread until parts is set. Blocking
                    // on .Result there, away from the request's synchronization context, lets the
                    // read finish. A read failure surfaces as an AggregateException and ends as a
                    // 500.
                    Task.Factory.StartNew(() => parts = Request.Content.ReadAsMultipartAsync().Result.Contents, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Wait();

                    // The parts are turned into one posted file that carries its form properties.
                    CUPostedFile singleFilePosted = Converter.ConvertToFile(parts);

                    FileUpload oFile = new FileUpload();
                    // The posted content is written over the container's current child file for
                    // the chosen language and user.
                    oFile.NewUpdateFile(true, cLanguage, FindChildFile(container), singleFilePosted, cUID);

                    foreach (var property in singleFilePosted.Properties)
                    {
                        if (!string.IsNullOrEmpty(property.Name))
                        {
                            // A property whose name contains "chkCheckIn" is a check-in flag. Its
                            // first byte is read as a boolean, with nonzero meaning true. When it
                            // is set, the container's file is loaded again and checked in.
                            if (property.Name.Contains("chkCheckIn"))
                            {
                                bool isChecked = BitConverter.ToBoolean(property.Value, 0);
                                if (isChecked)
                                {
                                    File file = FindChildFile(container);

                                    // CheckoutController.Checkin receives the token exactly as
                                    // taken from the query string.
                                    CheckoutController.Checkin(strToken, file);
                                }
                            }
                            else
                            {
                                // Other properties are matched by exact name against the detail
                                // definitions, and unmatched names are ignored. Values are decoded
                                // from UTF-8 bytes.
                                var detailField = item.Find((x) => x.FieldName == property.Name);
                                if (detailField != null)
                                {
                                    if (detailField.FieldType == DocumentManager_FieldToDisplay.FieldDataOrigin.Field)
                                    {
                                        SaveFieldValue(container.Id, property.Name, Encoding.UTF8.GetString(property.Value), cLanguage);
                                    }
                                    else if (detailField.FieldType == DocumentManager_FieldToDisplay.FieldDataOrigin.File)
                                    {
                                        container.Files[1].Properties[detailField.FieldName].Value = Encoding.UTF8.GetString(property.Value);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (HttpResponseException exForbidden)
            {
                DevLog.Write("WSDocumentManager", "DocumentController.cs", "web service call", exForbidden.Message);

                throw exForbidden;
            }
            catch (Exception ex)
            {
                DevLog.Write("WSDocumentManager", "DocumentController.cs", "web service call", ex.Message);
                // Other failures, including parse errors in the query values, are logged and
                // reported as 500.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError));
            }
            finally
            {
                Thread.SetData(Thread.GetNamedDataSlot("ContactId"), null);
            }

            // This runs after the slot is cleared. The table definitions are extended first with
            // detail definitions and then with info definitions not already present by field name,
            // keeping the first one for each name. For example, table {Title, Size} plus detail
            // {Title, Author} gives {Title, Size, Author}.
            var TableFields = DocumentManager_FieldToDisplay.GetTableFieldsByContainer(master, cLanguage);

            List<DocumentManager_FieldToDisplay> infoFieldDefinitionList = DocumentManager_FieldToDisplay.GetInfoFieldByContainer(master, cLanguage);

            item.ForEach(fieldItem =>
            {
                if (TableFields.Find((tableItem) => tableItem.FieldName == fieldItem.FieldName) == null)
                {
                    TableFields.Add(fieldItem);
                }
            });

            infoFieldDefinitionList.ForEach(fieldItem =>
            {
                if (TableFields.Find((tableItem) => tableItem.FieldName == fieldItem.FieldName) == null)
                {
                    TableFields.Add(fieldItem);
                }
            });

            // The rights string is split on '#' with empty pieces dropped, so "12#34##" gives two
            // entries.
            List<string> categoriesTopicsList = CUSessionState.retrieveExtendedCategoriesTopics(cUID);
            string[] permissionCategoryIdTopicIdList = CUSessionState.retrieveExtendedCategoriesTopicsRights(cUID).Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);

            string result = string.Empty;
            // A row is produced only when the container is visible and
            // DocumentManager.IsContainerVisible accepts it for the user's categories and topics.
            // Otherwise the empty string is returned.
            if (container.Visible)
            {
                List<string> containerCategoriesTopics = container.GetCategoriesTopicsList();
                bool isContainerVisible = DocumentManager.IsContainerVisible(container, containerCategoriesTopics, categoriesTopicsList);

                if (isContainerVisible)
                {
                    // GetTableFieldsForDocument builds the row's key/value pairs from the merged
                    // definitions, user, language and split rights. ConvertToJson then renders
                    // them as one object, not an array.
                    List<KeyValuePair<string, string>> valueContainer = DocumentManager.GetTableFieldsForDocument(TableFields, container, cUID, cLanguage, permissionCategoryIdTopicIdList, containerCategoriesTopics);

                    result = ConvertToJson(valueContainer);
                }
            }

            return replaceJsonString(result);
        }

        /// <summary>
        /// Uploads new document to a list folder.
        /// </summary>
        /// <returns>the document.</returns>
        [HttpPost]
        public string UploadNewDocumentToAList()
        {
            // master is assigned inside the try block. The code after it can read master because
            // every catch path throws.
            Container master;
            Container newContainer = null;
            int sLanguage = 0;
            int userId = 0;

            string result = string.Empty;

            var cOList = new ObjectSet();

            List<DocumentManager_FieldToDisplay> item = new List<DocumentManager_FieldToDisplay>();

            try
            {
                // listId and token come from the query string. A listId that is not an integer
                // ends the request as a 500.
                int listID = int.Parse(HttpContext.Current.Request.QueryString["listId"]);

                string token = HttpContext.Current.Request.QueryString["token"];
                userId = int.Parse(SiteUserToken.GetUserID(HttpContext.Current.Request.QueryString["token"]));
                sLanguage = UtilCommon.GetDefaultLanguage();
                // Uses the same language rule as ReplaceWithNewDocument: the site default unless
                // the query value parses as an integer.
                if (int.TryParse(HttpContext.Current.Request.QueryString["language"], out int queryLanguage)) sLanguage = queryLanguage;

                cOList = new ObjectSet();
                cOList.Load(listID);
                cOList.LanguageCode = sLanguage;
                master = cOList.GetMaster();                

                // Creation rights are checked on the list's master container, not on the list
                // itself.
                if (!Security.IsAllowedToDoAction(token, CUAction.ActionEnum.CreateDocument, master.Id))
                {
                    throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.Forbidden));
                }

                // Only multipart/form-data bodies are accepted; any other body gets 415
                // Unsupported Media Type before thread data is set.
                if (!Request.Content.IsMimeMultipartContent("form-data"))
                {
                    throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
                }

                Thread.SetData(Thread.GetNamedDataSlot("ContactId"), userId); // thread safe

                /// allows to handle large files
                IEnumerable<HttpContent> parts = null;
                // The multipart body is read the same way as in ReplaceWithNewDocument, blocking
                // until parts is assigned.
                Task.Factory.StartNew(() => parts = Request.Content.ReadAsMultipartAsync().Result.Contents, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Wait();

                CUPostedFile singleFilePosted = Converter.ConvertToFile(parts);

                FileUpload oFile = new FileUpload();
                // Only the file-name part of the posted name is compared, so "dir\a.pdf" is
                // checked as "a.pdf". An existing document with that name in the list rejects the
                // upload with 403 instead of replacing it.
                int existingDocumentId = oFile.FindExistingFileId(cOList, System.IO.Path.GetFileName(singleFilePosted.FileName));

                if (existingDocumentId > 0)
                {
                    throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.Forbidden));
                }
                else
                {
                    // A new entry is added to the list, set to the chosen language, and the posted
                    // file is written into that entry's child file.
                    newContainer = cOList.AddEntry();
                    newContainer.LanguageCode = sLanguage;
                    oFile.NewUpdateFile(true, sLanguage, FindChildFile(newContainer), singleFilePosted, userId);

                    // The master's detail definitions select which posted properties are stored,
                    // as in ReplaceWithNewDocument but without the check-in flag.
                    item = DocumentManager_FieldToDisplay.GetDetailFieldsByContainer(master, sLanguage);

                    foreach (var property in singleFilePosted.Properties)
                    {
                        if (!string.IsNullOrEmpty(property.Name))
                        {
                            var detailField = item.Find((x) => x.FieldName == property.Name);
                            if (detailField != null)
                            {
                                if (detailField.FieldType == DocumentManager_FieldToDisplay.FieldDataOrigin.Field)
                                {
                                    SaveFieldValue(newContainer.Id, property.Name, Encoding.UTF8.GetString(property.Value), sLanguage);
                                }
                                else if (detailField.FieldType == DocumentManager_FieldToDisplay.FieldDataOrigin.File)
                                {
                                    newContainer.Files[1].Properties[detailField.FieldName].Value = Encoding.UTF8.GetString(property.Value);
                                }
                            }
                        }
                    }
                }
            }
            catch (HttpResponseException hRe)
            {
                DevLog.Write("WSDocumentManager", "DocumentController.cs", "web service call", hRe.Message);

                throw hRe;
            }
            catch (Exception ex)
            {
                DevLog.Write("WSDocumentManager", "DocumentController.cs", "web service call", ex.Message);
                // Failures other than HttpResponseException, including a bad listId or token, are
                // logged and turned into 500.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError));
            }
            finally
            {
                Thread.SetData(Thread.GetNamedDataSlot("ContactId"), null);
            }

            // Building the result is separate from the upload. It runs after ContactId is cleared,
            // and a failure here is logged and rethrown as is, after the upload has already been
            // stored.
            try
            {
                // Merges table, detail and info definitions by field name, keeping the first
                // definition for each name.
                var TableFields = DocumentManager_FieldToDisplay.GetTableFieldsByContainer(master, sLanguage);

                List<DocumentManager_FieldToDisplay> detailFieldDefinitionList = DocumentManager_FieldToDisplay.GetDetailFieldsByContainer(master, sLanguage);

                List<DocumentManager_FieldToDisplay> infoFieldDefinitionList = DocumentManager_FieldToDisplay.GetInfoFieldByContainer(master, sLanguage);

                detailFieldDefinitionList.ForEach(fieldItem =>
                {
                    if (TableFields.Find((tableItem) => tableItem.FieldName == fieldItem.FieldName) == null)
                    {
                        TableFields.Add(fieldItem);
                    }
                });

                infoFieldDefinitionList.ForEach(fieldItem =>
                {
                    if (TableFields.Find((tableItem) => tableItem.FieldName == fieldItem.FieldName) == null)
                    {
                        TableFields.Add(fieldItem);
                    }
                });

                List<string> categoriesTopicsList = CUSessionState.retrieveExtendedCategoriesTopics(userId);
                string[] permissionCategoryIdTopicIdList = CUSessionState.retrieveExtendedCategoriesTopicsRights(userId).Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);

                // The new entry is returned as one object only when it is visible to the user;
                // otherwise the result is the empty string.
                if (newContainer.Visible)
                {
                    List<string> containerCategoriesTopics = newContainer.GetCategoriesTopicsList();
                    bool isContainerVisible = DocumentManager.IsContainerVisible(newContainer, containerCategoriesTopics, categoriesTopicsList);

                    if (isContainerVisible)
                    {
                        List<KeyValuePair<string, string>> valueContainer = DocumentManager.GetTableFieldsForDocument(TableFields, newContainer, userId, sLanguage, permissionCategoryIdTopicIdList, containerCategoriesTopics);

                        result = ConvertToJson(valueContainer);
                    }
                }
            }
            catch (Exception ex)
            {
                DevLog.Write("WSDocumentManager", "DocumentController.cs", "web service call", ex.Message);
                throw;
            }

            // Line breaks are replaced in the single object text, and an empty result is returned
            // unchanged.
            return replaceJsonString(result);
        }

        /// <summary>
        /// Uploads multiple new documents to a list folder.
        /// </summary>
        /// <returns>return new docs in list.</returns>
        [HttpPost]
        public string UploadNewMultipleDocumentToAList()
        {
            Container master;
            Container newContainer = null;
            int sLanguage = 0;
            int userId = 0;

            string result = string.Empty;

            List<List<KeyValuePair<string, string>>> values = new List<List<KeyValuePair<string, string>>>();

            try
            {
                int listID = int.Parse(HttpContext.Current.Request.QueryString["listId"]);

                string token = HttpContext.Current.Request.QueryString["token"];
                userId = int.Parse(SiteUserToken.GetUserID(HttpContext.Current.Request.QueryString["token"]));
                sLanguage = UtilCommon.GetDefaultLanguage();
                if (int.TryParse(HttpContext.Current.Request.QueryString["language"], out int queryLanguage)) sLanguage = queryLanguage;

                var cOList = new ObjectSet();
                cOList.Load(listID);
                cOList.LanguageCode = sLanguage;
                master = cOList.GetMaster();

                // Multiple uploads need the CreateDocumentThroughIE right on the master container.
                if (!Security.IsAllowedToDoAction(token, CUAction.ActionEnum.CreateDocumentThroughIE, master.Id))
                {
                    throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.Forbidden));
                }

                if (!Request.Content.IsMimeMultipartContent("form-data"))
                {
                    throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
                }

                Thread.SetData(Thread.GetNamedDataSlot("ContactId"), userId); // thread safe

                IEnumerable<HttpContent> parts = null;
                Task.Factory.StartNew(() => parts = Request.Content.ReadAsMultipartAsync().Result.Contents, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Wait();

                // All posted files come from one multipart read and are handled in order.
                List<CUPostedFile> filesPosted = Converter.ConvertToFiles(parts);

                foreach (CUPostedFile singleFilePosted in filesPosted)
                {
                    FileUpload oFile = new FileUpload();
                    // Each file name is checked against the list before its entry is added. The
                    // first duplicate stops the whole request with 403, and entries already
                    // created for earlier files in the same request stay in place.
                    int existingDocumentId = oFile.FindExistingFileId(cOList, System.IO.Path.GetFileName(singleFilePosted.FileName));

                    if (existingDocumentId > 0)
                    {
                        throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.Forbidden));
                    }
                    else
                    {
                        // Each file gets its own new entry and its own properties, matched against
                        // the master's detail definitions.
                        newContainer = cOList.AddEntry();
                        newContainer.LanguageCode = sLanguage;
                        oFile.NewUpdateFile(true, sLanguage, FindChildFile(newContainer), singleFilePosted, userId);

                        List<DocumentManager_FieldToDisplay> item = DocumentManager_FieldToDisplay.GetDetailFieldsByContainer(master, sLanguage);

                        foreach (var property in singleFilePosted.Properties)
                        {
                            if (!string.IsNullOrEmpty(property.Name))
                            {
                                var detailField = item.Find((x) => x.FieldName == property.Name);
                                if (detailField != null)
                                {
                                    if (detailField.FieldType == DocumentManager_FieldToDisplay.FieldDataOrigin.Field)
                                    {
                                        SaveFieldValue(newContainer.Id, property.Name, Encoding.UTF8.GetString(property.Value), sLanguage);
                                    }
                                    else if (detailField.FieldType == DocumentManager_FieldToDisplay.FieldDataOrigin.File)
                                    {
                                        newContainer.Files[1].Properties[detailField.FieldName].Value = Encoding.UTF8.GetString(property.Value);
                                    }
                                }
                            }
                        }

                        try
                        {
                            // The merged field list and the rights are rebuilt for every file.
                            // Only entries visible to the user are added to values, so values can
                            // hold fewer rows than files posted.
                            var TableFields = DocumentManager_FieldToDisplay.GetTableFieldsByContainer(master, sLanguage);

                            List<DocumentManager_FieldToDisplay> detailFieldDefinitionList = DocumentManager_FieldToDisplay.GetDetailFieldsByContainer(master, sLanguage);

                            List<DocumentManager_FieldToDisplay> infoFieldDefinitionList = DocumentManager_FieldToDisplay.GetInfoFieldByContainer(master, sLanguage);

                            detailFieldDefinitionList.ForEach(fieldItem =>
                            {
                                if (TableFields.Find((tableItem) => tableItem.FieldName == fieldItem.FieldName) == null)
                                {
                                    TableFields.Add(fieldItem);
                                }
                            });

                            infoFieldDefinitionList.ForEach(fieldItem =>
                            {
                                if (TableFields.Find((tableItem) => tableItem.FieldName == fieldItem.FieldName) == null)
                                {
                                    TableFields.Add(fieldItem);
                                }
                            });

                            List<string> categoriesTopicsList = CUSessionState.retrieveExtendedCategoriesTopics(userId);
                            string[] permissionCategoryIdTopicIdList = CUSessionState.retrieveExtendedCategoriesTopicsRights(userId).Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);

                            if (newContainer.Visible)
                            {
                                List<string> containerCategoriesTopics = newContainer.GetCategoriesTopicsList();
                                bool isContainerVisible = DocumentManager.IsContainerVisible(newContainer, containerCategoriesTopics, categoriesTopicsList);

                                if (isContainerVisible)
                                {
                                    List<KeyValuePair<string, string>> valueContainer = DocumentManager.GetTableFieldsForDocument(TableFields, newContainer, userId, sLanguage, permissionCategoryIdTopicIdList, containerCategoriesTopics);

                                    // Each visible entry's pairs are collected here and rendered
                                    // together after the loop.
                                    values.Add(valueContainer);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            DevLog.Write("WSDocumentManager", "DocumentController.cs", "web service call", ex.Message);
                            throw;
                        }
                    }
                }

                // With no visible entries the result is an empty string rather than "[]".
                // Otherwise ConvertToJson gives an array with one object per visible entry.
                if (values.Count > 0)
                {
                    result = ConvertToJson(values);
                }
            }
            catch (HttpResponseException hRe)
            {
                DevLog.Write("WSDocumentManager", "DocumentController.cs", "web service call", hRe.Message);

                throw hRe;
            }
            catch (Exception ex)
            {
                DevLog.Write("WSDocumentManager", "DocumentController.cs", "web service call", ex.Message);
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError));
            }
            finally
            {
                // ContactId is cleared only after all files, so it stays set across the whole
                // loop, including the result building for each file.
                Thread.SetData(Thread.GetNamedDataSlot("ContactId"), null);
            }

            return replaceJsonString(result);
        }
    }
}
