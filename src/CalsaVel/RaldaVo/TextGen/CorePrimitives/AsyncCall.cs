using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    /// <summary>
    /// Calls a delegate on the thread that owns a control, from whatever thread the caller is on.
    /// </summary>
    public static class AsyncCall
    {
        /// <summary>
        /// With async, posts the call to the control's thread and returns at once (even when the
        /// caller is on that thread). Without async, the call has run when this returns: through
        /// the control's thread when the caller is on another one, directly otherwise. A null
        /// control means there is no thread to go to, so the call is made directly. An exception
        /// thrown by a synchronous call reaches the caller as itself.
        /// </summary>
        public static void AutoInvoke(Control control, bool async, Delegate method, params object[] args)
        {
            if (method == null)
            {
                throw new ArgumentNullException("method");
            }

            if (control == null)
            {
                CallDirectly(method, args);
            }
            else if (async)
            {
                control.BeginInvoke(method, args);
            }
            else if (control.InvokeRequired && Abandon == null)
            {
                control.Invoke(method, args);
            }
            else if (control.InvokeRequired)
            {
                InvokeUnlessAbandoned(control, method, args);
            }
            else
            {
                CallDirectly(method, args);
            }
        }

        /// <summary>
        /// Set on a worker thread whose owner may stop waiting for it (SerialWorkQueue.ShutDown).
        /// </summary>
        [ThreadStatic]
        internal static WaitHandle Abandon;

        /// <summary>
        /// Waits for the call on the control's thread, or for this thread's Abandon handle: the
        /// control's thread may itself be waiting for this one to end. An abandoned call never
        /// runs, and the caller gets an OperationCanceledException.
        /// </summary>
        private static void InvokeUnlessAbandoned(Control control, Delegate method, object[] args)
        {
            object gate = new object();
            bool abandoned = false, ran = false;
            Exception failure = null;
            IAsyncResult call = control.BeginInvoke(new MethodInvoker(delegate
            {
                lock (gate)
                {
                    if (!abandoned)
                    {
                        ran = true;
                        try
                        {
                            CallDirectly(method, args);
                        }
                        catch (Exception e)
                        {
                            failure = e;
                        }
                    }
                }
            }));
            if (WaitHandle.WaitAny(new WaitHandle[] { call.AsyncWaitHandle, Abandon }) != 0)
            {
                lock (gate)
                {
                    abandoned = !ran;
                }
                if (abandoned)
                {
                    throw new OperationCanceledException();
                }
            }
            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        private static void CallDirectly(Delegate method, object[] args)
        {
            try
            {
                method.DynamicInvoke(args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
