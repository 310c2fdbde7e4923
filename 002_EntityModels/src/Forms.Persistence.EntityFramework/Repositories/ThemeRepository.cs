using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    public class ThemeRepository : BaseRepository<cf_theme>, IThemeRepository
    {
        public ThemeRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public ThemeRepository(FormsEntities context) : base(context)
        {
        }

        public cf_theme FindThemeByIdMemoize(int id)
        {
            return Memoize(() => Find(id), nameof(Find), id);
        }

        /// <summary>The type of the themes users make (built-in themes have their own; "FP" marks a form's own theme).</summary>
        private const string USER_THEME = "user";
        private const string FORM_THEME = "FP";

        /// <summary>The built-in themes, with their logos.</summary>
        public IEnumerable<cf_theme> GetDefaultThemeWithLogo()
        {
            return All.Include(t => t.logo).Where(t => t.type != USER_THEME && t.type != FORM_THEME).ToList();
        }

        /// <summary>The themes the users made, with their logos.</summary>
        public IEnumerable<cf_theme> GetCustomThemeWithLogo()
        {
            return All.Include(t => t.logo).Where(t => t.type == USER_THEME).ToList();
        }

        /// <summary>
        /// The forms of business processes (not deleted) that use the theme: the names of the forms, under the name of their process.
        /// </summary>
        public IDictionary<string, List<string>> findInUsedFormByTheme(int themeId)
        {
            return (from f in Context.cf_forms
                    where f.theme_id == themeId
                    from p in f.cf_bp_processes
                    where p.cf_business_processes.is_deleted == 0
                    select new { process = p.cf_business_processes.name, form = f.name })
                .Distinct()
                .ToList()
                .GroupBy(f => f.process)
                .ToDictionary(g => g.Key, g => g.Select(f => f.form).ToList());
        }

        /// <summary>Deletes the theme at once (the theme dialog deletes it on its own, with nothing else to save).</summary>
        public override void Delete(object id)
        {
            base.Delete(id);
            Save();
        }

        /// <summary>Adds the theme and saves it, so that it has its id.</summary>
        public cf_theme SaveNewTheme(cf_theme theme)
        {
            Set.Add(theme);
            Save();
            return theme;
        }
    }
}
