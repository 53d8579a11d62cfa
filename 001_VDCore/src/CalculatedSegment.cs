/*
 * Immutable, serializable pair of long positions that marks where a segment starts and ends. The
 * constructor takes the start first, then the end, and nothing checks their order.
 */
using System;
using System.Xml.Serialization;
using NLog;
using VD.Core.VideoCaching;

namespace VD.Core
{
    #region Structs

    [Serializable]
    public struct CalculatedSegment
    {
        private long startPosition;

        public long StartPosition
        {
            get { return startPosition; }
        }
        private long endPosition;

        public long EndPosition
        {
            get { return endPosition; }
        }

        public CalculatedSegment(long startPos, long endPos)
        {
            this.endPosition = endPos;
            this.startPosition = startPos;
        }
    }

    #endregion
}
