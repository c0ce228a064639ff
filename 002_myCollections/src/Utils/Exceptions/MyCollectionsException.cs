/*
 * Serializable exception for the application's own errors, with the three usual constructors plus
 * a serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace myCollections.Utils.Exceptions;

[Serializable()]
public class MyCollectionsException : Exception
{
    public MyCollectionsException()
    {
    }

    public MyCollectionsException(string message)
        : base(message)
    {
    }

    public MyCollectionsException(string message, Exception inner)
        : base(message, inner)
    {
    }

    protected MyCollectionsException(SerializationInfo info, StreamingContext context)
    {
    }
}
