/*
 * An exception that adds only its own type and a message constructor.
 */
using System;

namespace BravaLor.Datasources.RUS2015.Exceptions
{
    public class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException(string Message) : base(Message)
        {
        }
    }
}
