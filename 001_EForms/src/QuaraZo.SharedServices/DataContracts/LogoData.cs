using QuaraZo.EntityModels;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A logo as the classic theme designer lists it: its id and file name.
    /// </summary>
    [DataContract(Name = "logo", Namespace = "")]
    public class LogoData
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        public LogoData(logo item)
        {
            Id = item.logo_id;
            Name = item.file_table?.file_name;
        }
    }
}
