using System;
using System.Runtime.Serialization;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils.SharedDataContract
{
    /// <summary>
    /// The description of an attachment file (its record in cf_bp_attachment_data, without the content) as the
    /// web application and the routing engine service pass it to each other.
    /// </summary>
    [DataContract]
    public class AttachmentDataDC
    {
        /// <summary>The attachment.</summary>
        [DataMember]
        public int AttachmentId { get; set; }

        /// <summary>The file name.</summary>
        [DataMember]
        public string FileName { get; set; }

        /// <summary>The length in bytes, as the record keeps it.</summary>
        [DataMember]
        public string Length { get; set; }

        /// <summary>The file's unique id in its volume.</summary>
        [DataMember]
        public Guid? FileUniqueId { get; set; }

        /// <summary>The volume the file is stored in.</summary>
        [DataMember]
        public int VolumeId { get; set; }

        /// <summary>How the file is stored.</summary>
        [DataMember]
        public byte StorageType { get; set; }

        /// <summary>Whether the attachment is deleted.</summary>
        [DataMember]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// An empty description.
        /// </summary>
        public AttachmentDataDC()
        {
        }

        /// <summary>
        /// The description of the record <paramref name="attachment"/>.
        /// </summary>
        public AttachmentDataDC(cf_bp_attachment_data attachment)
        {
            AttachmentId = attachment.attachment_id;
            FileName = attachment.file_name;
            Length = attachment.length;
            FileUniqueId = attachment.file_unique_id;
            VolumeId = attachment.volume_id;
            StorageType = attachment.storage_type;
            IsDeleted = attachment.is_deleted;
        }

        /// <summary>
        /// A new record with this description, to be saved.
        /// </summary>
        public cf_bp_attachment_data Convert()
        {
            return new cf_bp_attachment_data
            {
                attachment_id = AttachmentId,
                file_name = FileName,
                length = Length,
                file_unique_id = FileUniqueId,
                volume_id = VolumeId,
                storage_type = StorageType,
                is_deleted = IsDeleted
            };
        }
    }
}
