/*
 * Builds the XML process definition for one business process id, writing Forms, Attributes, Fields
 * and UserTasks elements in that order over one open database connection. Forms and user tasks are
 * copied straight from SQL rows. Attributes come from repository and query-service models that
 * RecursionLocateVariables walks recursively, and that walk also fills a shared map from address
 * attribute ids to their mapped member variables. Fields are then read by SQL, and a field whose
 * attribute id is in that map becomes one Field element per address member, so attributes must be
 * written before fields.
 */
using E_Forms.Infrastructure;
using QuaraZo.SharedServices.DataContracts;
using AttributeDC = E_Forms.WebApi.Version1.DataContracts.AttributeDC;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

namespace QuaraZo.Api.Requests
{
    /// <summary>
    ///     A request to get the process definition of a given business process.
    /// </summary>
    internal sealed class GetProcessDefinitionRequest : XmlApiRequest
    {
        /// <summary>
        /// Parses the id with int.Parse, so a null or non-numeric string throws before the range
        /// check. Zero is accepted and any negative value throws ArgumentOutOfRangeException.
        /// </summary>
        public GetProcessDefinitionRequest(string businessProcessId)
        {
            BusinessProcessId = int.Parse(businessProcessId);
            if (BusinessProcessId < 0)
            {
                throw new ArgumentOutOfRangeException("BusinessProcessId",
                    "The business process id must be non-negative.");
            }
        }

        /// <summary>
        /// Set once in the constructor and bound as the bp_id parameter of every SQL query in this
        /// class.
        /// </summary>
        public int BusinessProcessId { get; private set; }

        protected override string ResponseType
        {
            get { return "ProcessDefinition"; }
        }

        /// <summary>
        /// The order of the four writes sets the order of the child elements.
        /// WriteFieldsOfProcessToResponse also depends on addressVariables having been filled by
        /// WriteAttributesOfProcessToResponse first.
        /// </summary>
        protected override void WriteResponseXml(XmlWriter writer)
        {
            using (var connection = OpenSqlConnection())
            {
                WriteFormsOfProcessToResponse(writer, connection);

                // Build a map of attributes that that are deemed part of
                // a HashMap/Dictionary Collection. This will help facilitate
                // the distinguishing between field member path of two conjoined
                // address attributes i.e. 'Person1_City', 'Search_Street'
                var addressVariables = new Dictionary<int, List<VariableDC>>();
                // Runs its own query on the same connection, and the resulting map is passed to
                // the attribute writer as its parentAttributes argument.
                var attributesMappingSystemCollections = this.RetrieveMapOfAttributesToCollectionIds(connection);

                WriteAttributesOfProcessToResponse(writer, connection, attributesMappingSystemCollections, addressVariables);
                WriteFieldsOfProcessToResponse(writer, connection, addressVariables);
                WriteUserTasksOfProcessToResponse(writer, connection);
            }
        }

