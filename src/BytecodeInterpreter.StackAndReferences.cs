/*
 * Value and reference objects for the interpreter's evaluation stack. Constant-like entries
 * (Int32Value, UIntPtrValue) answer typed reads by converting their stored number. Accessors
 * (ArrayAccessor, FieldAccessor, CopyAccessor) hold no value of their own: GetBoxed and
 * SetFromObject go straight to an array element, a field of another stack value, or a source that
 * is mirrored into a destination. VolatileWrapper puts a memory barrier around another value's
 * reads and writes. EvalStack keeps reserved slots at the bottom of a list and stores pushed
 * values in their ToStackEntry form.
 */
using System.Reflection;

public partial class BytecodeInterpreter {
    /// <summary>
    /// Keeps the raw unsigned address for GetBoxed, AsUIntPtr and AsBoolean, and passes every other
    /// typed read to a signed companion entry sized to the process.
    /// </summary>
    private sealed class UIntPtrValue : BytecodeInterpreter.StackEntry {
        private nuint address;
        /// <summary>
        /// Always rebuilt by SetFromObject, so it matches address after construction and after each
        /// later write.
        /// </summary>
        private BytecodeInterpreter.StackValue addressValue;
        public UIntPtrValue(nuint address) {
            this.SetFromObject(address);
        }
        public override object GetBoxed() {
            return this.address;
        }
        public override float AsSingle() {
            return addressValue.AsSingle ();
        }
        public override nuint AsUIntPtr() {
            return this.address;
        }
        public override long AsInt64() {
            return this.addressValue.AsInt64();
        }
        public override ushort AsUInt16() {
            return this.addressValue.AsUInt16();
        }
        public override uint AsUInt32() {
            return this.addressValue.AsUInt32();
        }
        public override byte AsByte() {
            return this.addressValue.AsByte();
        }
        /// <summary>
        /// On a 4-byte IntPtr the address is cast to int, so 0xFFFFFFFF becomes an Int32Value of -1
        /// and AsInt32 returns -1. On 8-byte platforms it becomes an Int64Value of the same bits
        /// reinterpreted as long. ToUInt32 runs only on the 4-byte branch, where the value always
        /// fits.
        /// </summary>
        private static BytecodeInterpreter.StackValue CreateFromPointer(System.UIntPtr pointer) {
            return System.IntPtr.Size == 4? new BytecodeInterpreter.Int32Value((int)pointer.ToUInt32()): new BytecodeInterpreter.Int64Value((long)pointer.ToUInt64());
        }
        public override double AsDouble() {
            return this.addressValue.AsDouble ();
        }
        public override void SetFromObject(object value) {
            // The unbox needs a boxed UIntPtr exactly; any other boxed type throws
            // InvalidCastException. The address is stored before addressValue is rebuilt from it,
            // so typed reads follow the new address.
            this.address = (nuint)value;
            this.addressValue = CreateFromPointer (this.address);
        }
        public override sbyte AsSByte() {
            return addressValue.AsSByte ();
        }
        public override short AsInt16() {
            return addressValue.AsInt16 ();
        }
        public override int AsInt32() {
            return addressValue.AsInt32 ();
        }
        public override BytecodeInterpreter.StackValue Clone() {
            return new BytecodeInterpreter.UIntPtrValue(this.address);
        }
        public override bool AsBoolean() {
            // This tests the address itself rather than asking addressValue.
            return this.address != System.UIntPtr.Zero;
        }
        public override nint AsIntPtr() {
            return addressValue.AsIntPtr ();
        }
        public override ulong AsUInt64() {
            return addressValue.AsUInt64 ();
        }
    }
    /// <summary>
    /// A reference to one element of a one-index array. Reads and writes go to the array itself, so
    /// changes made through it are seen by any other holder of that array.
    /// </summary>
    private sealed class ArrayAccessor : BytecodeInterpreter.MemberAccessor {
        private int index;
        private System.Array array;
        /// <summary>
        /// Array.SetValue only widens primitive values, so storing a boxed Int32 into a byte[]
        /// would fail. The switch first converts to the element's integral type, e.g. 200 becomes a
        /// byte. An out-of-range value such as 300 makes Convert throw OverflowException. Element
        /// types not listed, such as Boolean, Single, Double or reference types, are passed through
        /// unchanged.
        /// </summary>
        public override void SetFromObject(object value) {
            switch (System.Type.GetTypeCode (this.GetValueType())) {
            case System.TypeCode.SByte:
                value = System.Convert.ToSByte (value);
                break;
            case System.TypeCode.Byte:
                value = System.Convert.ToByte (value);
                break;
            case System.TypeCode.Char:
                value = System.Convert.ToChar (value);
                break;
            case System.TypeCode.Int16:
                value = System.Convert.ToInt16 (value);
                break;
            case System.TypeCode.UInt16:
                value = System.Convert.ToUInt16 (value);
                break;
            case System.TypeCode.Int32:
                value = System.Convert.ToInt32 (value);
                break;
            case System.TypeCode.UInt32:
                value = System.Convert.ToUInt32 (value);
                break;
            case System.TypeCode.Int64:
                value = System.Convert.ToInt64 (value);
                break;
            case System.TypeCode.UInt64:
                value = System.Convert.ToUInt64 (value);
                break;
            }
            this.array.SetValue (value, this.index);
        }
        public override System.Type GetValueType() {
            return array.GetType ().GetElementType ();
        }
        public override BytecodeInterpreter.StackValue Clone() {
            return new BytecodeInterpreter.ArrayAccessor(this.array, this.index);
        }
        public override object GetBoxed() {
            return this.array.GetValue (this.index);
        }
        public ArrayAccessor(System.Array array, int index) {
            this.array = array;
            this.index = index;
        }
    }
    /// <summary>
    /// Holds a boxed object together with a declared type that GetValueType reports, which may
    /// differ from the object's runtime type. SetFromObject replaces the object but keeps the
    /// declared type.
    /// </summary>
    private sealed class TypedObjectValue : BytecodeInterpreter.StackValue {
        private System.Type valueType;
        private object boxedValue;
        public TypedObjectValue(object value, System.Type type) {
            this.boxedValue = value;
            this.valueType = type;
        }
        public override BytecodeInterpreter.StackValue Clone() {
            return new BytecodeInterpreter.TypedObjectValue(this.boxedValue, this.valueType);
        }
        /// <summary>
        /// Expects boxedValue to be a System.Reflection.Pointer and pushes its raw address as an
        /// IntPtrValue. A null object becomes address zero. Any other boxed type makes
        /// Pointer.Unbox throw. EvalStack.Add calls this, so a pushed TypedObjectValue sits on the
        /// stack as an address.
        /// </summary>
        public override unsafe BytecodeInterpreter.StackEntry ToStackEntry() {
            nint pointer = ((boxedValue != null)? new System.IntPtr(System.Reflection.Pointer.Unbox(boxedValue)): System.IntPtr.Zero );
            return new BytecodeInterpreter.IntPtrValue(pointer);
        }
        public override object GetBoxed() {
            return this.boxedValue;
        }
        public override void SetFromObject(object value) {
            this.boxedValue = value;
        }
        public override System.Type GetValueType() {
            return this.valueType;
        }
    }
    /// <summary>
    /// Reads and reports the type of source only. Destination is only ever written.
    /// </summary>
    private sealed class CopyAccessor : BytecodeInterpreter.MemberAccessor {
        private BytecodeInterpreter.StackValue destination;
        private BytecodeInterpreter.StackValue source;
        public override object GetBoxed() {
            return this.source.GetBoxed ();
        }
        public override System.Type GetValueType() {
            return source.GetValueType ();
        }
        public override BytecodeInterpreter.StackValue Clone() {
            return new BytecodeInterpreter.CopyAccessor(this.source, destination);
        }
        /// <summary>
        /// Source is written first, and destination then gets source's boxed value after source's
        /// own conversion. With an Int32Value source, writing 2.5 stores 2 through Convert.ToInt32,
        /// and destination receives 2 rather than 2.5.
        /// </summary>
        public override void SetFromObject(object value) {
            this.source.SetFromObject (value);
            this.destination.SetFromObject (source.GetBoxed ());
        }
        public CopyAccessor(BytecodeInterpreter.StackValue source, BytecodeInterpreter.StackValue destination) {
            this.source = source;
            this.destination = destination;
        }
    }
    /// <summary>
    /// For the members it overrides, each read takes the inner value first and then issues a full
    /// barrier. Each write issues the barrier first, so later memory operations cannot move before
    /// a read and earlier ones cannot move after a write.
    /// </summary>
    private sealed class VolatileWrapper : BytecodeInterpreter.StackEntry {
        private BytecodeInterpreter.StackValue inner;
        public VolatileWrapper(BytecodeInterpreter.StackValue inner) {
            this.inner = inner;
        }
        public override System.Type GetValueType() {
            return inner.GetValueType ();
        }
        public override bool AsBoolean() {
            var result = inner.AsBoolean ();
            System.Threading.Thread.MemoryBarrier ();
            return result;
        }
        public override sbyte AsSByte() {
            var result = inner.AsSByte ();
            System.Threading.Thread.MemoryBarrier ();
            return result;
        }
        public override void SetFieldValue(System.Reflection.FieldInfo field, object value) {
            System.Threading.Thread.MemoryBarrier ();
            inner.SetFieldValue(field, value);
        }
        public override byte AsByte() {
            var result = inner.AsByte ();
            System.Threading.Thread.MemoryBarrier ();
            return result;
        }
        public override ushort AsUInt16() {
            var result = inner.AsUInt16 ();
            System.Threading.Thread.MemoryBarrier ();
            return result;
        }
        public override object GetFieldValue(System.Reflection.FieldInfo field) {
            var result = inner.GetFieldValue (field);
            System.Threading.Thread.MemoryBarrier ();
            return result;
        }
        public override float AsSingle() {
            var result = inner.AsSingle ();
            System.Threading.Thread.MemoryBarrier ();
            return result;
        }
        public override short AsInt16() {
            var result = inner.AsInt16 ();
            System.Threading.Thread.MemoryBarrier ();
            return result;
        }
        public override long AsInt64() {
            var result = inner.AsInt64 ();
            System.Threading.Thread.MemoryBarrier ();
            return result;
        }
        public override bool IsNonZero() {
            var result = inner.IsNonZero ();
            System.Threading.Thread.MemoryBarrier ();
            return result;
        }
        public override double AsDouble() {
            var result = inner.AsDouble ();
            System.Threading.Thread.MemoryBarrier ();
            return result;
        }
        public override uint AsUInt32() {
            var result = inner.AsUInt32 ();
            System.Threading.Thread.MemoryBarrier ();
            return result;
        }
        public override object GetBoxed() {
            var result = inner.GetBoxed ();
            System.Threading.Thread.MemoryBarrier ();
            return result;
        }
        public override ulong AsUInt64() {
            var result = inner.AsUInt64 ();
            System.Threading.Thread.MemoryBarrier ();
            return result;
        }
        public override void SetFromObject(object value) {
            System.Threading.Thread.MemoryBarrier ();
            inner.SetFromObject(value);
        }
        public override int AsInt32() {
            var result = inner.AsInt32 ();
            System.Threading.Thread.MemoryBarrier ();
            return result;
        }
        /// <summary>
        /// Cloning is refused here, so code that copies stack values cannot duplicate this wrapper.
        /// </summary>
        public override BytecodeInterpreter.StackValue Clone() {
            throw new System.InvalidOperationException ();
        }
    }
    /// <summary>
    /// Slots 0 to limit-1 are the reserved bottom entries. Values pushed afterwards sit above them
    /// in push order, with the top at the end of the list.
    /// </summary>
    private sealed class EvalStack : BytecodeInterpreter.ValueStore {
        private int limit;
        private System.Collections.Generic.List<BytecodeInterpreter.StackValue> items = new System.Collections.Generic.List<BytecodeInterpreter.StackValue>();
        public BytecodeInterpreter.StackValue GetItem(int index) {
            if (index < 0)
                index += items.Count - 1;
            return items [index];
        }
        /// <summary>
        /// Inserts count null entries at the front, so any values already in the list move up by
        /// count.
        /// </summary>
        public override void ReserveSlots(int count) {
            limit = count;
            for (int i = 0; i < limit; ++i) {
                items.Insert(0, default (BytecodeInterpreter.StackValue));
            }
        }
        public void Add(BytecodeInterpreter.StackValue value) {
            // The stack holds the entry from ToStackEntry, not the instance that was passed in.
            items.Add(value.ToStackEntry ());
        }
        /// <summary>
        /// Stores the value exactly as given, without the ToStackEntry conversion that Add applies,
        /// and returns that same value.
        /// </summary>
        public BytecodeInterpreter.StackValue SetItem(int index, BytecodeInterpreter.StackValue value) {
            if (index < 0)
                index += this.items.Count - 1;
            return items [index] = value;
        }
        public BytecodeInterpreter.StackValue GetLast() {
            return items [items.Count - 1];
        }
        /// <summary>
        /// Both this and GetLast use List indexing, so on an empty stack index -1 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public BytecodeInterpreter.StackValue RemoveLast() {
            int index = items.Count - 1;
            BytecodeInterpreter.StackValue result = items [index];
            items.RemoveAt(index);
            return result;
        }
        /// <summary>
        /// Removes every entry above the reserved slots. With limit 2 and five entries, index 2 is
        /// removed three times, leaving the two reserved slots.
        /// </summary>
        public void TrimToLimit() {
            while (items.Count > this.limit)
                items.RemoveAt(this.limit);
        }
        public override int GetCount() {
            return items.Count;
        }
    }
    /// <summary>
    /// A reference to one field of another stack value. Reads and writes are delegated to that
    /// value's GetFieldValue and SetFieldValue, so a wrapped instance such as VolatileWrapper adds
    /// its barriers here too.
    /// </summary>
    private sealed class FieldAccessor : BytecodeInterpreter.MemberAccessor {
        private BytecodeInterpreter.StackValue instance;
        private System.Reflection.FieldInfo field;
        public override System.Type GetValueType() {
            return this.field.FieldType;
        }
        public override void SetFromObject(object value) {
            this.instance.SetFieldValue (this.field, value);
        }
        public override object GetBoxed() {
            return this.instance.GetFieldValue (this.field);
        }
        public override StackValue Clone() {
            return new FieldAccessor(this.field, instance);
        }
        public FieldAccessor(System.Reflection.FieldInfo field, BytecodeInterpreter.StackValue instance) {
            this.field = field;
            this.instance = instance;
        }
    }
    /// <summary>
    /// Narrowing reads truncate to the low bits: 300 gives 44 as a byte. Widening reads
    /// sign-extend, so -1 read as UInt64 gives 0xFFFFFFFFFFFFFFFF.
    /// </summary>
    private sealed class Int32Value : BytecodeInterpreter.StackEntry {
        private int intValue;
        public Int32Value(int value) {
            this.intValue = value;
        }
        public override int AsInt32() {
            return intValue;
        }
        public override BytecodeInterpreter.StackValue Clone() {
            return new BytecodeInterpreter.Int32Value(this.intValue);
        }
        public override uint AsUInt32() {
            return (uint)this.intValue;
        }
        public override ulong AsUInt64() {
            return (ulong)this.intValue;
        }
        public override short AsInt16() {
            return (short)this.intValue;
        }
        public override ushort AsUInt16() {
            return (ushort)this.intValue;
        }
        public override nint AsIntPtr() {
            return this.intValue;
        }
        /// <summary>
        /// Computes ~left &amp; ~right, which equals ~(left | right). Both operands 0 give
        /// 0xFFFFFFFF, whose top bit sets 64. An operand of 0xFFFFFFFF gives 0 and sets 8. Any
        /// other nonzero result with the top bit clear sets no flag.
        /// </summary>
        public static BytecodeInterpreter.StackValue CombineNor(BytecodeInterpreter.StackValue left, BytecodeInterpreter.StackValue right) {
            uint bits = (~left.AsUInt32 ()) & (~right.AsUInt32 ());
            var result = new Int32Value((int)bits);
            int flags = 0;
            if (0 == bits) {
                flags |= 8;
            } else if ((bits >> 31) != 0) {
                flags |= 64;
            }

            // The flags are written through WriteFlags, separately from the value the result
            // holds.
            result.WriteFlags(flags);
            return result;
        }
        public override byte AsByte() {
            return (byte)this.intValue;
        }
        public override double AsDouble() {
            return intValue;
        }
        public override object GetBoxed() {
            return this.intValue;
        }
        /// <summary>
        /// Here the flag word becomes the returned value itself, unlike CombineNor. Equal operands
        /// give 8, left below right gives 64, and left above right gives 0.
        /// </summary>
        public static BytecodeInterpreter.StackValue CompareInt32(BytecodeInterpreter.StackValue left, BytecodeInterpreter.StackValue right) {
            int flags = 0;
            // Bit 4 in right's flags switches to an unsigned comparison. For left -1 and right 1,
            // the signed path gives 64, but unsigned 0xFFFFFFFF is above 1 and gives 0.
            if ((right.ReadFlags () & 4) != 0) {
                uint leftValue = left.AsUInt32 ();
                uint rightValue = right.AsUInt32 ();
                if (leftValue == rightValue)
                    flags |= 8;
                else if (leftValue < rightValue)
                    flags |= 64;
            } else {
                int leftValue = left.AsInt32 ();
                int rightValue = right.AsInt32 ();
                if (leftValue == rightValue)
                    flags |= 8;
                else if (leftValue < rightValue)
                    flags |= 64;
            }

            return new Int32Value(flags);
        }
        /// <summary>
        /// Convert.ToInt32 rounds fractional input to the nearest even integer, so 2.5 becomes 2
        /// and 3.5 becomes 4. A value outside the int range throws OverflowException and leaves
        /// intValue unchanged.
        /// </summary>
        public override void SetFromObject(object value) {
            this.intValue = System.Convert.ToInt32 (value);
        }
        public override bool AsBoolean() {
            return intValue != 0;
        }
        public override sbyte AsSByte() {
            return (sbyte)this.intValue;
        }
    }
}
