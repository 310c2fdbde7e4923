namespace QuaraZo.EntityModels
{
    /// <summary>
    /// How precisely dates and times are shown. Stored as a number; the code names none of the values.
    /// </summary>
    public enum DateTimePrecision
    {
    }
}
