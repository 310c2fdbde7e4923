using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace QuaraZo.CommonUtils
{
    /// <summary>The names of copies as the older callers name the helper: <see cref="NameHelper"/> itself.</summary>
    public class LegacyNameHelper : NameHelper
    {
        public static new LegacyNameHelper Current { get; } = new LegacyNameHelper();
    }

    /// <summary>
    /// A target of a form rule as process files before upgrade step 14 held it (one field and its action); the import
    /// turns the old single target into a list of these, which the rule's targetFieldId then holds as JSON.
    /// </summary>
    [DataContract(Name = "target", Namespace = "")]
    public class OldTarget
    {
        /// <summary>The id of the target field.</summary>
        [DataMember(Name = "T", Order = 0)]
        public int T { get; set; }

        /// <summary>The action on it (show, hide ...).</summary>
        [DataMember(Name = "A", Order = 1)]
        public string A { get; set; }
    }

    /// <summary>The currency format of a field: older process files held the culture (its LCID), the current ones its currency code.</summary>
    public class CurrencyFormat
    {
        /// <summary>The ISO currency code of the region of the culture <paramref name="cultureId"/>; the id as text where it names no culture with a region.</summary>
        public string MigrateCurrencyFormat(int cultureId)
        {
            try
            {
                var culture = new CultureInfo(cultureId);
                return new RegionInfo(culture.Name).ISOCurrencySymbol;
            }
            catch (ArgumentException)
            {
                return cultureId.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
