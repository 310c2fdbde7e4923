using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;

namespace QuaraZo.SharedServices.QueryServices
{
    /// <summary>The payment gateway accounts as the process screens hand them on.</summary>
    public class PaymentGatewayServices
    {
        /// <summary>The account's id, name and gateway type (its keys stay on the server).</summary>
        public PaymentGatewayDC ConvertToDataContract(payment_gateway gateway)
        {
            return new PaymentGatewayDC { Id = gateway.id, Name = gateway.name, GatewayType = gateway.gateway_type };
        }
    }
}
