namespace E_Forms.WebApi.Version1
{
    /// <summary>Values the Web API's query services share.</summary>
    public static class FormsWebApiConstants
    {
        /// <summary>
        /// The value of a string data member that the field selection left out: the data contracts name it as their
        /// DefaultValue, so it is not written.
        /// </summary>
        public const string EmptyPropertyStr = "__NA";
    }
}
