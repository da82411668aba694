// Stand-in for the content-management host: its business-logic types, session state and editor.
using System.Collections.Generic;
using System.IO;
using Renmenex.ContentUpdate;

namespace Renmenex.ContentUpdate.CUBusinessLogic
{
    public class Action
    {
        public enum ActionEnum
        {
            View = 1,
            Get,
            Read,
            Modify,
            Delete,
            EditInformation,
            Replace,
            CreateDocument,
            CreateDocumentThroughIE
        }
    }

    /// <summary>An uploaded file with the other form fields posted beside it.</summary>
    public class HttpPostedFile
    {
        public HttpPostedFile()
        {
            Properties = new List<HttpPostedFileProperty>();
        }

        public string FileName { get; set; }

        public string ContentType { get; set; }

        public int ContentLength { get; set; }

        public Stream InputStream { get; set; }

        public List<HttpPostedFileProperty> Properties { get; private set; }
    }

    public class HttpPostedFileProperty
    {
        public string Name { get; set; }

        public byte[] Value { get; set; }
    }

    public class Constants
    {
        public class AppSettingKeys
        {
            public class DocumentManagement
            {
                public const string FILE_DOWNLOAD_HANDLER = "FileDownloadHandler";
                public const string PUBLISHED_FILE_DOWNLOAD_HANDLER = "PublishedFileDownloadHandler";
            }
        }
    }
}

namespace Renmenex.ContentUpdate.UI.EditorControls
{
    public class ContainerEditor
    {
        /// <summary>Removes the entry with all its children.</summary>
        public void Delete(Container container)
        {
            Store.Remove(container.Id);
        }
    }
}

namespace Renmenex.SessionState
{
    using System;
    using System.Linq;

    public class CUSessionState
    {
        public static List<string> retrieveExtendedCategoriesTopics(int contactId)
        {
            return Store.Memberships(contactId).Select(member => (string)member.Attribute("category")).Distinct().ToList();
        }

        /// <summary>The contact's categories/topics with its right on each, as '#'-separated "category:right" entries.</summary>
        public static string retrieveExtendedCategoriesTopicsRights(int contactId)
        {
            return string.Join("#", Store.Memberships(contactId).Select(member => member.Attribute("category").Value + ":" + member.Attribute("right").Value));
        }

        /// <summary>The comma-separated ids of the rights that the entries give on the given categories/topics.</summary>
        public static string GetUserRightIds(string[] categoriesTopicsRights, List<string> categoriesTopics)
        {
            return string.Join(",", categoriesTopicsRights.Select(entry => entry.Split(':')).Where(entry => categoriesTopics.Contains(entry[0])).Select(entry => entry[1]).Distinct());
        }

        public static string GetUserRightIds(int contactId, List<string> categoriesTopics)
        {
            return GetUserRightIds(retrieveExtendedCategoriesTopicsRights(contactId).Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries), categoriesTopics);
        }
    }
}
