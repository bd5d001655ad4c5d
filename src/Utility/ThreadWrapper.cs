/*
 * Runs an operation on a thread-pool thread and blocks the caller until it finishes, which turns
 * it into a synchronous call. Any exception the operation throws is captured, logged as fatal and
 * rethrown wrapped in a plain Exception, with the original kept as InnerException. One overload
 * returns nothing and the other returns the operation's result.
 */
using System;
using System.Threading;
using Sitecore.Diagnostics;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility
{
    public static class ThreadWrapper
    {
        public static void WrapOperation(Action op)
        {
            // The manual-reset handle starts unsignalled. The worker sets it in finally, so the
            // wait ends whether op returns or throws.
            using (var waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset))
            {
                Exception exceptionInner = null;
                ThreadPool.QueueUserWorkItem(ctx => {
                    try
                    {
                        op();
                    }
                    catch (Exception ex)
                    {
                        exceptionInner = ex;
                    }
                    finally
                    {
                        // Any exception from Set, such as after the handle has been disposed, is
                        // swallowed so the worker thread does not throw.
                        try { waitHandle.Set(); }
                        catch (Exception) { } // it's ok if the handle is gone at this point
                    }
                });

                // The wait has no timeout, so an operation that never returns blocks the caller
                // indefinitely.
                waitHandle.WaitOne();

                if (exceptionInner != null)
                {
                    Log.Fatal("Fatal error occured accessing AzureTables", exceptionInner, new object());
                    // Catching this exception and reading InnerException gives back the original
                    // failure from op.
                    throw new Exception("Task Exception", exceptionInner);
                }
            }
        }

        // this is the version to use if you want to return a value:
        public static T WrapOperation<T>(Func<T> op)
        {
            using (var waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset))
            {
                Exception exceptionInner = null;
                // Written by the worker and read only after the wait. It is returned only on
                // success, since a failure throws instead.
                T valueRes = default(T);
                ThreadPool.QueueUserWorkItem(ctx => {
                    try
                    {
                        valueRes = op();
                    }
                    catch (Exception ex)
                    {
                        exceptionInner = ex;
                    }
                    finally
                    {
                        try { waitHandle.Set(); }
                        catch (Exception) { } // it's ok if the handle is gone at this point
                    }
                });

                waitHandle.WaitOne();

                if (exceptionInner != null)
                {
                    Log.Fatal("Fatal error occured accessing AzureTables", exceptionInner, new object());
                    throw new Exception("Task Exception", exceptionInner);
                }

                return valueRes;
            }
        }
    }
}
