// Stand-in for the host framework's exception type (ViperExceptions), which cannot be had here.
using System;
using AlgoFoundation;

namespace ViperExceptions
{
    public class ViperException : Exception
    {
        public ViperException(ErrorCodes code, string message) : base(message)
        {
            ErrorCode = code;
        }

        public ErrorCodes ErrorCode { get; }
    }
}
