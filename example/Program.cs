/*
 * Runs three small demonstrations of the value classes: an unsigned 64-bit multiply whose full
 * product is 2^64, a signed comparison that returns a flag word, and a long written to and read
 * back from unmanaged memory through a pointer value.
 */
using System;
using System.Runtime.InteropServices;

public partial class BytecodeInterpreter
{
    private static void Main()
    {
        LongValue unsignedRight = new LongValue(1L << 32);
        // Level 32 selects unsigned mode, and the multiply takes its mode from the right operand.
        unsignedRight.SetLevel(32);
        IValue product = LongValue.Multiply(new LongValue(1L << 32), unsignedRight);
        Console.WriteLine("2^32 * 2^32 unsigned: low " + product.AsUInt64() + ", level " + product.GetLevel());

        IValue flags = LongValue.Compare(new LongValue(-1), new LongValue(1));
        Console.WriteLine("compare -1 with 1: flags " + flags.AsInt32());

        IntPtr memory = Marshal.AllocHGlobal(8);
        try
        {
            PointerValue pointer = new PointerValue(memory, typeof(long));
            pointer.SetObject(1234567890123L);
            Console.WriteLine("written through a pointer and read back: " + pointer.GetObject());
        }
        finally
        {
            Marshal.FreeHGlobal(memory);
        }
    }
}
