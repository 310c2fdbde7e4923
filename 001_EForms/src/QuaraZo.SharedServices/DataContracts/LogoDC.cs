/*
 * Maps a logo entity to its serialized form.
 */
using QuaraZo.EntityModels;
using System;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    /// <summary>
    /// A theme image (logo) and the name and type of its file.
    /// </summary>
    [DataContract(Name = "logo", Namespace = "")]
    public class LogoDC : BaseModel
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "uniqueId")]
        public Guid UniqueId { get; set; }

        [DataMember(Name = "fileName")]
        public string FileName { get; set; }

        [DataMember(Name = "fileType")]
        public string FileType { get; set; }

        /// <summary>
        /// An empty logo whose members are set one by one afterwards.
        /// </summary>
        public LogoDC()
        {
        }

        /// <summary>
        /// item must not be null. A missing file_table leaves FileName and FileType null instead of
        /// throwing.
        /// </summary>
        public LogoDC(logo item)
        {
            Id = item.logo_id;
            UniqueId = item.unique_id;
            FileName = item.file_table?.file_name;
            FileType = item.file_table?.file_type;
        }
    }
}
