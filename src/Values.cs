/*
 * Builds the interpreter's value hierarchy on an abstract base whose typed readers, object access,
 * cloning and constant conversion throw NotSupportedException until a subclass overrides them, so
 * each value class exposes only the views it implements. The base's GetField and IsDefault are
 * built on GetObject, so they work for any class that overrides it and throw for one that does
 * not. Every value also carries a mutable int level of flag bits. UlongPair stands apart as a
 * holder for full 128-bit products.
 */
using System;
using System.Reflection;

public partial class BytecodeInterpreter
{
    /// <summary>
    /// The base of every value. The level holds flags: 1 signed overflow, 16 unsigned overflow,
    /// 32 unsigned mode. A member that a value class does not override throws
    /// NotSupportedException.
    /// </summary>
    private abstract class IValue
    {
        /// <summary>
        /// Stored as given with no masking, so combined flags such as 48 (unsigned overflow plus
        /// unsigned mode) are kept.
        /// </summary>
        private int level;

        public int GetLevel()
        {
            return level;
        }

        public void SetLevel(int value)
        {
            level = value;
        }

        public virtual IValue Clone()
        {
            throw new NotSupportedException();
        }

        public virtual int AsInt32()
        {
            throw new NotSupportedException();
        }

        public virtual uint AsUInt32()
        {
            throw new NotSupportedException();
        }

        public virtual short AsInt16()
        {
            throw new NotSupportedException();
        }

        public virtual ushort AsUInt16()
        {
            throw new NotSupportedException();
        }

        public virtual sbyte AsSByte()
        {
            throw new NotSupportedException();
        }

        public virtual byte AsByte()
        {
            throw new NotSupportedException();
        }

        public virtual char AsChar()
        {
            throw new NotSupportedException();
        }

        public virtual long AsInt64()
        {
            throw new NotSupportedException();
        }

        public virtual ulong AsUInt64()
        {
            throw new NotSupportedException();
        }

        public virtual float AsSingle()
        {
            throw new NotSupportedException();
        }

        public virtual double AsDouble()
        {
            throw new NotSupportedException();
        }

        public virtual bool AsBoolean()
        {
            throw new NotSupportedException();
        }

        public virtual IntPtr AsIntPtr()
        {
            throw new NotSupportedException();
        }

        public virtual UIntPtr AsUIntPtr()
        {
            throw new NotSupportedException();
        }

        public virtual object GetObject()
        {
            throw new NotSupportedException();
        }

        public virtual void SetObject(object value)
        {
            throw new NotSupportedException();
        }

        public virtual Type GetClrType()
        {
            throw new NotSupportedException();
        }

        public virtual ValueBase ToConstant()
        {
            throw new NotSupportedException();
        }

        public virtual object GetField(FieldInfo field)
        {
            // Reads the field reflectively from whatever object GetObject returns; a FieldInfo
            // that belongs to another type makes FieldInfo.GetValue throw ArgumentException.
            return field.GetValue(GetObject());
        }

        /// <summary>
        /// True when GetObject() is null or equals the default value of its type.
        /// </summary>
        public virtual bool IsDefault()
        {
            object value = GetObject();
            if (value == null)
            {
                return true;
            }
            Type type = value.GetType();
            // A non-null reference type is never default; a value type is compared with a zeroed
            // instance from Activator.CreateInstance, so boxed 0L gives true and 1L false, and
            // structs compare through their Equals.
            return type.IsValueType && value.Equals(Activator.CreateInstance(type));
        }
    }

    private abstract class ValueBase : IValue
    {
    }

    private abstract class FlaggedNode : ValueBase
    {
    }

    /// <summary>
    /// Overrides only the Int32 and Int64 views; AsInt64 sign-extends, so -1 reads back as -1L.
    /// </summary>
    private sealed class IntValue : ValueBase
    {
        private int intValue;

        public IntValue(int value)
        {
            intValue = value;
        }

        public override int AsInt32()
        {
            return intValue;
        }

        public override long AsInt64()
        {
            return intValue;
        }
    }

    /// <summary>
    /// The low and high halves of a full 128-bit product.
    /// </summary>
    private sealed class UlongPair
    {
        public ulong Low;
        public ulong High;

        public void MultiplyUnsigned(ulong left, ulong right)
        {
            // Math.BigMul returns the high 64 bits and hands back the low ones: 2^32 times 2^32
            // gives High 1 and Low 0.
            High = Math.BigMul(left, right, out Low);
        }

        public void MultiplySigned(long left, long right)
        {
            long low;
            // The signed high half is kept as raw bits; the product fits in a long exactly when
            // High is all copies of Low's sign bit, as for -1 times 1, where both halves are all
            // ones.
            High = (ulong)Math.BigMul(left, right, out low);
            Low = (ulong)low;
        }
    }

    private sealed partial class LongValue
    {
        private long D0BD3199;

        public LongValue(long value)
        {
            D0BD3199 = value;
        }
    }

    private sealed partial class PointerValue
    {
        public PointerValue(IntPtr address, Type valueType)
        {
            // Only records the address and element type; no memory is allocated, so the caller
            // owns the block and must keep it valid while the value is used.
            this.address = address;
            this.valueType = valueType;
        }
    }

    private sealed partial class SynchronizedValue
    {
        public SynchronizedValue(IValue inner)
        {
            // Keeps a reference to the wrapped value, not a copy, so later changes to it show
            // through.
            this.inner = inner;
        }
    }
}
