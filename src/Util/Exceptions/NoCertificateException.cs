/*
 * Exception thrown when no store certificate with a private key matches the subject.
 */
using System;

namespace Sign.Util.Exceptions
{
    public class NoCertificateException : Exception
    {
    }
}