        /// <summary>
        ///     Writes the fields of this process to the response.
        /// </summary>
        private void WriteFieldsOfProcessToResponse(XmlWriter writer, DbConnection connection, IDictionary<int, List<VariableDC>> addressAttrs)
        {
            // Fields is always written, and it is left empty when the query returns no rows.
            writer.WriteStartElement("Fields");

            // WriteFieldXml creates this only when a row has choices and hands it back, so it is
            // reused for later rows and is never allocated when no row has choices.
            JavaScriptSerializer serializer = null;

            using (var command = connection.CreateCommand())
            {
                // The column order of this query fixes the reader indexes 0 to 12 used below.
                command.CommandText = this.BuildGetProcessFieldsQuery(connection);
                AddBusinessProcessIdParameter(command);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var label = GetStringFromReader(reader, 0);
                        var id = GetIntFromReader(reader, 1);
                        var type = GetStringFromReader(reader, 2);
                        var tooltip = GetStringFromReader(reader, 3);
                        var position = GetIntFromReader(reader, 4);
                        var choicesString = GetStringFromReader(reader, 5);
                        var otherChoice = GetStringFromReader(reader, 6);
                        // is_otherallowed and is_valueused count as true only when they equal
                        // exactly 1.
                        var isOtherAllowed = GetShortFromReader(reader, 7) == 1;
                        var isValueUsed = GetShortFromReader(reader, 8) == 1;
                        var formId = GetIntFromReader(reader, 9);
                        var attrId = GetIntFromReader(reader, 10);
                        var memberPath = GetStringFromReader(reader, 11);
                        // Column 12 is fields.show_time in the query, and any non-zero value sets
                        // HasPrimaryOption to true.
                        var hasPrimaryOption = GetShortFromReader(reader, 12) != 0;

                        List<VariableDC> addressAttributes;

                        // An attribute that is not registered as an address attribute gives
                        // exactly one Field element, carrying the row's own attribute id and
                        // member path.
                        if (addressAttrs.TryGetValue(attrId, out addressAttributes) == false)
                        {
                            serializer = this.WriteFieldXml(writer, serializer, label, id, type, tooltip, position, choicesString, otherChoice, isOtherAllowed, isValueUsed, formId, attrId, memberPath, hasPrimaryOption);
                        }
                        else
                        {
                            // An address attribute gives one Field per mapped member, all with the
                            // row's label, field id and form id but each with that member's
                            // AttributeId and MemberPath. For example, a field on address
                            // attribute 12 with members 13 and 14 writes two Field elements, with
                            // AttributeID 13 and 14.
                            foreach (var addressAttr in addressAttributes)
                            {
                                serializer = this.WriteFieldXml(writer, serializer, label, id, type, tooltip, position, choicesString, otherChoice, isOtherAllowed, isValueUsed, formId, addressAttr.AttributeId.Value, addressAttr.MemberPath, hasPrimaryOption);
                            }
                        }
                    }
                }
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one Field element and returns either the serializer passed in or a newly created
        /// one, so the caller can keep it for later rows.
        /// </summary>
        private JavaScriptSerializer WriteFieldXml(XmlWriter writer, JavaScriptSerializer serializer, string label, int id, string type, string tooltip, int position, string choicesString, string otherChoice, bool isOtherAllowed, bool isValueUsed, int formId, int attributeId, string memberPath, bool hasPrimaryOption)
        {
            writer.WriteStartElement("Field");
            XmlUtilities.WriteAttributeString(writer, "AttributeID", attributeId);
            XmlUtilities.WriteAttributeString(writer, "FieldID", id);
            XmlUtilities.WriteAttributeString(writer, "FormID", formId);
            // String values are written directly, while the integer ids and Position go through
            // XmlUtilities.
            writer.WriteAttributeString("Label", label);
            writer.WriteAttributeString("Type", type);
            writer.WriteAttributeString("Tooltip", tooltip);
            XmlUtilities.WriteAttributeString(writer, "Position", position);
            writer.WriteAttributeString("IsValueUsed", isValueUsed.ToString());
            writer.WriteAttributeString("MemberPath", memberPath);
            writer.WriteAttributeString("HasPrimaryOption", hasPrimaryOption.ToString());

            // Choices, IsOtherAllowed and OtherChoice are written only when the choices text is
            // non-empty and is not the literal empty JSON array "[]".
            if (!String.IsNullOrEmpty(choicesString) && !String.Equals(choicesString, "[]"))
            {
                writer.WriteAttributeString("IsOtherAllowed", isOtherAllowed.ToString());
                writer.WriteAttributeString("OtherChoice", otherChoice);
                if (serializer == null)
                {
                    // MaxJsonLength is raised to Int32.MaxValue so that long choice lists are not
                    // rejected by the serializer's default length limit.
                    serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                }

                writer.WriteStartElement("Choices");
                this.WriteChoices(writer, choicesString, serializer);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            return serializer;
        }

        /// <summary>
        ///     Writes the string of choices.
        /// </summary>
        private void WriteChoices(XmlWriter writer, string choiceString, JavaScriptSerializer serializer)
        {
            // Any failure while parsing or writing, such as invalid JSON or an element that fails
            // the cast, goes to HandleException instead of propagating. The Choices element then
            // keeps whatever Choice elements were written before the failure.
            try
            {
                var choicesToBeDeserialized = choiceString;
                // A bare object is wrapped to form an array, so {"Red":"1","Blue":"2"} becomes
                // [{"Red":"1","Blue":"2"}]. The wrap happens only when the text neither starts
                // with "[" nor ends with "]".
                if (!choiceString.StartsWith("[") && !choiceString.EndsWith("]"))
                {
                    choicesToBeDeserialized = string.Format("{0}{1}{2}", "[", choiceString, "]");
                }

                var choices = (object[])serializer.DeserializeObject(choicesToBeDeserialized);
                if (choices != null)
                {
                    foreach (var choice in choices)
                    {
                        // Each array element must deserialize to a dictionary, and every key/value
                        // pair becomes its own Choice. The example above therefore writes Choice
                        // Label="Red" Value="1" and Choice Label="Blue" Value="2".
                        var choiceDictionary = (Dictionary<string, object>)choice;
                        foreach (var pair in choiceDictionary)
                        {
                            writer.WriteStartElement("Choice");
                            writer.WriteAttributeString("Label", pair.Key);
                            writer.WriteAttributeString("Value", Convert.ToString(pair.Value));
                            writer.WriteEndElement();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.HandleException(ex);
            }
        }

        /// <summary>
        ///     Writes a variable as an attribute of this process to the response.
        /// </summary>
        private void WriteVariable(XmlWriter writer, VariableDC variable, string fieldtype, string variableType, string parentAttribute, ISet<string> writtenAttributes, string variableNameOverride = null)
        {
            // Variables without an AttributeId are never written. The set of attribute id strings
            // is shared across the whole Attributes pass, so each id is written at most once and
            // the first call's name, type and parent are the ones kept.
            if (variable.AttributeId != null)
            {
                if (writtenAttributes.Add(variable.AttributeId.ToString()))
                {
                    writer.WriteStartElement("Attribute");
                    writer.WriteAttributeString("ID", variable.AttributeId.ToString());
                    // The override lets address members be written under a combined name such as
                    // "Home_City" instead of their own name.
                    writer.WriteAttributeString("Name", variableNameOverride != null ? variableNameOverride : variable.Name);
                    writer.WriteAttributeString("Type", fieldtype);
                    writer.WriteAttributeString("VType", variableType);
                    if (!string.IsNullOrEmpty(parentAttribute))
                    {
                        writer.WriteAttributeString("Parent", parentAttribute);
                    }
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Walks one variable tree, writing Attribute elements and recording address attributes in
        /// systemCollectionVariables for the later field pass. attrType is the attribute's
        /// DefaultFieldType only at the top level, and recursive calls pass null, so the rules that
        /// test attrType apply only to root variables.
        /// </summary>
        private void RecursionLocateVariables(
            XmlWriter writer,
            VariableDC variable,
            FieldDCList fields,
            VariableDC parent,
            IDictionary<int, List<VariableDC>> systemCollectionVariables,
            ISet<string> writtenAttributes,
            string attrType)
        {
            // Variables with Members are treated as containers, and leaf variables are handled in
            // the else branch.
            if (variable.Members != null)
            {
                // For collections & tables we need to write the base attribute regardless.
                // We need to separate members because they may not relate to the base attribute,
                // as is the case with address fields.
                if (variable.EntityType == "Custom")
                {
                    // For Custom entities, only the base attribute is written here, as "table" or
                    // "collection". Any other attrType writes nothing for the base, but the
                    // members are still walked below.
                    if (string.Equals(attrType, "Table", StringComparison.OrdinalIgnoreCase))
                    {
                        this.WriteVariable(writer, variable, "table", string.Empty, null, writtenAttributes);
                    }
                    else if (string.Equals(attrType, "collection", StringComparison.OrdinalIgnoreCase))
                    {
                        this.WriteVariable(writer, variable, "collection", string.Empty, null, writtenAttributes);
                    }
                }
                else if (variable.EntityType == "System" && (variable.EntityName == "Address" || string.Equals(attrType, "address", StringComparison.OrdinalIgnoreCase)))
                {
                    // Only members that carry an AttributeId are kept for the field fan-out.
                    var mappedMembers = new List<VariableDC>();
                    foreach (var member in variable.Members)
                    {
                        if (member.AttributeId != null)
                        {
                            mappedMembers.Add(member);
                        }
                    }

                    var isMapped = false;
                    if (mappedMembers.Count > 0)
                    {
                        var attributeId = variable.AttributeId.Value;
                        // The first visit to an address attribute registers it. A later visit with
                        // the same id, or an address with no mapped members, returns early, so its
                        // members are not written again.
                        if (!systemCollectionVariables.ContainsKey(attributeId))
                        {
                            systemCollectionVariables.Add(attributeId, mappedMembers);
                            isMapped = true;
                        }
                    }

                    if (!isMapped)
                    {
                        return;
                    }
                }
                else if (string.Equals(variable.Type, "complex", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(attrType))
                {
                    // Render complex base variables
                    this.WriteVariable(writer, variable, attrType, variable.Type, parent != null ? parent.AttributeId.ToString() : null, writtenAttributes);
                }

                // Render all of the variable in question's children
                foreach (var member in variable.Members)
                {
                    // Address members are written directly as "address" attributes instead of
                    // being recursed into, named from the address and member, so variable "Home"
                    // with member "City" gives "Home_City". Their Parent is the address's own
                    // parent, not the address itself.
                    if (variable.EntityType == "System" && (variable.EntityName == "Address" || string.Equals(attrType, "address", StringComparison.OrdinalIgnoreCase)))
                    {
                        var memberName = string.Format("{0}_{1}", variable.Name, member.Name);
                        this.WriteVariable(writer, member, "address", string.Empty, parent != null ? parent.AttributeId.ToString() : null, writtenAttributes, memberName);
                    }
                    else
                    {
                        // Non-address members recurse with this variable as their parent and with
                        // a null attrType.
                        this.RecursionLocateVariables(
                            writer,
                            member,
                            fields,
                            variable,
                            systemCollectionVariables,
                            writtenAttributes,
                            null);
                    }
                }
            }
            else
            {
                // A leaf is written only if some field maps to its AttributeId, and the first such
                // field's type becomes the Attribute's Type. Leaves that no field maps to produce
                // nothing.
                var field = fields.FirstOrDefault(f => f.AttributeMapped == variable.AttributeId);

                if (field != null)
                {
                    this.WriteVariable(writer, variable, field.Type, variable.Type, parent != null ? parent.AttributeId.ToString() : null, writtenAttributes);
                }
            }
        }

        /// <summary>
        /// Loads the root processes of this business process, the distinct fields on their forms
        /// and their non-deleted dataset attributes through the query services. It then walks each
        /// attribute's variable tree once, in attribute order.
        /// </summary>
        private void WriteAttributesOfProcessToResponse(XmlWriter writer, DbConnection connection, IDictionary<int, int> parentAttributes, IDictionary<int, List<VariableDC>> addressVariables)
        {
            writer.WriteStartElement("Attributes");
            using (var command = connection.CreateCommand())
            {
                // Acquire necessary data models
                var rootProcesses = FormsAppContext.Current.BusinessProcessRepository.GetRootProcessesByBusinessProcessId(BusinessProcessId);
                var fieldService = new E_Forms.WebApi.Version1.QueryServices.FieldServices("all", "attributeMapped,type");
                var fields = fieldService.Get(rootProcesses.SelectMany(i => i.cf_forms).SelectMany(f => f.cf_fields).Distinct());
                var attributeService = new E_Forms.WebApi.Version1.QueryServices.AttributeServices("all", "all", "members", "all");
                var attributes = attributeService.Get(rootProcesses.SelectMany(i => i.cf_bp_dataset).Where(a => a.is_deleted != 1));
                var writtenAttributes = new HashSet<string>();

                // Indexes attributes by MemberPath for use by FindParentVariable, and when two
                // attributes share a path the later one wins.
                var attributeMappedToFields = new Dictionary<string, AttributeDC>();
                foreach (var attribute in attributes)
                {
                    if (attribute.MemberPath != null)
                    {
                        attributeMappedToFields[attribute.MemberPath] = attribute;
                    }
                }

                foreach (var attribute in attributes)
                {
                    // For a complex attribute nested in another, this finds the enclosing
                    // attribute's variable to use as the parent, and otherwise returns null.
                    var complexCollectionNameXRef = FindParentVariable(attributeMappedToFields, attribute);

                    // Recursively go through attribute data models
                    this.RecursionLocateVariables(
                        writer,
                        attribute.Variable,
                        fields,
                        complexCollectionNameXRef,
                        addressVariables,
                        writtenAttributes,
                        attribute.DefaultFieldType);
                }
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Applies only to complex attributes whose MemberPath contains "_.", and looks up the path
        /// prefix up to and including the first underscore. For example, "Person_.Address" has its
        /// underscore at index 6, so "Person_" is looked up. A path starting with "_" or a prefix
        /// with no matching attribute gives null.
        /// </summary>
        private static VariableDC FindParentVariable(Dictionary<string, AttributeDC> complexCollectionAttrMap, AttributeDC attr)
        {
            VariableDC complexCollectionNameXRef = null;

            if (attr.MemberPath != null
                && attr.MemberPath.Contains("_.")
                && attr.Variable != null
                && String.Equals(attr.Variable.Type, "complex", StringComparison.OrdinalIgnoreCase))
            {
                AttributeDC parentAttribute;
                var attributePath = attr.MemberPath;
                var parentVariableNameIndex = attributePath.IndexOf('_');

                if (parentVariableNameIndex > 0)
                {
                    var parentMemberPath = attributePath.Substring(0, parentVariableNameIndex + 1);
                    if (complexCollectionAttrMap.TryGetValue(parentMemberPath, out parentAttribute))
                    {
                        complexCollectionNameXRef = parentAttribute.Variable;
                    }
                }
            }

            return complexCollectionNameXRef;
        }

        /// <summary>
        /// Writes one Form element, with ID, Name and Title, for each form mapped to any process of
        /// this business process.
        /// </summary>
        private void WriteFormsOfProcessToResponse(XmlWriter writer, DbConnection connection)
        {
            writer.WriteStartElement("Forms");

            using (var command = connection.CreateCommand())
            {
                command.CommandText = BuildRetrieveFormInfoQuery(connection);
                AddBusinessProcessIdParameter(command);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var id = GetIntFromReader(reader, 0);
                        var name = GetStringFromReader(reader, 1);
                        var title = GetStringFromReader(reader, 2);

                        writer.WriteStartElement("Form");
                        XmlUtilities.WriteAttributeString(writer, "ID", id);
                        writer.WriteAttributeString("Name", name);
                        writer.WriteAttributeString("Title", title);
                        writer.WriteEndElement();
                    }
                }
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one UserTask element for each non-deleted step of type 'userTask' in this
        /// business process's processes.
        /// </summary>
        private void WriteUserTasksOfProcessToResponse(XmlWriter writer, DbConnection connection)
        {
            writer.WriteStartElement("UserTasks");

            using (var command = connection.CreateCommand())
            {
                command.CommandText = BuildRetrieveUserTaskInfoQuery(connection);
                AddBusinessProcessIdParameter(command);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var id = GetIntFromReader(reader, 0);
                        var name = GetStringFromReader(reader, 1);

                        writer.WriteStartElement("UserTask");
                        XmlUtilities.WriteAttributeString(writer, "ID", id);
                        writer.WriteAttributeString("Name", name);
                        writer.WriteEndElement();
                    }
                }
            }

            writer.WriteEndElement();
        }

        /// <summary>
        ///     Older versions of Forms contained a bug that did not properly assign the correct Member Path.
        ///     SQL corrected the value this bug, however, we still need to compensate for this behavior on the designer side.
        ///     That being said, we retrieve the variables mapping correctly as SQL would all along.
        ///     "ChildMemberId-ParentDataSetItemId"
        /// </summary>
        private Dictionary<int, int> RetrieveMapOfAttributesToCollectionIds(DbConnection connection)
        {
            // Maps attribute ids to the attribute id of the collection they belong to, using 0 for
            // attributes whose two entity columns are equal.
            var result = new Dictionary<int, int>();

            // A mapping of StartEntityId to Multiplicity where 'DataSetItemId == EntityAssociatedId' and 'ParentEntityId == StartEntityId'.
            var startIdMultMapping = new Dictionary<int, int>();

            // Members of Collection
            var membersOfCollection = new Dictionary<int, int>();

            using (var command = connection.CreateCommand())
            {
                command.CommandText = this.BuildGetCollectionAttributesQuery(connection);
                AddBusinessProcessIdParameter(command);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var attributeId = GetIntFromReader(reader, 0);
                        var startEntityId = GetIntFromReader(reader, 1);
                        var parentEntityId = GetIntFromReader(reader, 2);

                        // Can be NULL or have a value
                        var multiplicity = reader.IsDBNull(3) ? null : (int?)GetIntFromReader(reader, 3);

                        // Can be NULL or have a value
                        var entityAssociatedId = reader.IsDBNull(4) ? null : (int?)GetIntFromReader(reader, 4);

                        // When the two entity ids are equal, the attribute is recorded with value
                        // 0. Otherwise it is remembered with its startEntityId so it can be
                        // matched after all rows are read.
                        if (parentEntityId == startEntityId)
                        {
                            result[attributeId] = 0;
                        }
                        else
                        {
                            membersOfCollection[attributeId] = startEntityId;
                        }

                        // A row with both multiplicity and entity_associated_id marks that
                        // attribute as a possible collection owner, stored under its attribute id
                        // with the associated entity id as the value.
                        if (multiplicity.HasValue && entityAssociatedId.HasValue)
                        {
                            startIdMultMapping[attributeId] = entityAssociatedId.Value;
                        }
                    }

                    // Each remembered member is matched to an owner whose associated entity id
                    // equals its startEntityId. For example, attribute 5 with both entity ids 10,
                    // multiplicity 2 and associated entity 20 gives result[5] = 0 and an owner
                    // entry 5→20. Attribute 7 with startEntityId 20 and a different parentEntityId
                    // then gets result[7] = 5, and a member with no match is left out of the
                    // result.
                    foreach (var pair in membersOfCollection)
                    {
                        if (startIdMultMapping.ContainsValue(pair.Value))
                        {
                            // If several owners share the same value, the first one found while
                            // enumerating the dictionary is used.
                            result[pair.Key] = startIdMultMapping.Where(v => v.Value == pair.Value).First().Key;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The column order must match reader indexes 0 to 12 in WriteFieldsOfProcessToResponse.
        /// Only rows whose dataset entry has is_deleted NULL or 0 are returned.
        /// </summary>
        private string BuildGetProcessFieldsQuery(DbConnection connection)
        {
            var template = new StringBuilder();

            template.Append("Select fields.label, fields.field_id, fields.type, fields.tooltip, fields.position, ");
            template.Append("fields.choices, fields.other_choice, fields.is_otherallowed, fields.is_valueused, ");
            template.Append("fields.form_id, dataset.attribute_id, dataset.member_path, fields.show_time ");
            template.Append("from cf_bp_dataset as dataset ");
            template.Append("inner join members as m on m.id = dataset.member_id ");
            template.Append("inner join cf_bp_processes as processes on processes.process_id = dataset.process_id ");
            template.Append("inner join cf_fields as fields on dataset.attribute_id = fields.attribute_id  ");
            template.Append("where processes.bp_id = {0}bp_id and (dataset.is_deleted is NULL OR dataset.is_deleted = 0)");

            // {0} is replaced with the provider's parameter prefix, forming the placeholder for
            // the bp_id parameter that AddBusinessProcessIdParameter adds.
            return string.Format(template.ToString(), GetDatabaseParameterPrefix(connection));
        }

        /// <summary>
        /// Returns dataset rows of the business process without filtering on is_deleted, and these
        /// rows feed RetrieveMapOfAttributesToCollectionIds.
        /// </summary>
        private string BuildGetCollectionAttributesQuery(DbConnection connection)
        {
            var template = new StringBuilder();
            template.Append("Select attribute_id,parent_entity_id,start_entity_id,multiplicity,entity_associated_id ");
            template.Append("from cf_bp_dataset as dataset ");
            template.Append("inner join dbo.members as m on dataset.member_id = dataset.member_id ");
            template.Append("inner join cf_bp_processes as processes on processes.process_id = dataset.process_id  ");
            template.Append("where m.id = dataset.member_id and processes.bp_id = {0}bp_id");

            return string.Format(template.ToString(), GetDatabaseParameterPrefix(connection));
        }

        private string BuildRetrieveFormInfoQuery(DbConnection connection)
        {
            return string.Format("select forms.form_id, forms.name, forms.title from cf_forms as forms inner join cf_form_process_mapping as mapping on mapping.form_id = forms.form_id inner join cf_bp_processes as processes on processes.process_id = mapping.process_id where processes.bp_id = {0}bp_id", GetDatabaseParameterPrefix(connection));
        }

        private string BuildRetrieveUserTaskInfoQuery(DbConnection connection)
        {
            return string.Format("select steps.step_id, steps.name from cf_bp_steps as steps inner join cf_bp_processes as processes on processes.process_id = steps.process_id where processes.bp_id = {0}bp_id and steps.step_type = 'userTask' and steps.is_deleted = 0", GetDatabaseParameterPrefix(connection));
        }

        /// <summary>
        /// Each query built in this class contains exactly one bp_id placeholder, which is filled
        /// from BusinessProcessId.
        /// </summary>
        private void AddBusinessProcessIdParameter(DbCommand command)
        {
            command.Parameters.Add(CreateParameter("bp_id", BusinessProcessId, command));
        }
    }
}
