/*
 * Detects and adds the SQS FIFO name ending, matching it case-insensitively.
 */
using System;

namespace zenraLix.MassTransit.AmazonSqsTransport
{
    public static class AmazonSqsHelper
    {
        public const string FifoSuffix = ".fifo";

        public static bool WithFifoSuffix(string name)
        {
            return name.EndsWith(FifoSuffix, StringComparison.InvariantCultureIgnoreCase);
        }
        
        public static string EnsureFifoSuffix(string name)
        {
            // A name already ending in ".FIFO" is returned unchanged, while "orders" becomes
            // "orders.fifo".
            return WithFifoSuffix(name) 
                   ? name 
                   : name + FifoSuffix;
        }
    }
}
