/*
 * Splits the bytes from a start position to the end of a remote file into contiguous inclusive
 * ranges of about equal size, none shorter than the configured MinSegmentSize.
 */
using System;
using System.Collections.Generic;

namespace VD.Core
{
    public class MinSizeSegmentCalculator : ISegmentCalculator
    {
        public CalculatedSegment[] GetSegments(int segmentCount, long initialPosition, RemoteFileInfo remoteFileInfo)
        {
            long minSegmentSize = Settings.Default.MinSegmentSize;

            //Start from initialPositoin to the end of file
            long fileSizeRemaining = remoteFileInfo.FileSize - initialPosition;
            // Example: FileSize 1000, start 0, 3 segments and minimum 100 give size 333 and ranges
            // 0-332, 333-665 and 666-999, because the 1 byte left after 998 is under the minimum
            // and joins the last range. segmentCount 0 throws DivideByZeroException.
            long calculatedSegmentSize = Math.Max(minSegmentSize, fileSizeRemaining / segmentCount);


            List<CalculatedSegment> calculatedSegments = new List<CalculatedSegment>();

            long currSegStart = initialPosition;
            long currSegEnd = initialPosition;
            long lastByte = remoteFileInfo.FileSize - 1;
            while (currSegEnd < lastByte)
            {
                currSegEnd = currSegStart + calculatedSegmentSize - 1;
                if (currSegEnd >= lastByte || (lastByte - currSegEnd) < minSegmentSize)
                    currSegEnd = lastByte;
                calculatedSegments.Add(new CalculatedSegment(currSegStart, currSegEnd));
                currSegStart = currSegEnd + 1;
            }

            return calculatedSegments.ToArray();
        }

        public CalculatedSegment[] GetSegments(int segmentCount, RemoteFileInfo remoteFileInfo)
        {
            return GetSegments(segmentCount, 0, remoteFileInfo);
        }

    }
}
