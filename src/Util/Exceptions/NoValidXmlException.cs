/*
 * Exception thrown for an unsigned document or a signature without a certificate.
 */
using System;

namespace Sign.Util.Exceptions
{
    public class NoValidXmlException : Exception
    {
        public NoValidXmlException(string message) : base(message)
        {
        }
    }
}
