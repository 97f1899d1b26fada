/*
 * Exception that Run throws when the user cancels a signing operation.
 */
using System;

namespace Sign.Util.Exceptions
{
    public class UserBreakException : Exception
    {
    }
}
