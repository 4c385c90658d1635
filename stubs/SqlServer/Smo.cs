// Stand-in for SMO and the SQL Server behind it: only the members that src/ScriptTable.cs calls,
// working over the catalog <ServerInstance>.xml in the folder named by the variable SMO_SERVERS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        public bool LoginSecure { get; set; } = true;
        public string Login { get; set; }
        public string Password { get; set; }
        public string ServerInstance { get; set; }
        public string DatabaseName { get; set; }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public enum SqlServerVersion { Version80, Version90 }

    public enum IndexKeyType { None, DriPrimaryKey, DriUniqueKey }

    public class Information
    {
        public string VersionString { get; internal set; }
    }

    public class Server
    {
        private readonly ServerConnection connection;

        public Server(ServerConnection connection)
        {
            this.connection = connection;
        }

        public Information Information { get; } = new Information();

        /// <summary>
        /// A Dictionary in this stub, so a name that is not in the catalog throws
        /// KeyNotFoundException, where SMO's DatabaseCollection indexer gives null. It also stays
        /// null until Initialize runs, whereas SMO fills its collections on first use.
        /// </summary>
        public Dictionary<string, Database> Databases { get; private set; }

        // Reads the catalog and checks the login (unless Windows authentication) and the database.
        public void Initialize()
        {
            XElement catalog = XElement.Load(Path.Combine(Environment.GetEnvironmentVariable("SMO_SERVERS") ?? ".",
                connection.ServerInstance + ".xml"));
            if (!connection.LoginSecure && !catalog.Elements("login").Any(l =>
                    string.Equals((string)l.Attribute("name"), connection.Login, StringComparison.OrdinalIgnoreCase) &&
                    (string)l.Attribute("password") == connection.Password))
                throw new UnauthorizedAccessException("Login failed for user '" + connection.Login + "'.");
            Databases = catalog.Elements("database").ToDictionary(d => (string)d.Attribute("name"),
                d => new Database(d), StringComparer.OrdinalIgnoreCase);
            if (connection.DatabaseName != null && !Databases.ContainsKey(connection.DatabaseName))
                throw new ArgumentException("Cannot open database \"" + connection.DatabaseName + "\".");
            Information.VersionString = (string)catalog.Attribute("version");
        }
    }

    public class Database
    {
        internal readonly XElement Element;

        internal Database(XElement element)
        {
            Element = element;
        }

        public TableCollection Tables => new TableCollection(this);
    }

    public class TableCollection
    {
        private readonly Database database;

        internal TableCollection(Database database)
        {
            this.database = database;
        }

        // The table, or null when there is none; names compare without case.
        public Table this[string name, string schema] => database.Element.Elements("table")
            .Where(t => t.Attribute("name").Value.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                        t.Attribute("schema").Value.Equals(schema, StringComparison.OrdinalIgnoreCase))
            .Select(t => new Table(t)).FirstOrDefault();
    }

    // A catalog element that Scripter can script; Table is the table it hangs on (itself for a table).
    public abstract class CatalogObject
    {
        internal readonly XElement Element;
        internal readonly Table Table;

        internal CatalogObject(XElement element, Table table)
        {
            Element = element;
            Table = table ?? (Table)this;
        }

        public string Name => Attr("name");

        public Urn Urn => new Urn(this);

        internal string Attr(string name) => (string)Element.Attribute(name);

        // "[a], [b]" from an attribute holding "a,b".
        internal string ColumnList(string name) => "[" + Attr(name).Replace(",", "], [") + "]";

        internal virtual IEnumerable<string> Statements(string table, ScriptingOptions options) => Enumerable.Empty<string>();
    }

    /// <summary>
    /// In this stub the Urn holds the object itself, whereas SMO's Urn is an address string that
    /// the Scripter resolves through the server.
    /// </summary>
    public class Urn
    {
        internal readonly CatalogObject Object;

        internal Urn(CatalogObject obj)
        {
            Object = obj;
        }
    }

    public class Table : CatalogObject
    {
        internal Table(XElement element) : base(element, null) { }

        public string Schema => Attr("schema");

        public IEnumerable<Column> Columns => Element.Elements("column").Select(e => new Column(e, this));
        public IEnumerable<Index> Indexes => Element.Elements("index").Select(e => new Index(e, this));
        public IEnumerable<Trigger> Triggers => Element.Elements("trigger").Select(e => new Trigger(e, this));
        public IEnumerable<Check> Checks => Element.Elements("check").Select(e => new Check(e, this));
        public IEnumerable<ForeignKey> ForeignKeys => Element.Elements("foreignkey").Select(e => new ForeignKey(e, this));

        internal override IEnumerable<string> Statements(string table, ScriptingOptions options)
        {
            yield return "CREATE TABLE " + table + "(" + Environment.NewLine + string.Join("," + Environment.NewLine,
                Columns.Select(c => "\t[" + c.Name + "] " + c.Attr("type") + (c.Attr("nullable") == "false" ? " NOT NULL" : " NULL")))
                + Environment.NewLine + ")";
            if (!options.Permissions)
                yield break;
            foreach (XElement p in Element.Elements("permission"))
                yield return ((string)p.Attribute("type") == "Deny" ? "DENY " : "GRANT ") +
                    p.Attribute("action").Value.ToUpper() + " ON " + table +
                    (p.Attribute("column") != null ? " ([" + p.Attribute("column").Value + "])" : "") +
                    " TO [" + p.Attribute("grantee").Value + "]" +
                    ((string)p.Attribute("type") == "Grant_WGO" ? " WITH GRANT OPTION" : "");
        }
    }

    public class Column : CatalogObject
    {
        internal Column(XElement element, Table table) : base(element, table) { }

        public DefaultConstraint DefaultConstraint =>
            Element.Element("default") == null ? null : new DefaultConstraint(Element.Element("default"), Table);
    }

    public class Index : CatalogObject
    {
        internal Index(XElement element, Table table) : base(element, table) { }

        public IndexKeyType IndexKeyType => Enum.Parse<IndexKeyType>(Attr("key") ?? "None");

        internal override IEnumerable<string> Statements(string table, ScriptingOptions options)
        {
            string clustered = Attr("clustered") == "true" ? "CLUSTERED" : "NONCLUSTERED";
            string columns = " (" + ColumnList("columns") + ")";
            if (IndexKeyType == IndexKeyType.None)
                yield return "CREATE " + (Attr("unique") == "true" ? "UNIQUE " : "") + clustered + " INDEX [" + Name + "] ON " + table + columns;
            else
                yield return "ALTER TABLE " + table + " ADD CONSTRAINT [" + Name + "] " +
                    (IndexKeyType == IndexKeyType.DriPrimaryKey ? "PRIMARY KEY " : "UNIQUE ") + clustered + columns;
        }
    }

    public class Trigger : CatalogObject
    {
        internal Trigger(XElement element, Table table) : base(element, table) { }

        internal override IEnumerable<string> Statements(string table, ScriptingOptions options) => new[] { Element.Value.Trim() };
    }

    public class Check : CatalogObject
    {
        internal Check(XElement element, Table table) : base(element, table) { }

        internal override IEnumerable<string> Statements(string table, ScriptingOptions options) =>
            new[] { "ALTER TABLE " + table + " ADD CONSTRAINT [" + Name + "] CHECK (" + Element.Value + ")" };
    }

    public class DefaultConstraint : CatalogObject
    {
        internal DefaultConstraint(XElement element, Table table) : base(element, table) { }

        internal override IEnumerable<string> Statements(string table, ScriptingOptions options) =>
            new[] { "ALTER TABLE " + table + " ADD CONSTRAINT [" + Name + "] DEFAULT (" + Element.Value + ") FOR [" +
                    Element.Parent.Attribute("name").Value + "]" };
    }

    public class ForeignKey : CatalogObject
    {
        internal ForeignKey(XElement element, Table table) : base(element, table) { }

        internal override IEnumerable<string> Statements(string table, ScriptingOptions options) =>
            new[] { "ALTER TABLE " + table + " ADD CONSTRAINT [" + Name + "] FOREIGN KEY (" + ColumnList("columns") +
                    ") REFERENCES [" + Attr("refschema") + "].[" + Attr("reftable") + "] (" + ColumnList("refcolumns") + ")" };
    }

    /// <summary>
    /// Scripter reads only FileName, AnsiFile, AppendToFile, IncludeHeaders, SchemaQualify and
    /// Permissions, and ignores the rest. Unlike SMO, options such as DriAll, Indexes or Triggers
    /// add nothing to the script.
    /// </summary>
    public class ScriptingOptions
    {
        public string FileName { get; set; }
        public bool AnsiFile { get; set; }
        public bool AppendToFile { get; set; }
        public bool IncludeHeaders { get; set; }
        public bool SchemaQualify { get; set; }
        public bool Permissions { get; set; }
        public SqlServerVersion TargetServerVersion { get; set; }
        public bool ContinueScriptingOnError { get; set; }
        public bool ExtendedProperties { get; set; }
        public bool PrimaryObject { get; set; }
        public bool ToFileOnly { get; set; }
        public bool ConvertUserDefinedDataTypesToBaseType { get; set; }
        public bool DriAll { get; set; }
        public bool DriChecks { get; set; }
        public bool DriForeignKeys { get; set; }
        public bool Indexes { get; set; }
        public bool Triggers { get; set; }
        public bool NoFileGroup { get; set; }
        public bool NoTablePartitioningSchemes { get; set; }
        public bool SchemaQualifyForeignKeysReferences { get; set; }
    }

    public class Scripter
    {
        /// <summary>
        /// The server argument is ignored, because each Urn already carries its catalog element.
        /// </summary>
        public Scripter(Server server) { }

        public ScriptingOptions Options { get; } = new ScriptingOptions();

        // Writes each object's statements, each followed by GO, to Options.FileName.
        public void Script(Urn[] urns)
        {
            StringBuilder text = new StringBuilder();
            foreach (Urn urn in urns)
            {
                CatalogObject obj = urn.Object;
                string table = (Options.SchemaQualify ? "[" + obj.Table.Schema + "]." : "") + "[" + obj.Table.Name + "]";
                if (Options.IncludeHeaders)
                    text.AppendLine("/****** Object:  " + obj.GetType().Name + " [" + obj.Name + "] ******/");
                foreach (string statement in obj.Statements(table, Options))
                    text.AppendLine(statement).AppendLine("GO");
            }
            Encoding encoding = Options.AnsiFile ? Encoding.Latin1 : Encoding.Unicode;
            if (Options.AppendToFile)
                File.AppendAllText(Options.FileName, text.ToString(), encoding);
            else
                File.WriteAllText(Options.FileName, text.ToString(), encoding);
        }
    }
}
