using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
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
            else if (control.InvokeRequired)
            {
                control.Invoke(method, args);
            }
            else
            {
                CallDirectly(method, args);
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
