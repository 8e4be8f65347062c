/*
 * Exception whose parameterless constructor reads its message from a string table entry; the other
 * constructors pass their arguments through.
 */
using System;
using Resources;

namespace Auth;

public sealed class WrappedErrorException : Exception
{
    public WrappedErrorException()
        : base(StringTable.StringSlot1057())
    {
    }

    public WrappedErrorException(string message)
        : base(message)
    {
    }

    public WrappedErrorException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
