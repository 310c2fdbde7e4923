/*
 * Turns a report's sort into a lambda over cf_bp_main_instances that an Entity Framework query can
 * order by. GetKey picks the lambda: a variable group sort takes the first value of its attributes
 * across the instance's submissions, and a regular column takes a property or a computed value.
 * When no column is given, the key is the start date. GetSortType gives callers the key's type so
 * they can choose TKey, and ConvertParameterToLinq checks TSource and TKey against the key before
 * returning it.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils.DataFilter
{
    /// <summary>Turns a report's sort into the key the instance query sorts by.</summary>
    public static class SortingParser
    {
        /// <summary>The type of the sort key of <paramref name="sort"/>.</summary>
        public static Type GetSortType(SortParameter sort, bool includeWeekends)
        {
            // The type is the T that Key inferred for the chosen lambda, e.g. long? for DURATION
            // when includeWeekends is true.
            return GetKey(sort, includeWeekends).ReturnType;
        }

        /// <summary>The sort key of <paramref name="sort"/> over the main instances (<typeparamref name="TSource"/>), of type <typeparamref name="TKey"/>.</summary>
        public static LambdaExpression ConvertParameterToLinq<TSource, TKey>(SortParameter sort, bool includeWeekends)
        {
            var key = GetKey(sort, includeWeekends);
            // The caller's generic arguments must match the key exactly: the source must be
            // cf_bp_main_instances, and TKey must be the type GetSortType returns for the same
            // sort and flag.
            if (typeof(TSource) != typeof(cf_bp_main_instances) || key.ReturnType != typeof(TKey))
            {
                throw new ArgumentException("The sort key of " + (sort.RegularColumnId?.ToString() ?? sort.AttributesGroupingId?.ToString()) + " is a " + key.ReturnType.Name + " of a main instance.");
            }
            return key;
        }

        private static LambdaExpression GetKey(SortParameter sort, bool includeWeekends)
        {
            // A regular column wins when both ids are set. A null attribute list becomes empty, so
            // Contains never matches and the key is the default of the value.
            if (sort.RegularColumnId == null && sort.AttributesGroupingId != null)
            {
                // The first value of the variable in the instance's submissions.
                var attributes = sort.AttributesList ?? new List<int>();
                return Key(i => i.cf_submissions.SelectMany(s => s.cf_bp_data).Where(d => attributes.Contains(d.attribute_id))
                    .OrderBy(d => d.submission_id).Select(d => d.value).FirstOrDefault());
            }
            // A sort with neither id, and any column not listed below, sorts by start date.
            switch (sort.RegularColumnId ?? ReportRegularColumnName.STARTDATE)
            {
                case ReportRegularColumnName.INSTANCEID: return Key(i => i.bp_instance_id);
                case ReportRegularColumnName.INSTANCENAME: return Key(i => i.title);
                case ReportRegularColumnName.PROCESSNAME: return Key(i => i.bp_name);
                case ReportRegularColumnName.INITIATOR: return Key(i => i.cf_user_snapshot.displayname);
                case ReportRegularColumnName.EMAIL: return Key(i => i.cf_user_snapshot.email);
                case ReportRegularColumnName.ENDDATE: return Key(i => i.end_date);
                case ReportRegularColumnName.LASTUPDATED: return Key(i => i.lastacted_date);
                case ReportRegularColumnName.RUNNINGSTATUS: return Key(i => i.status);
                case ReportRegularColumnName.DURATION:
                    // includeWeekends only changes this case. The cast gives both branches of the
                    // conditional one type.
                    return includeWeekends ? (LambdaExpression)Key(i => (long?)DbFunctions.DiffSeconds(i.start_date, i.end_date))
                        : Key(i => CustomDbFunctions.DiffSecondsSkipExcluded(i.start_date, i.end_date));
                case ReportRegularColumnName.CURRENTSTEPNAME:
                case ReportRegularColumnName.APPROVERLIST:
                    // Both columns sort by the alphabetically first step name among the instance's
                    // worker instances.
                    return Key(i => i.cf_bp_worker_instances.OrderBy(w => w.cf_bp_steps.name).Select(w => w.cf_bp_steps.name).FirstOrDefault());
                case ReportRegularColumnName.CURRENTMILESTONENAME:
                    return Key(i => i.cf_bp_worker_instances.OrderBy(w => w.cf_bp_steps.cf_bp_milestones.name).Select(w => w.cf_bp_steps.cf_bp_milestones.name).FirstOrDefault());
                default: return Key(i => i.start_date);
            }
        }

        /// <summary>
        /// An identity helper: the typed parameter lets each lambda compile as an expression tree
        /// over main instances, with T inferred from its body.
        /// </summary>
        private static Expression<Func<cf_bp_main_instances, T>> Key<T>(Expression<Func<cf_bp_main_instances, T>> key)
        {
            return key;
        }
    }
}
