/*
 * Pins down the value classes' observable behaviour with xUnit facts: LongValue arithmetic,
 * comparison flags, overflow levels and division errors, with unsigned mode read from the right
 * operand; ShortValue narrowing and cloning; and PointerValue and SynchronizedValue reading raw
 * unmanaged memory. Pointer tests allocate with Marshal.AllocHGlobal and free in a finally block,
 * because PointerValue's constructor only records the address.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public partial class BytecodeInterpreter
{
    public class ValueTests
    {
        /// <summary>
        /// With sequential layout Marshal.SizeOf reports 8 bytes: four for First, two for Second
        /// and two of padding.
        /// </summary>
        private struct Pair
        {
            public int First;
            public short Second;
        }

        private static LongValue Unsigned(long value)
        {
            LongValue result = new LongValue(value);
            result.SetLevel(32);
            return result;
        }

        [Fact]
        public void LongArithmeticAndLogic()
        {
            Assert.Equal(40L, LongValue.ShiftLeft(new LongValue(5), new IntValue(3)).AsInt64());
            Assert.Equal(-4L, LongValue.ShiftRight(new LongValue(-8), new IntValue(1)).AsInt64());
            // 10 OR 6 is 14 (1110), so NOR leaves 0001 in the low nibble; the mask drops the set
            // upper bits.
            Assert.Equal(1L, LongValue.BitwiseNor(new LongValue(10), new LongValue(6)).AsInt64() & 15);
            Assert.Equal(~2L, LongValue.BitwiseNand(new LongValue(10), new LongValue(6)).AsInt64());
            // Compare returns flags rather than -1, 0 or 1: equal gives 2, less gives 4 and
            // greater gives 0.
            Assert.Equal(2, LongValue.Compare(new LongValue(5), new LongValue(5)).AsInt32());
            Assert.Equal(4, LongValue.Compare(new LongValue(-1), new LongValue(1)).AsInt32());
            Assert.Equal(0, LongValue.Compare(new LongValue(6), new LongValue(5)).AsInt32());
            IValue product = LongValue.Multiply(new LongValue(-6), new LongValue(7));
            Assert.Equal(-42L, product.AsInt64());
            Assert.Equal(0, product.GetLevel());
            // Division truncates toward zero, so -3.5 becomes -3.
            Assert.Equal(-3L, LongValue.Divide(new LongValue(-7), new LongValue(2)).AsInt64());
            // Wrap sign-extends the int, so -1 becomes a value with all 64 bits set.
            Assert.Equal(ulong.MaxValue, LongValue.Wrap(new IntValue(-1)).AsUInt64());
        }

        [Fact]
        public void UnsignedModeIsTakenFromTheRightOperand()
        {
            // Read as unsigned, -8 is 0xFFFFFFFFFFFFFFF8, and a logical shift by one gives
            // 0x7FFFFFFFFFFFFFFC.
            Assert.Equal(0x7FFFFFFFFFFFFFFCL, LongValue.ShiftRight(new LongValue(-8), Unsigned(1)).AsInt64());
            // With the right operand unsigned, -1 reads as ulong.MaxValue and compares greater
            // than 1; an unsigned left operand alone still compares signed.
            Assert.Equal(0, LongValue.Compare(new LongValue(-1), Unsigned(1)).AsInt32());
            Assert.Equal(4, LongValue.Compare(Unsigned(-1), new LongValue(1)).AsInt32());
            Assert.Equal(0x7FFFFFFFFFFFFFFCL, LongValue.Divide(new LongValue(-8), Unsigned(2)).AsInt64());
            // ulong.MaxValue times 2 needs 65 bits, so the low half 0xFF...FE (-2) comes with
            // level 16 alone, without the mode flag.
            IValue product = LongValue.Multiply(new LongValue(-1), Unsigned(2));
            Assert.Equal(-2L, product.AsInt64());
            Assert.Equal(16, product.GetLevel());
        }

        [Fact]
        public void ProductOverflowLevels()
        {
            // 2^32 times 2^32 is 2^64: the low half is zero and the high half one, hence unsigned
            // overflow.
            IValue unsignedProduct = LongValue.Multiply(new LongValue(1L << 32), Unsigned(1L << 32));
            Assert.Equal(0L, unsignedProduct.AsInt64());
            Assert.Equal(16, unsignedProduct.GetLevel());
            // long.MaxValue times 2 is 2^64 - 2, whose low bits read as -2 and do not fit a signed
            // long, so the level is 1.
            IValue signedProduct = LongValue.Multiply(new LongValue(long.MaxValue), new LongValue(2));
            Assert.Equal(-2L, signedProduct.AsInt64());
            Assert.Equal(1, signedProduct.GetLevel());
            // The 128-bit product of -1 and 1 has an all-ones high half, but it is only a sign
            // extension, so no overflow is flagged.
            IValue minusOne = LongValue.Multiply(new LongValue(-1), new LongValue(1));
            Assert.Equal(-1L, minusOne.AsInt64());
            Assert.Equal(0, minusOne.GetLevel());
        }

        [Fact]
        public void DivideErrors()
        {
            Assert.Throws<DivideByZeroException>(() => LongValue.Divide(new LongValue(1), new LongValue(0)));
            Assert.Throws<DivideByZeroException>(() => LongValue.Divide(new LongValue(1), Unsigned(0)));
            // Signed long.MinValue / -1 would be 2^63, one past long.MaxValue.
            Assert.Throws<OverflowException>(() => LongValue.Divide(new LongValue(long.MinValue), new LongValue(-1)));
            // Read as unsigned, this is 2^63 divided by 2^64 - 1, which is 0.
            Assert.Equal(0L, LongValue.Divide(new LongValue(long.MinValue), Unsigned(-1)).AsInt64());
        }

        [Fact]
        public void ShiftCountIsMaskedToSixBits()
        {
            // 65 & 63 is 1, so both shifts move by one place.
            Assert.Equal(2L, LongValue.ShiftLeft(new LongValue(1), new IntValue(65)).AsInt64());
            Assert.Equal(2L, LongValue.ShiftRight(new LongValue(4), new IntValue(65)).AsInt64());
        }

        [Fact]
        public void LongReadersAndClone()
        {
            LongValue value = new LongValue(-2);
            value.SetLevel(48);
            Assert.Equal((short)-2, value.AsInt16());
            Assert.Equal((ushort)65534, value.AsUInt16());
            Assert.Equal(-2, value.AsInt32());
            Assert.Equal(ulong.MaxValue - 1, value.AsUInt64());
            // The float and double views stay signed even though level 48 includes the
            // unsigned-mode flag.
            Assert.Equal(-2f, value.AsSingle());
            Assert.Equal(-2.0, value.AsDouble());
            Assert.True(value.AsBoolean());
            Assert.False(new LongValue(0).AsBoolean());
            Assert.Equal(new IntPtr(-2), value.AsIntPtr());
            Assert.Equal(new UIntPtr(ulong.MaxValue - 1), value.AsUIntPtr());
            IValue copy = value.Clone();
            Assert.Equal(-2L, copy.AsInt64());
            Assert.Equal(48, copy.GetLevel());
        }

        [Fact]
        public void PointerReadsAndWritesMemory()
        {
            IntPtr memory = Marshal.AllocHGlobal(8);
            try
            {
                PointerValue pointer = new PointerValue(memory, typeof(int));
                // Cloned before any write, yet the copy later sees both writes, so it shares the
                // address rather than snapshotting the contents.
                IValue copy = pointer.Clone();
                pointer.SetObject(-42);
                Assert.Equal(-42, pointer.GetObject());
                Assert.Equal(-42, pointer.AsInt32());
                Assert.Equal((short)-42, pointer.AsInt16());
                // -42 is 0xFFFFFFD6, and its low byte 0xD6 is 214.
                Assert.Equal((byte)214, pointer.AsByte());
                Assert.Equal(typeof(Pointer), pointer.GetClrType());
                Assert.Equal(-42, copy.GetObject());
                // Overwrites all eight bytes; the 64-bit views read them regardless of the int
                // element type.
                Marshal.WriteInt64(memory, -1L);
                Assert.Equal(ulong.MaxValue, copy.AsUInt64());
                Assert.Equal(UIntPtr.MaxValue, copy.AsUIntPtr());
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        [Fact]
        public void PointerReinterpretsFloatAndDoubleBits()
        {
            IntPtr memory = Marshal.AllocHGlobal(8);
            try
            {
                PointerValue pointer = new PointerValue(memory, typeof(double));
                // Only four bytes are written; AsSingle reinterprets them as a float despite the
                // double element type.
                Marshal.WriteInt32(memory, BitConverter.SingleToInt32Bits(1.5f));
                Assert.Equal(1.5f, pointer.AsSingle());
                pointer.SetObject(-2.25);
                // AsInt64 returns the raw bit pattern of -2.25, not the number converted to -2.
                Assert.Equal(BitConverter.DoubleToInt64Bits(-2.25), pointer.AsInt64());
                Assert.Equal(-2.25, pointer.AsDouble());
                Assert.Equal(-2.25, pointer.GetObject());
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        [Fact]
        public void PointerStructAndArgumentErrors()
        {
            IntPtr memory = Marshal.AllocHGlobal(Marshal.SizeOf<Pair>());
            try
            {
                PointerValue pointer = new PointerValue(memory, typeof(Pair));
                Pair pair = new Pair();
                pair.First = 7;
                pair.Second = -3;
                pointer.SetObject(pair);
                Assert.Equal(pair, pointer.GetObject());
                // Null cannot be stored into a struct slot and is rejected with ArgumentException.
                Assert.Throws<ArgumentException>(() => pointer.SetObject(null));
                PointerValue text = new PointerValue(memory, typeof(string));
                Assert.Throws<ArgumentException>(() => text.GetObject());
                Assert.Throws<ArgumentException>(() => text.SetObject("text"));
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        [Fact]
        public void ShortSlot()
        {
            ShortValue value = new ShortValue(-1);
            Assert.Equal(-1, value.AsInt32());
            Assert.Equal((short)-1, value.AsInt16());
            Assert.Equal((sbyte)-1, value.AsSByte());
            Assert.Equal((byte)255, value.AsByte());
            Assert.Equal((ushort)65535, value.AsUInt16());
            // The short is sign-extended to 32 bits before being read unsigned, giving 0xFFFFFFFF.
            Assert.Equal(0xFFFFFFFFu, value.AsUInt32());
            ValueBase constant = value.ToConstant();
            Assert.IsType<IntValue>(constant);
            Assert.Equal(-1, constant.AsInt32());
            Assert.Equal(typeof(short), value.GetClrType());
            // Unlike the pointer clone, this copy is a snapshot: it keeps -1 after the original is
            // set to 1234.
            IValue copy = value.Clone();
            value.SetObject(1234);
            Assert.Equal((short)1234, value.GetObject());
            Assert.Equal((short)-1, copy.GetObject());
        }

        [Fact]
        public void ShortSetObjectOutOfRangeThrows()
        {
            ShortValue value = new ShortValue(5);
            // 40000 exceeds short.MaxValue (32767), and the stored 5 survives the throw, so the
            // range check comes before the store.
            Assert.Throws<OverflowException>(() => value.SetObject(40000));
            Assert.Equal((short)5, value.AsInt16());
        }

        [Fact]
        public void SynchronizedReadsThroughWrappedValue()
        {
            IntPtr memory = Marshal.AllocHGlobal(Marshal.SizeOf<Pair>());
            try
            {
                PointerValue pointer = new PointerValue(memory, typeof(Pair));
                // The wrapper is made before the write, so its reads go through to the pointer's
                // current memory.
                SynchronizedValue value = new SynchronizedValue(pointer);
                pointer.SetObject(new Pair());
                Assert.True(value.IsDefault());
                Pair pair = new Pair();
                pair.First = 0x3F80FFFE;
                pointer.SetObject(pair);
                Assert.False(value.IsDefault());
                Assert.Equal(0x3F80FFFE, value.GetField(typeof(Pair).GetField("First")));
                // AsSingle reinterprets First's bits as a float rather than converting the
                // integer.
                Assert.Equal(BitConverter.Int32BitsToSingle(0x3F80FFFE), value.AsSingle());
                // The low 16 bits of First are 0xFFFE, which reads as -2; its low byte 0xFE is -2
                // signed and 254 unsigned.
                Assert.Equal((short)-2, value.AsInt16());
                Assert.Equal((sbyte)-2, value.AsSByte());
                Assert.Equal((byte)254, value.AsByte());
                Assert.Equal(typeof(Pointer), value.GetClrType());
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        [Fact]
        public void SynchronizedCloneIsRefused()
        {
            // Clone throws InvalidOperationException here, not the base class's
            // NotSupportedException.
            Assert.Throws<InvalidOperationException>(() => new SynchronizedValue(new LongValue(1)).Clone());
        }
    }
}
