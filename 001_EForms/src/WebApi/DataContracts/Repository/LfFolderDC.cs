using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using QuaraZo.Api.InternalObject;
using Obnevio.RepositoryAccess;
using System.Text.RegularExpressions;

namespace E_Forms.WebApi.Version1.DataContracts.Repository {
    /// <summary>
    /// Base class for Folders.
    /// </summary>
    [DataContract(Name = "lfentry", Namespace = "")]
    public class LfFolderDC : QuaraZo.SharedServices.DataContracts.BaseModel {
        /// <summary>
        /// Name of the Folder.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// ID of the Folder.
        /// </summary>
        [DataMember(Name = "id")]
        public int ID { get; set; }

        /// <summary>
		/// Value indicating if this folder is a record series.
		/// </summary>
		[DataMember(Name = "isRecordSeries")]
		public bool IsRecordSeries { get; set; }

        /// <summary>
        /// Value indicating if this folder is a shortcut.
        /// </summary>
        [DataMember(Name = "isShortcut")]
        public bool IsShortcut { get; set; }

        /// <summary>
        /// Gets all the data from the object model and sets the corresponding variables in this class.
        /// </summary>
        /// <param name="ei">The entry info object.</param>
        /// <param name="elementsSelected">The elements to populate.</param>
        public void GetAllDataFromDb(EntryInfo ei, string[] elementsSelected = null) {
            this.Name = elementsSelected == null || PropertyHelper.IsSelected(this, x => x.Name, elementsSelected) ? ei.Name : "";
            this.ID = elementsSelected == null || PropertyHelper.IsSelected(this, x => x.ID, elementsSelected) ? ei.Id : 0;
        }
    }

    /// <summary>
    /// Wrapper class of List for Folders.
    /// </summary>
    [CollectionDataContract(Name = "lfentries", ItemName = "lfentry", Namespace = "")]
    public class LfFolderDCList : List<LfFolderDC> {
        /// <summary>
        /// Gets all the data from the object model and sets the corresponding variables in this class a wrapped in a list.
        /// Folders are retrieved from a Repostiory based off of a parent Folder.
        /// </summary>
        /// <param name="s">The Repository to use.</param>
        /// <param name="ParentId">The id of the parent folder to get the folders from.</param>
        /// <param name="ParentPath">The path of the Parent folder to get the folders from. This is used if the ParentId is not set (will be 0).</param>
        public void GetAllDataFromDb(Session s, int ParentId, string ParentPath, bool OnlyFolders) {
            EntryInfo ei;
            // An id above zero wins. With 0 or a negative id, the parent is looked up by
            // ParentPath instead.
            if (ParentId > 0) {
                ei = Entry.GetEntryInfo(ParentId, s);
            }
            else {
                ei = Entry.GetEntryInfo(ParentPath, s);
            }

            //If Shortcut, get target
            if (ei.EntryType == EntryType.Shortcut) {
                // The shortcut target is fetched with the same key used for the lookup above, id
                // or path.
                if (ParentId > 0) {
                    ei = Entry.GetShortcutTarget(ParentId, s);
                }
                else {
                    ei = Entry.GetShortcutTarget(ParentPath, s);
                }
            }

            var options = new EntryListingSettings();
            if (OnlyFolders) {
                options.EntryFilter = EntryTypeFilter.Folder;
            }
            options.SortColumn = new ColumnSpecifier(SystemColumn.EntryName);
            options.SortDirection = SortDirection.Ascending;
            // The parent, or its shortcut target, must be a folder; otherwise the cast yields null
            // and the listing call throws. Entries come back sorted by name ascending. Without
            // OnlyFolders, every entry type is listed.
            LfFolderDC[] folderDCs = (ei as FolderInfo).OpenFolderListing(options)
                .Select(
                    i => new LfFolderDC {
                        Name = i.GetDatumAsString(SystemColumn.EntryName), 
                        ID = int.Parse(CleanId(i.GetDatumAsString(SystemColumn.Id))),
                        IsRecordSeries = i[SystemColumn.EntryType].ToString() == "1",
                        IsShortcut = i[SystemColumn.EntryType].ToString() == "-1"
                    }
                )
                .ToArray();
            // Appends to the current contents, so repeated calls duplicate entries.
            this.AddRange(folderDCs);
        }

        /// <summary>
        /// Removes every non-digit character before int.Parse, so "1,234" becomes "1234". A minus
        /// sign is removed too. If no digits remain, int.Parse throws FormatException.
        /// </summary>
        private string CleanId(string id) {
            Regex rgx = new Regex("[^\\d]");
            return rgx.Replace(id, "");
        }
    }
}
