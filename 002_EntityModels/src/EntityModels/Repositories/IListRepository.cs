
/*
 * Edits list options: adds an option by list entity or by list id, clears all options of a list,
 * or removes one option.
 */
namespace QuaraZo.EntityModels.Repositories
{
    public interface IListRepository: IEntityRepository<list>
    {
        void AddListOption(list listToAdd, list_option listOption);
        void AddListOption(int listId, list_option listOption);
        void ClearListOptions(list lst);
        void RemoveListOption(list_option option);
    }
}
