/*
 * Theme repository contract: memoized id lookup, default and custom themes with logos, a
 * string-keyed usage map per theme, and saving new themes.
 */
using System;
using System.Collections.Generic;

namespace QuaraZo.EntityModels.Repositories
{
    public interface IThemeRepository : IEntityRepository<cf_theme>, IDisposable
    {
        cf_theme FindThemeByIdMemoize(int id);

        IEnumerable<cf_theme> GetDefaultThemeWithLogo();

        IEnumerable<cf_theme> GetCustomThemeWithLogo();

        IDictionary<string, List<string>> findInUsedFormByTheme(int themeId);

        cf_theme SaveNewTheme(cf_theme theme);
    }
}
