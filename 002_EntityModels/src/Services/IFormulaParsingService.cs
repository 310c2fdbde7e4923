/*
 * Formula parsing contract; field-typed parsing returns a set of integers, while dataset-typed
 * parsing returns nothing.
 */
using System.Collections.Generic;

namespace QuaraZo.EntityModels.Services
{
    public interface IFormulaParsingService
    {
        HashSet<int> ParseFieldTyped(int formId, List<member> memberList, field_typed_formula formula);

        void ParseDatasetTyped(List<member> memberList, dataset_typed_formula formula);
    }
}
