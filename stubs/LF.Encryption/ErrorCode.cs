// Stand-in for LF.Encryption.ErrorCode of the maker's LF.Encryption library, which cannot be had here: the error
// codes that part 001 compares with (a copy of the form generator checks whether another user is working on a task).
namespace LF.Encryption
{
    /// <summary>Error codes of the library's token checks.</summary>
    public enum ErrorCode
    {
        /// <summary>Another user is working on the business process task the token names.</summary>
        BPAnotherUserBeingWorked
    }
}
