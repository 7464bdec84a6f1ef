// Stand-in for Belbeno.Oik.Utils.BelbenoException of the Belbeno.Oik SDK: the SDK's general exception.
using System;

namespace Belbeno.Oik.Utils
{
    public class BelbenoException : Exception
    {
        public BelbenoException()
        {
        }

        public BelbenoException(string message)
            : base(message)
        {
        }
    }
}
