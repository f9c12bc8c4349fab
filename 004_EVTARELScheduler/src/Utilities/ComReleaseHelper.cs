/*
 * Decrements the runtime callable wrapper's reference count of a COM object once, skipping null
 * and non-COM values and swallowing any exception, so callers can call it unconditionally.
 */
using System.Runtime.InteropServices;

namespace EVTAREL.Scheduler.Utilities
{
    /// <summary>
    /// Hjälper till att frigöra COM-objekt på ett säkert sätt.
    /// </summary>
    public static class ComReleaseHelper
    {
        public static void ReleaseComObject(object comObject)
        {
            try
            {
                if (comObject != null && Marshal.IsComObject(comObject))
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch { }
        }
    }
}
