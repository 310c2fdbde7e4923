/*
 * Builds queries over cf_business_processes on top of QueryObject and turns a nested preloading
 * description into include paths for the base query methods. Each public query method except
 * DoQueryForCounts first passes its eagerLoadingMode through GetEagerLoadingEntities. That method
 * walks the business process, process and form levels in turn, maps each component to dotted
 * navigation paths rooted at cf_bp_processes, and removes duplicates. The View variants then run
 * ProjectToView, which wraps each business process in a cf_business_process_view with instance
 * counts. The overload with three sort keys orders, skips and takes on top of the filtered base
 * query.
 */
using System.Collections.Generic;
using System.Linq;
using QuaraZo.EntityModels.QueryObjects.Views;


namespace QuaraZo.EntityModels.QueryObjects
{
    /// <summary>
    /// Top of the preloading tree: Components names includes at the business process level, and
    /// ProcessPreLoading holds the process and form levels beneath it.
    /// </summary>
    public class BusinessProcessPreLoadingComponents
    {
        public List<BusinessProcessComponents> Components { get; set; }
        public ProcessPreLoadingComponents ProcessPreLoading { get; set;  }
    }
    public class ProcessPreLoadingComponents
    {
        public List<ProcessComponents> Components { get; set; }
        public FormPreLoadingComponents FormPreLoading { get; set; }
    }
    /// <summary>
    /// Form-level includes, which through BusinessProcessQueryObject load on every form of every
    /// process of the business process.
    /// </summary>
    public class FormPreLoadingComponents
    {
        public List<FormComponents> Components { get; set; }
    }

    public class BusinessProcessQueryObject : QueryObject<cf_business_processes>
    {
        /// <summary>
        /// Finds the business process whose bp_id equals keyValue, optionally narrowed by where,
        /// with the requested components included.
        /// </summary>
        public cf_business_processes QueryByKey(int keyValue
            , BusinessProcessPreLoadingComponents eagerLoadingMode = null
            , System.Linq.Expressions.Expression<System.Func<cf_business_processes, bool>> where = null, IEntityContext entityContext = null)
        {
            return base.QueryByKey("bp_id", keyValue, GetEagerLoadingEntities(eagerLoadingMode), where, entityContext);
        }
        /// <summary>
        /// Same key lookup as QueryByKey, but it returns the matches as a sequence so that callers
        /// can chain projections such as ProjectToView.
        /// </summary>
        public IEnumerable<cf_business_processes> EnumerableQueryByKey(int keyValue
            , BusinessProcessPreLoadingComponents eagerLoadingMode = null
            , System.Linq.Expressions.Expression<System.Func<cf_business_processes, bool>> where = null, IEntityContext entityContext = null)
        {
            return base.EnumerableQueryByKey("bp_id", keyValue, GetEagerLoadingEntities(eagerLoadingMode), where, entityContext);
        }
        public cf_business_process_view DoViewQueryByKey(int keyValue
            , BusinessProcessPreLoadingComponents eagerLoadingMode = null
            , System.Linq.Expressions.Expression<System.Func<cf_business_processes, bool>> where = null, IEntityContext entityContext = null)
        {
            // FirstOrDefault yields null when no business process has this key or when where
            // rejects it.
            return EnumerableQueryByKey(keyValue, eagerLoadingMode, where, entityContext).ProjectToView().FirstOrDefault();
        }
 
        /// <summary>
        /// The DoViewQuery overloads differ only in which base DoQuery overload they call (entity
        /// set, specification, paging or sorting); each one maps eagerLoadingMode to include paths
        /// first and projects the result to views.
        /// </summary>
        public virtual IEnumerable<cf_business_process_view> DoViewQuery(string entitySetName
           , BusinessProcessPreLoadingComponents eagerLoadingMode = null, IEntityContext entityContext = null)
        {
            return DoQuery(entitySetName, GetEagerLoadingEntities(eagerLoadingMode), entityContext).ProjectToView();
        }

        public virtual IEnumerable<cf_business_process_view> DoViewQuery(BusinessProcessPreLoadingComponents eagerLoadingMode = null, IEntityContext entityContext = null)
        {
            return DoQuery(GetEagerLoadingEntities(eagerLoadingMode), entityContext).ProjectToView();
        }

