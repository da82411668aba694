/*
 * Decides what a user may do with an object. Tokens are resolved to integer user ids, and the
 * right ids for the object's categories and topics are expanded into a sorted list of
 * document-management action ids. When checkout is checked, that list is reduced by the file's
 * checkout state. IsAllowedToDoAction answers whether one action appears in that list, and
 * CheckRequestIsValid tests a Web API request for a referrer and a resolvable token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Renmenex.ContentUpdate.CUBusinessLogic;
using Renmenex.ContentUpdate;
using Renmenex.SessionState;

namespace WSDocumentManager.Helpers
{
    public class Security
    {

        public static bool CheckRequestIsValid(HttpRequestMessage request)
        {
            object routeToken;
            request.GetRouteData().Values.TryGetValue("token", out routeToken);
            // The route value wins; otherwise the token comes from the query string, and it is
            // null when neither has one.
            string token = routeToken as string ?? request.GetQueryNameValuePairs().FirstOrDefault(pair => pair.Key == "token").Value;
            int userId;
            // Both a Referrer header and a token that resolves to an integer user id are required.
            return request.Headers.Referrer != null && Int32.TryParse(SiteUserToken.GetUserID(token), out userId);
        }

        public static bool IsAllowedToDoAction(string token, Renmenex.ContentUpdate.CUBusinessLogic.Action.ActionEnum action, int objId)
        {
            string userId = SiteUserToken.GetUserID(token);
            int userIdResult = 0;
            if (!Int32.TryParse(userId, out userIdResult))
                return false;

            return IsAllowedToDoAction(userIdResult, action, objId);
        }

        public static bool IsAllowedToDoAction(int userID, Renmenex.ContentUpdate.CUBusinessLogic.Action.ActionEnum action, int objId)
        {
            // This path always applies the checkout state, so an action removed for a checked-out
            // file is denied here.
            List<int> actionList = GetActionsListObject(userID, objId);
            if (!actionList.Contains((int)action))
                return false;

            return true;
        }





        private static string GetUserRightIds(int userID, Obj obj)
        {
            List<string> catTopList = obj.GetCategoriesTopicsList();
            return CUSessionState.GetUserRightIds(userID, catTopList);
        }


        public static List<int> GetActionsListObject(int userID, Obj obj, string userRightIds, bool checkForCheckOut)
        {
            List<int> retValue = new List<int>();

            // With no right ids the user has no actions.
            if (string.IsNullOrEmpty(userRightIds))
                return retValue;

            string[] _userRightIds = userRightIds.Split(',');

            for (int i = 0; i < _userRightIds.Length; i++)
            {
                Right cRight = new Right();
                // Each comma-separated entry must be integer text; anything else makes int.Parse
                // throw.
                cRight.rights_id = int.Parse(_userRightIds[i]);

                foreach (int current in cRight.GetDocumentManagementActionIds())
                {
                    // Right ids can share actions, so each action id is added only once.
                    if (!retValue.Contains(current))
                    {
                        retValue.Add(current);
                    }
                }
            }

            // CheckOut / Checkin
            if (checkForCheckOut)
            {
                // Class 4 takes the object's first file, class 9 loads the object itself as a
                // file, and other classes keep every action.
                if (obj.ClassId == 4) //FileClass.ClassId
                {
                    File containerFile = obj.Files[1];
                    RemoveActionsBasedOnCheckOutState(containerFile, userID, retValue);
                }
                else if (obj.ClassId == 9) //ContainerFileData.ClassID
                {
                    File cFile = new File();
                    cFile.Load(obj.Id);
                    RemoveActionsBasedOnCheckOutState(cFile, userID, retValue);
                }
            }

            //sortieren
            for (int k = 0; k < retValue.Count - 1; k++)
            {
                for (int j = k + 1; j < retValue.Count; j++)
                {
                    if (retValue[k] > retValue[j])
                    {
                        int element = retValue[k];
                        retValue[k] = retValue[j];
                        retValue[j] = element;
                    }
                }
            }

            return retValue;
        }

        private static List<int> GetActionsListObject(int userID, Obj obj)
        {
            string userRightIds = GetUserRightIds(userID, obj);
            return GetActionsListObject(userID, obj, userRightIds, true);
        }

        public static List<int> GetActionsListObject(int userID, int id)
        {
            Obj cObj = new Obj(id);
            return GetActionsListObject(userID, cObj);
        }



        private static void RemoveActionsBasedOnCheckOutState(File file, int userID, List<int> actionsList)
        {
            if (file == null)
            {
                DevLog.Write("Security", "RemoveActionsBasedOnCheckOutState", "", "Start RemoveActionsBasedOnCheckOutState with file null");
                return;
            }

            CubFile checkoutFile = file.GetCubFile();

            // A negative user id leaves the list unchanged.
            if (userID < 0)
            {
                    return;
            }

            string checkOutRights = checkoutFile.GetCheckedOutState(userID);
            // For "self" only View is removed. For "other" every action except View is removed,
            // and any other state changes nothing.
            if (checkOutRights == "self")
            {
                actionsList.Remove((int)Renmenex.ContentUpdate.CUBusinessLogic.Action.ActionEnum.View);
            }
            else if (checkOutRights == "other")
            {
                for (int i = 0; i < actionsList.Count; i++)
                {
                    if (actionsList[i] != (int)Renmenex.ContentUpdate.CUBusinessLogic.Action.ActionEnum.View)
                    {
                        // Die Action an der aktuellen Stelle (Modify, Delete, Relocate) löschen 
                        actionsList.RemoveAt(i);
                        // und i dekrementieren, damit nach Löschung auch auf das neue Arrayelement an der gelöschten Stelle zugegriffen wird!!!
                        i--;
                    }
                }
            }
        }

    }

}
