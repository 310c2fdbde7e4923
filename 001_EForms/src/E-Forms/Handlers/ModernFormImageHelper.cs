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
            foreach (var image in JToken.Parse(component).DescendantsAndSelf().OfType<JObject>().Where(o => o["logoName"] != null && o["isInternal"] != null))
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
    }
}
