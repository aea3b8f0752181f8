/*
 * Checks the evaluator's value types through their static operations and reads: arithmetic,
 * bitwise, shift and comparison results, the flag word a result carries, and how reads truncate,
 * sign-extend or zero-extend. Operands come straight from constructors, and the Unsigned helper
 * marks one operand; the assertions show that mark changing comparisons, flags, division,
 * remainder, right shifts and number conversions. Each nested class covers one family of types,
 * and the reference types are checked by writing through them into arrays.
 */
using System;
using System.Linq;
using System.Reflection;
using Xunit;

// Nested in the evaluator, so the tests reach its private value types directly.
public partial class ExpressionEvaluator
{
    /// <summary>Sets bit 2, which asks an operation for unsigned handling.</summary>
    private static Operand Unsigned(Operand operand)
    {
        operand.SetFlags(2);
        // Returning the same operand lets the mark wrap a constructor inside a call.
        return operand;
    }

    /// <summary>
    /// Per these assertions, flag 8 follows a signed overflow and flag 4 an unsigned carry or
    /// overflow.
    /// </summary>
    public class Int64ValueTests
    {
        [Fact]
        public void CompareMultiplyAndRemainderFollowTheUnsignedBit()
        {
            // Signed, -1 is below 1, and the test expects 32 for that ordering.
            Assert.Equal(32, Int64Value.CompareValues(new Int64Value(-1), new Int64Value(1)).ReadInt32());
            // With the unsigned mark, -1 reads as 2^64 - 1, above 1, and the result is 0; equal
            // operands give 1.
            Assert.Equal(0, Int64Value.CompareValues(new Int64Value(-1), Unsigned(new Int64Value(1))).ReadInt32());
            Assert.Equal(1, Int64Value.CompareValues(new Int64Value(5), new Int64Value(5)).ReadInt32());

            // long.MaxValue * 2 does not fit in 64 signed bits, so flag 8 is set.
            Assert.Equal(8, Int64Value.MultiplyValues(new Int64Value(long.MaxValue), new Int64Value(2)).GetFlags());
            // -1 * 1 fits, so the product is exact and carries no flag.
            var minusOne = Int64Value.MultiplyValues(new Int64Value(-1), new Int64Value(1));
            Assert.Equal((-1L, 0), (minusOne.ReadInt64(), minusOne.GetFlags()));
            // Unsigned, -1 is 2^64 - 1; doubling it passes 2^64, which sets flag 4 rather than 8.
            Assert.Equal(4, Int64Value.MultiplyValues(new Int64Value(-1), Unsigned(new Int64Value(2))).GetFlags());

            // The remainder keeps the dividend's sign: -7 = 2 * -3 - 1.
            Assert.Equal(-1L, Int64Value.RemainderValues(new Int64Value(-7), new Int64Value(2)).ReadInt64());
        }

