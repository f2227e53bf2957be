/*
 * Internal contract for tuples: comparer-based hash code, StringBuilder-based text, and element
 * count.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Belrotor.PcPos.Core
{
    internal interface ITuple {
        int GetHashCode(IEqualityComparer comparer);
        string ToString(StringBuilder sb);
        int Size { get; }
    }
}
