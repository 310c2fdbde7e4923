namespace QuaraZo.EntityModels
{
    /// <summary>What is wrong with a formula of a form, as the designer shows it.</summary>
    public enum FormulaErrorType
    {
        None = 0,
        SyntaxError,
        FunctionCOUNTIFNotSupported
    }

    public static class FormulaErrorTypeExtensions
    {
        /// <summary>The error's name as the designer reads it; none when the formula has no error.</summary>
        public static string GetTypeString(this FormulaErrorType errorType)
        {
            return errorType == FormulaErrorType.None ? null : errorType.ToString();
        }
    }
}
