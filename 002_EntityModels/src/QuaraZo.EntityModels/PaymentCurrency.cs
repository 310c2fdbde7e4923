namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The currency of a payment gateway. Stored as a number; the code names none of the values.
    /// </summary>
    public enum PaymentCurrency
    {
    }
}
