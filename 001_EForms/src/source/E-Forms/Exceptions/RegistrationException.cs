/*
 * Carries a sign-up status code together with the message, so handlers can branch on the status
 * instead of parsing text.
 */
using System;

namespace E_Forms
{
    public class RegistrationException : Exception
    {
        public RegistrationException(Classes.SignUpStatus status, string message) : base(message)
        {
            Status = status;
        }

        public Classes.SignUpStatus Status { get; private set; }
    }
}
