// Stand-in for the Team Foundation Server client: its library is not served and its server can't be
// had here. The team projects come from teamproject.json beside this file; the saved work items are
// kept in workitems.json in the working directory and read back at the next start.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.Client
{
    public static class TeamFoundationServerFactory
    {
        /// <summary>
        /// The url argument is ignored and every call returns a new server; the real factory
        /// returns a server object for the address it is given.
        /// </summary>
        public static TeamFoundationServer GetServer(string url) => new TeamFoundationServer();
    }

    public class TeamFoundationServer
    {
        public object GetService(Type serviceType) => serviceType == typeof(WorkItemStore) ? new WorkItemStore() : null;
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>
    /// Only two rules are checked in this stub, a required field left empty and a value outside an
    /// allowed list; the real FieldStatus has more values, and the real client also checks field
    /// types and formats.
    /// </summary>
    public enum FieldStatus { Valid, InvalidEmpty, InvalidListValue }

    public class WorkItemStore
    {
        internal const string FileName = "workitems.json";

        // One condition of a WHERE clause: [Field] = 'value' or Field = 'value', with '' for a quote.
        private const string Condition = @"\(?\s*(?:\[(?<field>[^\]]+)\]|(?<field>\w+))\s*=\s*'(?<value>(?:[^']|'')*)'\s*\)?";

        internal readonly List<SavedWorkItem> Saved;

        public WorkItemStore()
        {
            string definition = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "teamproject.json"));
            foreach (var project in JsonSerializer.Deserialize<Dictionary<string, ProjectDefinition>>(definition))
            {
                Project added = new Project();
                foreach (var type in project.Value.Types)
                {
                    added.WorkItemTypes.Add(type.Key, new WorkItemType(this, project.Key, type.Key,
                        type.Value.ToDictionary(field => field, field => project.Value.Fields[field])));
                }
                Projects.Add(project.Key, added);
            }
            Saved = File.Exists(FileName) ? JsonSerializer.Deserialize<List<SavedWorkItem>>(File.ReadAllText(FileName)) : new List<SavedWorkItem>();
        }

        public Dictionary<string, Project> Projects { get; } = new Dictionary<string, Project>();

        public WorkItemCollection Query(string wiql)
        {
            // Only a select whose where clause is one or more [Field] = 'value' conditions joined
            // by and is understood here, and any other WIQL throws ArgumentException; the real
            // store accepts the full query language, including or and other operators.
            Match match = Regex.Match(wiql, @"^\s*select\s.+?\swhere\s+" + Condition + @"(?:\s+and\s+" + Condition + @")*\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
            {
                throw new ArgumentException("Unsupported query: " + wiql);
            }
            CaptureCollection fields = match.Groups["field"].Captures;
            CaptureCollection values = match.Groups["value"].Captures;
            return new WorkItemCollection(Saved
                .Where(item => Enumerable.Range(0, fields.Count).All(i =>
                    string.Equals(item.Value(fields[i].Value), values[i].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase)))
                .Select(item => new WorkItem(Projects[item.Project].WorkItemTypes[item.Type], item))
                .ToList());
        }

        internal void Write() => File.WriteAllText(FileName, JsonSerializer.Serialize(Saved, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }

    public class Project
    {
        public WorkItemTypeCollection WorkItemTypes { get; } = new WorkItemTypeCollection();
    }

    public class WorkItemTypeCollection : Dictionary<string, WorkItemType>
    {
    }

    public class WorkItemType
    {
        internal WorkItemType(WorkItemStore store, string project, string name, Dictionary<string, FieldDefinition> fields)
        {
            Store = store;
            Project = project;
            Name = name;
            Fields = fields;
        }

        internal WorkItemStore Store { get; }
        internal string Project { get; }
        internal string Name { get; }
        internal Dictionary<string, FieldDefinition> Fields { get; }
    }

    public class WorkItemCollection : ReadOnlyCollection<WorkItem>
    {
        internal WorkItemCollection(IList<WorkItem> items) : base(items)
        {
        }
    }

    public class WorkItem
    {
        private readonly WorkItemType type;
        private SavedWorkItem saved;
        private int savedAttachments;
        private int savedLinks;

        public WorkItem(WorkItemType type) : this(type, null)
        {
        }

        internal WorkItem(WorkItemType type, SavedWorkItem saved)
        {
            this.type = type;
            this.saved = saved;
            foreach (var field in type.Fields)
            {
                Fields.Add(new Field(field.Key, field.Value));
            }
            foreach (var value in saved?.Revisions.Last().Where(value => value.Key != "History") ?? [])
            {
                Fields[value.Key].Value = value.Value;
            }
        }

        public int Id => saved?.Id ?? 0;
        public string Title { get => Text("Title"); set => Fields["Title"].Value = value; }
        public string Description { get => Text("Description"); set => Fields["Description"].Value = value; }
        public string AreaPath { get => Text("Area Path"); set => Fields["Area Path"].Value = value; }
        public string History { get => Text("History"); set => Fields["History"].Value = value; }
        public FieldCollection Fields { get; } = new FieldCollection();
        public List<Attachment> Attachments { get; } = new List<Attachment>();
        public List<RelatedLink> Links { get; } = new List<RelatedLink>();

        public bool IsValid() => Fields.All(field => field.IsValid);

        /// <summary>
        /// Stores a new revision: the first save gives the item the next free id, the History set
        /// since the last save becomes the revision's entry, and new attachments are read from disk.
        /// </summary>
        public void Save()
        {
            Field invalid = Fields.FirstOrDefault(field => !field.IsValid);
            if (invalid != null)
            {
                throw new InvalidOperationException(string.Format("The field '{0}' is {1}: '{2}'", invalid.Name, invalid.Status, invalid.Value));
            }
            List<SavedAttachment> attachments = Attachments.Skip(savedAttachments)
                .Select(attachment => new SavedAttachment { Name = attachment.Name, Comment = attachment.Comment, Content = File.ReadAllBytes(attachment.Path) })
                .ToList();
            List<int> links = Links.Skip(savedLinks).Select(link => link.RelatedWorkItemId).ToList();
            int missing = links.FirstOrDefault(id => !type.Store.Saved.Any(item => item.Id == id), -1);
            if (missing != -1)
            {
                throw new InvalidOperationException(string.Format("The linked work item {0} does not exist.", missing));
            }
            if (saved == null)
            {
                saved = new SavedWorkItem { Id = type.Store.Saved.Select(item => item.Id).DefaultIfEmpty().Max() + 1, Project = type.Project, Type = type.Name };
                type.Store.Saved.Add(saved);
            }
            saved.Revisions.Add(Fields.ToDictionary(field => field.Name, field => Convert.ToString(field.Value)));
            saved.Attachments.AddRange(attachments);
            saved.Links.AddRange(links);
            savedAttachments = Attachments.Count;
            savedLinks = Links.Count;
            History = null;
            type.Store.Write();
        }

        private string Text(string field) => Convert.ToString(Fields[field].Value);
    }

    public class FieldCollection : KeyedCollection<string, Field>
    {
        protected override string GetKeyForItem(Field item) => item.Name;
    }

    public class Field
    {
        private readonly FieldDefinition definition;

        internal Field(string name, FieldDefinition definition)
        {
            Name = name;
            this.definition = definition;
        }

        public string Name { get; }
        public object Value { get; set; }
        public bool IsValid => Status == FieldStatus.Valid;

        public FieldStatus Status
        {
            get
            {
                string value = Convert.ToString(Value);
                if (value.Length == 0)
                {
                    return definition.Required ? FieldStatus.InvalidEmpty : FieldStatus.Valid;
                }
                return definition.Allowed == null || definition.Allowed.Contains(value) ? FieldStatus.Valid : FieldStatus.InvalidListValue;
            }
        }
    }

    public class Attachment
    {
        public Attachment(string path, string comment)
        {
            Path = path;
            Comment = comment;
        }

        internal string Path { get; }
        internal string Comment { get; }

        // The path may be a Windows one, so both separators end a folder name.
        internal string Name => Path.Substring(Path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
    }

    public class RelatedLink
    {
        public RelatedLink(int relatedWorkItemId)
        {
            RelatedWorkItemId = relatedWorkItemId;
        }

        internal int RelatedWorkItemId { get; }
    }

    internal class ProjectDefinition
    {
        public Dictionary<string, FieldDefinition> Fields { get; set; }
        public Dictionary<string, List<string>> Types { get; set; }
    }

    internal class FieldDefinition
    {
        public bool Required { get; set; }
        public List<string> Allowed { get; set; }
    }

    /// <summary>A saved work item as workitems.json keeps it; its last revision holds its current fields.</summary>
    public class SavedWorkItem
    {
        public int Id { get; set; }
        public string Project { get; set; }
        public string Type { get; set; }
        public List<Dictionary<string, string>> Revisions { get; set; } = new List<Dictionary<string, string>>();
        public List<SavedAttachment> Attachments { get; set; } = new List<SavedAttachment>();
        public List<int> Links { get; set; } = new List<int>();

        internal string Value(string field) => field.Equals("Work Item Type", StringComparison.OrdinalIgnoreCase) ? Type
            : Revisions.Last().FirstOrDefault(value => value.Key.Equals(field, StringComparison.OrdinalIgnoreCase)).Value;
    }

    public class SavedAttachment
    {
        public string Name { get; set; }
        public string Comment { get; set; }
        public byte[] Content { get; set; }
    }
}
