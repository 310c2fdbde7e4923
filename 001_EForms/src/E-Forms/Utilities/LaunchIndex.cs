/*
 * Declares four bookmark positions, numbered zero to three in order.
 */
namespace E_Forms.Classes
{
    public enum BookmarkIndex
    {
        Manage, MyTasks, MyInstances, MyReports
    }
}
