/*
 * Parses two integers from the command line and prints what several value nodes make of them. It
 * shows holder conversions, a normalized long with its flags, each Converter routine applied to
 * the pair, an int read back through a TypedPointer from unmanaged memory, and two EntryComparer
 * blocks after sorting. Each section builds fresh nodes from first and second, so no state carries
 * from one section to the next.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public partial class DynamicNumber
{
    public static void Main(string[] args)
    {
        // Both arguments must be present and parse as int; otherwise the array index throws
        // IndexOutOfRangeException or int.Parse throws FormatException before anything is printed.
        int first = int.Parse(args[0]);
        int second = int.Parse(args[1]);
        Console.WriteLine("BoolValue(first != 0) holder: " + new BoolValue(first != 0).ToHolder().GetValue());
        Console.WriteLine("UIntValue(first) holder: " + new UIntValue((uint)first).ToHolder().GetValue());
        // LongValue keeps the full value, so Normalize sees a 64-bit input even though first
        // always fits in 32 bits here.
        ValueNode normalized = UIntValue.Normalize(new LongValue(first));
        Console.WriteLine("Normalize(first): " + normalized.GetValue() + ", flags " + normalized.GetFlags());

        ValueNode left = new Converter(first);
        ValueNode right = new Converter(second);
        Console.WriteLine("LessThanPointers: " + Converter.LessThanPointers(left, right).GetValue());
        Console.WriteLine("MultiplyPointers: " + Converter.MultiplyPointers(left, right).GetValue());
        Console.WriteLine("ShiftRightPointers: " + Converter.ShiftRightPointers(left, right).GetValue());
        Console.WriteLine("AddPointers: " + Converter.AddPointers(left, right).GetValue());
        Console.WriteLine("ShiftLeftPointers: " + Converter.ShiftLeftPointers(left, right).GetValue());
        Console.WriteLine("NandPointers: " + Converter.NandPointers(left, right).GetValue());
        Console.WriteLine("AndPointers: " + Converter.AndPointers(left, right).GetValue());
        Console.WriteLine("ToUnsignedPointer: " + Converter.ToUnsignedPointer(left).GetValue());
        Console.WriteLine("NorPointers: " + Converter.NorPointers(left, right).GetValue());
        Console.WriteLine("DividePointers: " + Converter.DividePointers(left, right).GetValue());
        Console.WriteLine("UIntPtrValue.Wrap(first): " + UIntPtrValue.Wrap(left).GetValue());

        // Four bytes hold exactly one int. The finally block frees them even if reading through
        // the TypedPointer throws, so the pointer node must not be used after it.
        nint memory = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            Marshal.WriteInt32(memory, first);
            Console.WriteLine("TypedPointer(int): " + new TypedPointer(typeof(int), memory).GetValue());
        }
        finally
        {
            Marshal.FreeHGlobal(memory);
        }

        // The two blocks swap index and maxStack, so with distinct arguments their indexes differ
        // and Compare alone decides the printed order.
        List<EntryComparer> blocks = new List<EntryComparer> { new EntryComparer(first, second), new EntryComparer(second, first) };
        blocks.Sort((one, other) => one.Compare(other));
        foreach (EntryComparer block in blocks)
        {
            Console.WriteLine("Block: index " + block.GetIndex() + ", maxStack " + block.GetPriority());
        }
    }
}
