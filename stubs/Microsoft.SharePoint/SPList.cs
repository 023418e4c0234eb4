// Stand-in for SharePoint's server object model (lists and items): plain in-memory content;
// an item read from a list is a copy, and Update writes it back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    internal class ListContent
    {
        internal Guid ID = Guid.NewGuid();
        internal string Title;
        internal int LastID;
        internal SortedDictionary<int, Dictionary<string, object>> Rows = new SortedDictionary<int, Dictionary<string, object>>();
    }

    public enum SPListTemplateType { GenericList = 100 }

    public class SPListCollection
    {
        private readonly SPWeb web;
        internal SPListCollection(SPWeb web) { this.web = web; }

        public SPList this[Guid uniqueID]
        {
            get
            {
                lock (SiteContent.Sync)
                {
                    ListContent list = web.Content.Lists.FirstOrDefault(l => l.ID == uniqueID);
                    if (list == null) throw new SPException("List does not exist: " + uniqueID);
                    return new SPList(web, list);
                }
            }
        }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            ListContent list = new ListContent { Title = title };
            lock (SiteContent.Sync) web.Content.Lists.Add(list);
            return list.ID;
        }
    }

    public class SPList
    {
        internal ListContent Content;
        internal SPList(SPWeb web, ListContent content) { ParentWeb = web; Content = content; }

        public Guid ID { get { return Content.ID; } }
        public string Title { get { return Content.Title; } }
        public SPWeb ParentWeb { get; private set; }
        public SPListItemCollection Items { get { return new SPListItemCollection(Content, 0); } }
        public SPListItemCollection GetItems(SPQuery query) { return new SPListItemCollection(Content, query.RowLimit); }
    }

    public class SPQuery
    {
        public uint RowLimit { get; set; }
    }

    /// <summary>Reads the list's items each time it is enumerated, up to the row limit (0: all).</summary>
    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly ListContent list;
        private readonly uint rowLimit;
        internal SPListItemCollection(ListContent list, uint rowLimit) { this.list = list; this.rowLimit = rowLimit; }

        /// <summary>The item with this ID.</summary>
        public SPListItem this[int id]
        {
            get
            {
                lock (SiteContent.Sync)
                {
                    if (!list.Rows.ContainsKey(id)) throw new ArgumentException("Item does not exist: " + id);
                    return new SPListItem(list, id, list.Rows[id]);
                }
            }
        }

        public SPListItem Add() { return new SPListItem(list, 0, new Dictionary<string, object>()); }

        public IEnumerator<SPListItem> GetEnumerator()
        {
            List<SPListItem> items;
            lock (SiteContent.Sync)
                items = list.Rows.Take(rowLimit == 0 ? int.MaxValue : (int)rowLimit).Select(r => new SPListItem(list, r.Key, r.Value)).ToList();
            return items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public abstract class SPItem
    {
        public abstract int ID { get; }
        public abstract SPFieldCollection Fields { get; }
        public abstract object this[string fieldName] { get; set; }
        public abstract void Update();
    }

    /// <summary>A field of an item; the stand-in's fields are plain values, none read-only.</summary>
    public class SPField
    {
        public string InternalName { get; internal set; }
        public bool ReadOnlyField { get; internal set; }
    }

    public class SPFieldCollection : System.Collections.IEnumerable
    {
        private readonly List<SPField> fields;
        internal SPFieldCollection(List<SPField> fields) { this.fields = fields; }
        public System.Collections.IEnumerator GetEnumerator() { return fields.GetEnumerator(); }
    }

    public class SPListItem : SPItem
    {
        private readonly ListContent list;
        private int id;
        private readonly Dictionary<string, object> fields;

        internal SPListItem(ListContent list, int id, Dictionary<string, object> fields)
        {
            this.list = list; this.id = id; this.fields = new Dictionary<string, object>(fields);
        }

        public override int ID { get { return id; } }

        /// <summary>The fields that the item holds a value for.</summary>
        public override SPFieldCollection Fields { get { return new SPFieldCollection(fields.Keys.Select(k => new SPField { InternalName = k }).ToList()); } }

        public override object this[string fieldName]
        {
            get { object value; return fields.TryGetValue(fieldName, out value) ? value : null; }
            set { fields[fieldName] = value; }
        }

        /// <summary>Writes the item back to its list; a new item gets the next ID.</summary>
        public override void Update()
        {
            lock (SiteContent.Sync)
            {
                if (id == 0) id = ++list.LastID;
                list.Rows[id] = new Dictionary<string, object>(fields);
            }
        }
    }
}
