/*
 * An exception type with no data whose only constructor takes no arguments.
 */
using System;

namespace QuaraNo.Common.Extensions.Exceptions
{
    public class InvalidLengthException : Exception
    {
        public InvalidLengthException()
        {
        }
    }
}
