using System;

namespace VD.Core
{
  /// <summary>
  /// This is the base class for internal TelmeLin exceptions
  /// </summary>
  public class TelmeLinException : Exception
  {
    #region Constructors
    /// <summary>
    /// Initializes a new instance of the TelmeLinException class.
    /// </summary>
    /// <param name="message">Exception message</param>
    public TelmeLinException(string message)
      : base(message)
    { }

    /// <summary>
    /// Initializes a new instance of the TelmeLinException class with a specified error message and a reference to the inner exception.
    /// </summary>
    /// <param name="message">Exception message</param>
    /// <param name="innerException">Inner cause of exception</param>
    public TelmeLinException(string message, Exception innerException)
      : base(message, innerException)
    { }
    #endregion
  }
}
