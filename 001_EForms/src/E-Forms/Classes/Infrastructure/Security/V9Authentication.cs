/*
 * Defines the outcomes a sign-up can report and the origins a value can have.
 */
using System;

namespace E_Forms.Classes
{
    [Serializable]
    public enum SignUpStatus
    {
        /// <summary>
        /// Unknown is 0, so it is the default of any unset SignUpStatus.
        /// </summary>
        Unknown,
        Success,
        NotPermitted,
        ExpiredToken,
        InvalidToken,
        Duplicated,
        NoRegistration,
        DuplicateTenant,
        ReminderSent,
        SkipCreatePassword,
        DuplicatedInvitation
    }

    internal enum ValueOrigin
    {
        /// <summary>
        /// The numbers are explicit and out of declaration order, so integer conversions must use
        /// them rather than member position.
        /// </summary>
        DefaultValue = 100,
        UserInput = 117,
        Empty = 101,
        Warning = 119,
        Error = 114
    }
}
