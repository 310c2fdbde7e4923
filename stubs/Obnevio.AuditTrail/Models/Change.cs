// Stand-in for Obnevio.AuditTrail.Models.Change<T> of the maker's audit trail client library, which cannot be had
// here: the value before and after a change that an audit event records (written from its callers in part 001).
namespace Obnevio.AuditTrail.Models
{
    /// <summary>
    /// A changed value recorded by an audit event: its old and its new value.
    /// </summary>
    public class Change<T>
    {
        public Change(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        /// <summary>The value before the change.</summary>
        public T OldValue { get; set; }

        /// <summary>The value after the change.</summary>
        public T NewValue { get; set; }
    }
}
