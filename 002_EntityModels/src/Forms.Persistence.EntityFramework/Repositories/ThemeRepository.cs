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

        public cf_theme FindThemeByIdMemoize(int id)
        {
            return Memoize(() => Find(id), nameof(Find), id);
        }

        /// <summary>The built-in themes, with their logos.</summary>
        public IEnumerable<cf_theme> GetDefaultThemeWithLogo()
        {
            return All.Include(t => t.logo).Where(t => t.theme_sub_type == ThemeSubType.Default).ToList();
        }

        /// <summary>The themes the users made, with their logos.</summary>
        public IEnumerable<cf_theme> GetCustomThemeWithLogo()
        {
            return All.Include(t => t.logo).Where(t => t.theme_sub_type != ThemeSubType.Default).ToList();
        }

        /// <summary>
        /// The forms (not deleted) that use the theme: the names of the forms, under the name of their process.
        /// </summary>
        public IDictionary<string, List<string>> findInUsedFormByTheme(int themeId)
        {
            return Context.cf_forms
                .Where(f => f.theme_id == themeId && f.is_deleted == 0)
                .Select(f => new { process = f.cf_business_processes.name, form = f.name })
                .ToList()
                .GroupBy(f => f.process)
                .ToDictionary(g => g.Key, g => g.Select(f => f.form).ToList());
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
