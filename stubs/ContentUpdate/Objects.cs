// Stand-in for the content-management host: views on its object tree (see Store.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Renmenex.SessionState;

namespace Renmenex.ContentUpdate
{
    public class Obj
    {
        public Obj()
        {
            LanguageCode = UtilCommon.GetDefaultLanguage();
        }

        public Obj(int id) : this()
        {
            Load(id);
        }

        public int Id { get; set; }

        /// <summary>The language of the values read and written.</summary>
        public int LanguageCode { get; set; }

        /// <summary>The contact that CategoryMatch is computed for.</summary>
        public int ContactId { get; set; }

        internal Node Node
        {
            get { return Store.Get(Id); }
        }

        public int ClassId
        {
            get { return Node.ClassId; }
        }

        public int ParentId
        {
            get { return Node.ParentId; }
        }

        public Obj Parent
        {
            get { return new Obj(ParentId) { LanguageCode = LanguageCode }; }
        }

        public bool Visible
        {
            get { return Node.Visible; }
        }

        public List<Relation> ChildRelations
        {
            get { return Node.Children.ToArray().Select(id => new Relation { ChildObj = new Obj(id) { LanguageCode = LanguageCode } }).ToList(); }
        }

        public FileCollection Files
        {
            get { return new FileCollection(ChildRelations.Where(r => r.ChildObj.ClassId == 9).Select(r => new File(r.ChildObj.Id) { LanguageCode = LanguageCode })); }
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(this); }
        }

        public bool CategoryMatch
        {
            get { return CUSessionState.retrieveExtendedCategoriesTopics(ContactId).Intersect(Node.Categories).Any(); }
        }

        public void Load(int id)
        {
            Id = Store.Exists(id) ? id : 0;
        }

        /// <summary>Loads the named properties, to be read by their position from 1.</summary>
        public PropertyCollection LoadProperties(string names)
        {
            return new PropertyCollection(this, names.Split(','));
        }

        /// <summary>Finds a descendant by name, or null.</summary>
        public Obj FindObj(string name)
        {
            foreach (Relation relation in ChildRelations)
            {
                Obj found = string.Equals(relation.ChildObj.Node.Name, name, StringComparison.OrdinalIgnoreCase) ? relation.ChildObj : relation.ChildObj.FindObj(name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public List<string> GetCategoriesTopicsList()
        {
            return new List<string>(Node.Categories);
        }

        /// <summary>The categories/topics of each of the comma-separated object ids, by id.</summary>
        public static Dictionary<string, List<string>> GetCategoriesTopicsList(string objIds)
        {
            return objIds.Split(',').Distinct().ToDictionary(id => id, id => new Obj(int.Parse(id)).GetCategoriesTopicsList());
        }
    }

    public class Container : Obj
    {
        public Container()
        {
        }

        public Container(int id) : base(id)
        {
        }
    }

    public class ObjectSet : Obj
    {
        public Container GetMaster()
        {
            int masterId = Node.Children.ToArray().FirstOrDefault(id => Store.Get(id).IsMaster);
            return masterId == 0 ? null : new Container(masterId) { LanguageCode = LanguageCode };
        }

        /// <summary>Adds a visible entry with the master's structure and categories/topics.</summary>
        public Container AddEntry()
        {
            return new Container(Store.Copy(GetMaster().Node, Id)) { LanguageCode = LanguageCode };
        }
    }

    public class Containers : List<Container>
    {
        /// <summary>Loads the set's entries, the master aside, that share a category/topic with the given ones.</summary>
        public void loadChildren(List<string> categoriesTopics, ObjectSet set)
        {
            AddRange(set.Node.Children.ToArray().Select(Store.Get)
                .Where(node => node.ClassId == 4 && !node.IsMaster && node.Categories.Intersect(categoriesTopics).Any())
                .Select(node => new Container(node.Id) { LanguageCode = set.LanguageCode }));
        }
    }

    public class Relation
    {
        public Obj ChildObj { get; set; }
    }

    public class File : Obj
    {
        public File()
        {
        }

        internal File(int id) : base(id)
        {
        }

        public string FileName
        {
            get { return Properties["Filename"].Value; }
            set { Properties["Filename"].Value = value; }
        }

        public FileStoreStatus FileStore
        {
            get { return Properties["FileStore"].Value == "dbfile" ? FileStoreStatus.dbfile : FileStoreStatus.filesystem; }
        }

        public ObjCollection<Obj> ParentObjects
        {
            get { return new ObjCollection<Obj>(new[] { Parent }); }
        }

        public CubFile GetCubFile()
        {
            return new CubFile(Node);
        }
    }

    public class Field : Obj
    {
        // Read back through FindObj(name).LoadProperties("Value"), as the callers do.
        public string Value
        {
            set { Properties["Value"].Value = value; }
        }
    }

    /// <summary>The checkout record of a file.</summary>
    public class CubFile
    {
        private readonly Node file;

        internal CubFile(Node file)
        {
            this.file = file;
        }

        public DateTime? Date_Checkedout
        {
            get { return file.CheckedOutAt; }
        }

        public int FK_ContactIdCheckedout
        {
            get { return file.CheckedOutBy; }
        }

        public void Checkout(int contactId)
        {
            file.CheckedOutBy = contactId;
            file.CheckedOutAt = DateTime.Now;
        }

        public void Checkin()
        {
            file.CheckedOutBy = 0;
            file.CheckedOutAt = null;
        }

        /// <summary>"self" or "other" by who holds the checkout, empty when nobody does.</summary>
        public string GetCheckedOutState(int contactId)
        {
            return file.CheckedOutAt == null ? "" : file.CheckedOutBy == contactId ? "self" : "other";
        }
    }

    /// <summary>A list that the host counts from 1.</summary>
    public class ObjCollection<T> : List<T>
    {
        public ObjCollection(IEnumerable<T> items) : base(items)
        {
        }

        public new T this[int position]
        {
            get { return base[position - 1]; }
        }
    }

    public class FileCollection : ObjCollection<File>
    {
        public FileCollection(IEnumerable<File> files) : base(files)
        {
        }

        public File this[string name]
        {
            get { return this.First(file => string.Equals(file.Node.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public class PropertyCollection
    {
        private readonly Obj owner;
        private readonly string[] names;

        internal PropertyCollection(Obj owner, params string[] names)
        {
            this.owner = owner;
            this.names = names;
        }

        public Property this[string name]
        {
            get { return new Property(owner, name); }
        }

        public Property this[int position]
        {
            get { return this[names[position - 1]]; }
        }
    }

    /// <summary>A value of an object in its language; a name never set reads as empty.</summary>
    public class Property
    {
        private readonly Obj owner;
        private readonly string name;

        internal Property(Obj owner, string name)
        {
            this.owner = owner;
            this.name = name;
        }

        public string Value
        {
            get
            {
                string value;
                Dictionary<string, string> values = owner.Node.Values;
                return values.TryGetValue(owner.LanguageCode + "|" + name, out value) || values.TryGetValue("0|" + name, out value) ? value : "";
            }
            set { owner.Node.Values[owner.LanguageCode + "|" + name] = value; }
        }
    }

    public class ObjAdmin
    {
        /// <summary>The id of the object's descendant of that name, 0 if none.</summary>
        public static int findObjRecursion(int objId, string name)
        {
            Obj found = new Obj(objId).FindObj(name);
            return found == null ? 0 : found.Id;
        }
    }
}
