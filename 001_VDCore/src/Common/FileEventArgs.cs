/*
 * Defines two event argument types: one carries a file name in a settable property, and a generic
 * one holds a value that is set at construction and is read-only afterwards.
 */
namespace VD.Core.Common
{
    using System;
    using VD.Core.Protocols;

    public class FileEventArgs : EventArgs
    {
        public string FileName { get; set; }
    }

        public class EventArgs<T> : EventArgs
        {
            T m_value;
            public EventArgs(T value)
            {
                m_value = value;
            }
            public T Value
            {
                get { return m_value; }
            }
        }
}