        [Fact]
        public void BitwiseAddDivideAndShifts()
        {
            // 0xF0 & 0x3C is 0x30, and NAND inverts all 64 bits of that, giving
            // 0xFFFFFFFFFFFFFFCF.
            Assert.Equal(unchecked((long)0xFFFFFFFFFFFFFFCF), Int64Value.NandValues(new Int64Value(0xF0), new Int64Value(0x3C)).ReadInt64());
            Assert.Equal(0x30L, Int64Value.And(new Int64Value(0xF0), new Int64Value(0x3C)).ReadInt64());

            // Signed addition wraps long.MaxValue + 1 to long.MinValue and sets flag 8.
            var signed = Int64Value.Add(new Int64Value(long.MaxValue), new Int64Value(1));
            Assert.Equal((long.MinValue, 8), (signed.ReadInt64(), signed.GetFlags()));
            // Unsigned, 0xFFFFFFFFFFFFFFFF + 1 wraps to 0 and sets flag 4.
            var carry = Int64Value.Add(new Int64Value(-1), Unsigned(new Int64Value(1)));
            Assert.Equal((0L, 4), (carry.ReadInt64(), carry.GetFlags()));
            // Signed -1 + 1 is 0 with no overflow, so no flag is set although the bits wrap.
            Assert.Equal(0, Int64Value.Add(new Int64Value(-1), new Int64Value(1)).GetFlags());

            // Division truncates toward zero: -7 / 2 is -3, not -4.
            Assert.Equal(-3L, Int64Value.Divide(new Int64Value(-7), new Int64Value(2)).ReadInt64());
            // Unsigned, -2 is 0xFFFFFFFFFFFFFFFE; halved it is 0x7FFFFFFFFFFFFFFF, which is
            // long.MaxValue.
            Assert.Equal(long.MaxValue, Int64Value.Divide(new Int64Value(-2), Unsigned(new Int64Value(2))).ReadInt64());

            // A count of 40 shows shifts past 31 work at 64-bit width.
            Assert.Equal(1L << 40, Int64Value.ShiftLeft(new Int64Value(1), new Int64Value(40)).ReadInt64());
            // A signed right shift copies the sign bit: -8 >> 1 is -4.
            Assert.Equal(-4L, Int64Value.ShiftRight(new Int64Value(-8), new Int64Value(1)).ReadInt64());
            // An unsigned right shift fills with zero: 0xFFFFFFFFFFFFFFF8 >> 1 is
            // 0x7FFFFFFFFFFFFFFC, long.MaxValue - 3.
            Assert.Equal(long.MaxValue - 3, Int64Value.ShiftRight(new Int64Value(-8), Unsigned(new Int64Value(1))).ReadInt64());
        }
    }

    /// <summary>
    /// The 32-bit type is held to the same rules and flag values as the 64-bit one, at 32-bit
    /// width.
    /// </summary>
    public class IntValueTests
    {
        [Fact]
        public void StaticsFollowTheUnsignedBit()
        {
            Assert.Equal(32, IntValue.CompareValues(new IntValue(-1), new IntValue(1)).ReadInt32());
            Assert.Equal(0, IntValue.CompareValues(new IntValue(-1), Unsigned(new IntValue(1))).ReadInt32());
            Assert.Equal(1, IntValue.CompareValues(new IntValue(5), new IntValue(5)).ReadInt32());

            // int.MaxValue * 2 overflows 32 signed bits, so flag 8 is set.
            Assert.Equal(8, IntValue.Multiply(new IntValue(int.MaxValue), new IntValue(2)).GetFlags());
            var minusOne = IntValue.Multiply(new IntValue(-1), new IntValue(1));
            Assert.Equal((-1, 0), (minusOne.ReadInt32(), minusOne.GetFlags()));
            // Unsigned, -1 is 0xFFFFFFFF; doubling it passes 2^32 and sets flag 4.
            Assert.Equal(4, IntValue.Multiply(new IntValue(-1), Unsigned(new IntValue(2))).GetFlags());
            var signed = IntValue.Add(new IntValue(int.MaxValue), new IntValue(1));
            Assert.Equal((int.MinValue, 8), (signed.ReadInt32(), signed.GetFlags()));
            var carry = IntValue.Add(new IntValue(-1), Unsigned(new IntValue(1)));
            Assert.Equal((0, 4), (carry.ReadInt32(), carry.GetFlags()));

            Assert.Equal(-3, IntValue.Divide(new IntValue(-7), new IntValue(2)).ReadInt32());
            // Unsigned, -2 is 0xFFFFFFFE; halved it is 0x7FFFFFFF, int.MaxValue.
            Assert.Equal(int.MaxValue, IntValue.Divide(new IntValue(-2), Unsigned(new IntValue(2))).ReadInt32());
            // Signed, -7 % 2 keeps the dividend's sign and gives -1.
            Assert.Equal(-1, IntValue.Modulo(new IntValue(-7), new IntValue(2)).ReadInt32());
            // Unsigned, -7 is 0xFFFFFFF9 (4294967289), an odd number, so the remainder is 1.
            Assert.Equal(1, IntValue.Modulo(new IntValue(-7), Unsigned(new IntValue(2))).ReadInt32());

            Assert.Equal(16, IntValue.ShiftLeft(new IntValue(1), new IntValue(4)).ReadInt32());
            Assert.Equal(-4, IntValue.ShiftRight(new IntValue(-8), new IntValue(1)).ReadInt32());
            // Zero fill at 32 bits: 0xFFFFFFF8 >> 1 is 0x7FFFFFFC, int.MaxValue - 3.
            Assert.Equal(int.MaxValue - 3, IntValue.ShiftRight(new IntValue(-8), Unsigned(new IntValue(1))).ReadInt32());
            // NAND at 32 bits: ~(0xF0 & 0x3C) is ~0x30.
            Assert.Equal(~0x30, IntValue.BitwiseNand(new IntValue(0xF0), new IntValue(0x3C)).ReadInt32());
            // Wrapping a 64-bit value keeps its low 32 bits: 0x100000005 becomes 5.
            Assert.Equal(5, IntValue.Wrap(new Int64Value(0x100000005)).ReadInt32());
        }

