using System;
using System.Collections;
using System.Collections.Generic;

namespace Belrotor.PcPos.Core
{
    //
    // Summary:
    //     Supports relative comparisons between objects.
    public interface IStructuralComparable
    {
        //
        // Summary:
        //     Determines whether the current object precedes, occurs in the same position
        //     in the sort order as, or follows another object as defined by a specified comparer.
        //
        // Parameters:
        //   other:
        //     The object to compare to the current object.
        //
        //   comparer:
        //     An object that defines the method to use to compare the objects.
        //
        // Returns:
        //     A signed number indicating the relationship of this instance to other.
        int CompareTo(Object other, IComparer comparer);
    }
}
