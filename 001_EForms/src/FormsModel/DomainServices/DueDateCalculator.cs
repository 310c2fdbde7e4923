using System;
using System.Globalization;
using QuaraZo.CommonUtils.Exceptions;

namespace FormsModel.DomainServices
{
    /// <summary>Reads the due dates users give to tasks.</summary>
    public interface IDueDateCalculator
    {
        DateTime? ParseDueDate(string dueDate);
    }

    /// <summary>Reads the due date a user gives to a task, as the user wrote it (in the user's own time zone).</summary>
    public class DueDateCalculator : IDueDateCalculator
    {
        /// <summary>
        /// The date and time <paramref name="dueDate"/> names (ISO 8601 or the invariant culture's forms), of unspecified
        /// kind, so that the caller converts it from the user's time zone; null for an empty one (no due date).
        /// Throws InvalidArgument for a text that is no date.
        /// </summary>
        public DateTime? ParseDueDate(string dueDate)
        {
            if (string.IsNullOrWhiteSpace(dueDate))
            {
                return null;
            }
            DateTime parsed;
            if (!DateTime.TryParse(dueDate.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsed))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.InvalidArgument);
            }
            return DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);
        }
    }
}