        public virtual IEnumerable<cf_business_process_view> DoViewQuery(string entitySetName
        , Specifications.ISpecification<cf_business_processes> where
        , BusinessProcessPreLoadingComponents eagerLoadingMode = null, IEntityContext entityContext = null)
        {
            return DoQuery(entitySetName, where, GetEagerLoadingEntities(eagerLoadingMode), entityContext).ProjectToView();
        }

        public virtual IEnumerable<cf_business_process_view> DoViewQuery(Specifications.ISpecification<cf_business_processes> where
            , BusinessProcessPreLoadingComponents eagerLoadingMode = null, IEntityContext entityContext = null)
        {
            return DoQuery(where, GetEagerLoadingEntities(eagerLoadingMode), entityContext).ProjectToView();
        }

        public virtual IEnumerable<cf_business_process_view> DoViewQuery(int maximumRows, int startRowIndex
            , BusinessProcessPreLoadingComponents eagerLoadingMode = null, IEntityContext entityContext = null)
        {
            return DoQuery(maximumRows, startRowIndex, GetEagerLoadingEntities(eagerLoadingMode), entityContext).ProjectToView();
        }

        public virtual IEnumerable<cf_business_process_view> DoViewQuery<TSort>(System.Linq.Expressions.Expression<System.Func<cf_business_processes, TSort>> sortExpression
            , SortDirection sortDirection
            , BusinessProcessPreLoadingComponents eagerLoadingMode = null, IEntityContext entityContext = null)
        {
            return DoQuery(sortExpression, sortDirection, GetEagerLoadingEntities(eagerLoadingMode), entityContext).ProjectToView();
        }

        public virtual IEnumerable<cf_business_process_view> DoViewQuery<TSort>(System.Linq.Expressions.Expression<System.Func<cf_business_processes, TSort>> sortExpression
            , SortDirection sortDirection
            , int maximumRows, int startRowIndex
            , BusinessProcessPreLoadingComponents eagerLoadingMode = null, IEntityContext entityContext = null)
        {
            return DoQuery(sortExpression, sortDirection, maximumRows, startRowIndex, GetEagerLoadingEntities(eagerLoadingMode), entityContext).ProjectToView();
        }

        /// <summary>
        /// Defaults give descending order and a first page of 50 rows starting at row 0.
        /// </summary>
        public virtual IEnumerable<cf_business_process_view> DoViewQuery<TSort>(
            System.Linq.Expressions.Expression<System.Func<cf_business_processes, bool>> where
            , System.Linq.Expressions.Expression<System.Func<cf_business_processes, TSort>> sortExpression, SortDirection sortDirection = SortDirection.Descending
            , int maximumRows = 50, int startRowIndex = 0
            , BusinessProcessPreLoadingComponents eagerLoadingMode = null, IEntityContext entityContext = null)
        {
            return DoQuery(where, sortExpression, sortDirection, maximumRows, startRowIndex, GetEagerLoadingEntities(eagerLoadingMode), entityContext).ProjectToView();
        }

        public virtual int DoQueryForCounts(System.Linq.Expressions.Expression<System.Func<cf_business_processes, bool>> where, IEntityContext entityContext = null)
        {
            // The cast makes null bind to the overload that takes include paths rather than the
            // one taking BusinessProcessPreLoadingComponents, since a bare null would match both;
            // no components are loaded for a count.
            return DoQuery(where, (IEnumerable<string>)null, entityContext).Count();
        }

        /// <summary>
        /// Lets callers pass a preloading description instead of raw include paths.
        /// </summary>
        public virtual IEnumerable<cf_business_processes> DoQuery(
            System.Linq.Expressions.Expression<System.Func<cf_business_processes, bool>> where
            , BusinessProcessPreLoadingComponents eagerLoadingMode, IEntityContext entityContext = null)
        {
            return DoQuery(where, GetEagerLoadingEntities(eagerLoadingMode), entityContext);
        }

