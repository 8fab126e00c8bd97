/*
 * Defines the values held on the interpreter's evaluation stack, each wrapping one CLR value that
 * can be read boxed or through the As* conversions. StackValue supplies default conversions that
 * run Convert on the boxed object, and subclasses replace them with direct casts where they hold a
 * known primitive. StackEntry subclasses are pushed as they are, while Int16Value and ByteValue
 * widen to an Int32Value through ToStackEntry. Static helpers take operands as StackValue and
 * return new values, giving status codes either in the result's status flags (ToLongValue,
 * ReduceToShort) or as the value of an Int32Value (CompareDoubles, CheckFinite, CheckCast), with
 * bit 4 on an input choosing the unsigned or single-precision variant.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class BytecodeInterpreter
{
    /// <summary>
    /// Keeps the original enum for boxing and a widened integer copy in inner, and routes the
    /// overridden numeric reads through that copy; other reads fall back to the base, which
    /// converts the boxed enum.
    /// </summary>
    private sealed class EnumValue : StackEntry
    {
        /// <summary>
        /// Kept so GetBoxed and Clone return the enum type itself rather than its integer value.
        /// </summary>
        private Enum enumValue;

        /// <summary>
        /// Rebuilt on every SetFromObject, so it always matches enumValue.
        /// </summary>
        private StackValue inner;

        public EnumValue(Enum value)
        {
            // Goes through SetFromObject so the null check and the inner rebuild apply to
            // construction as well.
            this.SetFromObject(value);
        }

        public override object GetBoxed()
        {
            return this.enumValue;
        }

        public override StackValue Clone()
        {
            return new EnumValue(this.enumValue);
        }

        /// <summary>
        /// Enums of 32 bits or fewer give an Int32Value and 64-bit ones an Int64Value. Unsigned
        /// ones keep their bits, so a uint enum of 0xFFFFFFFF gives -1.
        /// </summary>
        private StackValue CreateFromEnum(Enum value)
        {
            // GetTypeCode reports the underlying integer type, so byte, sbyte, short, ushort and
            // int enums all reach the default Int32 case.
            switch (value.GetTypeCode())
            {
                case TypeCode.Int64:
                    return new Int64Value(Convert.ToInt64(value));
                case TypeCode.UInt64:
                    // The cast keeps the bits, so a ulong enum of ulong.MaxValue is stored as -1L.
                    return new Int64Value((long)Convert.ToUInt64(value));
                case TypeCode.UInt32:
                    return new Int32Value((int)Convert.ToUInt32(value));
                default:
                    return new Int32Value(Convert.ToInt32(value));
            }
        }

        public override uint AsUInt32()
        {
            return this.inner.AsUInt32();
        }

        public override sbyte AsSByte()
        {
            return this.inner.AsSByte();
        }

        public override void SetFromObject(object value)
        {
            // A null value throws, and a non-enum value fails the cast, so the two fields are
            // never left out of step.
            if (value != null)
            {
                this.enumValue = (Enum)value;
                this.inner = this.CreateFromEnum(this.enumValue);
                return;
            }
            throw new ArgumentException();
        }

        public override float AsSingle()
        {
            return this.inner.AsSingle();
        }

        public override double AsDouble()
        {
            return this.inner.AsDouble();
        }
    }

    /// <summary>
    /// Derives from StackValue rather than StackEntry, so pushing it goes through ToStackEntry and
    /// widens to Int32Value.
    /// </summary>
    private sealed class Int16Value : StackValue
    {
        private short storedInt16;

        public Int16Value(short value)
        {
            this.storedInt16 = value;
        }

        public override ushort AsUInt16()
        {
            // Sign bits are kept, so -1 reads as 65535 here and as 0xFFFFFFFF through AsUInt32.
            return (ushort)this.storedInt16;
        }

        public override object GetBoxed()
        {
            return this.storedInt16;
        }

        public override byte AsByte()
        {
            // Keeps the low 8 bits: 0x1234 reads as 0x34.
            return (byte)this.storedInt16;
        }

        public override void SetFromObject(object value)
        {
            // Convert is checked, so a value outside the short range throws OverflowException
            // rather than truncating.
            this.storedInt16 = Convert.ToInt16(value);
        }

        public override int AsInt32()
        {
            return this.storedInt16;
        }

        public override uint AsUInt32()
        {
            return (uint)this.storedInt16;
        }

        public override short AsInt16()
        {
            return this.storedInt16;
        }

        /// <summary>
        /// Narrows any value to 16 bits and sets bit 16 of the result's flags when the unsigned
        /// 64-bit reading exceeds 32767. For an Int64Value of 40000 the flag is set and the
        /// truncated short, -25536, is handed to an Int32Value; an Int64Value of -1 reads as
        /// ulong.MaxValue and is flagged too.
        /// </summary>
        public static StackValue ReduceToShort(StackValue value)
        {
            ulong raw = value.AsUInt64();
            int flags = 0;
            if (raw > (ulong)short.MaxValue)
            {
                flags |= 16;
            }
            StackValue result = new Int32Value((short)raw);
            result.WriteFlags(flags);
            return result;
        }

        public override StackEntry ToStackEntry()
        {
            return new Int32Value(this.AsInt32());
        }

        public override sbyte AsSByte()
        {
            return (sbyte)this.storedInt16;
        }

        public override StackValue Clone()
        {
            return new Int16Value(this.storedInt16);
        }
    }

    /// <summary>
    /// Reads use plain C# casts, so out-of-range or fractional values truncate instead of throwing
    /// as the base Convert calls would.
    /// </summary>
    private sealed class DoubleValue : StackEntry
    {
        private double storedDouble;

        public DoubleValue(double value)
        {
            this.storedDouble = value;
        }

        public override void SetFromObject(object value)
        {
            // Unboxes exactly a double, so a boxed float or int throws InvalidCastException.
            this.storedDouble = (double)value;
        }

        public override byte AsByte()
        {
            return (byte)this.storedDouble;
        }

        public override char AsChar()
        {
            return (char)this.storedDouble;
        }

        /// <summary>
        /// Like the other static helpers here, reads the operand through AsDouble, so any
        /// StackValue that converts to double is accepted and a new DoubleValue is returned.
        /// </summary>
        public static StackValue Negate(StackValue value)
        {
            return new DoubleValue(-value.AsDouble());
        }

        public override object GetBoxed()
        {
            return this.storedDouble;
        }

        public static StackValue WrapCopy(StackValue value)
        {
            return new DoubleValue(value.AsDouble());
        }

        public override long AsInt64()
        {
            return (long)this.storedDouble;
        }

        public override nint AsIntPtr()
        {
            long raw;
            // On 4-byte pointers the double is narrowed to int first, so the IntPtr constructor
            // receives a value that fits.
            if (IntPtr.Size != 4)
            {
                raw = (long)this.storedDouble;
            }
            else
            {
                raw = (int)this.storedDouble;
            }
            return new IntPtr(raw);
        }

        /// <summary>
        /// Returns 8 when equal, 64 when left is less and 0 otherwise; 1.0 against 2.0 gives 64. A
        /// NaN operand fails both tests and also gives 0, the same as greater.
        /// </summary>
        public static StackValue CompareDoubles(StackValue left, StackValue right)
        {
            double leftValue = left.AsDouble();
            double rightValue = right.AsDouble();
            int flags = 0;
            if (leftValue == rightValue)
            {
                flags |= 8;
            }
            else if (leftValue < rightValue)
            {
                flags |= 64;
            }
            return new Int32Value(flags);
        }

        public override nuint AsUIntPtr()
        {
            // Mirrors AsIntPtr, narrowing through uint on 4-byte pointers.
            ulong raw;
            if (IntPtr.Size != 4)
            {
                raw = (ulong)this.storedDouble;
            }
            else
            {
                raw = (uint)this.storedDouble;
            }
            return new UIntPtr(raw);
        }

        public static StackValue Remainder(StackValue left, StackValue right)
        {
            // C# % on doubles keeps the sign of the dividend: -5.5 % 2 gives -1.5.
            return new DoubleValue(left.AsDouble() % right.AsDouble());
        }

        public override uint AsUInt32()
        {
            return (uint)this.storedDouble;
        }

        public override Type GetValueType()
        {
            return typeof(double);
        }

        public static StackValue Add(StackValue left, StackValue right)
        {
            return new DoubleValue(left.AsDouble() + right.AsDouble());
        }

        public override short AsInt16()
        {
            return (short)this.storedDouble;
        }

        public override int AsInt32()
        {
            return (int)this.storedDouble;
        }

        public override double AsDouble()
        {
            return this.storedDouble;
        }

        /// <summary>
        /// Converts a double to a 64-bit result and reports overflow through bit 16 of the result's
        /// status flags. Bit 4 on the input selects the unsigned range, (-1, 2^64) exclusive.
        /// Otherwise the signed range applies. The conversion runs before the check, so an
        /// out-of-range input still yields a value; callers must test the flag.
        /// </summary>
        public static StackValue ToLongValue(StackValue value)
        {
            double number = value.AsDouble();
            // The plain signed conversion, which the unsigned branch below replaces for numbers
            // from 2^63 upward.
            ulong raw = (ulong)(long)number;
            int flags = 0;
            if ((value.ReadFlags() & 4) != 0)
            {
                // Both bounds are exclusive, so -1.0 and 2^64 are flagged while -0.5 passes and
                // truncates to 0.
                if (!(number > -1.0 && number < 1.8446744073709552E+19))
                {
                    flags |= 16;
                }
                // The unsigned path only. When the number reaches 2^63, the raw bits are rebuilt
                // from it by subtracting 2^63 and adding long.MinValue.
                if (!(number < 9.223372036854776E+18))
                {
                    // Worked through for 2^63 + 2048: the subtraction leaves 2048, adding
                    // long.MinValue gives -9223372036854773760, and read as ulong that is 2^63 +
                    // 2048 again.
                    raw = (ulong)((long)(ulong)(number - 9.223372036854776E+18) + long.MinValue);
                }
            }
            else
            {
                // The lower bound is the next double below -2^63, so -2^63 itself passes while
                // 2^63 is flagged.
                if (!(number > -9.223372036854778E+18 && number < 9.223372036854776E+18))
                {
                    flags |= 16;
                }
            }
            // The flags are stored beside the result's value, not in it.
            StackValue result = new Int64Value((long)raw);
            result.WriteFlags(flags);
            return result;
        }

        public override float AsSingle()
        {
            return (float)this.storedDouble;
        }

        public override ulong AsUInt64()
        {
            return (ulong)this.storedDouble;
        }

        public static StackValue FromUInt64(StackValue value)
        {
            // Bit 4 chooses how the 64 bits are read: ulong.MaxValue becomes -1.0 when it is clear
            // and about 1.8446744073709552E+19 when it is set.
            ulong raw = value.AsUInt64();
            double result;
            if ((value.ReadFlags() & 4) == 0)
            {
                result = (long)raw;
            }
            else
            {
                result = raw;
            }
            return new DoubleValue(result);
        }

        public static StackValue Divide(StackValue left, StackValue right)
        {
            return new DoubleValue(left.AsDouble() / right.AsDouble());
        }

        public override bool AsBoolean()
        {
            // Convert.ToBoolean on a double gives true for any nonzero value.
            return Convert.ToBoolean(this.storedDouble);
        }

        public override StackValue Clone()
        {
            return new DoubleValue(this.storedDouble);
        }

        public override sbyte AsSByte()
        {
            return (sbyte)this.storedDouble;
        }

        public override ushort AsUInt16()
        {
            return (ushort)this.storedDouble;
        }

        public static StackValue Multiply(StackValue left, StackValue right)
        {
            return new DoubleValue(left.AsDouble() * right.AsDouble());
        }
    }

    /// <summary>
    /// Each instance carries status flags beside its value; the helpers that build results reset
    /// them with WriteFlags, and readers test them with ReadFlags.
    /// </summary>
    private abstract class StackValue
    {
        private int statusFlags;

        public abstract void SetFromObject(object value);

        public abstract object GetBoxed();

        public abstract StackValue Clone();

        /// <summary>
        /// Bit 4 on the input selects a single-precision check, otherwise the value is read as
        /// double. The code, 16 for NaN or infinity and 0 otherwise, is the returned Int32Value's
        /// value, not its status flags.
        /// </summary>
        public static StackValue CheckFinite(StackValue value)
        {
            int flags = 0;
            if ((value.ReadFlags() & 4) != 0)
            {
                float single = value.AsSingle();
                if (float.IsNaN(single) || float.IsInfinity(single))
                {
                    flags |= 16;
                }
            }
            else
            {
                double number = value.AsDouble();
                if (double.IsNaN(number) || double.IsInfinity(number))
                {
                    flags |= 16;
                }
            }
            return new Int32Value(flags);
        }

        /// <summary>
        /// Convert is checked, so a subclass that relies on these defaults throws OverflowException
        /// for values out of range: a ByteValue of 200 read through AsSByte throws.
        /// </summary>
        public virtual sbyte AsSByte()
        {
            return Convert.ToSByte(this.GetBoxed());
        }

        public virtual double AsDouble()
        {
            return Convert.ToDouble(this.GetBoxed());
        }

        public virtual Type GetValueType()
        {
            // Only DoubleValue overrides this here; every other type throws.
            throw new InvalidOperationException();
        }

        public virtual float AsSingle()
        {
            return Convert.ToSingle(this.GetBoxed());
        }

        public virtual nint AsIntPtr()
        {
            object obj;
            // Succeeds only when the boxed value is exactly an nint; subclasses that hold other
            // integer types override it.
            if ((obj = this.GetBoxed()) != null && obj.GetType() == typeof(nint))
            {
                return (nint)obj;
            }
            throw new InvalidOperationException();
        }

        public virtual object GetFieldValue(FieldInfo field)
        {
            object obj = this.GetBoxed();
            // When the field belongs to a struct but the held value is a primitive, that value is
            // taken as an address and a copy of the struct is marshalled from it through AsIntPtr
            // before the field is read.
            if (obj != null && field.DeclaringType.IsValueType && obj.GetType().IsPrimitive)
            {
                obj = Marshal.PtrToStructure(this.AsIntPtr(), field.DeclaringType);
            }
            return field.GetValue(obj);
        }

        public virtual int AsInt32()
        {
            return Convert.ToInt32(this.GetBoxed());
        }

        public virtual nuint AsUIntPtr()
        {
            object obj;
            if ((obj = this.GetBoxed()) != null && obj.GetType() == typeof(nuint))
            {
                return (nuint)obj;
            }
            throw new InvalidOperationException();
        }

        public virtual uint AsUInt32()
        {
            return Convert.ToUInt32(this.GetBoxed());
        }

        public virtual byte AsByte()
        {
            return Convert.ToByte(this.GetBoxed());
        }

        public virtual long AsInt64()
        {
            return Convert.ToInt64(this.GetBoxed());
        }

        /// <summary>
        /// Replaces all the flags instead of OR-ing into them.
        /// </summary>
        public virtual void WriteFlags(int value)
        {
            this.statusFlags = value;
        }

        public virtual ushort AsUInt16()
        {
            return Convert.ToUInt16(this.GetBoxed());
        }

        /// <summary>
        /// Returns 8 in the Int32Value's value when the cast would succeed and 0 otherwise; null
        /// counts as success, as with a reference cast.
        /// </summary>
        public static StackValue CheckCast(StackValue value, Type targetType)
        {
            int flags = 0;
            object boxed = value.GetBoxed();
            if (boxed == null)
            {
                flags |= 8;
            }
            else
            {
                Type actualType = boxed.GetType();
                if (actualType == targetType || targetType.IsAssignableFrom(actualType))
                {
                    flags |= 8;
                }
            }
            return new Int32Value(flags);
        }

        public virtual bool IsNonZero()
        {
            return false;
        }

        public virtual int ReadFlags()
        {
            return this.statusFlags;
        }

        public virtual ulong AsUInt64()
        {
            return Convert.ToUInt64(this.GetBoxed());
        }

        public virtual short AsInt16()
        {
            return Convert.ToInt16(this.GetBoxed());
        }

        public virtual bool AsBoolean()
        {
            return Convert.ToBoolean(this.GetBoxed());
        }

        public virtual void SetFieldValue(FieldInfo field, object value)
        {
            object obj = this.GetBoxed();
            // Same address handling as GetFieldValue; the marshalled struct is a copy, so the
            // change is made on that copy.
            if (obj != null && field.DeclaringType.IsValueType && obj.GetType().IsPrimitive)
            {
                obj = Marshal.PtrToStructure(this.AsIntPtr(), field.DeclaringType);
            }
            field.SetValue(obj, value);
            // SetValue on a boxed struct alters only the box returned by GetBoxed, so the changed
            // struct is stored back through SetFromObject or the write would be lost.
            if (obj is ValueType)
            {
                this.SetFromObject(obj);
            }
        }

        public virtual char AsChar()
        {
            return Convert.ToChar(this.GetBoxed());
        }

        public virtual StackEntry ToStackEntry()
        {
            throw new InvalidOperationException();
        }
    }

    private sealed class MethodBaseValue : StackEntry
    {
        private MethodBase targetMethod;

        public MethodBaseValue(MethodBase method)
        {
            this.targetMethod = method;
        }

        public override nint AsIntPtr()
        {
            // Gives the native entry point of the held method rather than a handle to the
            // MethodBase object.
            return this.targetMethod.MethodHandle.GetFunctionPointer();
        }

        public override void SetFromObject(object value)
        {
            this.targetMethod = (MethodBase)value;
        }

        public override object GetBoxed()
        {
            return this.targetMethod;
        }

        public override StackValue Clone()
        {
            return new MethodBaseValue(this.targetMethod);
        }
    }

    /// <summary>
    /// Overrides only the boxing members, so every numeric read goes through the checked Convert
    /// defaults in StackValue.
    /// </summary>
    private sealed class ByteValue : StackValue
    {
        private byte storedByte;

        public ByteValue(byte value)
        {
            this.storedByte = value;
        }

        public override object GetBoxed()
        {
            return this.storedByte;
        }

        public override void SetFromObject(object value)
        {
            this.storedByte = Convert.ToByte(value);
        }

        public override StackValue Clone()
        {
            return new ByteValue(this.storedByte);
        }

        public override StackEntry ToStackEntry()
        {
            // Widens to Int32Value when pushed, in the same way Int16Value does.
            return new Int32Value(this.storedByte);
        }
    }

    /// <summary>
    /// A value that stands on the evaluation stack as it is, so pushing it neither converts nor
    /// clones it.
    /// </summary>
    private abstract class StackEntry : StackValue
    {
        /// <summary>
        /// Returns the same instance, so anything done to the pushed entry also affects the holder
        /// it came from.
        /// </summary>
        public override StackEntry ToStackEntry()
        {
            return this;
        }
    }

    private abstract class MemberAccessor : StackEntry
    {
    }

    private abstract class ValueStore
    {
        public abstract void ReserveSlots(int count);

        public abstract int GetCount();
    }

    /// <summary>
    /// The narrowing reads keep only the low bits: 0x1_0000_0001 reads as 1 through AsInt32 and
    /// AsUInt32.
    /// </summary>
    private sealed class Int64Value : StackEntry
    {
        private long storedInt64;

        public Int64Value(long value)
        {
            this.storedInt64 = value;
        }

        public override object GetBoxed()
        {
            return this.storedInt64;
        }

        public override void SetFromObject(object value)
        {
            this.storedInt64 = Convert.ToInt64(value);
        }

        public override StackValue Clone()
        {
            return new Int64Value(this.storedInt64);
        }

        public override int AsInt32()
        {
            return (int)this.storedInt64;
        }

        public override uint AsUInt32()
        {
            return (uint)this.storedInt64;
        }

        public override short AsInt16()
        {
            return (short)this.storedInt64;
        }

        public override ushort AsUInt16()
        {
            return (ushort)this.storedInt64;
        }

        public override byte AsByte()
        {
            return (byte)this.storedInt64;
        }

        public override sbyte AsSByte()
        {
            return (sbyte)this.storedInt64;
        }

        /// <summary>
        /// Keeps the bits, so -1 reads as ulong.MaxValue; ReduceToShort relies on this to flag
        /// negative inputs.
        /// </summary>
        public override ulong AsUInt64()
        {
            return (ulong)this.storedInt64;
        }

        public override nint AsIntPtr()
        {
            return (nint)this.storedInt64;
        }
    }

    private sealed class IntPtrValue : StackEntry
    {
        private nint storedIntPtr;

        public IntPtrValue(nint value)
        {
            this.storedIntPtr = value;
        }

        public override object GetBoxed()
        {
            return this.storedIntPtr;
        }

        public override void SetFromObject(object value)
        {
            // Unboxes exactly an nint; any other boxed type throws InvalidCastException.
            this.storedIntPtr = (nint)value;
        }

        public override StackValue Clone()
        {
            return new IntPtrValue(this.storedIntPtr);
        }
    }
}
