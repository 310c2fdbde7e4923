using System;
using System.IO;
using System.Linq;
using System.Web.Helpers;
using System.Web.Mvc;

#nullable enable
namespace E_Forms.Controllers
{
    /// <summary>
    /// A class that represents a customized request model binder that helps binding a dynamic object.
    /// </summary>
    public class DynamicJsonBinder : IModelBinder
    {
        private readonly bool matchName;

        /// <summary>
        /// The constructor of <see cref="DynamicJsonBinder"/>.
        /// </summary>
        /// <param name="matchName">determine whether the model values to be bound in the request body json are required matching the designated parameter name.</param>
        public DynamicJsonBinder(bool matchName)
        {
            this.matchName = matchName;
        }

        /// <summary>
        /// The method to bind model values with the dynamic model class.
        /// </summary>
        /// <param name="controllerContext"><see cref="ControllerContext"/></param>
        /// <param name="bindingContext"><see cref="ModelBindingContext"/></param>
        /// <returns>a dynamic model object.</returns>
        public object? BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            // StartsWith lets "application/json; charset=utf-8" match. Other content types bind to
            // null.
            if (!controllerContext.HttpContext.Request.ContentType
                .StartsWith(value: "application/json", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var json = string.Empty;
            using (Stream inputStream = controllerContext.HttpContext.Request.InputStream)
            {
                // Rewinds the body so it is read in full even if something earlier already
                // consumed the stream.
                inputStream.Seek(offset: 0, SeekOrigin.Begin);
                using StreamReader streamReader = new StreamReader(inputStream);
                json = streamReader.ReadToEnd();
            }
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            dynamic fromJson = Json.Decode(json);
            // Without name matching, the whole decoded body is the model.
            if (!matchName)
            {
                return fromJson;
            }

            var names = fromJson.GetDynamicMemberNames() as System.Collections.Generic.IEnumerable<string>;
            // When member names are known and none equals the parameter name, the result is null.
            // Otherwise it is that member's value.
            return names !=null && !names.Contains(bindingContext.ModelName) ? null : fromJson[bindingContext.ModelName];
        }
    }
}
