using Newtonsoft.Json;
using QuaraZo.EntityModels.Factories;

namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The user's own electronic signature (the one the forms' signature fields load and the user settings page edits), kept
    /// as JSON in the column cf_users.signature; a user who saved none signs with the display name typed in the first font.
    /// </summary>
    public partial class cf_users
    {
        /// <summary>The saved signature (an <see cref="ElectronicSignature"/> as JSON), null where the user saved none.</summary>
        public string signature { get; set; }

        public bool HasSignature()
        {
            return !string.IsNullOrEmpty(this.signature);
        }

        /// <summary>The saved signature, else the display name typed in the font Allura.</summary>
        public ElectronicSignature GetDefaultSignature()
        {
            if (HasSignature())
            {
                return JsonConvert.DeserializeObject<ElectronicSignature>(this.signature);
            }
            return ElectronicSignatureFactory.Current.CreateSignature(SignatureType.TypedSignature, GetDisplayName(), SignatureFont.Allura, null);
        }

        /// <summary>The thumbnail of <see cref="GetDefaultSignature"/> (a PNG data URL).</summary>
        public string GetDefaultSignatureThumbnail()
        {
            return GetDefaultSignature().GenerateThumbnail();
        }

        /// <summary>Saves <paramref name="electronicSignature"/> as the user's signature; null forgets it.</summary>
        public void SetDefaultSignature(ElectronicSignature electronicSignature)
        {
            this.signature = electronicSignature == null ? null : JsonConvert.SerializeObject(electronicSignature);
        }
    }
}