        [Fact]
        public void ReadsTruncateExtendOrTakeTheBitsAsUnsigned()
        {
            var minusOne = new IntValue(-1);
            // The byte read keeps the low 8 bits of 0xFFFFFFFF, 255; the Int64 and IntPtr reads
            // sign-extend and keep -1.
            Assert.Equal(255, minusOne.ReadByte());
            Assert.Equal(-1L, minusOne.ReadInt64());
            Assert.Equal(new IntPtr(-1), minusOne.ToIntPtr());
            // The unsigned 64-bit and native reads zero-extend the 32 bits, giving 0xFFFFFFFF
            // rather than all ones.
            Assert.Equal(0xFFFFFFFFUL, minusOne.ReadUInt64());
            Assert.Equal(new UIntPtr(0xFFFFFFFFU), minusOne.ReadUIntPtr());
            // A read that a type does not override is refused by the base.
            Assert.Throws<InvalidCastException>(() => new BoolValue(true).ReadInt64());
        }
    }

    public class NativeIntTests
    {
        [Fact]
        public void DispatchTakesTheInt64PathAndReadsTheHandle()
        {
            // Traced with -8 and 3: -8 & 3 = 0, -8 << 3 = -64, ~0 = -1, compare 32 for less, -8 >>
            // 3 = -1, -8 % 3 = -2, -8 * 3 = -24, -8 + 3 = -5, -8 / 3 = -2.
            var left = new Int64Value(-8);
            var right = new Int64Value(3);
            // Each result is read as Int64; the wrap keeps 0x100000005 whole, as the 64-bit path
            // does.
            Assert.Equal(new[] { 0L, -64, -1, 32, -1, -2, -24, -5, -2, 0x100000005 }, new[]
            {
                NativeIntValue.DispatchAnd(left, right),
                NativeIntValue.DispatchShiftLeft(left, right),
                NativeIntValue.DispatchNand(left, right),
                NativeIntValue.DispatchCompare(left, right),
                NativeIntValue.DispatchShiftRight(left, right),
                NativeIntValue.DispatchRemainder(left, right),
                NativeIntValue.DispatchMultiply(left, right),
                NativeIntValue.DispatchAdd(left, right),
                NativeIntValue.DispatchDivide(left, right),
                NativeIntValue.DispatchWrap(new Int64Value(0x100000005)),
            }.Select(result => result.ReadInt64()));

            var native = new NativeIntValue(new IntPtr(-2));
            // Narrow reads keep low bits: 0xFE is 254 unsigned and -2 signed, and 0xFFFE as
            // UInt16.
            Assert.Equal((254, (sbyte)-2, (short)-2, (ushort)0xFFFE), (native.ReadByte(), native.ReadSByte(), native.ReadInt16(), native.ReadUInt16()));
            // Unlike IntValue, the unsigned reads here sign-extend -2 first, so 64 bits give 2^64
            // - 2.
            Assert.Equal((-2, 0xFFFFFFFEU, -2L, ulong.MaxValue - 1), (native.ReadInt32(), native.ReadUInt32(), native.ReadInt64(), native.ReadUInt64()));
            Assert.Equal((-2f, -2d, new IntPtr(-2)), (native.ReadSingle(), native.ToDouble(), native.ToIntPtr()));
            Assert.Equal(new UIntPtr(ulong.MaxValue - 1), native.ReadUIntPtr());
            Assert.True(native.ReadBoolean());
            // The nonzero handle -2 reads true and a zero handle reads false.
            Assert.False(new NativeIntValue(IntPtr.Zero).ReadBoolean());
        }
    }