        /// <summary>
        /// The page of the business processes that satisfy <paramref name="where"/> from <paramref name="startRowIndex"/> of
        /// <paramref name="maximumRows"/> rows (all of them when 0), ordered by the sort key, then by the then-sort key, then
        /// by the default key, with the components of <paramref name="eagerLoadingMode"/> loaded.
        /// </summary>
        public virtual IEnumerable<cf_business_processes> DoQuery<TSort, TThenSort, TDefaultSort>(
            System.Linq.Expressions.Expression<System.Func<cf_business_processes, bool>> where
            , System.Linq.Expressions.Expression<System.Func<cf_business_processes, TSort>> sortExpression, SortDirection sortDirection
            , System.Linq.Expressions.Expression<System.Func<cf_business_processes, TThenSort>> thenSortExpression, SortDirection thenSortDirection
            , System.Linq.Expressions.Expression<System.Func<cf_business_processes, TDefaultSort>> defaultSortExpression, SortDirection defaultSortDirection
            , int maximumRows, int startRowIndex
            , BusinessProcessPreLoadingComponents eagerLoadingMode, IEntityContext entityContext = null)
        {
            // AsQueryable lets the sort and paging operators below compose on whatever DoQuery
            // returns.
            var query = DoQuery(where, GetEagerLoadingEntities(eagerLoadingMode), entityContext).AsQueryable();
            // The primary key decides the order; ties fall to the then-sort key and then to the
            // default key, each in its own direction, so a unique default key makes the order
            // total and the page boundaries repeatable.
            var sorted = sortDirection == SortDirection.Ascending ? query.OrderBy(sortExpression) : query.OrderByDescending(sortExpression);
            sorted = thenSortDirection == SortDirection.Ascending ? sorted.ThenBy(thenSortExpression) : sorted.ThenByDescending(thenSortExpression);
            sorted = defaultSortDirection == SortDirection.Ascending ? sorted.ThenBy(defaultSortExpression) : sorted.ThenByDescending(defaultSortExpression);
            // Skipping comes after sorting, so startRowIndex counts rows in sorted order:
            // startRowIndex 20 with maximumRows 10 returns the 21st to 30th rows.
            query = sorted.Skip(startRowIndex);
            // A maximumRows of 0 or less skips Take and returns every row after startRowIndex.
            return (maximumRows > 0 ? query.Take(maximumRows) : query).AsEnumerable();
        }

        /// <summary>
        /// A null mode returns null, meaning no includes, while a mode with nothing mappable
        /// returns an empty sequence. Paths from all levels go into one list and Distinct drops
        /// repeats: Steps together with RoutingObjects both yield cf_bp_processes.cf_bp_steps,
        /// which is kept only once.
        /// </summary>
        protected IEnumerable<string> GetEagerLoadingEntities(BusinessProcessPreLoadingComponents eagerLoadingMode)
        {
            if (eagerLoadingMode == null) return null;
            List<string> eagerLoadingMetaList = new List<string>() ;

            // The process and form levels are read only inside this block, so a mode whose
            // Components is null ignores its ProcessPreLoading entirely.
            if (eagerLoadingMode.Components != null)
            {
                foreach (BusinessProcessComponents bpComponent in eagerLoadingMode.Components)
                {
                    var eagerLoadingMappingResult = EagerLoadingMappingForBP(bpComponent);
                    // Components without a mapping return null and add nothing.
                    if (eagerLoadingMappingResult != null)
                    {
                        eagerLoadingMetaList.AddRange(eagerLoadingMappingResult);
                    }
                }

                if (eagerLoadingMode.ProcessPreLoading != null)
                {
                    // A null process component list is treated as empty, so form components can be
                    // requested without any process components.
                    foreach (ProcessComponents pComponent in eagerLoadingMode.ProcessPreLoading.Components ?? Enumerable.Empty<ProcessComponents>())
                    {
                        var result = EagerLoadingMappingForProcess(pComponent);
                        if (result != null) eagerLoadingMetaList.AddRange(result);
                    }

                    if (eagerLoadingMode.ProcessPreLoading.FormPreLoading != null)
                    {
                        // This list has no null fallback, so Components must be set whenever
                        // FormPreLoading is.
                        foreach (FormComponents pComponent in eagerLoadingMode.ProcessPreLoading.FormPreLoading.Components)
                        {
                            var result = EagerLoadingMappingForForm(pComponent);
                            if (result != null) eagerLoadingMetaList.AddRange(result);
                        }
                    }
                }                        
            }
            return eagerLoadingMetaList.Distinct();
        }

