using System.Collections.Generic;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// What the product's licence allows: its serial number, whether it is a demo licence, how many
    /// participants and demo submissions it allows, and which features it includes. Without a valid
    /// licence there are no features (see <see cref="License"/>).
    /// </summary>
    public class LicenseFeatures
    {
        /// <summary>
        /// The features a licence can include.
        /// </summary>
        public enum FeatureList
        {
            FORMS,
            Report,
            RoutingLookup,
            LookupRule,
            LookupTables,
            FormsAdvancedLookup,
            DatabaseIntegration,
            PaymentProcess,
            PaymentGateway,
            PaymentIntegration,
            ePayment,
            PUBLIC_TRIGGER_FORMS,
            PublicFormsTriggerSubmission
        }

        private readonly HashSet<FeatureList> _Features;

        /// <summary>
        /// A licence's features; an invalid licence has none.
        /// </summary>
        internal LicenseFeatures(bool isValid, string serialNumber, bool isDemo, int maxParticipants, int demoSubmissionsAllowed, IEnumerable<FeatureList> features)
        {
            IsValid = isValid;
            SerialNumber = serialNumber;
            IsDemo = isDemo;
            MaxParticipants = isValid ? maxParticipants : 0;
            DemoSubmissionsAllowed = isValid ? demoSubmissionsAllowed : 0;
            _Features = isValid && features != null ? new HashSet<FeatureList>(features) : new HashSet<FeatureList>();
        }

        /// <summary>
        /// No licence: nothing is allowed.
        /// </summary>
        public static LicenseFeatures None
        {
            get { return new LicenseFeatures(false, null, false, 0, 0, null); }
        }

        /// <summary>Whether the licence was found and its signature verified.</summary>
        public bool IsValid { get; private set; }

        /// <summary>The licence's serial number.</summary>
        public string SerialNumber { get; private set; }

        /// <summary>Whether it is a demo licence.</summary>
        public bool IsDemo { get; private set; }

        /// <summary>How many participants the licence allows.</summary>
        public int MaxParticipants { get; private set; }

        /// <summary>How many submissions a demo licence allows.</summary>
        public int DemoSubmissionsAllowed { get; private set; }

        /// <summary>
        /// Whether the licence includes <paramref name="feature"/>.
        /// </summary>
        public bool HasFeature(FeatureList feature)
        {
            return _Features.Contains(feature);
        }
    }
}
