/*
 * Parameterless exception that CreateEFContext throws when the current client's database file does
 * not exist.
 */
using System;

namespace SMServices
{
    public class BadClientException : Exception
    {
        public BadClientException() :
            base()
        { }
    }
}
