/*
 * Internal contract that turns a range given by two long bounds into a Uri.
 */
using System;

namespace Daltevan.DownloadManager
{
    internal interface IRangeUrlResolver
    {
        Uri GetUriForRange(long rangeStart, long rangeEnd);
    }
}
