// Stand-in for the content-management host: its object tree, users and rights, held in memory
// and loaded once per process from Content.xml beside this assembly.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Renmenex.ContentUpdate
{
    internal class Node
    {
        public int Id, ClassId, ParentId, CheckedOutBy;
        public string Name = "";
        public bool Visible = true, IsMaster;
        public DateTime? CheckedOutAt;
        public List<int> Children = new List<int>();
        public List<string> Categories = new List<string>();
        // Values by "language|name"; language 0 holds the values of every language.
        public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    internal static class Store
    {
        public static readonly XElement Data = XElement.Load(Path.Combine(Folder(), "Content.xml"));
        private static readonly ConcurrentDictionary<int, Node> Nodes = new ConcurrentDictionary<int, Node>();
        private static readonly object Sync = new object();
        private static int lastId;

        static Store()
        {
            foreach (XElement obj in Data.Elements("obj"))
            {
                Load(obj, 0);
            }
        }

        private static string Folder()
        {
            return Path.GetDirectoryName(new Uri(typeof(Store).Assembly.CodeBase).LocalPath);
        }

        private static void Load(XElement obj, int parentId)
        {
            var node = new Node
            {
                Id = (int)obj.Attribute("id"),
                ClassId = (int)obj.Attribute("class"),
                ParentId = parentId,
                Name = (string)obj.Attribute("name") ?? "",
                IsMaster = (bool?)obj.Attribute("master") ?? false,
                Categories = ((string)obj.Attribute("categories") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList()
            };
            foreach (XElement property in obj.Elements("property"))
            {
                node.Values["0|" + (string)property.Attribute("name")] = (string)property.Attribute("value");
            }
            Put(node);
            foreach (XElement child in obj.Elements("obj"))
            {
                Load(child, node.Id);
            }
        }

        private static void Put(Node node)
        {
            lock (Sync)
            {
                Nodes[node.Id] = node;
                lastId = Math.Max(lastId, node.Id);
                Node parent;
                if (Nodes.TryGetValue(node.ParentId, out parent) && parent != node)
                {
                    parent.Children.Add(node.Id);
                }
            }
        }

        public static bool Exists(int id)
        {
            return Nodes.ContainsKey(id);
        }

        public static Node Get(int id)
        {
            Node node;
            return Nodes.TryGetValue(id, out node) ? node : new Node();
        }

        /// <summary>Copies a subtree under a new parent, with new ids; the copy is visible and no master.</summary>
        public static int Copy(Node source, int parentId)
        {
            var node = new Node
            {
                Id = Interlocked.Increment(ref lastId),
                ClassId = source.ClassId,
                ParentId = parentId,
                Name = source.Name,
                Categories = new List<string>(source.Categories),
                Values = new Dictionary<string, string>(source.Values, StringComparer.OrdinalIgnoreCase)
            };
            Put(node);
            foreach (int child in source.Children.ToArray())
            {
                Copy(Get(child), node.Id);
            }
            return node.Id;
        }

        public static void Remove(int id)
        {
            lock (Sync)
            {
                Node node;
                if (!Nodes.TryRemove(id, out node))
                {
                    return;
                }
                Get(node.ParentId).Children.Remove(id);
                foreach (int child in node.Children.ToArray())
                {
                    Remove(child);
                }
            }
        }

        public static XElement User(int id)
        {
            return Data.Elements("user").FirstOrDefault(user => (int)user.Attribute("id") == id);
        }

        public static IEnumerable<XElement> Memberships(int contactId)
        {
            XElement user = User(contactId);
            return user == null ? Enumerable.Empty<XElement>() : user.Elements("member");
        }
    }
}
