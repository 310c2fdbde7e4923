namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The kind of a payment gateway (column payment_gateway.gateway_type).
    /// </summary>
    public enum PaymentGateway
    {
        NOCOLLECTION = 0,
        LEGACY = 1,
        AuthorizeDotNet = 2,
        AuthorizeNet = AuthorizeDotNet,
        AuthorizeGateway = AuthorizeDotNet,
        Braintree = 3,
        PayPalBraintreeGateway = Braintree
    }
}
