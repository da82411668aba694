// Stand-in for the content-management host: its log, settings, users, rights and field definitions.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Renmenex.ContentUpdate
{
    public class DevLog
    {
        private static readonly object Sync = new object();

        /// <summary>Appends one line to App_Data/DevLog.txt of the running application.</summary>
        public static void Write(string application, string source, string action, string message)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            Directory.CreateDirectory(folder);
            lock (Sync)
            {
                System.IO.File.AppendAllText(Path.Combine(folder, "DevLog.txt"), string.Format("{0:s}\t{1}\t{2}\t{3}\t{4}{5}", DateTime.Now, application, source, action, message, Environment.NewLine));
            }
        }
    }

    public class Utility
    {
        public static string ConnString
        {
            get { return ConfigurationManager.ConnectionStrings["ConnString"].ConnectionString; }
        }

        // Marks the object for the host's publishing, which no job of this service reads back: nothing to do here.
        public static void ChangeAllStatusToModified(Obj obj)
        {
        }
    }

    // The host's favourites and remarks on event entries, which no job of this service reads back: nothing to do here.
    public class EventFavoritesRemarks
    {
        public static void UpdateEventObject_Favorites(int parentId, int fileId, string providerId, bool deleted)
        {
        }

        public static void UpdateEventObject_Remarks(int parentId, int fileId, string providerId, bool deleted)
        {
        }
    }

    public class UtilCommon
    {
        public static int GetDefaultLanguage()
        {
            return (int)Store.Data.Attribute("defaultLanguage");
        }

        /// <summary>The name with characters that a file name can't hold replaced by '_'; the fallback when nothing is left.</summary>
        public static string GetValidFilename(string filename, string fallback, bool replaceSpaces)
        {
            string valid = Regex.Replace(filename ?? "", "[\\x00-\\x1f\\\\/:*?\"<>|]", "_");
            if (replaceSpaces)
            {
                valid = valid.Replace(' ', '_');
            }
            return valid.Trim().Length == 0 ? fallback : valid;
        }
    }

    public class User
    {
        public User(int id)
        {
            XElement user = Store.User(id);
            FirstName = user == null ? "" : (string)user.Attribute("firstName");
            LastName = user == null ? "" : (string)user.Attribute("lastName");
        }

        public string FirstName { get; private set; }

        public string LastName { get; private set; }
    }

    public class Right
    {
        public int rights_id { get; set; }

        public List<int> GetDocumentManagementActionIds()
        {
            var right = Store.Data.Elements("right").FirstOrDefault(r => (int)r.Attribute("id") == rights_id);
            return right == null ? new List<int>() : ((string)right.Attribute("actions")).Split(',').Select(int.Parse).ToList();
        }
    }

    /// <summary>A field that the document manager shows, as the list's master entry defines it.</summary>
    public class DocumentManager_FieldToDisplay
    {
        public enum FieldDataOrigin
        {
            Field,
            File
        }

        public string FieldName { get; set; }

        public FieldDataOrigin FieldType { get; set; }

        public static List<DocumentManager_FieldToDisplay> GetTableFieldsByContainer(Container master, int language)
        {
            return GetFields(master, language, "TableFields");
        }

        public static List<DocumentManager_FieldToDisplay> GetDetailFieldsByContainer(Container master, int language)
        {
            return GetFields(master, language, "DetailFields");
        }

        public static List<DocumentManager_FieldToDisplay> GetInfoFieldByContainer(Container master, int language)
        {
            return GetFields(master, language, "InfoFields");
        }

        // The master names the fields in a property; a name is a Field child of the master, else a property of its file.
        private static List<DocumentManager_FieldToDisplay> GetFields(Container master, int language, string definition)
        {
            var definingMaster = new Container(master.Id) { LanguageCode = language };
            return definingMaster.Properties[definition].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => new DocumentManager_FieldToDisplay
                {
                    FieldName = name,
                    FieldType = definingMaster.FindObj(name) == null ? FieldDataOrigin.File : FieldDataOrigin.Field
                }).ToList();
        }
    }
}
