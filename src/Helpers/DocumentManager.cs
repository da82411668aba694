/*
 * Builds the rows of a document table for a user from an object set's master container.
 * GetTableContent merges the master's table, detail and info fields into one column list, finds
 * the child containers reachable through the user's categories and topics, and turns each visible
 * one into a row. Each row is a list of name/value pairs. A row starts with FileType, continues
 * with the field values and ends with ID, checkout data and, on the six-argument overload, an
 * Actions JSON array. A container whose first file is missing or has no file name yields no row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renmenex.ContentUpdate;
using Renmenex.SessionState;
using Renmenex.ContentUpdate.UI.EditorControls;
using Renmenex.ContentUpdate.CUBusinessLogic;
using System.Web.Script.Serialization;


namespace WSDocumentManager.Helpers
{
    public class DocumentManager
    {
        public static List<List<KeyValuePair<string, string>>> GetTableContent(int listID, int userID, int language)
        {
            // Stays empty when there is no master or no child container, so callers get an empty
            // list rather than null.
            List<List<KeyValuePair<string, string>>> retValue = new List<List<KeyValuePair<string, string>>>();

            // Find all fields defined to be shown in the table
            ObjectSet ObjectSet = new ObjectSet();
            ObjectSet.Load(listID);
            ObjectSet.LanguageCode = language;
            Container Master = ObjectSet.GetMaster();
            if (Master == null)
            {
                return retValue;
            }

            List<DocumentManager_FieldToDisplay> headerColumns = DocumentManager_FieldToDisplay.GetTableFieldsByContainer(Master, language);

            List<DocumentManager_FieldToDisplay> detailFields = DocumentManager_FieldToDisplay.GetDetailFieldsByContainer(Master, language);
            List<DocumentManager_FieldToDisplay> infoFields = DocumentManager_FieldToDisplay.GetInfoFieldByContainer(Master, language);


            // Detail and info fields are appended only when no column of that name exists yet, so
            // a name keeps its first position and the table version of that field.
            detailFields.ForEach(item => { if (headerColumns.Find(tableItem => tableItem.FieldName == item.FieldName) == null) { headerColumns.Add(item); } });
            infoFields.ForEach(item => { if (headerColumns.Find(tableItem => tableItem.FieldName == item.FieldName) == null) { headerColumns.Add(item); } });


            // find all categories/topics of the selected container list and check if user has view rights
            List<string> assignedContactCategoryIDs = CUSessionState.retrieveExtendedCategoriesTopics(userID);

            Containers containers = new Containers();
            // Only children matching the user's extended categories and topics are loaded.
            containers.loadChildren(assignedContactCategoryIDs, ObjectSet);

            List<string> containerIDs = new List<string>();

            foreach (Container cont in containers)
            {
                containerIDs.Add(cont.Id.ToString());
            }
            if (containerIDs.Count == 0) return retValue;

            // All ids go to a single lookup as a comma-separated list, for example "12,15,20".
            string containerIDsSeperated = String.Join(",", containerIDs.ToArray());

            var containerIdsToCatsAndTopics = Obj.GetCategoriesTopicsList(containerIDsSeperated);

            // Get all category and topic rights the user has
            string[] UserRights = CUSessionState.retrieveExtendedCategoriesTopicsRights(userID).Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                
            foreach (Container cont in containers)
            {
                // Hidden containers and containers with no category or topic entry produce no row.
                if (cont.Visible && containerIdsToCatsAndTopics.ContainsKey(cont.Id.ToString()))
                {
                    List<string> catTopicList = containerIdsToCatsAndTopics[cont.Id.ToString()];
                    List<KeyValuePair<string, string>> tableFields = GetTableFieldsForDocument(headerColumns, cont, userID, language, UserRights, catTopicList);

                    // A null row means the container has no usable file and is skipped.
                    if (tableFields != null)
                    {
                        retValue.Add(tableFields);
                    }
                }
            }
            return retValue;
        }


        /// <summary>
        /// True as soon as one of the document's categories or topics is also in the user's list;
        /// an empty document list gives false.
        /// </summary>
        public static bool IsContainerVisible(Container cont, List<string> documentCatTopics, List<string> userCatTopics)
        {
            bool retValue = false;
            for (int i = 0; i < documentCatTopics.Count; i++)
            {
                if (userCatTopics.Contains(documentCatTopics[i]))
                {
                    retValue = true;
                    break;
                }
            }
            return retValue;
        }

        /// <summary>
        /// Returns, in their original order, all values whose key equals objectId, including
        /// duplicates.
        /// </summary>
        private List<string> GetCategoriesTopicsList(List<KeyValuePair<string, string>> catTopList, string objectId)
        {
            List<string> allowedCatTopList = new List<string>();

            for (int i = 0; i < catTopList.Count; i++)
            {
                if (catTopList[i].Key.Equals(objectId))
                {
                    allowedCatTopList.Add(catTopList[i].Value);
                }
            }
            return allowedCatTopList;
        }



        /// <summary>
        /// This method returns the table fields of the given master for the given container 
        /// </summary>
        /// <param name="containerID">Id of the container to search in</param>
        /// <param name="master">Master container defining the table fields</param>
        /// <param name="userID">userid</param>
        /// <param name="language">language which to use</param>
        /// <returns>KeyValuePair where the Key is the field name and Value the field value.</returns>
        public static List<KeyValuePair<string, string>> GetTableFieldsForDocumentByMasterEntry(int containerID, Container master, int userID, int language)
        {
            Container cont = new Container(containerID);
            cont.LanguageCode = language;
            // Uses only the master's table fields, without the detail and info merge of
            // GetTableContent, and the result has no Actions entry.
            List<DocumentManager_FieldToDisplay> TableFields = DocumentManager_FieldToDisplay.GetTableFieldsByContainer(master, language);

            return GetTableFieldsForDocument(TableFields, cont, userID, language);
        }
        public static List<KeyValuePair<string, string>> GetTableFieldsForDocumentByObjectSet(int containerID, int objectSetID, int userID, int language)
        {
            ObjectSet set = new ObjectSet();
            set.Load(objectSetID);
            set.LanguageCode = language;
            Container master = set.GetMaster();

            // No master, no result...
            if (master == null)
            {
                return new List<KeyValuePair<string, string>>();
            }

            return GetTableFieldsForDocumentByMasterEntry(containerID, master, userID, language);
            
        }


        
        public static List<KeyValuePair<string, string>> GetTableFieldsForDocument(List<DocumentManager_FieldToDisplay> TableFields, Container cont, int userID, int language, string[] UserCatTopicRights, List<string> documentCatTopics)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();

            var userRightIds = CUSessionState.GetUserRightIds(UserCatTopicRights, documentCatTopics);
            // Checkout state is not applied here, so the listed actions are not reduced for a
            // checked-out file.
            List<int> actionsList = Helpers.Security.GetActionsListObject(userID, cont, userRightIds, false);

            List<KeyValuePair<string, string>> retValue = GetTableFieldsForDocument(TableFields, cont, userID, language);
            // Serialized as a JSON array of action ids, for example "[1,3,5]", and added as the
            // last pair of the row.
            string actionsJson = js.Serialize(actionsList.ToArray());
            
            if (retValue != null)
            {
                retValue.Add(new KeyValuePair<string, string>("Actions", actionsJson));
            }

            return retValue;
        }

        public static List<KeyValuePair<string, string>> GetTableFieldsForDocument(List<DocumentManager_FieldToDisplay> TableFields, Container cont, int userID, int language)
        {
            List<KeyValuePair<string, string>> retValue = new List<KeyValuePair<string, string>>();
            File cContainerFile = new File();
            bool blnError = false;
            bool filenameNotSet = true;
            try
            {
                cont.LanguageCode = language;
                // Any failure reading the first file or setting the language marks the container
                // as unusable.
                cContainerFile = cont.Files[1];
            }
            catch
            {
                blnError = true;
            }
            
            // An empty Filename property also returns null, so only containers with a named file
            // produce rows.
            if (blnError || String.IsNullOrEmpty(cContainerFile.Properties["Filename"].Value))
            {
                retValue = null;
            }
            else
            {
                retValue.Add(new KeyValuePair<string, string>("FileType", cContainerFile.Properties["FileType"].Value));

                foreach (DocumentManager_FieldToDisplay item in TableFields)
                {
                    try
                    {
                        // File-origin fields come from the file's properties and are HTML-encoded;
                        // the others come from the first Value property of the named child object
                        // and are added as they are.
                        if (item.FieldType == DocumentManager_FieldToDisplay.FieldDataOrigin.File)
                        {
                            retValue.Add(new KeyValuePair<string, string>(item.FieldName, System.Web.HttpUtility.HtmlEncode(cContainerFile.Properties[item.FieldName].Value)));
                        }
                        else
                        {
                            retValue.Add(new KeyValuePair<string, string>(item.FieldName, cont.FindObj(item.FieldName).LoadProperties("Value")[1].Value));
                        }
                        // Only the first field that adds successfully can fall back to the file
                        // name when its value is empty. A field that throws before that leaves the
                        // flag set for the next one.
                        if (filenameNotSet)
                        {
                            if (string.IsNullOrEmpty(retValue[retValue.Count - 1].Value))
                            {
                                retValue[retValue.Count - 1] = new KeyValuePair<string, string>(retValue[retValue.Count - 1].Key, cContainerFile.Properties["filename"].Value);
                            }
                            filenameNotSet = false;
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore, field may not exist...
                    }
                }

                retValue.Add(new KeyValuePair<string, string>("ID", "" + cont.Id));

                //Add Checkout state
                CubFile tmpCubFile = cContainerFile.GetCubFile();
                // Concatenation with "" turns a null checkout date into an empty string.
                retValue.Add(new KeyValuePair<string, string>("Checkout_Date", "" + tmpCubFile.Date_Checkedout));
                User ContactCheckedout = new User(tmpCubFile.FK_ContactIdCheckedout);
                retValue.Add(new KeyValuePair<string, string>("Checkout_Contact", ContactCheckedout.FirstName + " " + ContactCheckedout.LastName));


                // The state is computed relative to userID; RemoveActionsBasedOnCheckOutState
                // compares it with "self" and "other".
                string CheckedOut = tmpCubFile.GetCheckedOutState(userID);
                retValue.Add(new KeyValuePair<string, string>("CheckedOut", CheckedOut));

            }
            return retValue;
        }

        
    }
}
