using QuaraZo.EntityModels;

namespace E_Forms.Models.ViewModels
{
    /// <summary>
    /// A user's signature as the user settings page shows and posts it: the electronic signature, and whether it is the one
    /// made from the user's name because none was saved.
    /// </summary>
    public class ESignature : ElectronicSignature
    {
        public ESignature()
        {
        }

        public ESignature(ElectronicSignature signature)
        {
            signature_type = signature.signature_type;
            type_name = signature.type_name;
            type_font = signature.type_font;
            data_url = signature.data_url;
        }

        public bool auto_generated { get; set; }
    }
}
