/*
 * Exception carrying a message and an optional inner exception.
 */
using System;

namespace myCollections.Utils.Exceptions;

class NoNfoException : Exception
{
    public NoNfoException(string message) : base(message)
    {

    }

    public NoNfoException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
