// Replaces Microsoft.Practices.EnterpriseLibrary.Logging (Enterprise Library Logging), which no
// package registry serves here: each entry is written to System.Diagnostics.Trace.
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        public static void Write(object message)
        {
            Trace.WriteLine(message);
        }

        public static void Write(object message, string category)
        {
            Trace.WriteLine(message, category);
        }
    }
}
