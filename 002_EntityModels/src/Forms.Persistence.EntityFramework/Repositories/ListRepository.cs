/*
 * Adds options to lists and removes them, through the list's own collection or the context's
 * option set. Nothing here saves, so the caller's Save writes the changes.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    public class ListRepository : BaseRepository<list>, IListRepository
    {
        public ListRepository(IEntityContext appContext) : base(appContext)
        {
        }

        public void AddListOption(list listToAdd, list_option listOption)
        {
            listToAdd.list_option.Add(listOption);
        }

        public void AddListOption(int listId, list_option listOption)
        {
            // The list is loaded by id through Find and passed to the overload above.
            AddListOption(Find(listId), listOption);
        }

        public void ClearListOptions(list lst)
        {
            // ToList takes a copy, because each RemoveListOption call can change lst.list_option
            // while it is being walked.
            foreach (var option in lst.list_option.ToList())
            {
                RemoveListOption(option);
            }
        }

        public void RemoveListOption(list_option option)
        {
            Context.list_option.Remove(option);
        }
    }
}
