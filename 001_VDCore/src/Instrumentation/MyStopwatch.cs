/*
 * Declares a disposable type holding a Stopwatch and a name, so it can be scoped with a using
 * block.
 */
using System;
using System.Diagnostics;

namespace VD.Core.Instrumentation
{
    public class MyStopwatch:IDisposable
    {
        private Stopwatch internalStopwatch;
        private string name;

        public MyStopwatch(string name)
        {
        }

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }
}
