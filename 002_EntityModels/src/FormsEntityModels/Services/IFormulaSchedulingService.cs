using System.Collections.Generic;

namespace QuaraZo.EntityModels.Services
{
    /// <summary>
    /// Represents a service that reports formula scheduling information.
    /// </summary>
    public interface IFormulaSchedulingService
    {
        /// <summary>
        /// Returns a new sequence of field-typed formulas sorted by scheduling order.
        /// The value of each formula will be set to empty string on return.
        /// </summary>
        /// <param name="formulaList"></param>
        /// <returns></returns>
        List<field_typed_formula> ScheduleFieldTypedFormulas(int formId, List<field_typed_formula> formulaList);

        /// <summary>
        /// Specifies whether any formula to be scheduled has caused a cycle.
        /// This method needs to be queried after all calls to all 'Scheduling...' methods.
        /// </summary>
        /// <returns><c>true</c> if a cycle exists; <c>false</c> otherwise.</returns>
        bool CycleExists();
    }
}