    public class WideProductTests
    {
        [Fact]
        public void MultipliesAndNegatesAcrossBothWords()
        {
            var product = new WideProduct();
            // 2^32 * 2^32 is 2^64, which leaves the low word 0 and carries 1 into the high word.
            product.MultiplyWide(1UL << 32, 1UL << 32);
            Assert.Equal((0UL, 1UL), (product.Value, product.HighValue));
            // The same product object is overwritten: -1 * 1 is -1, which in two words of two's
            // complement is all ones in both.
            product.MultiplyWideSigned(-1, 1);
            Assert.Equal((ulong.MaxValue, ulong.MaxValue), (product.Value, product.HighValue));
        }
    }

    public class StorageValueTests
    {
        [Fact]
        public void NarrowValuesReadAndWiden()
        {
            var shortValue = new ShortValue(-1);
            // Short -1 (0xFFFF) reads as byte 255, and sign-extended as UInt32 0xFFFFFFFF.
            Assert.Equal(255, shortValue.ReadByte());
            Assert.Equal(0xFFFFFFFFU, shortValue.ReadUInt32());
            // AsPrimitive widens to a value read as Int32: short -1 stays -1 and true becomes 1.
            Assert.Equal(-1, shortValue.AsPrimitive().ReadInt32());
            Assert.Equal(1, new BoolValue(true).AsPrimitive().ReadInt32());
            // A uint keeps its bits, so 0xFFFFFFFF reads as -1 through AsPrimitive and through
            // NarrowToInt32.
            Assert.Equal(-1, new UIntValue(0xFFFFFFFF).AsPrimitive().ReadInt32());
            Assert.Equal(-1, UIntValue.NarrowToInt32(new UIntValue(0xFFFFFFFF)).ReadInt32());
        }
    }

    public class FloatTests
    {
        [Fact]
        public void ArithmeticCompareAndConversion()
        {
            var one = new FloatValue(1f);
            var four = new FloatValue(4f);
            Assert.Equal(5f, FloatValue.Add(one, four).ReadSingle());
            Assert.Equal(0.25f, FloatValue.Divide(one, four).ReadSingle());
            // Quotient of 4 by 1 is 4, and Remainder of 9 by 4 is 1.
            Assert.Equal(4f, FloatValue.Quotient(four, one).ReadSingle());
            Assert.Equal(1f, FloatValue.Remainder(new FloatValue(9f), four).ReadSingle());
            Assert.Equal(-4f, FloatValue.Negate(four).ReadSingle());
            Assert.Equal(4f, FloatValue.CopyFrom(four).ReadSingle());

            // Compare uses the integer types' codes: 32 for less and 1 for equal.
            Assert.Equal(32, FloatValue.CompareTo(one, four).ReadInt32());
            Assert.Equal(1, FloatValue.CompareTo(four, four).ReadInt32());
            // NaN is ordered against nothing, so the result is 0.
            Assert.Equal(0, FloatValue.CompareTo(new FloatValue(float.NaN), one).ReadInt32());

            // Without the unsigned mark the 64-bit -1 converts as signed, to -1f.
            Assert.Equal(-1f, FloatValue.FromUInt64(new Int64Value(-1)).ReadSingle());
            // With the mark its bits read as 2^64 - 1, which rounds to the nearest float, 2^64,
            // about 1.8446744e19.
            Assert.Equal(1.8446744e19f, FloatValue.FromUInt64(Unsigned(new Int64Value(-1))).ReadSingle());
        }
    }

