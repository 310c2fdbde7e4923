namespace QuaraZo.EntityModels.Services
{
    /// <summary>
    /// The value a field's formula evaluated to: a number in <see cref="DVal"/> or a text in <see cref="SVal"/>,
    /// as <see cref="Type"/> says.
    /// </summary>
    public class EvaluationResult
    {
        public EvalType Type { get; set; }
        public double DVal { get; set; }
        public string SVal { get; set; }

        /// <summary>Whether a blank operand was taken as zero to compute the value.</summary>
        public bool ConvertedBlanktoZero { get; set; }
    }
}
