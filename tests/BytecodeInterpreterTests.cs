/*
 * xUnit facts pin down how EvalStack normalizes and indexes entries, how value classes convert
 * between widths, how static helpers report results as integer flags, and how accessors reach
 * arrays, fields and unmanaged memory. Flag 4 written onto an operand changes several results in a
 * way that matches an unsigned reading. Each fact builds fresh values, so nothing is shared
 * between them.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public partial class BytecodeInterpreter
{
    public class EvalStackTests
    {
        [Fact]
        public void PushesStackEntriesPopsAndTrimsToReservedSlots()
        {
            // Pushing widens: the short and byte come back as Int32Value and the null int* object
            // as an IntPtrValue, while the wrapper stays the very same instance.
            EvalStack stack = new EvalStack();
            stack.Add(new Int16Value(-5));
            stack.Add(new ByteValue(200));
            stack.Add(new TypedObjectValue(null, typeof(int*)));
            VolatileWrapper wrapper = new VolatileWrapper(new Int32Value(1));
            stack.Add(wrapper);

            Assert.Equal(-5, Assert.IsType<Int32Value>(stack.GetItem(0)).AsInt32());
            Assert.Equal(200, Assert.IsType<Int32Value>(stack.GetItem(1)).AsInt32());
            Assert.Equal(IntPtr.Zero, Assert.IsType<IntPtrValue>(stack.GetItem(2)).AsIntPtr());
            Assert.Same(wrapper, stack.GetLast());
            // A negative index reaches entry count − 1 + index: with four entries, −2 gives index
            // 1 (200) and −3 gives index 0, which SetItem then overwrites with 7.
            Assert.Equal(200, stack.GetItem(-2).AsInt32());
            stack.SetItem(-3, new Int32Value(7));
            Assert.Equal(7, stack.GetItem(0).AsInt32());

            Assert.Same(wrapper, stack.RemoveLast());
            Assert.Equal(3, stack.GetCount());
            // After ReserveSlots(2) on three entries, index 1 holds null and the entry 7 sits at
            // index 2; TrimToLimit then leaves two entries.
            stack.ReserveSlots(2);
            Assert.Null(stack.GetItem(1));
            Assert.Equal(7, stack.GetItem(2).AsInt32());
            stack.TrimToLimit();
            Assert.Equal(2, stack.GetCount());
            stack.RemoveLast();
            stack.RemoveLast();
            // Popping an empty stack throws rather than returning null.
            Assert.Throws<ArgumentOutOfRangeException>(() => stack.RemoveLast());
        }
    }

    public class ValueTests
    {
        public enum Color { Red = 1, Green = 2 }

        public enum Mask : uint { All = 0xFFFFFFFF }

        public enum Wide : ulong { All = ulong.MaxValue }

        [Fact]
        public void IntegersKeepBitsAndConvertWhenSet()
        {
            // Narrowing keeps low bits: 300 − 256 = 44 as a byte, and 0x100000005 keeps 5; −1
            // widens to all ones as UInt32 and UInt64.
            Assert.Equal(44, new Int32Value(300).AsByte());
            Assert.Equal(4294967295u, new Int32Value(-1).AsUInt32());
            Assert.Equal(ulong.MaxValue, new Int32Value(-1).AsUInt64());
            Assert.Equal(5, new Int64Value(0x100000005).AsInt32());
            Assert.Equal(ulong.MaxValue, new Int64Value(-1).AsUInt64());

            Int32Value value = new Int32Value(0);
            // SetFromObject converts the incoming object, so 2.5 becomes 2, while 40000 throws
            // OverflowException in an Int16 instead of wrapping.
            value.SetFromObject(2.5);
            Assert.Equal(2, value.AsInt32());
            Assert.Throws<OverflowException>(() => new Int16Value(0).SetFromObject(40000));
        }

        [Fact]
        public void DoubleArithmeticFollowsFloatingPointRules()
        {
            StackValue seven = new DoubleValue(7);
            StackValue three = new Int32Value(3);
            StackValue zero = new Int32Value(0);
            Assert.Equal(10.0, DoubleValue.Add(seven, three).AsDouble());
            Assert.Equal(21.0, DoubleValue.Multiply(seven, three).AsDouble());
            Assert.Equal(double.PositiveInfinity, DoubleValue.Divide(seven, zero).AsDouble());
            Assert.True(double.IsNaN(DoubleValue.Remainder(seven, zero).AsDouble()));
            // The remainder takes the dividend's sign, −7 rem 3 = −1; a zero divisor gives
            // +infinity for division and NaN for remainder.
            Assert.Equal(-1.0, DoubleValue.Remainder(DoubleValue.Negate(seven), three).AsDouble());
            Assert.True(new DoubleValue(double.NaN).AsBoolean());

            Int64Value allBits = new Int64Value(-1);
            // Unflagged, all-ones Int64 reads as −1; after WriteFlags(4) the same bits read as
            // 2^64 − 1.
            Assert.Equal(-1.0, DoubleValue.FromUInt64(allBits).AsDouble());
            allBits.WriteFlags(4);
            Assert.Equal(1.8446744073709552E+19, DoubleValue.FromUInt64(allBits).AsDouble());
        }

        [Fact]
        public void EnumsConvertThroughTheirNumberAndMethodsGiveTheirEntryPoint()
        {
            EnumValue value = new EnumValue(Color.Green);
            Assert.Equal(2.0, value.AsDouble());
            value.SetFromObject(Color.Red);
            Assert.Equal(1u, value.AsUInt32());
            // All-ones uint and ulong enums both read back as −1.0, so their bits are taken as
            // signed.
            Assert.Equal(-1.0, new EnumValue(Mask.All).AsDouble());
            Assert.Equal(-1.0, new EnumValue(Wide.All).AsDouble());
            // Null fails with ArgumentException and a plain Int32 with InvalidCastException.
            Assert.Throws<ArgumentException>(() => value.SetFromObject(null));
            Assert.Throws<InvalidCastException>(() => value.SetFromObject(3));

            MethodInfo method = typeof(ValueTests).GetMethod(nameof(this.IntegersKeepBitsAndConvertWhenSet));
            MethodBaseValue methodValue = new MethodBaseValue(method);
            Assert.Same(method, methodValue.GetBoxed());
            // GetBoxed returns the same MethodInfo, and the pointer form is the function pointer
            // of its handle.
            Assert.Equal(method.MethodHandle.GetFunctionPointer(), methodValue.AsIntPtr());
        }
    }

    public class FlagTests
    {
        private static StackValue Flagged(StackValue value, int flags)
        {
            value.WriteFlags(flags);
            return value;
        }

        [Fact]
        public void ComparisonsSetEqualAndLessFlags()
        {
            // CompareDoubles yields 8 when equal, 64 when left is less, and 0 when greater or when
            // left is NaN.
            Assert.Equal(8, DoubleValue.CompareDoubles(new Int32Value(2), new DoubleValue(2)).AsInt32());
            Assert.Equal(64, DoubleValue.CompareDoubles(new Int32Value(1), new DoubleValue(2)).AsInt32());
            Assert.Equal(0, DoubleValue.CompareDoubles(new Int32Value(3), new DoubleValue(2)).AsInt32());
            Assert.Equal(0, DoubleValue.CompareDoubles(new DoubleValue(double.NaN), new Int32Value(2)).AsInt32());

            Assert.Equal(64, Int32Value.CompareInt32(new Int32Value(-1), new Int32Value(1)).AsInt32());
            // With flag 4 on the right, −1 vs 1 yields 0 as if −1 were larger, while equal bits
            // still yield 8.
            Assert.Equal(0, Int32Value.CompareInt32(new Int32Value(-1), Flagged(new Int32Value(1), 4)).AsInt32());
            Assert.Equal(8, Int32Value.CompareInt32(new Int32Value(-1), Flagged(new Int32Value(-1), 4)).AsInt32());

            // The result carries its own flags: 0 nor 0 is all ones, flagged 64 like a negative,
            // while −1 nor 5 is zero, flagged 8.
            StackValue nor = Int32Value.CombineNor(new Int32Value(0), new Int32Value(0));
            Assert.Equal(0xFFFFFFFFu, nor.AsUInt32());
            Assert.Equal(64, nor.ReadFlags());
            Assert.Equal(8, Int32Value.CombineNor(new Int32Value(-1), new Int32Value(5)).ReadFlags());
        }

        [Fact]
        public void CastAndFiniteChecksReportFlags()
        {
            // CheckCast yields 8 on a match and 0 otherwise; a null object typed string still
            // matches string.
            Assert.Equal(8, StackValue.CheckCast(new TypedObjectValue(null, typeof(string)), typeof(string)).AsInt32());
            Assert.Equal(8, StackValue.CheckCast(new Int32Value(1), typeof(ValueType)).AsInt32());
            Assert.Equal(0, StackValue.CheckCast(new Int32Value(1), typeof(string)).AsInt32());

            // NaN and infinities yield 16; 1e300 passes unflagged, yet the same value flagged 4
            // yields 16.
            Assert.Equal(16, StackValue.CheckFinite(new DoubleValue(double.NaN)).AsInt32());
            Assert.Equal(16, StackValue.CheckFinite(new DoubleValue(double.NegativeInfinity)).AsInt32());
            Assert.Equal(0, StackValue.CheckFinite(new DoubleValue(1e300)).AsInt32());
            Assert.Equal(16, StackValue.CheckFinite(Flagged(new DoubleValue(1e300), 4)).AsInt32());
        }

        [Fact]
        public void NarrowingReportsOverflowInFlag16()
        {
            // 70000 keeps its low 16 bits, 70000 − 65536 = 4464, and sets 16; −1 also sets 16
            // while 5 sets none.
            StackValue reduced = Int16Value.ReduceToShort(new Int32Value(70000));
            Assert.Equal(4464, reduced.AsInt32());
            Assert.Equal(16, reduced.ReadFlags());
            Assert.Equal(16, Int16Value.ReduceToShort(new Int32Value(-1)).ReadFlags());
            Assert.Equal(0, Int16Value.ReduceToShort(new Int32Value(5)).ReadFlags());

            // 1e19 lies outside Int64 and sets 16; with flag 4 the UInt64 range applies, so 1e19
            // and 1.5e19 fit while −1 sets 16.
            StackValue signed = DoubleValue.ToLongValue(new DoubleValue(-5));
            Assert.Equal(-5L, signed.AsInt64());
            Assert.Equal(0, signed.ReadFlags());
            Assert.Equal(16, DoubleValue.ToLongValue(new DoubleValue(1e19)).ReadFlags());

            StackValue unsigned = DoubleValue.ToLongValue(Flagged(new DoubleValue(1e19), 4));
            Assert.Equal(10000000000000000000UL, unsigned.AsUInt64());
            Assert.Equal(0, unsigned.ReadFlags());
            Assert.Equal(15000000000000000000UL, DoubleValue.ToLongValue(Flagged(new DoubleValue(1.5e19), 4)).AsUInt64());
            Assert.Equal(16, DoubleValue.ToLongValue(Flagged(new DoubleValue(-1), 4)).ReadFlags());
        }
    }

    public class ReferenceTests
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct Pair
        {
            public int First;
            public int Second;
        }

        public class Holder
        {
            public int Count;
        }

        [Fact]
        public void UIntPtrValueReadsItsAddress()
        {
            // Reads go through the stored address: its low byte 0x34 as a byte, true when
            // non-zero; a long is refused with InvalidCastException.
            UIntPtrValue pointer = new UIntPtrValue(0x1234);
            Assert.Equal(0x1234L, pointer.AsInt64());
            Assert.Equal(0x34, pointer.AsByte());
            Assert.True(pointer.AsBoolean());
            Assert.False(new UIntPtrValue(0).AsBoolean());
            Assert.Throws<InvalidCastException>(() => pointer.SetFromObject(0x1234L));
        }

        [Fact]
        public unsafe void StructFieldsAreReadThroughUnmanagedAddresses()
        {
            // FieldAccessor reads Second at its offset from either a raw address or a boxed Pair*
            // taken off the stack; finally frees the memory even when an assert fails.
            IntPtr memory = Marshal.AllocHGlobal(Marshal.SizeOf<Pair>());
            try
            {
                Marshal.StructureToPtr(new Pair { First = 3, Second = 9 }, memory, false);
                FieldInfo second = typeof(Pair).GetField("Second");
                Assert.Equal(9, new FieldAccessor(second, new UIntPtrValue((nuint)(nint)memory)).GetBoxed());

                EvalStack stack = new EvalStack();
                stack.Add(new TypedObjectValue(Pointer.Box((void*)memory, typeof(Pair*)), typeof(Pair*)));
                Assert.Equal(9, new FieldAccessor(second, stack.GetLast()).GetBoxed());
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        [Fact]
        public void ArrayAccessorNarrowsToTheElementType()
        {
            short[] shorts = new short[1];
            // Values convert to the element type, 300 fits a short but overflows a byte, and
            // GetValueType reports string, the actual element type.
            new ArrayAccessor(shorts, 0).SetFromObject(300);
            Assert.Equal((short)300, shorts[0]);
            Assert.Throws<OverflowException>(() => new ArrayAccessor(new byte[1], 0).SetFromObject(300));
            object[] strings = new string[1];
            Assert.Equal(typeof(string), new ArrayAccessor(strings, 0).GetValueType());
        }

        [Fact]
        public void FieldAccessorWritesClassFieldsAndStructsInArrays()
        {
            Holder holder = new Holder();
            FieldAccessor count = new FieldAccessor(typeof(Holder).GetField("Count"), new TypedObjectValue(holder, typeof(Holder)));
            count.SetFromObject(5);
            Assert.Equal(5, holder.Count);
            Assert.Equal(5, count.GetBoxed());

            Pair[] pairs = new Pair[2];
            // Through an ArrayAccessor target the write lands in pairs[1] itself, not in a copy.
            new FieldAccessor(typeof(Pair).GetField("First"), new ArrayAccessor(pairs, 1)).SetFromObject(7);
            Assert.Equal(7, pairs[1].First);
        }

        [Fact]
        public void CopyAccessorHandsOnTheSourcesConvertedValue()
        {
            short[] source = new short[1];
            double[] destination = new double[1];
            // The source converts 2.7 to short 3, and the destination receives that 3.
            new CopyAccessor(new ArrayAccessor(source, 0), new ArrayAccessor(destination, 0)).SetFromObject(2.7);
            Assert.Equal((short)3, source[0]);
            Assert.Equal(3.0, destination[0]);
        }

        [Fact]
        public void VolatileWrapperGoesThroughWhatItWrapsAndIsNeverCloned()
        {
            int[] cells = new int[1];
            // Reads and writes pass through to the cell, so the later change is seen.
            VolatileWrapper wrapper = new VolatileWrapper(new ArrayAccessor(cells, 0));
            wrapper.SetFromObject(4);
            Assert.Equal(4, cells[0]);
            cells[0] = 6;
            Assert.Equal(6, wrapper.AsInt32());
            Assert.Throws<InvalidOperationException>(() => wrapper.Clone());
        }
    }
}