    public class DoubleTests
    {
        [Fact]
        public void ArithmeticAndAssign()
        {
            var three = new DoubleValue(3d);
            var two = new DoubleValue(2d);
            Assert.Equal(6d, DoubleValue.Multiply(three, two).ToDouble());
            Assert.Equal(1.5d, DoubleValue.Divide(three, two).ToDouble());
            // Remainder 3 % 2 is 1, and Negate flips the sign.
            Assert.Equal(1d, DoubleValue.Remainder(three, two).ToDouble());
            Assert.Equal(-3d, DoubleValue.Negate(three).ToDouble());
            Assert.Equal(3d, DoubleValue.FromDouble(three).GetValue());
            // Unlike the array element below, a DoubleValue refuses assignment with
            // InvalidCastException.
            Assert.Throws<InvalidCastException>(() => three.AssignValue(1));
        }

        [Fact]
        public void ToNumericValueFlagsOutOfRange()
        {
            // Conversion truncates toward zero: -1.5 becomes -1 with no flag.
            var minus = DoubleValue.ToNumericValue(new DoubleValue(-1.5));
            Assert.Equal((-1L, 0), (minus.ReadInt64(), minus.GetFlags()));
            // 1e19 exceeds long.MaxValue, about 9.22e18, so the signed conversion sets flag 8.
            Assert.Equal(8, DoubleValue.ToNumericValue(new DoubleValue(1e19)).GetFlags());
            // Unsigned, 1e19 fits below 2^64 (about 1.84e19), so it converts exactly with no flag.
            var large = DoubleValue.ToNumericValue(Unsigned(new DoubleValue(1e19)));
            Assert.Equal((10000000000000000000UL, 0), (large.ReadUInt64(), large.GetFlags()));
            // NaN has no integer value and sets flag 8 too.
            Assert.Equal(8, DoubleValue.ToNumericValue(new DoubleValue(double.NaN)).GetFlags());
        }
    }

    public class ReferenceTests
    {
        [Fact]
        public void ElementsAndDeferredValuesWriteThrough()
        {
            var shorts = new short[2];
            var element = new ArrayElement(shorts, 1);
            // The element writes through to the array slot, converting the int to short.
            element.AssignValue(5);
            Assert.Equal((short)5, shorts[1]);
            // 70000 exceeds short.MaxValue, 32767, so the write throws OverflowException.
            Assert.Throws<OverflowException>(() => element.AssignValue(70000));
            // A DeferredValue forwards its writes to the element it wraps.
            new DeferredValue(element).AssignValue(7);
            Assert.Equal((short)7, shorts[1]);

            var pairs = new (int, int)[2];
            var item1 = typeof((int, int)).GetField("Item1");
            var deferred = new DeferredValue(new ArrayElement(pairs, 1));
            // The field write lands in the tuple inside the array slot, so pairs[1].Item1 reads 9
            // and the deferred read agrees.
            deferred.SetFieldValue(item1, 9);
            Assert.Equal(9, pairs[1].Item1);
            Assert.Equal(9, deferred.GetFieldValue(item1));

            var method = new MethodBaseValue(MethodBase.GetCurrentMethod());
            // A wrapped method gives a nonzero handle, and its value type is exactly MethodBase
            // rather than the runtime subclass.
            Assert.NotEqual(IntPtr.Zero, method.ToIntPtr());
            Assert.Equal(typeof(MethodBase), method.GetValueType());
        }
    }
}
