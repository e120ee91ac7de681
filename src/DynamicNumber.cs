/*
 * Models numeric and pointer values as nodes that hold a raw value and convert it to each
 * primitive width. Native-size types choose a 32-bit or 64-bit path from IntPtr.Size.
 * Pointer-sized nodes keep the native value in a field, and SetValue builds an inner int or long
 * node from it that answers most conversions; ToBoolean and the raw accessors read the field
 * itself. Static helpers on the pointer types send arithmetic, shifts, comparison and bit
 * operations to ArithmeticOps in 32-bit processes and LongValue in 64-bit ones. TypedPointer reads
 * a value of a given type from unmanaged memory, and EntryComparer gathers byte-coded entries and
 * orders itself by index, then maxStack.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public partial class DynamicNumber
{
    private sealed partial class EntryComparer
    {
        /// <summary>
        /// Orders ascending by index; on a tie the operands are swapped, so a larger maxStack sorts
        /// first. Example: both index 3, this maxStack 5, other 8 gives 8.CompareTo(5) = 1, so this
        /// sorts after other.
        /// </summary>
        public int Compare(EntryComparer other)
        {
            // A null argument compares as smaller, so null entries sort before every instance.
            if (other == null)
            {
                return 1;
            }

            int result = index.CompareTo(other.GetIndex());
            if (result == 0)
            {
                result = other.GetPriority().CompareTo(maxStack);
            }

            return result;
        }

        public int GetPriority()
        {
            return maxStack;
        }

        public List<Entry> GetItems()
        {
            return instructions;
        }

        /// <summary>
        /// Each call appends a new Entry, so duplicates are kept, in call order, in the list
        /// GetItems returns.
        /// </summary>
        public void AddEntry(byte code, int position, int height)
        {
            instructions.Add(new Entry(code, position, height));
        }

        public int GetIndex()
        {
            return index;
        }
    }

    /// <summary>
    /// Holds a bool that acts as the integer 1 or 0 in numeric use.
    /// </summary>
    private sealed class BoolValue : ValueNode
    {
        private bool flag;

        public override object GetValue()
        {
            return flag;
        }

        public override ValueNode Clone()
        {
            return new BoolValue(flag);
        }

        /// <summary>
        /// The holder is an ArithmeticOps built from the 1 or 0 that ToInt32 gives.
        /// </summary>
        public override NumericBase ToHolder()
        {
            return new ArithmeticOps(ToInt32());
        }

        public override void SetValue(object value)
        {
            // Goes through Convert.ToBoolean, so numeric input is true when nonzero and a string
            // must parse as a boolean word or it throws.
            flag = Convert.ToBoolean(value);
        }

        public override int ToInt32()
        {
            return flag ? 1 : 0;
        }

        public BoolValue(bool value)
        {
            flag = value;
        }
    }

    private sealed partial class UIntPtrValue : NumericBase
    {
        /// <summary>
        /// Built in SetValue from rawValue; every conversion except ToBoolean, GetValue and
        /// AsUIntPtr is answered by this node.
        /// </summary>
        private ValueNode inner;

        private nuint rawValue;

        public override nint AsNativeInt()
        {
            return inner.AsNativeInt();
        }

        public override ushort ToUInt16()
        {
            return inner.ToUInt16();
        }

        public override Type GetValueType()
        {
            return typeof(UIntPtr);
        }

        /// <summary>
        /// In a 32-bit process the value is reinterpreted as int, so 0xFFFFFFFF becomes -1; in a
        /// 64-bit process it is reinterpreted as long.
        /// </summary>
        private static ValueNode FromUIntPtr(UIntPtr value)
        {
            if (IntPtr.Size == 4)
            {
                return new ArithmeticOps((int)value.ToUInt32());
            }

            return new LongValue((long)value.ToUInt64());
        }

        public override short ToInt16()
        {
            return inner.ToInt16();
        }

        public override void SetValue(object value)
        {
            // The cast unboxes, so value must be a boxed nuint; any other boxed type throws
            // InvalidCastException before inner is replaced.
            rawValue = (nuint)value;
            inner = FromUIntPtr(rawValue);
        }

        public override object GetValue()
        {
            return rawValue;
        }

        public override int ToInt32()
        {
            return inner.ToInt32();
        }

        public override float ToSingle()
        {
            return inner.ToSingle();
        }

        public override byte ToByte()
        {
            return inner.ToByte();
        }

        public override ValueNode Clone()
        {
            return new UIntPtrValue(rawValue);
        }

        public override double ToDouble()
        {
            return inner.ToDouble();
        }

        /// <summary>
        /// In 64-bit processes the value is wrapped as a 64-bit holder; in 32-bit ones it goes
        /// through the unsigned 32-bit range check in UIntValue.Normalize.
        /// </summary>
        public static ValueNode Wrap(ValueNode value)
        {
            if (IntPtr.Size != 4)
            {
                return OffsetOps.WrapAsInt64Holder(value);
            }

            return UIntValue.Normalize(value);
        }

        public override nuint AsUIntPtr()
        {
            return rawValue;
        }

        public override ulong ToUInt64()
        {
            return inner.ToUInt64();
        }

        public override long ToInt64()
        {
            return inner.ToInt64();
        }

        public override bool ToBoolean()
        {
            // Tests the stored native value directly instead of asking the inner node.
            return rawValue != UIntPtr.Zero;
        }

        public override sbyte ToSByte()
        {
            return inner.ToSByte();
        }

        public override uint ToUInt32()
        {
            return inner.ToUInt32();
        }
    }

    private sealed class UIntValue : ValueNode
    {
        private uint bits;

        /// <summary>
        /// The narrowing casts in this class keep only the low bits of the stored uint; ToInt32
        /// turns 0x80000000 into int.MinValue.
        /// </summary>
        public override ushort ToUInt16()
        {
            return (ushort)bits;
        }

        public override NumericBase ToHolder()
        {
            return new ArithmeticOps(ToInt32());
        }

        public override sbyte ToSByte()
        {
            return (sbyte)bits;
        }

        public override short ToInt16()
        {
            return (short)bits;
        }

        public override uint ToUInt32()
        {
            return bits;
        }

        public static ValueNode Normalize(ValueNode value)
        {
            // The result always keeps the low 32 bits of the input; flag 32 marks a value above
            // the chosen limit. Example: 3000000000 without either mask bit exceeds int.MaxValue,
            // so the result holds -1294967296 with flag 32; with a mask bit set the limit is
            // uint.MaxValue and the flag stays 0.
            ulong raw = value.ToUInt64();
            // If either bit in mask 24 of the flags is set, the limit becomes uint.MaxValue instead
            // of int.MaxValue.
            bool unsignedKind = (value.GetFlags() & 24) != 0;
            ulong limit = unsignedKind ? uint.MaxValue : (ulong)int.MaxValue;
            int overflow = raw > limit ? 32 : 0;
            ValueNode result = new ArithmeticOps((int)raw);
            // SetFlags is given 0 when there is no overflow, so no flags of the input are carried
            // over.
            result.SetFlags(overflow);
            return result;
        }

        public override ValueNode Clone()
        {
            return new UIntValue(bits);
        }

        public override object GetValue()
        {
            return bits;
        }

        public override int ToInt32()
        {
            return (int)bits;
        }

        public override byte ToByte()
        {
            return (byte)bits;
        }

        public override void SetValue(object value)
        {
            bits = Convert.ToUInt32(value);
        }

        public UIntValue(uint value)
        {
            bits = value;
        }
    }

    private sealed partial class Converter : NumericBase
    {
        /// <summary>
        /// Created from address in SetValue, with the same delegation split as in UIntPtrValue.
        /// </summary>
        private ValueNode inner;

        private nint address;

        public override sbyte ToSByte()
        {
            return inner.ToSByte();
        }

        /// <summary>
        /// Each static helper in this class checks IntPtr.Size, using the int operations for 4-byte
        /// pointers and the long operations otherwise, whichever way the test is written.
        /// </summary>
        public static ValueNode LessThanPointers(ValueNode left, ValueNode right)
        {
            if (IntPtr.Size != 4)
            {
                return LongValue.LessThan(left, right);
            }

            return ArithmeticOps.LessThan(left, right);
        }

        public override uint ToUInt32()
        {
            return inner.ToUInt32();
        }

        public static ValueNode MultiplyPointers(ValueNode left, ValueNode right)
        {
            if (IntPtr.Size != 4)
            {
                return LongValue.Multiply(left, right);
            }

            return ArithmeticOps.Multiply(left, right);
        }

        public override byte ToByte()
        {
            return inner.ToByte();
        }

        public static ValueNode ShiftRightPointers(ValueNode left, ValueNode right)
        {
            if (IntPtr.Size == 4)
            {
                return ArithmeticOps.ShiftRight(left, right);
            }

            return LongValue.ShiftRight(left, right);
        }

        private static ValueNode FromIntPtr(IntPtr value)
        {
            if (IntPtr.Size == 4)
            {
                return new ArithmeticOps(value.ToInt32());
            }

            return new LongValue(value.ToInt64());
        }

        public static ValueNode AddPointers(ValueNode left, ValueNode right)
        {
            if (IntPtr.Size == 4)
            {
                return ArithmeticOps.Add(left, right);
            }

            return LongValue.Add(left, right);
        }

        public override ValueNode Clone()
        {
            return new Converter(address);
        }

        public override int ToInt32()
        {
            return inner.ToInt32();
        }

        public override float ToSingle()
        {
            return inner.ToSingle();
        }

        public static ValueNode ShiftLeftPointers(ValueNode left, ValueNode right)
        {
            if (IntPtr.Size == 4)
            {
                return ArithmeticOps.ShiftLeft(left, right);
            }

            return LongValue.ShiftLeft(left, right);
        }

        public override ulong ToUInt64()
        {
            return inner.ToUInt64();
        }

        public override bool ToBoolean()
        {
            return address != IntPtr.Zero;
        }

        public override ushort ToUInt16()
        {
            return inner.ToUInt16();
        }

        public static ValueNode NandPointers(ValueNode left, ValueNode right)
        {
            if (IntPtr.Size != 4)
            {
                return LongValue.NandBits(left, right);
            }

            return ArithmeticOps.NandBits(left, right);
        }

        public override nuint AsUIntPtr()
        {
            return inner.AsUIntPtr();
        }

        public override long ToInt64()
        {
            return inner.ToInt64();
        }

        public override nint AsNativeInt()
        {
            return address;
        }

        public override void SetValue(object value)
        {
            // Unboxes, so only a boxed nint is accepted.
            address = (nint)value;
            inner = FromIntPtr(address);
        }

        public override short ToInt16()
        {
            return inner.ToInt16();
        }

        public static ValueNode AndPointers(ValueNode left, ValueNode right)
        {
            if (IntPtr.Size == 4)
            {
                return ArithmeticOps.BitwiseAnd(left, right);
            }

            return LongValue.BitwiseAnd(left, right);
        }

        /// <summary>
        /// With 4-byte pointers the value goes through ArithmeticOps.Truncate; otherwise through
        /// LongValue.FromUnsigned.
        /// </summary>
        public static ValueNode ToUnsignedPointer(ValueNode value)
        {
            if (IntPtr.Size == 4)
            {
                return ArithmeticOps.Truncate(value);
            }

            return LongValue.FromUnsigned(value);
        }

        public override object GetValue()
        {
            return address;
        }

        public static ValueNode NorPointers(ValueNode left, ValueNode right)
        {
            if (IntPtr.Size == 4)
            {
                return ArithmeticOps.BitwiseNor(left, right);
            }

            return LongValue.BitwiseNor(left, right);
        }

        public override double ToDouble()
        {
            return inner.ToDouble();
        }

        public static ValueNode DividePointers(ValueNode left, ValueNode right)
        {
            if (IntPtr.Size == 4)
            {
                return ArithmeticOps.Divide(left, right);
            }

            return LongValue.Divide(left, right);
        }
    }

    private abstract class ReferenceBase : NumericBase
    {
        /// <summary>
        /// Every subclass reports itself empty unless it overrides this.
        /// </summary>
        public override bool IsEmpty()
        {
            return true;
        }
    }

    private sealed partial class TypedPointer : ReferenceBase
    {
        /// <summary>
        /// Chooses how GetValue interprets the bytes at address.
        /// </summary>
        private Type targetType;

        private nint address;

        public override object GetValue()
        {
            // Structures, and value types the switch below has no case for, are copied out of
            // unmanaged memory with the layout rules of targetType.
            if (targetType.IsValueType && !(targetType.IsPrimitive && Type.GetTypeCode(targetType) is >= TypeCode.Char and <= TypeCode.Double))
            {
                return Marshal.PtrToStructure(address, targetType);
            }

            // Unsigned cases reuse the signed reads and reinterpret the bits, so a stored Int16 of
            // -1 is returned as UInt16 65535; Char reads two bytes.
            switch (Type.GetTypeCode(targetType))
            {
                case TypeCode.Char:
                    return (char)Marshal.ReadInt16(address);
                case TypeCode.SByte:
                    return (sbyte)Marshal.ReadByte(address);
                case TypeCode.Byte:
                    return Marshal.ReadByte(address);
                case TypeCode.Int16:
                    return Marshal.ReadInt16(address);
                case TypeCode.UInt16:
                    return (ushort)Marshal.ReadInt16(address);
                case TypeCode.Int32:
                    return Marshal.ReadInt32(address);
                case TypeCode.UInt32:
                    return (uint)Marshal.ReadInt32(address);
                case TypeCode.Int64:
                    return Marshal.ReadInt64(address);
                case TypeCode.UInt64:
                    return (ulong)Marshal.ReadInt64(address);
                case TypeCode.Single:
                    return BitConverter.Int32BitsToSingle(Marshal.ReadInt32(address));
                case TypeCode.Double:
                    return BitConverter.Int64BitsToDouble(Marshal.ReadInt64(address));
                default:
                    // Reached by reference types such as string, since only value types take the
                    // structure path above.
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// These conversions ignore targetType and always read their own width from address: four
        /// bytes for ToSingle and ToInt32, one byte for ToByte.
        /// </summary>
        public override float ToSingle()
        {
            return BitConverter.Int32BitsToSingle(Marshal.ReadInt32(address));
        }

        public override int ToInt32()
        {
            return Marshal.ReadInt32(address);
        }

        public override byte ToByte()
        {
            return Marshal.ReadByte(address);
        }
    }
}
