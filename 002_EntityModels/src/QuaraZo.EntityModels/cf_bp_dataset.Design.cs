using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_section_attributes
    {
        /// <summary>The process's variables that stand alone (not in a table or collection), not deleted, in id order.</summary>
        public static List<cf_bp_section_attributes> GetProcessSectionAttributes(IEntityContext appContext, int processId)
        {
            return appContext.GetPersistenceContext().cf_bp_section_attributes
                .Where(a => a.process_id == processId && (a.is_deleted == null || a.is_deleted == 0))
                .OrderBy(a => a.attribute_id).ToList();
        }

        /// <summary>The names of the forms with a field of the variable <paramref name="attributeId"/>.</summary>
        public static List<string> GetFormNameListOfSingleAttribute(IEntityContext appContext, int attributeId)
        {
            return appContext.GetPersistenceContext().cf_fields.Where(f => f.attribute_id == attributeId)
                .Select(f => f.cf_forms.name).Distinct().OrderBy(n => n).ToList();
        }
    }

    public partial class cf_bp_dataset_collections
    {
        /// <summary>The process's tables and collections, not deleted, in id order.</summary>
        public static List<cf_bp_dataset_collections> GetProcessCollections(IEntityContext appContext, int processId)
        {
            return appContext.GetPersistenceContext().cf_bp_dataset_collections
                .Where(c => c.process_id == processId && (c.is_deleted == null || c.is_deleted == 0))
                .OrderBy(c => c.attribute_id).ToList();
        }

        /// <summary>The ids of the tables and collections that the form <paramref name="formId"/> has a field of.</summary>
        public static List<int> GetFormCollections(IEntityContext appContext, int formId)
        {
            IFormsEntities context = appContext.GetPersistenceContext();
            return context.cf_fields.Where(f => f.form_id == formId && f.attribute_id != null)
                .Join(context.cf_bp_dataset_collections, f => f.attribute_id.Value, c => c.attribute_id, (f, c) => c.attribute_id)
                .Distinct().ToList();
        }
    }

    public partial class cf_bp_collection_attributes
    {
        /// <summary>The variables (not deleted) of each of <paramref name="collections"/>, by the table's or collection's id.</summary>
        public static Dictionary<int, List<cf_bp_collection_attributes>> GetProcessCollectionAttributes(IEntityContext appContext, IEnumerable<cf_bp_dataset_collections> collections)
        {
            List<int> ids = collections.Select(c => c.attribute_id).ToList();
            var attributes = appContext.GetPersistenceContext().cf_bp_collection_attributes
                .Where(a => ids.Contains(a.collection_id) && (a.is_deleted == null || a.is_deleted == 0)).ToList();
            return ids.ToDictionary(id => id, id => attributes.Where(a => a.collection_id == id).ToList());
        }

        /// <summary>The names of the forms with a field of the table or collection <paramref name="collectionId"/>.</summary>
        public static List<string> GetFormNameListOfSingleCollection(IEntityContext appContext, int collectionId)
        {
            return cf_bp_section_attributes.GetFormNameListOfSingleAttribute(appContext, collectionId);
        }
    }
}
