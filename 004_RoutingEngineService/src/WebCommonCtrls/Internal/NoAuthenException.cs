using System;

namespace WebCommonCtrls.Internal
{
    /// <summary>There is no signed-in user to act as (the user id is 0 or unknown).</summary>
    public class NoAuthenException : Exception
    {
        public NoAuthenException(string message) : base(message)
        {
        }
    }
}
