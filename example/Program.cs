using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public partial class DynamicNumber
{
    public static void Main(string[] args)
    {
        int first = int.Parse(args[0]);
        int second = int.Parse(args[1]);
        Console.WriteLine("BoolValue(first != 0) holder: " + new BoolValue(first != 0).ToHolder().GetValue());
        Console.WriteLine("UIntValue(first) holder: " + new UIntValue((uint)first).ToHolder().GetValue());
        ValueNode normalized = UIntValue.Normalize(new LongValue(first));
        Console.WriteLine("Normalize(first): " + normalized.GetValue() + ", flags " + normalized.GetIndex());

        ValueNode left = new Converter(first);
        ValueNode right = new Converter(second);
        Console.WriteLine("AddPointers: " + Converter.AddPointers(left, right).GetValue());
        Console.WriteLine("SubtractPointers: " + Converter.SubtractPointers(left, right).GetValue());
        Console.WriteLine("MultiplyPointers: " + Converter.MultiplyPointers(left, right).GetValue());
        Console.WriteLine("XorPointers: " + Converter.XorPointers(left, right).GetValue());
        Console.WriteLine("ShiftPointers: " + Converter.ShiftPointers(left, right).GetValue());
        Console.WriteLine("OrPointers: " + Converter.OrPointers(left, right).GetValue());
        Console.WriteLine("AndPointers: " + Converter.AndPointers(left, right).GetValue());
        Console.WriteLine("NegatePointer: " + Converter.NegatePointer(left).GetValue());
        Console.WriteLine("ModuloPointers: " + Converter.ModuloPointers(left, right).GetValue());
        Console.WriteLine("DividePointers: " + Converter.DividePointers(left, right).GetValue());
        Console.WriteLine("UIntPtrValue.Wrap(first): " + UIntPtrValue.Wrap(left).GetValue());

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

        List<EntryComparer> blocks = new List<EntryComparer> { new EntryComparer(first, second), new EntryComparer(second, first) };
        blocks.Sort((one, other) => one.Compare(other));
        foreach (EntryComparer block in blocks)
        {
            Console.WriteLine("Block: index " + block.GetIndex() + ", maxStack " + block.GetPriority());
        }
    }
}
