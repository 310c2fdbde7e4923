namespace E_Forms.Classes.FormConverter
{
    using DC = QuaraZo.SharedServices.DataContracts;

    /// <summary>
    /// An object that converts a "classic" form into a "modern" form
    /// </summary>
    interface IClassicToModernFormConverter
    {
        /// <summary>
        /// Converts a classic form into a modern form
        /// </summary>
        /// <param name="classicForm"> The "classic" form to convert to a modern form </param>
        /// <returns> A converted "modern" form </returns>
        DC.FormDC Convert(DC.FormDC classicForm);
    }
}
