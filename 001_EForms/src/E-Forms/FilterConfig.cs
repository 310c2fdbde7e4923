using E_Forms.Infrastructure;
using System;
using System.Collections.Generic;
using System.Web.Http.Filters;
using System.Web.Mvc;

namespace E_Forms
{
  /// <summary>
  /// Web API filter configuration. This configuration is run on application start.
  /// </summary>
  public class FilterConfig
  {
    /// <summary>
    /// Activates and overrides global MVC filters. 
    /// This configuration is run on application start.
    /// </summary>
    /// <param name="filters"></param>
    public static void RegisterGlobalFilters(GlobalFilterCollection filters)
    {
    }

    /// <summary>
    /// Activates and overrides global Web API filters. 
    /// This configuration is run on application start.
    /// </summary>
    /// <param name="filters"></param>
    internal static void RegisterWebApiFilters(HttpFilterCollection filters)
    {
      RegisterAntiForgeryFilter(filters);
    }

    /// <summary>
    /// Register anti-forgery token validation to all APIs including new user creation.
    /// </summary>
    /// <param name="filters"></param>
    internal static void RegisterAntiForgeryFilter(HttpFilterCollection filters)
    {
      // Controllers listed here skip anti-forgery token validation. Every other Web API controller
      // is validated.
      List<Type> typesToExclude = new List<Type>()
      {
        typeof(E_Forms.WebApi.Version1.Controllers.LfdsNotificationController)
      };

      WebApiValidateAntiForgeryTokenAttribute webApiAntiForgeryAttribute = new WebApiValidateAntiForgeryTokenAttribute(typesToExclude);
      // Added as a global Web API filter, so the check applies to every action unless its
      // controller type is excluded above.
      filters.Add(webApiAntiForgeryAttribute);
    }
  }
}
