/*
 * Implements value kinds for a bytecode interpreter. LongValue holds a 64-bit integer, and its
 * static operations pick signed or unsigned arithmetic from the level flag of the right-hand
 * operand. PointerValue holds no value of its own: it reads and writes through a raw address with
 * Marshal on every call. ShortValue boxes a 16-bit integer, and Instruction pairs a byte tag with
 * two integer operands. SynchronizedValue forwards reads to a wrapped value and issues a full
 * memory fence after each read.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

public partial class BytecodeInterpreter
{
    private sealed partial class LongValue : ValueBase
    {
        /// <summary>
        /// The flag 32 in an operand's level selects unsigned mode. The operations test it on the
        /// right-hand operand, shift count or divisor, never on the left one.
        /// </summary>
        private const int UnsignedFlag = 32;

        /// <summary>
        /// An unsigned count gives a logical shift and a signed count gives an arithmetic one. For
        /// a value of -8 shifted by 1, the signed path gives -4, while the unsigned path gives
        /// 0x7FFFFFFFFFFFFFFC. The count is masked to 0–63, so a count of 65 shifts by 1 and a
        /// count of 64 leaves the value unchanged.
        /// </summary>
        public static IValue ShiftRight(IValue value, IValue count)
        {
            if ((count.GetLevel() & UnsignedFlag) != 0)
            {
                ulong unsignedValue = value.AsUInt64();
                return new LongValue((long)(unsignedValue >> (count.AsInt32() & 63)));
            }
            long signedValue = value.AsInt64();
            return new LongValue(signedValue >> (count.AsInt32() & 63));
        }

        /// <summary>
        /// Every narrowing or converting accessor in this class starts from this stored field.
        /// </summary>
        public override long AsInt64()
        {
            return D0BD3199;
        }

        /// <summary>
        /// By De Morgan, ~a &amp; ~b equals ~(a | b), so a result bit is set only where both inputs
        /// have a zero.
        /// </summary>
        public static IValue BitwiseNor(IValue left, IValue right)
        {
            ulong notLeft = ~left.AsUInt64();
            ulong notRight = ~right.AsUInt64();
            return new LongValue((long)(notLeft & notRight));
        }

        /// <summary>
        /// Returns an IntValue holding 2 when the operands are equal, 4 when the left is less, and
        /// 0 when the left is greater. The mode matters: -1 against 1 gives 4 when signed. When
        /// unsigned, -1 reads as 0xFFFFFFFFFFFFFFFF, so the same pair gives 0.
        /// </summary>
        public static IValue Compare(IValue left, IValue right)
        {
            int flags = 0;
            if ((right.GetLevel() & UnsignedFlag) != 0)
            {
                ulong a = left.AsUInt64();
                ulong b = right.AsUInt64();
                if (a == b)
                {
                    flags |= 2;
                }
                else if (a < b)
                {
                    flags |= 4;
                }
            }
            else
            {
                long a = left.AsInt64();
                long b = right.AsInt64();
                if (a == b)
                {
                    flags |= 2;
                }
                else if (a < b)
                {
                    flags |= 4;
                }
            }
            return new IntValue(flags);
        }

        /// <summary>
        /// The copy takes the level as well as the value, so an unsigned flag set on this operand
        /// still applies to the clone.
        /// </summary>
        public override IValue Clone()
        {
            LongValue copy = new LongValue(D0BD3199);
            copy.SetLevel(GetLevel());
            return copy;
        }

        /// <summary>
        /// Only the 64-bit value is carried over. The source's level is not copied.
        /// </summary>
        public static IValue Wrap(IValue value)
        {
            return new LongValue(value.AsInt64());
        }

        /// <summary>
        /// On a 32-bit process the cast to uint keeps only the low 32 bits of the stored value.
        /// </summary>
        public override UIntPtr AsUIntPtr()
        {
            if (UIntPtr.Size == 4)
            {
                return new UIntPtr((uint)D0BD3199);
            }
            return new UIntPtr((ulong)D0BD3199);
        }

        /// <summary>
        /// The conversion from long to float is implicit. It rounds once the magnitude exceeds
        /// 2^24, and AsDouble below does the same above 2^53.
        /// </summary>
        public override float AsSingle()
        {
            return D0BD3199;
        }

        /// <summary>
        /// There is no unsigned branch, because a left shift yields the same bits either way. The
        /// count is masked to 0–63, as in ShiftRight.
        /// </summary>
        public static IValue ShiftLeft(IValue value, IValue count)
        {
            long signedValue = value.AsInt64();
            int shift = count.AsInt32();
            return new LongValue(signedValue << (shift & 63));
        }

        public override short AsInt16()
        {
            return (short)D0BD3199;
        }

        /// <summary>
        /// Multiplies into a High/Low pair and keeps only Low as the result. Unsigned mode marks
        /// the result with level 16 when High is nonzero. Signed mode marks it with level 1 when
        /// High is not the sign extension of Low. For example, if the signed product is 2^63, Low
        /// reads as a negative long, so 0 is expected in High, but -1 is expected instead and the
        /// mismatch is flagged.
        /// </summary>
        public static IValue Multiply(IValue left, IValue right)
        {
            if ((right.GetLevel() & UnsignedFlag) != 0)
            {
                ulong a = left.AsUInt64();
                ulong b = right.AsUInt64();
                UlongPair product = new UlongPair();
                product.MultiplyUnsigned(a, b);
                LongValue result = new LongValue((long)product.Low);
                if (product.High != 0UL)
                {
                    result.SetLevel(16);
                }
                return result;
            }
            long x = left.AsInt64();
            long y = right.AsInt64();
            UlongPair signedProduct = new UlongPair();
            signedProduct.MultiplySigned(x, y);
            LongValue signedResult = new LongValue((long)signedProduct.Low);
            long expectedHigh = (long)signedProduct.Low >= 0 ? 0L : -1L;
            if ((long)signedProduct.High != expectedHigh)
            {
                signedResult.SetLevel(1);
            }
            return signedResult;
        }

        /// <summary>
        /// On a 32-bit process the value is cast to int, keeping only its low 32 bits.
        /// </summary>
        public override IntPtr AsIntPtr()
        {
            if (IntPtr.Size != 4)
            {
                return new IntPtr(D0BD3199);
            }
            return new IntPtr((int)D0BD3199);
        }

        public override double AsDouble()
        {
            return D0BD3199;
        }

        public static IValue BitwiseNand(IValue left, IValue right)
        {
            ulong notLeft = ~left.AsUInt64();
            ulong notRight = ~right.AsUInt64();
            return new LongValue((long)(notLeft | notRight));
        }

        /// <summary>
        /// Any nonzero value, negative ones included, counts as true.
        /// </summary>
        public override bool AsBoolean()
        {
            return D0BD3199 != 0L;
        }

        public override ushort AsUInt16()
        {
            return (ushort)D0BD3199;
        }

        /// <summary>
        /// Both modes truncate toward zero, so -7 / 2 gives -3 when signed. When unsigned, -7 is
        /// read as 2^64 - 7. A zero divisor throws DivideByZeroException. A signed long.MinValue
        /// divided by -1 throws OverflowException.
        /// </summary>
        public static IValue Divide(IValue dividend, IValue divisor)
        {
            if ((divisor.GetLevel() & UnsignedFlag) != 0)
            {
                ulong a = dividend.AsUInt64();
                ulong b = divisor.AsUInt64();
                return new LongValue((long)(a / b));
            }
            long x = dividend.AsInt64();
            long y = divisor.AsInt64();
            return new LongValue(x / y);
        }

        public override ulong AsUInt64()
        {
            return (ulong)D0BD3199;
        }

        public override int AsInt32()
        {
            return (int)D0BD3199;
        }
    }

    private sealed partial class PointerValue : FlaggedNode
    {
        /// <summary>
        /// The address is read on each access, so results track the current memory contents rather
        /// than a snapshot. The valueType field decides how GetObject and SetObject interpret those
        /// bytes.
        /// </summary>
        private Type valueType;
        private IntPtr address;

        public override byte AsByte()
        {
            return Marshal.ReadByte(address);
        }

        public override double AsDouble()
        {
            // The stored bits are reinterpreted as a double through a byte round trip, not
            // converted numerically.
            byte[] bytes = BitConverter.GetBytes(Marshal.ReadInt64(address));
            return BitConverter.ToDouble(bytes, 0);
        }

        /// <summary>
        /// Reads a pointer-sized word. On 32-bit the word goes through uint, so it is zero-extended
        /// before widening.
        /// </summary>
        public override UIntPtr AsUIntPtr()
        {
            long raw;
            if (IntPtr.Size == 4)
            {
                raw = (uint)Marshal.ReadInt32(address);
            }
            else
            {
                raw = Marshal.ReadInt64(address);
            }
            return new UIntPtr((ulong)raw);
        }

        /// <summary>
        /// The clone receives the same address and type, so both instances alias the same memory.
        /// </summary>
        public override IValue Clone()
        {
            return new PointerValue(address, valueType);
        }

        public override ushort AsUInt16()
        {
            return (ushort)Marshal.ReadInt16(address);
        }

        public override float AsSingle()
        {
            byte[] bytes = BitConverter.GetBytes(Marshal.ReadInt32(address));
            return BitConverter.ToSingle(bytes, 0);
        }

        public override sbyte AsSByte()
        {
            return (sbyte)Marshal.ReadByte(address);
        }

        public override ulong AsUInt64()
        {
            return (ulong)Marshal.ReadInt64(address);
        }

        /// <summary>
        /// Any type for which IsValueType holds, primitives included, is read as a whole through
        /// Marshal.PtrToStructure.
        /// </summary>
        public override object GetObject()
        {
            if (valueType.IsValueType)
            {
                return Marshal.PtrToStructure(address, valueType);
            }
            switch (Type.GetTypeCode(valueType))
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
                    return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(address)), 0);
                case TypeCode.Double:
                    return BitConverter.ToDouble(BitConverter.GetBytes(Marshal.ReadInt64(address)), 0);
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Unlike AsUIntPtr, the 32-bit path here widens from int, so the word is sign-extended.
        /// </summary>
        public override IntPtr AsIntPtr()
        {
            long raw;
            if (IntPtr.Size != 4)
            {
                raw = Marshal.ReadInt64(address);
            }
            else
            {
                raw = Marshal.ReadInt32(address);
            }
            return new IntPtr(raw);
        }

        public override char AsChar()
        {
            return (char)Marshal.ReadInt16(address);
        }

        /// <summary>
        /// The reported type is always System.Reflection.Pointer, whatever valueType holds.
        /// </summary>
        public override Type GetClrType()
        {
            return typeof(Pointer);
        }

        /// <summary>
        /// A null value is rejected before anything is written. For value types, StructureToPtr is
        /// called with fDeleteOld false, so the previous contents at the address are overwritten
        /// without being released first.
        /// </summary>
        public override void SetObject(object value)
        {
            if (value == null)
            {
                throw new ArgumentException();
            }
            if (valueType.IsValueType)
            {
                Marshal.StructureToPtr(value, address, false);
                return;
            }
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Char:
                    Marshal.WriteInt16(address, Convert.ToChar(value));
                    return;
                case TypeCode.SByte:
                    Marshal.WriteByte(address, (byte)Convert.ToSByte(value));
                    return;
                case TypeCode.Byte:
                    Marshal.WriteByte(address, Convert.ToByte(value));
                    return;
                case TypeCode.Int16:
                    Marshal.WriteInt16(address, Convert.ToInt16(value));
                    return;
                case TypeCode.UInt16:
                    Marshal.WriteInt16(address, (short)Convert.ToUInt16(value));
                    return;
                case TypeCode.Int32:
                    Marshal.WriteInt32(address, Convert.ToInt32(value));
                    return;
                case TypeCode.UInt32:
                    Marshal.WriteInt32(address, (int)Convert.ToUInt32(value));
                    return;
                case TypeCode.Int64:
                    Marshal.WriteInt64(address, Convert.ToInt64(value));
                    return;
                case TypeCode.UInt64:
                    Marshal.WriteInt64(address, (long)Convert.ToUInt64(value));
                    return;
                case TypeCode.Single:
                    Marshal.WriteInt32(address, BitConverter.ToInt32(BitConverter.GetBytes(Convert.ToSingle(value)), 0));
                    return;
                case TypeCode.Double:
                    Marshal.WriteInt64(address, BitConverter.ToInt64(BitConverter.GetBytes(Convert.ToDouble(value)), 0));
                    return;
                default:
                    throw new ArgumentException();
            }
        }

        public override uint AsUInt32()
        {
            return (uint)Marshal.ReadInt32(address);
        }

        public override long AsInt64()
        {
            return Marshal.ReadInt64(address);
        }

        public override int AsInt32()
        {
            return Marshal.ReadInt32(address);
        }

        public override short AsInt16()
        {
            return Marshal.ReadInt16(address);
        }
    }

    /// <summary>
    /// Stores a 16-bit integer. Wider accessors sign-extend it, while narrower ones keep its low
    /// byte.
    /// </summary>
    private sealed class ShortValue : IValue
    {
        private short shortValue;

        public override int AsInt32()
        {
            return shortValue;
        }

        public override uint AsUInt32()
        {
            // Sign extension happens before the reinterpretation, so -1 becomes 0xFFFFFFFF rather
            // than 0xFFFF.
            return (uint)shortValue;
        }

        public override IValue Clone()
        {
            return new ShortValue(shortValue);
        }

        public override ushort AsUInt16()
        {
            return (ushort)shortValue;
        }

        /// <summary>
        /// Convert.ToInt16 throws OverflowException for values outside the short range, such as
        /// 40000. It returns 0 for null.
        /// </summary>
        public override void SetObject(object value)
        {
            shortValue = Convert.ToInt16(value);
        }

        /// <summary>
        /// Widens to an IntValue through AsInt32, so the sign is kept: -1 stays -1.
        /// </summary>
        public override ValueBase ToConstant()
        {
            return new IntValue(AsInt32());
        }

        public override Type GetClrType()
        {
            return typeof(short);
        }

        public override sbyte AsSByte()
        {
            return (sbyte)shortValue;
        }

        public override object GetObject()
        {
            return shortValue;
        }

        public override short AsInt16()
        {
            return shortValue;
        }

        public override byte AsByte()
        {
            return (byte)shortValue;
        }

        public ShortValue(short value)
        {
            shortValue = value;
        }
    }

    /// <summary>
    /// An immutable decoded instruction: a one-byte tag and two integer operands, all set once by
    /// the constructor.
    /// </summary>
    private sealed class Instruction
    {
        private int primary;
        private int secondary;
        private byte tag;

        public Instruction(byte tag, int primary, int secondary)
        {
            this.tag = tag;
            this.primary = primary;
            this.secondary = secondary;
        }

        public byte GetTag()
        {
            return tag;
        }

        public int GetPrimary()
        {
            return primary;
        }

        public int GetSecondary()
        {
            return secondary;
        }
    }

    private sealed partial class SynchronizedValue : ValueBase
    {
        /// <summary>
        /// The wrapped value receives every call. Each forwarded read is followed by a full fence,
        /// so later memory accesses cannot move ahead of that read.
        /// </summary>
        private IValue inner;

        public override object GetField(FieldInfo field)
        {
            object result = inner.GetField(field);
            Thread.MemoryBarrier();
            return result;
        }

        public override short AsInt16()
        {
            short result = inner.AsInt16();
            Thread.MemoryBarrier();
            return result;
        }

        /// <summary>
        /// Unlike the value reads, this call and GetClrType forward without a fence.
        /// </summary>
        public override bool IsDefault()
        {
            return inner.IsDefault();
        }

        public override float AsSingle()
        {
            float result = inner.AsSingle();
            Thread.MemoryBarrier();
            return result;
        }

        /// <summary>
        /// Cloning is refused with InvalidOperationException, so callers must not copy this
        /// wrapper.
        /// </summary>
        public override IValue Clone()
        {
            throw new InvalidOperationException();
        }

        public override sbyte AsSByte()
        {
            sbyte result = inner.AsSByte();
            Thread.MemoryBarrier();
            return result;
        }

        public override Type GetClrType()
        {
            return inner.GetClrType();
        }

        public override byte AsByte()
        {
            byte result = inner.AsByte();
            Thread.MemoryBarrier();
            return result;
        }
    }
}
