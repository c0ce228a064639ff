/*
 * Serializable exception type with the standard message, inner-exception and serialization
 * constructors.
 */
using System;
using System.Runtime.Serialization;

namespace myCollections.Utils.Exceptions
{
    [Serializable]
    class diskImageMalformedExceptions : Exception
    {
        public diskImageMalformedExceptions()
        {
        }

        public diskImageMalformedExceptions(string message) : base(message)
        {
        }

        public diskImageMalformedExceptions(string message, Exception inner) : base(message, inner)
        {
        }

        protected diskImageMalformedExceptions(SerializationInfo info, StreamingContext context)
        {
        }
    }
}
