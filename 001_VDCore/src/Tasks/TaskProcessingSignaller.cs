using System;

namespace VD.Core.Tasks
{
    /// <summary>
    /// Tells the caller that a step of a longer operation is done (or failed with error);
    /// returns true when the caller wants the operation to stop.
    /// </summary>
    public delegate bool TaskProcessingSignaller(bool succeeded, Exception error);
}
