/*
 * Defines a family of numeric value nodes and the routines that compute on them. ValueNode derives
 * every conversion from ToInt32 or ToInt64 unless a subclass overrides it, and carries an int of
 * flags; NumericBase lets a node act as its own holder. ArithmeticOps and LongValue hold 32-bit
 * and 64-bit integers. Their static routines read any ValueNode operands through ToInt32 or
 * ToInt64 and return a new node, leaving both inputs unchanged. The rest supplies an immutable
 * Entry record and the constructors, Clone and SetValue of the comparer, native-width and pointer
 * nodes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public partial class DynamicNumber
{
    /// <summary>
    /// Subclasses must supply storage, cloning, a holder and ToInt32. Every other conversion falls
    /// back to ToInt32, directly or through ToInt64, so a subclass holding more than 32 bits must
    /// override ToInt64 and ToUInt64 to keep its upper bits.
    /// </summary>
    private abstract class ValueNode
    {
        /// <summary>
        /// Starts at 0 on every new node, including nodes made by Clone in ArithmeticOps and
        /// LongValue, which do not copy it.
        /// </summary>
        private int flags;

        public abstract object GetValue();

        public abstract void SetValue(object value);

        public abstract ValueNode Clone();

        public abstract NumericBase ToHolder();

        public abstract int ToInt32();

        public int GetFlags()
        {
            return flags;
        }

        public void SetFlags(int value)
        {
            flags = value;
        }

        public virtual bool ToBoolean()
        {
            // Tests all 64 bits, so a LongValue of 0x1_0000_0000 is true even though its ToInt32
            // is 0.
            return ToInt64() != 0;
        }

        public virtual sbyte ToSByte()
        {
            return (sbyte)ToInt32();
        }

        public virtual byte ToByte()
        {
            // The cast keeps only the low byte: a ToInt32 of 0x12345 gives 0x45, and ToUInt16
            // likewise gives 0x2345.
            return (byte)ToInt32();
        }

        public virtual short ToInt16()
        {
            return (short)ToInt32();
        }

        public virtual ushort ToUInt16()
        {
            return (ushort)ToInt32();
        }

        public virtual uint ToUInt32()
        {
            // Reinterprets the bits, so a ToInt32 of -1 becomes 0xFFFFFFFF.
            return (uint)ToInt32();
        }

        public virtual long ToInt64()
        {
            // Sign-extends the 32-bit value, so -1 stays -1 rather than becoming 4294967295.
            return ToInt32();
        }

        public virtual ulong ToUInt64()
        {
            // Zero-extends, so a uint above int.MaxValue keeps its full magnitude.
            return ToUInt32();
        }

        public virtual float ToSingle()
        {
            // Goes through ToInt64, so integers beyond 2^24 may lose precision in a float.
            return ToInt64();
        }

        public virtual double ToDouble()
        {
            return ToInt64();
        }

        public virtual nint AsNativeInt()
        {
            // On a 32-bit process nint has 32 bits, and this cast keeps only the low half of
            // ToInt64.
            return (nint)ToInt64();
        }

        public virtual nuint AsUIntPtr()
        {
            return (nuint)ToUInt64();
        }

        public virtual Type GetValueType()
        {
            return GetValue().GetType();
        }

        public virtual bool IsEmpty()
        {
            return false;
        }
    }

    /// <summary>
    /// Returning itself means a node that is already numeric needs no conversion when a caller asks
    /// for its holder.
    /// </summary>
    private abstract class NumericBase : ValueNode
    {
        public override NumericBase ToHolder()
        {
            return this;
        }
    }

    /// <summary>
    /// The results of its static routines are always ArithmeticOps, whatever node types the
    /// operands are, because every operand is first narrowed through ToInt32.
    /// </summary>
    private sealed class ArithmeticOps : NumericBase
    {
        private int number;

        public ArithmeticOps(int value)
        {
            number = value;
        }

        public override object GetValue()
        {
            return number;
        }

        public override void SetValue(object value)
        {
            // Convert.ToInt32 throws OverflowException for values outside the int range and
            // FormatException for unparsable strings; a double such as 2.5 rounds to the even
            // neighbor, 2.
            number = Convert.ToInt32(value);
        }

        public override ValueNode Clone()
        {
            return new ArithmeticOps(number);
        }

        public override int ToInt32()
        {
            return number;
        }

        public static ValueNode Add(ValueNode left, ValueNode right)
        {
            return new ArithmeticOps(left.ToInt32() + right.ToInt32());
        }

        public static ValueNode Multiply(ValueNode left, ValueNode right)
        {
            return new ArithmeticOps(left.ToInt32() * right.ToInt32());
        }

        public static ValueNode Divide(ValueNode left, ValueNode right)
        {
            // Integer division truncates toward zero: -22 / 3 gives -7. A zero divisor throws
            // DivideByZeroException.
            return new ArithmeticOps(left.ToInt32() / right.ToInt32());
        }

        public static ValueNode ShiftLeft(ValueNode left, ValueNode right)
        {
            // C# uses only the low five bits of an int shift count, so a count of 33 shifts by 1.
            return new ArithmeticOps(left.ToInt32() << right.ToInt32());
        }

        public static ValueNode ShiftRight(ValueNode left, ValueNode right)
        {
            // The shift is arithmetic, so the sign is kept: -22 >> 3 gives -3.
            return new ArithmeticOps(left.ToInt32() >> right.ToInt32());
        }

        public static ValueNode BitwiseNor(ValueNode left, ValueNode right)
        {
            // Example: -22 | 3 is -21, and its complement is 20.
            return new ArithmeticOps(~(left.ToInt32() | right.ToInt32()));
        }

        public static ValueNode NandBits(ValueNode left, ValueNode right)
        {
            // Example: -22 & 3 is 2, and its complement is -3.
            return new ArithmeticOps(~(left.ToInt32() & right.ToInt32()));
        }

        public static ValueNode BitwiseAnd(ValueNode left, ValueNode right)
        {
            return new ArithmeticOps(left.ToInt32() & right.ToInt32());
        }

        public static ValueNode LessThan(ValueNode left, ValueNode right)
        {
            return new ArithmeticOps(left.ToInt32() < right.ToInt32() ? 1 : 0);
        }

        public static ValueNode Truncate(ValueNode value)
        {
            // Keeps the low 32 bits of any node: a LongValue of 0x1_FFFF_FFFB becomes 0xFFFFFFFB,
            // which is -5.
            return new ArithmeticOps(value.ToInt32());
        }
    }

    /// <summary>
    /// Overrides ToInt64 and ToUInt64 so the base fallbacks, which pass through 32 bits, never drop
    /// its upper half.
    /// </summary>
    private sealed class LongValue : NumericBase
    {
        private long number;

        public LongValue(long value)
        {
            number = value;
        }

        public override object GetValue()
        {
            return number;
        }

        public override void SetValue(object value)
        {
            number = Convert.ToInt64(value);
        }

        public override ValueNode Clone()
        {
            return new LongValue(number);
        }

        public override int ToInt32()
        {
            // Keeps the low 32 bits.
            return (int)number;
        }

        public override long ToInt64()
        {
            return number;
        }

        public override ulong ToUInt64()
        {
            // Reinterprets the bits, so -1 becomes ulong.MaxValue.
            return (ulong)number;
        }

        public static ValueNode Add(ValueNode left, ValueNode right)
        {
            return new LongValue(left.ToInt64() + right.ToInt64());
        }

        public static ValueNode Multiply(ValueNode left, ValueNode right)
        {
            return new LongValue(left.ToInt64() * right.ToInt64());
        }

        public static ValueNode Divide(ValueNode left, ValueNode right)
        {
            return new LongValue(left.ToInt64() / right.ToInt64());
        }

        public static ValueNode ShiftLeft(ValueNode left, ValueNode right)
        {
            // The count comes from ToInt32, and C# uses only its low six bits for a long shift.
            return new LongValue(left.ToInt64() << right.ToInt32());
        }

        public static ValueNode ShiftRight(ValueNode left, ValueNode right)
        {
            return new LongValue(left.ToInt64() >> right.ToInt32());
        }

        public static ValueNode BitwiseNor(ValueNode left, ValueNode right)
        {
            return new LongValue(~(left.ToInt64() | right.ToInt64()));
        }

        public static ValueNode NandBits(ValueNode left, ValueNode right)
        {
            return new LongValue(~(left.ToInt64() & right.ToInt64()));
        }

        public static ValueNode BitwiseAnd(ValueNode left, ValueNode right)
        {
            return new LongValue(left.ToInt64() & right.ToInt64());
        }

        public static ValueNode LessThan(ValueNode left, ValueNode right)
        {
            // Answers as ArithmeticOps.LessThan does, so both widths give the same 1 or 0.
            return new ArithmeticOps(left.ToInt64() < right.ToInt64() ? 1 : 0);
        }

        public static ValueNode FromUnsigned(ValueNode value)
        {
            // Reads the operand as unsigned and then reinterprets the bits as long. A node using
            // the base ToUInt64 with a ToInt32 of -1 therefore yields 4294967295, not -1.
            return new LongValue((long)value.ToUInt64());
        }
    }

    private static class OffsetOps
    {
        public static ValueNode WrapAsInt64Holder(ValueNode value)
        {
            // Gives exactly what LongValue.FromUnsigned gives for the same node.
            return LongValue.FromUnsigned(value);
        }
    }

    /// <summary>
    /// All three fields are readonly and set once in the constructor, so an entry cannot change
    /// after it is added to a list.
    /// </summary>
    private sealed class Entry
    {
        public readonly byte Code;

        public readonly int Position;

        public readonly int Height;

        public Entry(byte code, int position, int height)
        {
            Code = code;
            Position = position;
            Height = height;
        }
    }

    private sealed partial class EntryComparer
    {
        private int index;

        private int maxStack;

        /// <summary>
        /// Each comparer creates its own list when constructed, so entries are never shared between
        /// instances.
        /// </summary>
        private List<Entry> instructions = new List<Entry>();

        public EntryComparer(int index, int maxStack)
        {
            this.index = index;
            this.maxStack = maxStack;
        }
    }

    private sealed partial class UIntPtrValue
    {
        public UIntPtrValue(nuint value)
        {
            // Stores through SetValue rather than a field, so construction and later updates
            // follow the same rules.
            SetValue(value);
        }
    }

    private sealed partial class Converter
    {
        public Converter(nint value)
        {
            // The int arguments passed in Main and the tests widen implicitly to nint, and
            // SetValue does the storing, as in UIntPtrValue.
            SetValue(value);
        }
    }

    private sealed partial class TypedPointer
    {
        /// <summary>
        /// Only the type and the address are kept, and nothing is read here. The caller owns the
        /// memory and must keep it allocated while the node, or any clone of it, is in use.
        /// </summary>
        public TypedPointer(Type targetType, nint address)
        {
            this.targetType = targetType;
            this.address = address;
        }

        public override ValueNode Clone()
        {
            // Copies the address, not the memory, so the clone and the original read and write the
            // same unmanaged bytes.
            return new TypedPointer(targetType, address);
        }

        public override void SetValue(object value)
        {
            // The counterpart of GetValue: copies the value into unmanaged memory at the address,
            // a char as the two bytes that GetValue reads.
            if (value is char character)
            {
                Marshal.WriteInt16(address, character);
                return;
            }

            // Passing false means nothing already stored at the address is freed first. The value
            // must be of a type the marshaller can lay out, such as a struct of ints.
            Marshal.StructureToPtr(value, address, false);
        }
    }
}
