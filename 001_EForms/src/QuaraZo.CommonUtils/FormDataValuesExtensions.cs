using E_Forms.Classes;

namespace QuaraZo.CommonUtils
{
    /// <summary>The form data the session keeps (SessionVariables.FormDataValues, part 005) as the web application's FormDataSet.</summary>
    public static class FormDataValuesExtensions
    {
        /// <summary>
        /// Keeps <paramref name="formData"/> for the form <paramref name="id"/>. With <paramref name="addReadOnlyContent"/>
        /// its read-only field values replace those kept for the form; without, the ones kept before stay (a later store
        /// only updates the form's state).
        /// </summary>
        public static void AddFormDataValues(this SessionVariables.FormDataCacheManager cache, string id, FormDataSet formData, bool addReadOnlyContent)
        {
            var kept = cache.Get(id) as FormDataSet;
            if (!addReadOnlyContent && kept != null && kept != formData && kept.readonlyFields != null)
            {
                formData.readonlyFields = kept.readonlyFields;
                formData.cachedReadonlyFields = kept.cachedReadonlyFields;
            }
            cache.Set(id, formData);
        }

        /// <summary>The form data kept for the form <paramref name="id"/>; null when the form was not handed out in this session.</summary>
        public static FormDataSet GetValue(this SessionVariables.FormDataCacheManager cache, string id)
        {
            return cache.Get(id) as FormDataSet;
        }
    }
}
