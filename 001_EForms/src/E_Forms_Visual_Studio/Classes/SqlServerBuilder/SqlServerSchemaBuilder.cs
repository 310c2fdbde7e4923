/*
 * Builds a SQL Server script that creates one table per entity reachable from a process's starting
 * entity. BuildProcessSchema walks the entity graph depth first through GetOrCreateEntityTable,
 * filling the tables map (keyed by entity id) and the foreignKeys map (column to referenced
 * table); file members also pull in a single file table. GenerateCreateScript then turns that
 * state into one transaction: schema creation, a CREATE TABLE for every table, then an ALTER TABLE
 * constraint for every foreign key. BuildProcessSchema must run first, and since nothing clears
 * the maps, repeated builds add to the same script.
 */
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace E_Forms.Classes.SqlServerBuilder {
    /// <summary>
    /// Schema builder that returns a SQL Server sql script.
    /// Due to the lack of a proper ORM, and to support the variety of options they create, we need to build the SQL manually
    /// </summary>
    class SqlServerSchemaBuilder {

        string schemaName;
        Dictionary<string, string> options;
        /// <summary>
        /// Keyed by entity id, so each entity gets one table however many members point to it; the
        /// file table sits under FILE_TABLE_ENTITY_ID.
        /// </summary>
        Dictionary<int, Table> tables;
        /// <summary>
        /// Maps each referencing column to the table it points at; keys are Column objects compared
        /// by reference, since Column does not override equality.
        /// </summary>
        Dictionary<Column, Table> foreignKeys;
        /// <summary>
        /// Every constraint name GetUniqueValidName has handed out on this builder, so later names
        /// can be made distinct from earlier ones.
        /// </summary>
        HashSet<string> constraintNames;
        /// <summary>
        /// Name of the identity primary key every Table adds in its constructor, and the column
        /// every foreign key references.
        /// </summary>
        const string COLUMN_ID_NAME = "id";
        const int FILE_TABLE_ENTITY_ID = -3;
        const string FILE_TABLE_NAME = "lf_filetable";
        const int MAX_NAME_LENGTH = 128;    //SQL server maximum name length

        public SqlServerSchemaBuilder(string name) {
            this.schemaName = name;
            this.tables = new Dictionary<int, Table>();
            options = new Dictionary<string, string>();
            foreignKeys = new Dictionary<Column, Table>();
            constraintNames = new HashSet<string>();
        }

        public void SetOption(string option_name, string option_value) {
            if (this.options.ContainsKey(option_name)) this.options[option_name] = option_value;
            else this.options.Add(option_name, option_value);
        }

        public string Name {
            get { return schemaName; }
            set { schemaName = value; }
        }

        public void BuildProcessSchema(cf_bp_processes rootProcess) {
            
            // Only the starting entity is built directly; every other table comes from recursion
            // over members.
            GetOrCreateEntityTable(rootProcess.starting_entity, true);
        }


        private Table GetOrCreateEntityTable(entity root, bool isRoot = false) {
            
            // Memoizes by entity id. The table is added to the map before its members are walked,
            // so an entity met again further down the graph, including one in a cycle, returns the
            // existing table instead of recursing forever.
            if (tables.ContainsKey(root.id)) return tables[root.id];

            tables.Add(root.id, new Table(root.name, root.id, isRoot));
            
            Table currentTable = tables[root.id];
            

            foreach (member m in root.members) {
                //skip members pointing to direct parent
                if (root == m.entity_associated) continue;
                // A member whose associated entity is this same entity object is skipped above and
                // gets no column. Every other member becomes a column named after it; a repeated
                // member name, or one named id, makes AddColumn throw.
                Column c = currentTable.AddColumn(m.name, (primitive_type)m.member_type_id);
               
                // A file member stays an int column (isBinary is false) that references the file
                // table's id; the bytes themselves live in that table.
                if (m.member_type_id == (int)primitive_type.file) {
                    CreateForeignKey(c, GetFileTable());

                }
                //if member is an entity, create a foreign key
                if (m.entity_associated != null) {
                    // Recursion builds or fetches the referenced entity's table before the
                    // constraint is recorded.
                    Table dependent = GetOrCreateEntityTable(m.entity_associated);
                    c.SetForeignKey(m.entity_associated_id.Value);
                    CreateForeignKey(c, dependent);
                }
            };

            return currentTable;
        }

        /// <summary>
        /// Uses Dictionary.Add, so recording a second key for the same column, for instance a
        /// member that is both a file and entity-associated, throws ArgumentException.
        /// </summary>
        private void CreateForeignKey(Column primary, Table dependent) {
            foreignKeys.Add(primary, dependent);
        }
        

        /// <summary>
        /// Constraints are appended only after every CREATE TABLE, because recursion can record a
        /// reference from one table to another that is emitted later in the script.
        /// </summary>
        public string GenerateCreateScript(string dbName) {
            StringBuilder sb = new StringBuilder();
            
            // CREATE SCHEMA must be the first statement in its batch, so it runs through EXECUTE.
            // Its name passes through QuoteName and then QuoteLiteral because it sits inside
            // brackets inside an N'' literal: schema a]b'c becomes CREATE SCHEMA [a]]b'c] once the
            // literal is read.
            sb.Append($"USE [{QuoteName(dbName)}];BEGIN TRANSACTION " +
                $"BEGIN IF SCHEMA_ID(N'{QuoteLiteral(schemaName)}') IS NULL EXECUTE(N'CREATE SCHEMA [{QuoteLiteral(QuoteName(schemaName))}]'); ");

            //Create Tables
            foreach (Table table in tables.Values) {
                sb.Append(table.GenerateCreateScript(schemaName));
            }

            //Create foreign keys
            foreach (Column primary in foreignKeys.Keys) {
                // For a column customer on table order pointing to table client, the suggested
                // name is FK_order_customer_client_id.
                string fkname = GetUniqueValidName(
                        $"FK_{primary.Table.Name}_{primary.Name}_{foreignKeys[primary].Name}_{COLUMN_ID_NAME}");

                // WITH CHECK adds the constraint while validating existing rows, and CHECK
                // CONSTRAINT then enables it; both statements use the same unique name.
                sb.Append($"ALTER TABLE [{QuoteName(schemaName)}].[{QuoteName(primary.Table.Name)}] WITH CHECK " +
                        $"ADD CONSTRAINT [{QuoteName(fkname)}] FOREIGN KEY([{QuoteName(primary.Name)}]) " +
                        $"REFERENCES [{QuoteName(schemaName)}].[{QuoteName(foreignKeys[primary].Name)}] ({COLUMN_ID_NAME}) " +
                        $"\nALTER TABLE [{QuoteName(schemaName)}].[{QuoteName(primary.Table.Name)}] CHECK CONSTRAINT [{QuoteName(fkname)}] \n");
            }

            // END closes the BEGIN opened after BEGIN TRANSACTION, and COMMIT ends that
            // transaction.
            sb.Append(" END COMMIT");
            return sb.ToString();
        }

        /// <summary>
        /// Doubles closing brackets so a name can sit inside [...]: a]b becomes a]]b. A null name
        /// comes back null.
        /// </summary>
        private static string QuoteName(string name) {
            return name?.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles single quotes for use inside N'...' literals: it's becomes it''s.
        /// </summary>
        private static string QuoteLiteral(string value) {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Cuts the suggestion to 128 characters. If that exact name was issued before, it tries
        /// suffixes 0 to 998 and takes the first free one: FK_a_b_c_id issued once yields
        /// FK_a_b_c_id0 next, then FK_a_b_c_id1. The result is recorded so later calls avoid it.
        /// </summary>
        private string GetUniqueValidName(string suggestedName) {
            //shorten name
            if (suggestedName.Length > MAX_NAME_LENGTH) suggestedName = suggestedName.Substring(0, MAX_NAME_LENGTH);
            //Make sure name is unique 
            if(constraintNames.Contains(suggestedName)) {//append a number to make it unique
                for (int i = 0; i < 999; i++) {
                    if (!constraintNames.Contains($"{suggestedName}{i}")) {
                        suggestedName = $"{suggestedName}{i}";
                        break;
                    }
                }
            }
            constraintNames.Add(suggestedName);
            return suggestedName;

        }

        /// <summary>
        /// Creates or gets a reference to the filetable table
        /// </summary>
        /// <returns></returns>
        private Table GetFileTable() {
            // Created on the first file member and reused by every later one, so the script has at
            // most one file table.
            if (tables.ContainsKey(FILE_TABLE_ENTITY_ID))
                return tables[FILE_TABLE_ENTITY_ID];
            tables.Add(FILE_TABLE_ENTITY_ID, new FileTable());
            Table filetable = tables[FILE_TABLE_ENTITY_ID];
            // The base constructor has already added id; these add the name, extension and content
            // columns that FileTable's script expects.
            filetable.AddColumn("file_name", primitive_type.text);
            filetable.AddColumn("file_ext", primitive_type.text);
            Column file = filetable.AddColumn("file", primitive_type.file);
            // Marks the content column binary so it maps to varbinary(MAX) instead of the int used
            // by referencing file columns.
            file.SetAsBinary();
            return filetable;
        }

        /// <summary>
        /// Filetable is the only table that doesn't enter process schema and contains files as binary data.
        /// It's a special table that has to be overloaded to avoid sqlIDENTITY and string length calls in GenerateCreateScript
        /// </summary>
        private class FileTable : Table {
            /// <summary>
            /// The base constructor still adds an identity id column, but the overridden script
            /// below writes its own id definition without IDENTITY.
            /// </summary>
            public FileTable() : base(FILE_TABLE_NAME, FILE_TABLE_ENTITY_ID) {
                
            } 

            /// <summary>
            /// Writes the id, file_name and file definitions as fixed text and takes only file_ext
            /// from its Column, giving nvarchar(2000) NOT NULL. GetColumn would return null if
            /// GetFileTable had not added file_ext.
            /// </summary>
            public override string GenerateCreateScript(string schema) {
                StringBuilder columnsScript = new StringBuilder();
                columnsScript.Append("[id] int NOT NULL PRIMARY KEY\n,");
                columnsScript.Append("[file_name] nvarchar(255) NOT NULL\n,");
                columnsScript.Append(GetColumn("file_ext").GenerateCreateScript()).Append(",");
                columnsScript.Append("[file] varbinary(MAX) NOT NULL\n");

                StringBuilder optionsScript = new StringBuilder();
                return String.Format("CREATE TABLE [{0}].[{1}] (\n{2}) {3}\n", QuoteName(schema), FILE_TABLE_NAME, columnsScript.ToString(), optionsScript.ToString());
            }
        }

        /// <summary>
        /// One column definition; the parent reference lets foreign-key naming read the owning
        /// table's name.
        /// </summary>
        private class Column {
            private Table parent;
            private string name;
            private primitive_type type;
            /// <summary>
            /// Only consulted for file-typed columns, where it picks varbinary(MAX) over int.
            /// </summary>
            private bool isBinary;
            /// We do not support setting default values or null
            private bool isNullable, isPrimary, isIdentity;
            private int? foreignId;
            private Dictionary<string, string> options;

            public Column(Table parent, string name, primitive_type type, bool isNullable = false, bool isPrimary = false, bool isIdentity = false) {
                this.parent = parent;
                this.name = name;
                this.type = type;
                this.isNullable = isNullable;
                this.isPrimary = isPrimary;
                this.isIdentity = isIdentity;
                options = new Dictionary<string, string>();
            }

            public void SetForeignKey(int tableId) {
                this.foreignId = tableId;
            }

            public void SetAsBinary() {
                this.isBinary = true;
            }

            public void SetOption(string option_name, string option_value) {
                if (this.options.ContainsKey(option_name)) this.options[option_name] = option_value;
                else this.options.Add(option_name, option_value);
            }

            public string Name {
                get { return name; }
                set { name = value; }
            }

            public Table Table {
                get { return parent; }
            }

            public bool IsPrimary() {
                return isPrimary;
            }

            /// <summary>
            /// Maps the primitive type to a SQL type, then appends IDENTITY, PRIMARY KEY and
            /// nullability in that order. The id column renders as [id] int  IDENTITY(1,1) PRIMARY
            /// KEY NOT NULL plus a newline, and a text column city as [city] nvarchar(2000)  NOT
            /// NULL.
            /// </summary>
            public string GenerateCreateScript() {
                string sqlType;

                switch (type) {
                    case primitive_type.text:
                        sqlType = "nvarchar(2000)"; break;
                    case primitive_type.int32:
                        sqlType = "int"; break;
                    case primitive_type.single:
                        sqlType = "float"; break;
                    case primitive_type.date:
                        sqlType = "datetime2"; break;
                    case primitive_type.money:
                        sqlType = "decimal(19,4)"; break;
                    case primitive_type.file:
                        sqlType = (isBinary) ? "varbinary(MAX)" : "int"; break; //binary characters are kept on the filetable
                    case primitive_type.paragraph:
                        sqlType = "nvarchar(MAX)"; break;
                    case primitive_type.unknown:
                        sqlType = "int"; break;
                    case primitive_type.tod:
                        sqlType = "time"; break;
                    default:
                        // Any enum value not listed above stops script generation with an
                        // exception.
                        throw LFFormsExceptionFactory.Current.UnexpectedError("PH: Unknown data type");
                }

                StringBuilder optionsScript = new StringBuilder();
                if (isIdentity) {
                    optionsScript.Append(" IDENTITY(1,1)");
                }
                foreach (string key in options.Keys) {
                    //No options supported yet
                }

                if (isPrimary) {
                    optionsScript.Append(" PRIMARY KEY");
                } if (isNullable) {
                    optionsScript.Append(" NULL");
                }
                else {
                    optionsScript.Append(" NOT NULL");
                }

                // The trailing newline matters: Table.GenerateCreateScript trims two characters,
                // counting on each column script ending with a newline followed by its comma.
                return String.Format("[{0}] {1} {2}\n", QuoteName(name), sqlType, optionsScript.ToString());
            }
        }

        private class Table {

            private string name;
            private int entity_id;
            private Dictionary<string, string> options;
            //By using a dictionary instead of a list, we can easily reference columns
            private Dictionary<string, Column> columns;

            public Table(string name, int entity_id, bool isRoot = false) {
                this.name = name;
                this.entity_id = entity_id;
                options = new Dictionary<string, string>();
                columns = new Dictionary<string, Column>();

                // Every table starts with the identity primary key column id, so it is emitted
                // first and every foreign key can reference it.
                AddColumn(COLUMN_ID_NAME, primitive_type.unknown, false, true, true);
                
            }

            /// <summary>
            /// Rejects a duplicate column name with an exception before adding anything; otherwise
            /// returns the column just added.
            /// </summary>
            public Column AddColumn(string name, primitive_type type, bool isNullable = false,
                bool isPrimary = false, bool isIdentity = false) {

                if (columns.ContainsKey(name))
                    throw LFFormsExceptionFactory.Current.UnexpectedError("PH: column already exists");

                columns.Add(name, new Column(this, name, type, isNullable, isPrimary, isIdentity));
                return columns.Last().Value;
            }

            /// <summary>
            /// Returns null, not an exception, when the name is absent.
            /// </summary>
            public Column GetColumn(string name) {
                if (columns.ContainsKey(name))
                    return columns[name];
                return null;
            }

            public string Name {
                get { return name; }
                set { name = value; }
            }

            public void SetOption(string option_name, string option_value) {
                if (this.options.ContainsKey(option_name)) this.options[option_name] = option_value;
                else this.options.Add(option_name, option_value);
            }

            /// <summary>
            /// Tables built here only flag id as primary, so this yields that single column.
            /// </summary>
            public List<Column> GetPrimaryColumns() {
                List<Column> primaries = new List<Column>();
                foreach (Column c in columns.Values) {
                    if (c.IsPrimary()) primaries.Add(c);
                }
                return primaries;
            }

            public virtual string GenerateCreateScript(string schema) {
                StringBuilder columnsScript = new StringBuilder();
                foreach (Column c in columns.Values) {
                    columnsScript.Append(c.GenerateCreateScript()).Append(",");
                }
                // Each column contributes its script plus a comma, so the buffer ends in a newline
                // and a comma; dropping two characters removes both.
                if (columnsScript.Length > 0)
                    columnsScript.Length -= 2; //remove last comma and line break

                StringBuilder optionsScript = new StringBuilder();

                return String.Format("CREATE TABLE [{0}].[{1}] (\n{2}) {3}\n", QuoteName(schema), QuoteName(name), columnsScript.ToString(), optionsScript.ToString());
            }
        }
    }
}
