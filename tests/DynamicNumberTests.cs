/*
 * xUnit facts that check the value nodes from inside DynamicNumber, which gives them access to its
 * private nested types. They cover conversions and flags on the plain and native-width nodes, each
 * 32-bit and native-width routine with traced operands, reads and writes of unmanaged memory
 * through TypedPointer, and EntryComparer ordering with its entry list. Each fact builds its own
 * nodes and, where needed, frees its own memory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

public partial class DynamicNumber
{
    public class ValueKindTests
    {
        /// <summary>
        /// A struct's default layout is sequential, so First sits at offset 0 and Second at offset
        /// 4, which the check on the stored pair reads directly.
        /// </summary>
        private struct Pair
        {
            public int First;

            public int Second;
        }

        [Fact]
        public void BoolValueCarriesItsFlagAsOneOrZero()
        {
            BoolValue value = new BoolValue(true);
            Assert.Equal(1, value.ToHolder().ToInt32());
            // The test expects a string to be accepted when it reads "False" and rejected with
            // FormatException when it reads "yes".
            value.SetValue("False");
            Assert.Equal(0, value.ToHolder().ToInt32());
            Assert.Throws<FormatException>(() => value.SetValue("yes"));
        }

        [Fact]
        public void UIntValueNarrowsAndNormalizeMarksOverflow()
        {
            UIntValue value = new UIntValue(0x12345);
            Assert.Equal((ushort)0x2345, value.ToUInt16());
            Assert.Equal((byte)0x45, value.ToByte());
            // 0xFFFFFFFF reinterpreted as a signed 32-bit value is -1.
            Assert.Equal(-1, new UIntValue(0xFFFFFFFF).ToInt32());
            Assert.Throws<OverflowException>(() => value.SetValue(-1));

            // 2^32 has nothing in its low 32 bits, so the normalized value reads 0 while the flags
            // are expected to report 32.
            ValueNode wide = UIntValue.Normalize(new LongValue(0x1_0000_0000));
            Assert.Equal(0, wide.ToInt32());
            Assert.Equal(32, wide.GetFlags());

            UIntValue highBit = new UIntValue(0x8000_0000);
            Assert.Equal(32, UIntValue.Normalize(highBit).GetFlags());
            // The test expects a flag value already present on the node to change Normalize's
            // report from 32 to 0.
            highBit.SetFlags(8);
            Assert.Equal(0, UIntValue.Normalize(highBit).GetFlags());
        }

        [Fact]
        public void UIntPtrValueConvertsThroughItsInnerHolder()
        {
            // The literal exceeds the uint range, so the native-size cast needs unchecked.
            // Expecting ToInt64 to return all 33 bits assumes a 64-bit process.
            UIntPtrValue value = new UIntPtrValue(unchecked((nuint)0x1_0000_0005));
            Assert.Equal(5, value.ToInt32());
            Assert.Equal(0x1_0000_0005, value.ToInt64());
            // True although the low 32 bits are zero, so ToBoolean must look at the full native
            // width.
            Assert.True(new UIntPtrValue(unchecked((nuint)0x1_0000_0000)).ToBoolean());
            Assert.False(new UIntPtrValue(0).ToBoolean());

            ValueNode wrapped = UIntPtrValue.Wrap(new UIntValue(0xFFFFFFFF));
            // Wrap is expected to return a LongValue in which 0xFFFFFFFF stays positive,
            // 4294967295, rather than becoming -1.
            Assert.IsType<LongValue>(wrapped);
            Assert.Equal(0xFFFFFFFFL, wrapped.ToInt64());
            // The test expects a boxed int to be refused with InvalidCastException rather than
            // widened.
            Assert.Throws<InvalidCastException>(() => value.SetValue(5));
        }

        [Fact]
        public void ConverterHelpersRunTheNativeWidthRoutines()
        {
            ValueNode left = new Converter(22);
            ValueNode right = new Converter(3);
            // With 22 and 3: 22 < 3 is false, giving 0. The other results trace as 22 * 3 = 66, 22
            // >> 3 = 2, 22 + 3 = 25, 22 << 3 = 176, ~(22 & 3) = ~2 = -3, 22 & 3 = 2, ~(22 | 3) =
            // ~23 = -24 and 22 / 3 = 7.
            Assert.Equal(0, Converter.LessThanPointers(left, right).ToInt64());
            Assert.Equal(1, Converter.LessThanPointers(right, left).ToInt64());
            Assert.Equal(66, Converter.MultiplyPointers(left, right).ToInt64());
            Assert.Equal(2, Converter.ShiftRightPointers(left, right).ToInt64());
            Assert.Equal(25, Converter.AddPointers(left, right).ToInt64());
            Assert.Equal(176, Converter.ShiftLeftPointers(left, right).ToInt64());
            Assert.Equal(-3, Converter.NandPointers(left, right).ToInt64());
            Assert.Equal(2, Converter.AndPointers(left, right).ToInt64());
            Assert.Equal(22, Converter.ToUnsignedPointer(left).ToInt64());
            Assert.Equal(-24, Converter.NorPointers(left, right).ToInt64());
            Assert.Equal(7, Converter.DividePointers(left, right).ToInt64());
            Assert.Throws<DivideByZeroException>(() => Converter.DividePointers(left, new Converter(0)));
            Assert.True(left.ToBoolean());
            Assert.False(new Converter(0).ToBoolean());
        }

        [Fact]
        public void ArithmeticOpsRoutinesComputeAtThirtyTwoBits()
        {
            // A negative left operand checks sign handling: -22 * 3 = -66, -22 << 3 = -176 and -22
            // + 3 = -19.
            ValueNode left = new ArithmeticOps(-22);
            ValueNode right = new ArithmeticOps(3);
            Assert.Equal(0, ArithmeticOps.LessThan(right, left).ToInt32());
            Assert.Equal(1, ArithmeticOps.LessThan(left, right).ToInt32());
            Assert.Equal(-66, ArithmeticOps.Multiply(left, right).ToInt32());
            Assert.Equal(-3, ArithmeticOps.ShiftRight(left, right).ToInt32());
            Assert.Equal(-19, ArithmeticOps.Add(left, right).ToInt32());
            Assert.Equal(-176, ArithmeticOps.ShiftLeft(left, right).ToInt32());
            Assert.Equal(-3, ArithmeticOps.NandBits(left, right).ToInt32());
            Assert.Equal(2, ArithmeticOps.BitwiseAnd(left, right).ToInt32());
            Assert.Equal(-5, ArithmeticOps.Truncate(new LongValue(0x1_FFFF_FFFB)).ToInt32());
            Assert.Equal(20, ArithmeticOps.BitwiseNor(left, right).ToInt32());
            Assert.Equal(-7, ArithmeticOps.Divide(left, right).ToInt32());
            Assert.Throws<DivideByZeroException>(() => ArithmeticOps.Divide(left, new ArithmeticOps(0)));
        }

        [Fact]
        public void TypedPointerReadsAndWritesUnmanagedMemory()
        {
            // Eight bytes fit the largest value written here, the two-int Pair.
            nint memory = Marshal.AllocHGlobal(8);
            try
            {
                Marshal.WriteInt32(memory, 42);
                Assert.Equal(42, new TypedPointer(typeof(int), memory).GetValue());
                TypedPointer character = new TypedPointer(typeof(char), memory);
                // The euro sign is the UTF-16 code unit 0x20AC, stored in two bytes.
                character.SetValue('\u20AC');
                Assert.Equal(0x20AC, Marshal.ReadInt16(memory));
                Assert.Equal('\u20AC', character.GetValue());
                // The float's bit pattern is written as an int, so reading through a float pointer
                // must give back exactly 1.5.
                Marshal.WriteInt32(memory, BitConverter.SingleToInt32Bits(1.5f));
                Assert.Equal(1.5f, new TypedPointer(typeof(float), memory).ToSingle());

                TypedPointer pair = new TypedPointer(typeof(Pair), memory);
                pair.SetValue(new Pair { First = 7, Second = 9 });
                Assert.Equal(9, Marshal.ReadInt32(memory, 4));
                Assert.Equal(7, ((Pair)pair.Clone().GetValue()).First);
                // A TypedPointer for string is expected to throw ArgumentException when read.
                Assert.Throws<ArgumentException>(() => new TypedPointer(typeof(string), memory).GetValue());
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        [Fact]
        public void EntryComparerOrdersByIndexThenDescendingPriority()
        {
            EntryComparer low = new EntryComparer(1, 1);
            EntryComparer minor = new EntryComparer(2, 1);
            EntryComparer major = new EntryComparer(2, 5);
            List<EntryComparer> blocks = new List<EntryComparer> { minor, low, major };
            blocks.Sort((first, second) => first.Compare(second));
            // Index 1 sorts first. Within index 2, maxStack 5 comes before 1, so priority breaks
            // ties in descending order.
            Assert.Equal(new[] { low, major, minor }, blocks);
            // A null comparand is expected to compare as 1, placing any block after null.
            Assert.Equal(1, low.Compare(null));

            // The list is taken before the entries are added, yet it must show all three codes, so
            // GetItems has to return the live list rather than a copy. The repeated entry is
            // expected to be kept.
            List<Entry> items = low.GetItems();
            low.AddEntry(4, 0, 1);
            low.AddEntry(4, 0, 1);
            low.AddEntry(9, 2, 0);
            Assert.Equal(new byte[] { 4, 4, 9 }, items.ConvertAll(entry => entry.Code));
        }
    }
}
