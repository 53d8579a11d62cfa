using System;
using System.Windows.Threading;

namespace VD.Core
{
    /// <summary>
    /// Lets long work on the UI thread keep the window responsive by draining pending messages.
    /// </summary>
    public class DispatcherHelper
    {
        /// <summary>
        /// Held in a static field so the delegate is created once instead of on every DoEvents
        /// call.
        /// </summary>
        private static DispatcherOperationCallback exitFrameCallback = ExitFrame;
        /// <summary>
        /// Must run on a thread with a dispatcher; PushFrame returns only once the
        /// Background-priority callback has ended the frame, after higher-priority input and render
        /// messages have been processed.
        /// </summary>
        public static void DoEvents()
        {
            // Create new nested message loop.
            DispatcherFrame frame = new DispatcherFrame();

            // Dispatch a callback to the current message queue, when getting called,
            // this callback will end the nested message loop.
            // note that the priority of this callback should be lower than the that of UI event messages.
            DispatcherOperation exitOperation = Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                exitFrameCallback, frame);

            // pump the nested message loop, the nested message loop will immediately
            // process the messages left inside the message queue.
            Dispatcher.PushFrame(frame);

            // If the "exitFrame" callback doesn't get finished, Abort it.
            if (exitOperation.Status != DispatcherOperationStatus.Completed)
            {
                exitOperation.Abort();
            }
        }

        private static Object ExitFrame(Object state)
        {
            DispatcherFrame frame = state as DispatcherFrame;

            // Exit the nested message loop.
            frame.Continue = false;
            return null;
        }
    }
}
