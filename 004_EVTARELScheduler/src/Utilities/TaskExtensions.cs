/*
 * Lets a caller start a task without awaiting it while still observing its outcome. Cancellation
 * is ignored, and any other exception, including the NullReferenceException from a null task, is
 * only written to debug output and never rethrown.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace EVTAREL.Scheduler.Utilities
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Skydd för fire-and-forget async-operationer. Fel fångas och loggas i debug-bygge.
        /// </summary>
        public static async void SafeFireAndForget(this Task task, string context = null)
        {
            try
            {
                // ConfigureAwait(false) keeps the continuation off the caller's synchronization
                // context.
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Tyst — avbrott är normalt
            }
            catch (Exception ex)
            {
                // Får aldrig kasta vidare
                try
                {
                    Debug.WriteLine($"[Fire-and-Forget error] {context ?? "Unknown"}: {ex.GetType().Name} - {ex.Message}");
                }
                catch
                {
                    // Kan inte logga — ignorera
                }
            }
        }
    }
}
