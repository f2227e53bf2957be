using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Belrotor.PcPos.Core{
    //
    // Summary:
    //     Provides a static Tuple.Create method that can be used to create tuple objects
    //     without explicitly specifying the names of generic type parameters of the Tuple
    //     class.
    public static class Tuple {
        //
        // Summary:
        //     Combines two hash codes into a single hash code.
        //
        // Parameters:
        //   h1:
        //     A 32-bit signed hash code.
        //
        //   h2:
        //     A 32-bit signed hash code.
        //
        // Returns:
        //     A composite hash code that integrates both of the hash codes specified by the
        //     h1 and h2 parameters.
        public static int CombineHashCodes(int h1, int h2) {
            // Computes h1*33 XOR h2. Example: h1=1, h2=2 gives (32+1)^2 = 35. Overflow wraps in
            // the default unchecked context.
            return (((h1 << 5) + h1) ^ h2);
        }
        //
        // Summary:
        //     Combines three hash codes into a single hash code.
        //
        // Parameters:
        //   h1:
        //     A 32-bit signed hash code.
        //
        //   h2:
        //     A 32-bit signed hash code.
        //
        //   h3:
        //     A 32-bit signed hash code.
        //
        // Returns:
        //     A composite hash code that integrates the three hash codes specified by the
        //     h1, h2 and h3 parameters.
        public static int CombineHashCodes(int h1, int h2, int h3) {
            // Folds from the left: ((h1,h2),h3).
            return CombineHashCodes(CombineHashCodes(h1, h2), h3);
        }
        //
        // Summary:
        //     Combines four hash codes into a single hash code.
        //
        // Parameters:
        //   h1:
        //     A 32-bit signed hash code.
        //
        //   h2:
        //     A 32-bit signed hash code.
        //
        //   h3:
        //     A 32-bit signed hash code.
        //
        //   h4:
        //     A 32-bit signed hash code.
        //
        // Returns:
        //     A composite hash code that integrates the four hash codes specified by the h1,
        //     h2, h3, and h4 parameters.
        public static int CombineHashCodes(int h1, int h2, int h3, int h4) {
            // Combines the codes in pairs, ((h1,h2),(h3,h4)), rather than folding left. The result
            // therefore differs from a chained fold of the same four values.
            return CombineHashCodes(CombineHashCodes(h1, h2), CombineHashCodes(h3, h4));
        }
        //
        // Summary:
        //     Combines five hash codes into a single hash code.
        //
        // Parameters:
        //   h1:
        //     A 32-bit signed hash code.
        //
        //   h2:
        //     A 32-bit signed hash code.
        //
        //   h3:
        //     A 32-bit signed hash code.
        //
        //   h4:
        //     A 32-bit signed hash code.
        //
        //   h5:
        //     A 32-bit signed hash code.
        //
        // Returns:
        //     A composite hash code that integrates the five hash codes specified by the
        //     h1, h2, h3, h4, and h5 parameters.
        public static int CombineHashCodes(int h1, int h2, int h3, int h4, int h5) {
            // The first four codes are combined pairwise, then h5 is folded in.
            return CombineHashCodes(CombineHashCodes(h1, h2, h3, h4), h5);
        }
    }
    //
    // Summary:
    //     Represents a 3-tuple, or triple.
    //
    // Type parameters:
    //   T1:
    //     The type of the tuple's first component.
    //
    //   T2:
    //     The type of the tuple's second component.
    //
    //   T3:
    //     The type of the tuple's third component.
    [Serializable]
    public class Tuple<T1, T2, T3> : IStructuralEquatable, IStructuralComparable, IComparable, ITuple {
        //
        // Summary:
        //     Represents the value of the current 3-tuple object's first component.
        protected readonly T1 item1;
        //
        // Summary:
        //     Represents the value of the current 3-tuple object's second component.
        protected readonly T2 item2;
        //
        // Summary:
        //     Represents the value of the current 3-tuple object's third component.
        protected readonly T3 item3;

        //
        // Summary:
        //     Creates an instance of a tuple or triple; a 3-tuple, that can contain references
        //     to heterogeneously typed objects.
        //
        // Parameters:
        //   item1:
        //     The value of the tuple's first component.
        //
        //   item2:
        //     The value of the tuple's second component.
        //
        //   item3:
        //     The value of the tuple's third component.
        public Tuple(T1 item1, T2 item2, T3 item3) {
            this.item1 = item1;
            this.item2 = item2;
            this.item3 = item3;
        }

        //
        // Summary:
        //     Gets the value of the current 3-tuple object's first component.
        //
        // Returns:
        //     The value of the current 3-tuple object's first component.
        public T1 Item1 {
            get {
                return item1;
            }
        }
        //
        // Summary:
        //     Gets the value of the current 3-tuple object's second component.
        //
        // Returns:
        //     The value of the current 3-tuple object's second component.
        public T2 Item2 {
            get {
                return item2;
            }
        }
        //
        // Summary:
        //     Gets the value of the current 3-tuple object's third component.
        //
        // Returns:
        //     The value of the current 3-tuple object's third component.
        public T3 Item3 {
            get {
                return item3;
            }
        }

        //
        // Summary:
        //     Returns a value that indicates whether the current triple object is equal to
        //     a specified object.
        //
        // Parameters:
        //   obj:
        //     The object to compare with this instance.
        //
        // Returns:
        //     true if the current instance is equal to the specified object; otherwise, false.
        public override bool Equals(object obj) {
            // Only an exact runtime type match can be equal, so a derived instance never equals a
            // base one.
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }
            return Equals(obj, EqualityComparer<Object>.Default);
        }
        //
        // Summary:
        //     Calculates the hash code for the current triple object.
        //
        // Returns:
        //     A 32-bit signed integer hash code.
        public override int GetHashCode() {
            return GetHashCode(EqualityComparer<Object>.Default);
        }

        //
        // Summary:
        //     Returns a value that indicates whether the current 3-tuple, or triple, object
        //     is equal to a specified object based on a specified comparison method.
        //
        // Parameters:
        //   other:
        //     The object to compare with this instance.
        //
        //   comparer:
        //     An object that defines the method to use to evaluate whether the two objects
        //     are equal.
        //
        // Returns:
        //     true if the current instance is equal to the specified object; otherwise, false.
        public bool Equals(Object other, IEqualityComparer comparer) {
            if (other == null) return false;
            Tuple<T1, T2, T3> objTuple = other as Tuple<T1, T2, T3>;
            if (objTuple == null) {
                return false;
            }
            // Stops at the first component that differs.
            return comparer.Equals(item1, objTuple.item1) && comparer.Equals(item2, objTuple.item2) && comparer.Equals(item3, objTuple.item3);
        }
        //
        // Summary:
        //     Calculates the hash code for the current 3-tuple, or triple, object by using
        //     a specified computation method.
        //
        // Parameters:
        //   comparer:
        //     An object whose System.Collections.IEqualityComparer.GetHashCode(System.Object)
        //     method calculates the hash code of the current 3-tuple object.
        //
        // Returns:
        //     A 32-bit signed integer hash code.
        //
        // Exceptions:
        //   System.NullReferenceException:
        //     The comparer is null.
        public int GetHashCode(IEqualityComparer comparer) {
            // Item2 and Item3 are read through their properties, which return the same fields.
            return Tuple.CombineHashCodes(comparer.GetHashCode(item1), comparer.GetHashCode(Item2), comparer.GetHashCode(Item3));
        }
        //
        // Summary:
        //     Returns a value indicating whether the current triple object precedes, occurs
        //     in the same position in the sort order as, or follows another object.
        //
        // Parameters:
        //   other:
        //     An object to compare.
        //
        //   comparer:
        //     An object that provides custom rules for comparison.
        //
        // Returns:
        //     A signed integer that indicates whether the value of this instance precedes,
        //     follows, or appears in the same position in the sort order as the value of
        //     the obj parameter.
        public int CompareTo(Object other, IComparer comparer) {
            // A null other sorts before any tuple, so this instance compares as greater.
            if (other == null) return 1;
            Tuple<T1, T2, T3> objTuple = other as Tuple<T1, T2, T3>;
            if (objTuple == null) {
                _ = new object[] { this.GetType().ToString() };
                throw new ArgumentException("ArgumentException_TupleIncorrectType");
            }
            // Lexicographic: a later component decides only when all earlier ones compare equal.
            int c = comparer.Compare(item1, objTuple.item1);
            if (c != 0) return c;
            c = comparer.Compare(item2, objTuple.item2);
            if (c != 0) return c;
            return comparer.Compare(item3, objTuple.item3);
        }
        //
        // Summary:
        //     Returns a value indicating whether the current tuple object precedes, occurs
        //     in the same position in the sort order as, or follows another object. This method
        //     uses the default comparer for object types.
        //
        // Parameters:
        //   obj:
        //     An object to compare.
        //
        // Returns:
        //     A signed integer that indicates whether the value of this instance precedes,
        //     follows, or appears in the same position in the sort order as the value of
        //     the obj parameter.
        public int CompareTo(Object obj) {
            // Uses the default object comparer. Components that do not support comparison will
            // make the comparer throw.
            return CompareTo(obj, Comparer<Object>.Default);
        }

        //
        // Summary:
        //     Returns a string representation of a tuple's current value.
        //
        // Parameters:
        //   sb:
        //     The System.Text.StringBuilder in which to store the string representation
        //     of the value of the current triple object.
        //
        // Returns:
        //     The string representation of the value of the current triple object.
        public string ToString(StringBuilder sb) {
            // Appends to whatever sb already holds, and the returned string includes that earlier
            // text.
            sb.Append(item1);
            sb.Append(", ");
            sb.Append(item2);
            sb.Append(", ");
            sb.Append(item3);
            sb.Append(")");
            return sb.ToString();
        }

        //
        // Summary:
        //     Gets the number of elements in a tuple.
        //
        // Returns:
        //     The number 3.
        public int Size {
            get {
                // Fixed at 3 for this type, whatever the component values.
                return 3;
            }
        }
    }
    //
    // Summary:
    //     Represents a 2-tuple, or pair.
    //
    // Type parameters:
    //   T1:
    //     The type of the tuple's first component.
    //
    //   T2:
    //     The type of the tuple's second component.
    [Serializable]
    public class Tuple<T1, T2> : IStructuralEquatable, IStructuralComparable, IComparable, ITuple {
        //
        // Summary:
        //     Represents the value of the current 2-tuple object's first component.
        protected readonly T1 item1;
        //
        // Summary:
        //     Represents the value of the current 2-tuple object's second component.
        protected readonly T2 item2;

        //
        // Summary:
        //     Creates an instance of a 2-tuple, or pair, that can contain references to heterogeneously
        //     typed objects.
        //
        // Parameters:
        //   item1:
        //     The value of the tuple's first component.
        //
        //   item2:
        //     The value of the tuple's second component.
        public Tuple(T1 item1, T2 item2) {
            this.item1 = item1;
            this.item2 = item2;
        }

        //
        // Summary:
        //     Gets the value of the current 2-tuple object's first component.
        //
        // Returns:
        //     The value of the current 2-tuple object's first component.
        public T1 Item1 {
            get {
                return item1;
            }
        }
        //
        // Summary:
        //     Gets the value of the current 2-tuple object's second component.
        //
        // Returns:
        //     The value of the current 2-tuple object's second component.
        public T2 Item2 {
            get {
                return item2;
            }
        }

        //
        // Summary:
        //     Returns a value that indicates whether the current pair object is equal to
        //     a specified object.
        //
        // Parameters:
        //   obj:
        //     The object to compare with this instance.
        //
        // Returns:
        //     true if the current instance is equal to the specified object; otherwise, false.
        public override bool Equals(object obj) {
            // An exact runtime type match is required here as well, as in the 3-tuple.
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }
            return Equals(obj, EqualityComparer<object>.Default);
        }
        //
        // Summary:
        //     Calculates the hash code for the current pair object.
        //
        // Returns:
        //     A 32-bit signed integer hash code.
        public override int GetHashCode() {
            return GetHashCode(EqualityComparer<object>.Default);
        }

        //
        // Summary:
        //     Returns a value that indicates whether the current 2-tuple, or pair, object
        //     is equal to a specified object based on a specified comparison method.
        //
        // Parameters:
        //   other:
        //     The object to compare with this instance.
        //
        //   comparer:
        //     An object that defines the method to use to evaluate whether the two objects
        //     are equal.
        //
        // Returns:
        //     true if the current instance is equal to the specified object; otherwise, false.
        public bool Equals(Object other, IEqualityComparer comparer) {
            if (other == null) return false;
            Tuple<T1, T2> objTuple = other as Tuple<T1, T2>;
            if (objTuple == null) {
                return false;
            }
            // Stops early when the first components differ.
            return comparer.Equals(item1, objTuple.item1) && comparer.Equals(item2, objTuple.item2);
        }
        //
        // Summary:
        //     Calculates the hash code for the current 2-tuple, or pair, object by using a
        //     specified computation method.
        //
        // Parameters:
        //   comparer:
        //     An object whose System.Collections.IEqualityComparer.GetHashCode(System.Object)
        //     method calculates the hash code of the current 2-tuple object.
        //
        // Returns:
        //     A 32-bit signed integer hash code.
        //
        // Exceptions:
        //   System.NullReferenceException:
        //     The comparer is null.
        public int GetHashCode(IEqualityComparer comparer) {
            return Tuple.CombineHashCodes(comparer.GetHashCode(item1), comparer.GetHashCode(Item2));
        }
        //
        // Summary:
        //     Returns a value indicating whether the current 2-tuple object precedes, occurs
        //     in the same position in the sort order as, or follows another object.
        //
        // Parameters:
        //   other:
        //     An object to compare.
        //
        //   comparer:
        //     An object that provides custom rules for comparison.
        //
        // Returns:
        //     A signed integer that indicates whether the value of this instance precedes,
        //     follows, or appears in the same position in the sort order as the value of
        //     the obj parameter.
        //
        // Exceptions:
        //   System.ArgumentException:
        //     The obj parameter is not a System.Tuple<T1,T2>.
        public int CompareTo(Object other, IComparer comparer) {
            // A null other sorts first, returning 1.
            if (other == null) return 1;
            Tuple<T1, T2> objTuple = other as Tuple<T1, T2>;
            if (objTuple == null) {
                _ = new object[] { this.GetType().ToString() };
                throw new ArgumentException("ArgumentException_TupleIncorrectType");
            }
            // Item1 decides the order, and Item2 is consulted only on a tie.
            int c = comparer.Compare(item1, objTuple.item1);
            if (c != 0) return c;
            c = comparer.Compare(item2, objTuple.item2);
            return c;
        }
        //
        // Summary:
        //     Returns a value indicating whether the current tuple object precedes, occurs
        //     in the same position in the sort order as, or follows another object. This method
        //     uses the default comparer for object types.
        //
        // Parameters:
        //   obj:
        //     An object to compare.
        //
        // Returns:
        //     A signed integer that indicates whether the value of this instance precedes,
        //     follows, or appears in the same position in the sort order as the value of
        //     the obj parameter.
        //
        // Exceptions:
        //   System.ArgumentException:
        //     The obj parameter is not a System.Tuple.
        public int CompareTo(Object obj) {
            return CompareTo(obj, Comparer<Object>.Default);
        }

        //
        // Summary:
        //     Returns a string representation of a tuple's current value.
        //
        // Parameters:
        //   sb:
        //     The System.Text.StringBuilder in which to store the string representation
        //     of the value of the current pair object.
        //
        // Returns:
        //     The string representation of the value of the current pair object.
        public string ToString(StringBuilder sb) {
            // Appends to sb's existing content, as the 3-tuple version does.
            sb.Append(item1);
            sb.Append(", ");
            sb.Append(item2);
            sb.Append(")");
            return sb.ToString();
        }

        //
        // Summary:
        //     Gets the number of elements in a tuple.
        //
        // Returns:
        //     The number 2.
        public int Size {
            get {
                return 2;
            }
        }
    }
}
