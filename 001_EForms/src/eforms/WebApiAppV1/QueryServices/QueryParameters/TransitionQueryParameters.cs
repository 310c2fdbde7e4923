/*
 * Parses a transition listing mode and, unless it is NONE, keeps the comma-separated field list in
 * the inherited selector string.
 */
using System;
using QuaraZo.EntityModels;

namespace E_Forms.WebApi.Version1.QueryServices.QueryParameters
{
    public class TransitionQueryParameters : DCFieldsSelectorBase, ITransitionQueryParameters, IApiQueryParameters
    {
        private TransitionListingMode _TransitionMode;

        /// <summary>
        /// Private, so instances come only through the two-argument constructor.
        /// </summary>
        private TransitionQueryParameters()
        {
        }

        public TransitionListingMode TransitionPopulationMode
        {
            get { return _TransitionMode; }
        }

        public TransitionQueryParameters(string transitionMode, string transition_fields)
            : this()
        {
            this.Initialize(transitionMode, transition_fields);
        }

        public void Initialize(string transitionMode, string transition_fields)
        {
            Enum.TryParse(transitionMode, ignoreCase: true, result: out _TransitionMode);

            // With mode NONE the field string is never set, so the given field list is ignored.
            if (_TransitionMode != TransitionListingMode.NONE)
            {
                _FieldArrayStr = transition_fields;
            }
        }
    }
}
