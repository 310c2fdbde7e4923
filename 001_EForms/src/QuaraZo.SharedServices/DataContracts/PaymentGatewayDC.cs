using System.Runtime.Serialization;
using QuaraZo.EntityModels;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>A payment gateway account (payment_gateway) as the process modeler lists them for a step's payment: no keys.</summary>
    [DataContract(Name = "paymentGateway", Namespace = "")]
    public class PaymentGatewayDC
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "gatewayType")]
        public PaymentGateway GatewayType { get; set; }
    }
}
