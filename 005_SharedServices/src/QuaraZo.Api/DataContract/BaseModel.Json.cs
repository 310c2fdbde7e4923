namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// The rest of the Api data contracts' BaseModel (Api.cs) that its newer callers use (the form designer's field
    /// models, the form generator and the view models write a data contract as JSON).
    /// </summary>
    public partial class BaseModel
    {
        public string GenerateJsonData()
        {
            WebCommonCtrls.DataContractJsonSerialization processor = new WebCommonCtrls.DataContractJsonSerialization();
            return processor.SerializeObject(this.GetType(), this);
        }
    }
}
