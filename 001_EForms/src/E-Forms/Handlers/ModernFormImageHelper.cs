using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace E_Forms.Handlers
{
    /// <summary>
    /// An image that a modern form's theme shows (logo, backgrounds), as its component definition holds it: "id" the logo's
    /// id here, "logoId" its file's unique id, "logoName" its file's name, "logo" its address, "isInternal" whether it is one
    /// of this installation's logos.
    /// </summary>
    public class ModernFormImageInfo
    {
        public int? Id { get; set; }

        public string LogoId { get; set; }

        public string LogoName { get; set; }

        public string Logo { get; set; }

        public bool IsInternal { get; set; }
    }

    public static class ModernFormImageHelper
    {
        /// <summary>The logos of this installation (isInternal) that the modern form's component definition shows, each once.</summary>
        public static List<ModernFormImageInfo> RetrieveModernFormImages(string component)
        {
            var images = new List<ModernFormImageInfo>();
            var root = JToken.Parse(component) as JContainer;
            if (root == null)
            {
                return images;
            }
            foreach (var image in root.DescendantsAndSelf().OfType<JObject>().Where(o => o["logoName"] != null && o["isInternal"] != null))
            {
                if (image["isInternal"].Type != JTokenType.Boolean || !(bool)image["isInternal"] || string.IsNullOrEmpty((string)image["logoName"]))
                {
                    continue;
                }
                int? id = int.TryParse((string)image["id"], out int logoId) ? logoId : (int?)null;
                if (!images.Any(i => i.Id == id && i.LogoName == (string)image["logoName"]))
                {
                    images.Add(new ModernFormImageInfo { Id = id, LogoId = (string)image["logoId"], LogoName = (string)image["logoName"], Logo = (string)image["logo"], IsInternal = true });
                }
            }
            return images;
        }
    
        /// <summary>
        /// The component definition with each image of the logo <paramref name="replacement"/>.Key (by its id here) showing
        /// the replacement's logo instead.
        /// </summary>
        public static string UpdateModernFormImages(string component, KeyValuePair<int?, ModernFormImageInfo> replacement)
        {
            var root = JToken.Parse(component);
            var container = root as JContainer;
            if (container == null)
            {
                return component;
            }
            foreach (var image in container.DescendantsAndSelf().OfType<JObject>().Where(o => o["logoName"] != null && o["isInternal"] != null).ToList())
            {
                int? id = int.TryParse((string)image["id"], out int logoId) ? logoId : (int?)null;
                if (id == replacement.Key)
                {
                    var info = replacement.Value;
                    image["id"] = info.Id?.ToString() ?? "";
                    image["logoId"] = info.LogoId ?? "";
                    image["logoName"] = info.LogoName ?? "";
                    image["logo"] = info.Logo ?? "";
                    image["isInternal"] = info.IsInternal;
                }
            }
            return root.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