        /// <summary>
        /// Mapping for the business process level. FormComponents reaches forms through the
        /// processes and so gives the same path as ProcessComponents.Forms, which Distinct then
        /// merges.
        /// </summary>
        private IEnumerable<string> EagerLoadingMappingForBP(BusinessProcessComponents bpComponent)
        {
            switch (bpComponent)
            {
                case BusinessProcessComponents.Processes: return new string[] { "cf_bp_processes" };
                case BusinessProcessComponents.FormComponents: return new string[] { "cf_bp_processes.cf_forms" };
                default: return null;
            }            
        }

        private IEnumerable<string> EagerLoadingMappingForProcess(ProcessComponents pComponent)
        {
            switch (pComponent)
            {
                case ProcessComponents.Steps: return new string[] { "cf_bp_processes.cf_bp_steps" };
                // Transition and TransitionSequenceFlow load the same transitions collection.
                case ProcessComponents.Transition:
                case ProcessComponents.TransitionSequenceFlow: return new string[] { "cf_bp_processes.cf_bp_transitions" };
                // RoutingObjects loads steps, transitions and non-executables together, and the
                // form-mapped variant adds each step's form mapping.
                case ProcessComponents.RoutingObjects:
                    return new string[] { "cf_bp_processes.cf_bp_steps"
                                        , "cf_bp_processes.cf_bp_transitions"
                                        , "cf_bp_processes.cf_bp_non_executables"
                                        };
                case ProcessComponents.RoutingObjectsWithFormMapped:
                    return new string[] { "cf_bp_processes.cf_bp_steps"
                                        , "cf_bp_processes.cf_bp_steps.cf_bp_step_form_mapping"
                                        , "cf_bp_processes.cf_bp_transitions"
                                        , "cf_bp_processes.cf_bp_non_executables"
                                        };
                case ProcessComponents.Forms: return new string[] { "cf_bp_processes.cf_forms" };
                case ProcessComponents.Attributes: return new string[] { "cf_bp_processes.cf_bp_dataset" };
                default: return null;
            }
        }

        /// <summary>
        /// Form-level mapping rooted at the forms of each process. Fields also loads the process
        /// dataset, and components with no case here, such as Thumbnail, return null and add
        /// nothing.
        /// </summary>
        private IEnumerable<string> EagerLoadingMappingForForm(FormComponents pComponent)
        {
            switch (pComponent)
            {
                case FormComponents.Fields: return new string[]
                { 
                    "cf_bp_processes.cf_forms.cf_fields",
                    "cf_bp_processes.cf_bp_dataset"
                }; 
                case FormComponents.Rules: return new string[] 
                { 
                    "cf_bp_processes.cf_forms.cf_rules"
                };
                case FormComponents.Theme: return new string[]
                {
                    "cf_bp_processes.cf_forms.cf_theme",
                };
                case FormComponents.LookupRules: return new string[]
                { 
                    "cf_bp_processes.cf_forms.cf_lookup_tokens"
                };

                default: return null;
            }
        }
    }



    public static class BusinessProcessQueryObjectExtension
    {        
        /// <summary>
        /// Select is deferred, so the counts are computed for each business process every time the
        /// sequence is enumerated. Both counts cover only main instances of processes whose
        /// is_global equals 1: TotalInstanceCount leaves out status 99 and InstanceInProgressCount
        /// keeps only status 1. A global process with instances of status 1, 1, 2 and 99 therefore
        /// gives 3 and 2.
        /// </summary>
        public static IEnumerable<cf_business_process_view> ProjectToView(this IEnumerable<cf_business_processes> bpListQuery)
        {
            return bpListQuery.Select(bp =>
                new cf_business_process_view
                {
                    BusinessProcess = bp,
                    TotalInstanceCount = bp.cf_bp_processes.Where(p => p.is_global == 1).SelectMany(p => p.cf_bp_main_instances).Where(mi => mi.status != 99).Count(),
                    InstanceInProgressCount = bp.cf_bp_processes.Where(p => p.is_global == 1).SelectMany(p => p.cf_bp_main_instances).Where(mi => mi.status == 1).Count()
                });
        }
    }
}
