/*
 * Integer operands for an expression evaluator: each typed value wraps one primitive, answers
 * reads at any other width through C# casts, and offers static binary operators that return new
 * operands. The right operand's flags choose signed or unsigned handling. Results of add and
 * multiply come back flagged when they overflow, and 64-bit multiply checks its overflow against a
 * 128-bit WideProduct. NativeIntValue stores a pointer-sized integer as a 32- or 64-bit inner
 * operand and sends each operator to the IntValue or Int64Value version according to IntPtr.Size.
 * PrimitiveValue hands back itself as its primitive form, while UIntValue builds a new IntValue
 * for it.
 */
using System;
using System.Reflection;
public partial class ExpressionEvaluator
{
    private sealed partial class Int64Value : PrimitiveValue
    {
        /// <summary>
        /// The single stored value; every read below casts it, so narrower reads keep only its low
        /// bits.
        /// </summary>
        private long longValue;

        public Int64Value(long value)
        {
            this.longValue = value;
        }

        public static Operand CompareValues(Operand left, Operand right)
        {
            int flags = 0;
            // The result holds 1 for equal and 32 for less. Greater leaves it 0. Bit 2 of the
            // right operand's flags picks an unsigned rather than a signed comparison.
            if ((right.GetFlags() & 2) != 0)
            {
                // In the unsigned view -1 reads as ulong.MaxValue, so comparing -1 with 1 gives
                // greater (0) here but less (32) on the signed path. The left operand's own flags
                // are never consulted.
                ulong leftValue = left.ReadUInt64();
                ulong rightValue = right.ReadUInt64();
                if (leftValue == rightValue)
                {
                    flags |= 1;
                }
                else if (leftValue < rightValue)
                {
                    flags |= 32;
                }
            }
            else
            {
                long leftValue = left.ReadInt64();
                long rightValue = right.ReadInt64();
                if (leftValue == rightValue)
                {
                    flags |= 1;
                }
                else if (leftValue < rightValue)
                {
                    flags |= 32;
                }
            }
            // The outcome is the numeric value of the returned IntValue, not its flags field,
            // which stays 0.
            return new IntValue(flags);
        }

        public override IntPtr ToIntPtr()
        {
            long value;
            if (IntPtr.Size != 4)
            {
                value = this.longValue;
            }
            else
            {
                // On a 32-bit process new IntPtr(long) throws OverflowException for values outside
                // int range, so the value is first cut to its low 32 bits: 0x1_0000_0005 becomes
                // 5.
                value = (int)this.longValue;
            }
            return new IntPtr(value);
        }

        public override Type GetValueType()
        {
            return typeof(long);
        }

        public override bool ReadBoolean()
        {
            return this.longValue != 0L;
        }

        public override char ToChar()
        {
            // Keeps the low 16 bits, so 0x10041 gives 'A' (0x41).
            return (char)this.longValue;
        }

        public static Operand NandValues(Operand left, Operand right)
        {
            // By De Morgan ~a | ~b equals ~(a & b), as in IntValue.BitwiseNand; for 0b1100 and
            // 0b1010 the low bits come out 0b0111 with all higher bits set.
            ulong result = ~left.ReadUInt64() | ~right.ReadUInt64();
            return new Int64Value((long)result);
        }

        public override sbyte ReadSByte()
        {
            return (sbyte)this.longValue;
        }

        public static Operand MultiplyValues(Operand left, Operand right)
        {
            Int64Value result;
            // Only bit 2 of the right operand's flags chooses unsigned handling, and the left operand
            // is read the same way.
            if ((right.GetFlags() & 2) != 0)
            {
                // The 128-bit unsigned product lands in Value (low half) and HighValue (high
                // half); a nonzero high half means it did not fit, e.g. 2^32 * 2^32 gives Value 0
                // and HighValue 1, flagged 4.
                WideProduct unsignedProduct = new WideProduct();
                unsignedProduct.MultiplyWide(left.ReadUInt64(), right.ReadUInt64());
                result = new Int64Value((long)unsignedProduct.Value);
                if (unsignedProduct.HighValue != 0UL)
                {
                    // SetFlags replaces the whole flags value, so the result carries only this bit
                    // and never the caller's bit 2.
                    result.SetFlags(4);
                }
                return result;
            }

            long leftValue = left.ReadInt64();
            long rightValue = right.ReadInt64();
            WideProduct signedProduct = new WideProduct();
            signedProduct.MultiplyWideSigned(leftValue, rightValue);
            result = new Int64Value((long)signedProduct.Value);
            // A signed product fits in 64 bits only when the high half is all copies of the low
            // half's sign bit. long.MaxValue * 2 leaves a low half of -2 but a high half of 0, so
            // flag 8 is set.
            long expectedHigh = (long)signedProduct.Value >= 0L ? 0L : -1L;
            if ((long)signedProduct.HighValue != expectedHigh)
            {
                result.SetFlags(8);
            }
            return result;
        }

        public override object GetValue()
        {
            return this.longValue;
        }

        public static Operand RemainderValues(Operand left, Operand right)
        {
            // A zero divisor throws DivideByZeroException on either path. Signed remainder takes
            // the dividend's sign, so -7 % 2 is -1, while the unsigned path reads -7 as 2^64 - 7
            // and gives 1.
            if ((right.GetFlags() & 2) != 0)
            {
                ulong leftValue = left.ReadUInt64();
                ulong rightValue = right.ReadUInt64();
                return new Int64Value((long)(leftValue % rightValue));
            }
            long dividend = left.ReadInt64();
            long divisor = right.ReadInt64();
            return new Int64Value(dividend % divisor);
        }

        public override UIntPtr ReadUIntPtr()
        {
            long value;
            if (UIntPtr.Size == 4)
            {
                // On a 32-bit process new UIntPtr(ulong) throws OverflowException above
                // uint.MaxValue, so only the low 32 bits are kept, zero-extended: -1 becomes
                // 0xFFFFFFFF.
                value = (uint)this.longValue;
            }
            else
            {
                value = this.longValue;
            }
            return new UIntPtr((ulong)value);
        }

        public override void AssignValue(object value)
        {
            // Convert.ToInt64 takes any convertible value: null gives 0, a string is parsed, a
            // double is rounded to the nearest even integer (2.5 gives 2), and anything outside
            // long range throws OverflowException.
            this.longValue = Convert.ToInt64(value);
        }

        public override Operand Clone()
        {
            // Only the value is copied; the copy's flags start at 0.
            return new Int64Value(this.longValue);
        }

        public override byte ReadByte()
        {
            return (byte)this.longValue;
        }

        public override short ReadInt16()
        {
            return (short)this.longValue;
        }

        public override ushort ReadUInt16()
        {
            return (ushort)this.longValue;
        }

        public override int ReadInt32()
        {
            return (int)this.longValue;
        }

        public override uint ReadUInt32()
        {
            return (uint)this.longValue;
        }

        public override long ReadInt64()
        {
            return this.longValue;
        }

        public override ulong ReadUInt64()
        {
            // Reinterprets the bits, so -1 reads as ulong.MaxValue; the unsigned operator paths
            // rely on this.
            return (ulong)this.longValue;
        }

        public override float ReadSingle()
        {
            // Implicit conversion to float rounds to 24 significant bits, so 16777217 reads back
            // as 16777216.
            return this.longValue;
        }

        public override double ToDouble()
        {
            // Values beyond 2^53 may round: 9007199254740993 reads as 9007199254740992.
            return this.longValue;
        }

        public static Operand And(Operand left, Operand right)
        {
            // Bitwise AND gives the same bits whether operands are signed or unsigned, so flags
            // are ignored.
            return new Int64Value(left.ReadInt64() & right.ReadInt64());
        }

        public static Operand Add(Operand left, Operand right)
        {
            Int64Value result;
            // Flags as in MultiplyValues: 4 when the unsigned sum carries out of 64 bits, 8 when
            // the signed sum takes a sign that neither operand has.
            if ((right.GetFlags() & 2) != 0)
            {
                ulong leftValue = left.ReadUInt64();
                ulong sum = leftValue + right.ReadUInt64();
                result = new Int64Value((long)sum);
                // An unsigned sum has wrapped exactly when it is smaller than an addend:
                // ulong.MaxValue + 2 leaves 1, below the left value, so flag 4.
                if (sum < leftValue)
                {
                    result.SetFlags(4);
                }
                return result;
            }
            long leftSigned = left.ReadInt64();
            long rightSigned = right.ReadInt64();
            result = new Int64Value(leftSigned + rightSigned);
            // Each XOR is negative when the result's sign differs from that operand's; both
            // negative means overflow. long.MaxValue + 1 gives long.MinValue, whose sign differs
            // from both operands, so flag 8.
            if (((leftSigned ^ result.longValue) & (rightSigned ^ result.longValue)) < 0L)
            {
                result.SetFlags(8);
            }
            return result;
        }

        public static Operand Divide(Operand left, Operand right)
        {
            // A zero divisor throws DivideByZeroException on either path.
            if ((right.GetFlags() & 2) != 0)
            {
                return new Int64Value((long)(left.ReadUInt64() / right.ReadUInt64()));
            }
            // Both paths truncate toward zero, so -7 / 2 is -3 on the signed path.
            return new Int64Value(left.ReadInt64() / right.ReadInt64());
        }

        public static Operand ShiftLeft(Operand left, Operand right)
        {
            // C# uses only the low six bits of a long shift count, so a count of 65 shifts by 1
            // and 64 leaves the value unchanged; one shift serves both signed and unsigned.
            return new Int64Value(left.ReadInt64() << right.ReadInt32());
        }

        public static Operand ShiftRight(Operand left, Operand right)
        {
            // Unsigned shifts in zeros; signed copies the sign bit.
            if ((right.GetFlags() & 2) != 0)
            {
                // -8 shifted by 1 gives 0x7FFFFFFFFFFFFFFC here but -4 on the signed path; the
                // count is masked to six bits as in ShiftLeft.
                return new Int64Value((long)(left.ReadUInt64() >> right.ReadInt32()));
            }
            return new Int64Value(left.ReadInt64() >> right.ReadInt32());
        }

        public static Operand WrapInt64(Operand operand)
        {
            // Reads the operand as long, so an IntValue is sign-extended (-1 stays -1), and
            // returns a fresh Int64Value with no flags.
            return new Int64Value(operand.ReadInt64());
        }
    }

    /// <summary>
    /// Abstract primitive base whose instances report themselves as empty; AsPrimitive still
    /// returns the instance itself.
    /// </summary>
    private abstract class ValueAccessor : PrimitiveValue
    {
        protected ValueAccessor()
        {
        }

        public override bool IsEmpty()
        {
            return true;
        }
    }

    private sealed partial class UIntValue : Operand
    {
        /// <summary>
        /// Held as uint; the signed reads below reinterpret its bits, so 0xFFFFFFFF reads as -1
        /// from ReadInt32 and ReadInt16.
        /// </summary>
        private uint unsignedValue;

        public UIntValue(uint value)
        {
            this.unsignedValue = value;
        }

        public override Operand Clone()
        {
            return new UIntValue(this.unsignedValue);
        }

        public override sbyte ReadSByte()
        {
            return (sbyte)this.unsignedValue;
        }

        public override short ReadInt16()
        {
            return (short)this.unsignedValue;
        }

        public override int ReadInt32()
        {
            return (int)this.unsignedValue;
        }

        public override ushort ReadUInt16()
        {
            return (ushort)this.unsignedValue;
        }

        public static Operand NarrowToInt32(Operand operand)
        {
            // Reinterprets the operand's 32 unsigned bits as int with no range check, so
            // 3000000000 becomes -1294967296; the result has no flags.
            return new IntValue((int)operand.ReadUInt32());
        }

        public override void AssignValue(object value)
        {
            // Convert.ToUInt32 throws OverflowException for negatives or values above
            // uint.MaxValue, unlike the bit reinterpretation the reads use.
            this.unsignedValue = Convert.ToUInt32(value);
        }

        public override byte ReadByte()
        {
            return (byte)this.unsignedValue;
        }

        public override Type GetValueType()
        {
            return typeof(uint);
        }

        public override PrimitiveValue AsPrimitive()
        {
            // This class derives from Operand directly, so its primitive form is a new IntValue
            // holding the same bits; changing that IntValue leaves this value as it was.
            return new IntValue(this.ReadInt32());
        }

        public override uint ReadUInt32()
        {
            return this.unsignedValue;
        }

        public override object GetValue()
        {
            return this.unsignedValue;
        }
    }

    /// <summary>
    /// Holds two int indices and a byte tag, exposed only through the getters below.
    /// </summary>
    private sealed class ErrorHandler
    {
        private int primaryIndex;

        private int secondaryIndex;

        private byte tag;

        public int GetPrimaryIndex()
        {
            return this.primaryIndex;
        }

        public int GetSecondaryIndex()
        {
            return this.secondaryIndex;
        }

        public byte GetTag()
        {
            return this.tag;
        }
    }

    private sealed partial class NativeIntValue : PrimitiveValue
    {
        /// <summary>
        /// Pointer-sized copy of handle, an IntValue on 32-bit and an Int64Value on 64-bit, to
        /// which the typed reads are delegated; it must be rebuilt whenever handle changes.
        /// </summary>
        private Operand inner;

        private IntPtr handle;

        public NativeIntValue(IntPtr handle)
        {
            this.handle = handle;
            // Built here and again in AssignValue, so the two fields agree.
            this.inner = FromNativeInt(handle);
        }

        public static Operand DispatchAnd(Operand left, Operand right)
        {
            // IntPtr.Size picks the width at run time, 8 bytes to Int64Value and 4 to IntValue, so
            // every Dispatch method wraps and overflows at the native word size.
            if (IntPtr.Size != 4)
            {
                return Int64Value.And(left, right);
            }
            return IntValue.And(left, right);
        }

        public static Operand DispatchShiftLeft(Operand left, Operand right)
        {
            if (IntPtr.Size != 4)
            {
                return Int64Value.ShiftLeft(left, right);
            }
            return IntValue.ShiftLeft(left, right);
        }

        public override ulong ReadUInt64()
        {
            // On 32-bit the inner IntValue zero-extends, so a handle of -1 reads as 0xFFFFFFFF
            // here but as -1 from ReadInt64.
            return this.inner.ReadUInt64();
        }

        public static Operand DispatchNand(Operand left, Operand right)
        {
            if (IntPtr.Size != 4)
            {
                return Int64Value.NandValues(left, right);
            }
            // IntValue.BitwiseNand computes ~(a & b), which matches Int64Value's ~a | ~b.
            return IntValue.BitwiseNand(left, right);
        }

        public override ushort ReadUInt16()
        {
            return this.inner.ReadUInt16();
        }

        public static Operand DispatchCompare(Operand left, Operand right)
        {
            if (IntPtr.Size != 4)
            {
                // Either width returns the same 1/32/0 code, but on 32-bit only the low 32 bits of
                // each operand are compared.
                return Int64Value.CompareValues(left, right);
            }
            return IntValue.CompareValues(left, right);
        }

        public static Operand DispatchShiftRight(Operand left, Operand right)
        {
            if (IntPtr.Size != 4)
            {
                return Int64Value.ShiftRight(left, right);
            }
            return IntValue.ShiftRight(left, right);
        }

        public override float ReadSingle()
        {
            return this.inner.ReadSingle();
        }

        public static Operand DispatchRemainder(Operand left, Operand right)
        {
            if (IntPtr.Size != 4)
            {
                return Int64Value.RemainderValues(left, right);
            }
            // Named Modulo on the 32-bit side, but it is the same C# % as RemainderValues.
            return IntValue.Modulo(left, right);
        }

        public override long ReadInt64()
        {
            return this.inner.ReadInt64();
        }

        public override uint ReadUInt32()
        {
            return this.inner.ReadUInt32();
        }

        public override int ReadInt32()
        {
            return this.inner.ReadInt32();
        }

        private static Operand FromNativeInt(IntPtr pointer)
        {
            // ToInt32 cannot overflow here because the size check matches the pointer width.
            if (IntPtr.Size == 4)
            {
                return new IntValue(pointer.ToInt32());
            }
            return new Int64Value(pointer.ToInt64());
        }

        public override Operand Clone()
        {
            // Rebuilds from the handle, so the copy gets a fresh inner operand and no flags.
            return new NativeIntValue(this.handle);
        }

        public static Operand DispatchMultiply(Operand left, Operand right)
        {
            if (IntPtr.Size != 4)
            {
                return Int64Value.MultiplyValues(left, right);
            }
            return IntValue.Multiply(left, right);
        }

        public static Operand DispatchAdd(Operand left, Operand right)
        {
            if (IntPtr.Size != 4)
            {
                return Int64Value.Add(left, right);
            }
            return IntValue.Add(left, right);
        }

        public static Operand DispatchWrap(Operand operand)
        {
            if (IntPtr.Size != 4)
            {
                return Int64Value.WrapInt64(operand);
            }
            return IntValue.Wrap(operand);
        }

        public override short ReadInt16()
        {
            return this.inner.ReadInt16();
        }

        public override UIntPtr ReadUIntPtr()
        {
            return this.inner.ReadUIntPtr();
        }

        public override bool ReadBoolean()
        {
            // Tests the handle directly, which agrees with a nonzero test on inner.
            return this.handle != IntPtr.Zero;
        }

        public override Type GetValueType()
        {
            return typeof(IntPtr);
        }

        public static Operand DispatchDivide(Operand left, Operand right)
        {
            if (IntPtr.Size != 4)
            {
                return Int64Value.Divide(left, right);
            }
            return IntValue.Divide(left, right);
        }

        public override void AssignValue(object value)
        {
            // Unboxing needs a boxed IntPtr: any other type, even a boxed long, throws
            // InvalidCastException and null throws NullReferenceException, unlike the Convert
            // calls in the other types.
            this.handle = (IntPtr)value;
            this.inner = FromNativeInt(this.handle);
        }

        public override double ToDouble()
        {
            return this.inner.ToDouble();
        }

        public override sbyte ReadSByte()
        {
            return this.inner.ReadSByte();
        }

        public override byte ReadByte()
        {
            return this.inner.ReadByte();
        }

        public override IntPtr ToIntPtr()
        {
            // Returns the stored handle whole, with no truncation, unlike Int64Value's version.
            return this.handle;
        }

        public override object GetValue()
        {
            return this.handle;
        }
    }

    private sealed partial class WideProduct
    {
        /// <summary>
        /// Upper 64 bits of the last 128-bit product, written by MultiplyWide.
        /// </summary>
        public ulong HighValue;

        /// <summary>
        /// Lower 64 bits of that product.
        /// </summary>
        public ulong Value;

        public void MultiplyWide(ulong left, ulong right)
        {
            // Schoolbook multiply on 32-bit limbs, lowest first: each of the four limb products is
            // added into parts at index i + j, low half first, then high half plus carry, then any
            // carry rippled upward.
            uint[] leftParts = new uint[2];
            uint[] rightParts = new uint[2];
            uint[] parts = new uint[4];
            leftParts[0] = (uint)left;
            leftParts[1] = (uint)(left >> 32);
            rightParts[0] = (uint)right;
            rightParts[1] = (uint)(right >> 32);
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    // Each 32 x 32 product fits in a ulong; at most it is (2^32 - 1)^2, whose high
                    // half is 0xFFFFFFFE, so adding a carry of 1 on the next line cannot wrap.
                    ulong product = leftParts[i] * (ulong)rightParts[j];
                    int index = i + j;
                    uint carry = AddWrap(ref parts[index++], (uint)product);
                    carry = AddWrap(ref parts[index++], (uint)(product >> 32) + carry);
                    // The index < 4 bound keeps the ripple inside the 128-bit buffer; a true
                    // product never needs a fifth limb.
                    while (index < 4 && carry != 0u)
                    {
                        carry = AddWrap(ref parts[index++], carry);
                    }
                }
            }
            // For 2^32 * 2^32 only the limb product at i = j = 1 is nonzero, putting 1 in
            // parts[2], so Value is 0 and HighValue is 1.
            this.Value = parts[0] + ((ulong)parts[1] << 32);
            this.HighValue = parts[2] + ((ulong)parts[3] << 32);
        }
    }

    /// <summary>
    /// The base of every typed value. A read that a type does not override throws
    /// InvalidCastException.
    /// </summary>
    private abstract class Operand
    {
        /// <summary>
        /// Per-instance flag bits, 0 when constructed; the operators read bit 2 from their right
        /// operand and set 4 or 8 on a new result.
        /// </summary>
        private int flags;

        /// <summary>
        /// The flags value: bit 2, set by the caller, asks for unsigned handling; a result carries
        /// 4 for unsigned overflow and 8 for signed overflow or out of range.
        /// </summary>
        public int GetFlags()
        {
            return this.flags;
        }

        /// <summary>
        /// Overwrites all bits rather than OR-ing, so setting 4 clears any bit 2 already present.
        /// </summary>
        public void SetFlags(int value)
        {
            this.flags = value;
        }

        public abstract Operand Clone();

        public abstract object GetValue();

        public abstract void AssignValue(object value);

        public abstract PrimitiveValue AsPrimitive();

        public virtual Type GetValueType()
        {
            // Boxes through GetValue and asks for its runtime type; the integer types override
            // this with a fixed type.
            return this.GetValue().GetType();
        }

        public virtual bool IsEmpty()
        {
            // ValueAccessor overrides this to return true.
            return false;
        }

        public virtual object GetFieldValue(FieldInfo field)
        {
            // Reads the field from a boxed copy of the value, so nothing is written back.
            return field.GetValue(this.GetValue());
        }

        /// <summary>
        /// The field is set on the boxed value, which is then written back, so a field set on a
        /// struct held elsewhere, such as an array element, reaches its holder.
        /// </summary>
        public virtual void SetFieldValue(FieldInfo field, object value)
        {
            object target = this.GetValue();
            field.SetValue(target, value);
            this.AssignValue(target);
        }

        public virtual sbyte ReadSByte()
        {
            throw new InvalidCastException();
        }

        public virtual byte ReadByte()
        {
            throw new InvalidCastException();
        }

        public virtual short ReadInt16()
        {
            throw new InvalidCastException();
        }

        public virtual ushort ReadUInt16()
        {
            throw new InvalidCastException();
        }

        public virtual int ReadInt32()
        {
            throw new InvalidCastException();
        }

        public virtual uint ReadUInt32()
        {
            throw new InvalidCastException();
        }

        public virtual long ReadInt64()
        {
            throw new InvalidCastException();
        }

        public virtual ulong ReadUInt64()
        {
            throw new InvalidCastException();
        }

        public virtual float ReadSingle()
        {
            throw new InvalidCastException();
        }

        public virtual double ToDouble()
        {
            throw new InvalidCastException();
        }

        public virtual char ToChar()
        {
            throw new InvalidCastException();
        }

        public virtual bool ReadBoolean()
        {
            throw new InvalidCastException();
        }

        public virtual IntPtr ToIntPtr()
        {
            throw new InvalidCastException();
        }

        public virtual UIntPtr ReadUIntPtr()
        {
            throw new InvalidCastException();
        }
    }

    private abstract class PrimitiveValue : Operand
    {
        public override PrimitiveValue AsPrimitive()
        {
            // Returns the same instance, not a copy, so AssignValue on the result changes this
            // operand.
            return this;
        }
    }

    private sealed class IntValue : PrimitiveValue
    {
        private int intValue;

        public IntValue(int value)
        {
            this.intValue = value;
        }

        public override object GetValue()
        {
            return this.intValue;
        }

        public override Type GetValueType()
        {
            return typeof(int);
        }

        public override void AssignValue(object value)
        {
            this.intValue = Convert.ToInt32(value);
        }

        public override Operand Clone()
        {
            return new IntValue(this.intValue);
        }

        public override sbyte ReadSByte()
        {
            return (sbyte)this.intValue;
        }

        public override byte ReadByte()
        {
            return (byte)this.intValue;
        }

        public override short ReadInt16()
        {
            return (short)this.intValue;
        }

        public override ushort ReadUInt16()
        {
            return (ushort)this.intValue;
        }

        public override int ReadInt32()
        {
            return this.intValue;
        }

        public override uint ReadUInt32()
        {
            return (uint)this.intValue;
        }

        public override long ReadInt64()
        {
            // Sign-extends, so -1 reads as -1 here, unlike ReadUInt64 below.
            return this.intValue;
        }

        public override ulong ReadUInt64()
        {
            // The 32 bits are taken as unsigned, so -1 reads as 0xFFFFFFFF.
            return (uint)this.intValue;
        }

        public override float ReadSingle()
        {
            return this.intValue;
        }

        public override double ToDouble()
        {
            return this.intValue;
        }

        public override char ToChar()
        {
            return (char)this.intValue;
        }

        public override bool ReadBoolean()
        {
            return this.intValue != 0;
        }

        public override IntPtr ToIntPtr()
        {
            // new IntPtr(int) fits at any pointer width, so no truncation is needed, unlike
            // Int64Value.ToIntPtr.
            return new IntPtr(this.intValue);
        }

        public override UIntPtr ReadUIntPtr()
        {
            // Reinterprets as unsigned before widening, so -1 gives 0xFFFFFFFF, not a 64-bit
            // all-ones value.
            return new UIntPtr((uint)this.intValue);
        }

        /// <summary>
        /// The 32-bit twin of Int64Value.CompareValues: 1 for equal, 32 for less, 0 for greater.
        /// </summary>
        public static Operand CompareValues(Operand left, Operand right)
        {
            int flags = 0;
            if ((right.GetFlags() & 2) != 0)
            {
                // Here int -1 reads as 0xFFFFFFFF, so -1 compared with 1 gives 0 (greater), while
                // the signed path gives 32.
                uint leftValue = left.ReadUInt32();
                uint rightValue = right.ReadUInt32();
                if (leftValue == rightValue)
                {
                    flags |= 1;
                }
                else if (leftValue < rightValue)
                {
                    flags |= 32;
                }
            }
            else
            {
                int leftValue = left.ReadInt32();
                int rightValue = right.ReadInt32();
                if (leftValue == rightValue)
                {
                    flags |= 1;
                }
                else if (leftValue < rightValue)
                {
                    flags |= 32;
                }
            }
            return new IntValue(flags);
        }

        /// <summary>
        /// Keeps the low 32 bits of a result worked out in 64: with the right operand's bit 2, of
        /// the unsigned one, flagged 4 when it does not fit; else of the signed one, flagged 8.
        /// </summary>
        private static Operand Narrow(Operand right, ulong unsignedResult, long signedResult)
        {
            IntValue result;
            if ((right.GetFlags() & 2) != 0)
            {
                result = new IntValue((int)unsignedResult);
                // 0xFFFFFFFF + 1 reaches 0x100000000, which is kept as 0 and flagged 4.
                if (unsignedResult > uint.MaxValue)
                {
                    result.SetFlags(4);
                }
                return result;
            }
            result = new IntValue((int)signedResult);
            // A long that survives the round trip through int fitted; int.MaxValue + 1 comes back
            // as int.MinValue, so flag 8.
            if (signedResult != result.intValue)
            {
                result.SetFlags(8);
            }
            return result;
        }

        public static Operand Multiply(Operand left, Operand right)
        {
            // Both results are worked out in 64 bits, where neither can wrap ((2^32 - 1)^2 <
            // 2^64), and Narrow picks one. Both operands must therefore answer ReadUInt32 and
            // ReadInt32, or the base class's InvalidCastException escapes.
            return Narrow(right, (ulong)left.ReadUInt32() * right.ReadUInt32(),
                (long)left.ReadInt32() * right.ReadInt32());
        }

        public static Operand Add(Operand left, Operand right)
        {
            // As in Multiply, a 64-bit sum of two 32-bit values cannot wrap, so Narrow can compare
            // it with its truncation.
            return Narrow(right, (ulong)left.ReadUInt32() + right.ReadUInt32(),
                (long)left.ReadInt32() + right.ReadInt32());
        }

        public static Operand Divide(Operand left, Operand right)
        {
            // A zero divisor throws DivideByZeroException on either path.
            if ((right.GetFlags() & 2) != 0)
            {
                return new IntValue((int)(left.ReadUInt32() / right.ReadUInt32()));
            }
            return new IntValue(left.ReadInt32() / right.ReadInt32());
        }

        public static Operand Modulo(Operand left, Operand right)
        {
            // A zero divisor throws DivideByZeroException; the signed result takes the dividend's
            // sign.
            if ((right.GetFlags() & 2) != 0)
            {
                return new IntValue((int)(left.ReadUInt32() % right.ReadUInt32()));
            }
            return new IntValue(left.ReadInt32() % right.ReadInt32());
        }

        public static Operand ShiftLeft(Operand left, Operand right)
        {
            // Only the low five bits of the count are used, so shifting by 33 shifts by 1.
            return new IntValue(left.ReadInt32() << right.ReadInt32());
        }

        public static Operand ShiftRight(Operand left, Operand right)
        {
            // Unsigned shifts in zeros; signed copies the sign bit.
            if ((right.GetFlags() & 2) != 0)
            {
                // -8 shifted by 1 gives 0x7FFFFFFC here and -4 on the signed path.
                return new IntValue((int)(left.ReadUInt32() >> right.ReadInt32()));
            }
            return new IntValue(left.ReadInt32() >> right.ReadInt32());
        }

        public static Operand BitwiseNand(Operand left, Operand right)
        {
            // All 32 bits are inverted after the AND: 0b1100 and 0b1010 give 0xFFFFFFF7.
            return new IntValue(~(left.ReadInt32() & right.ReadInt32()));
        }

        public static Operand And(Operand left, Operand right)
        {
            return new IntValue(left.ReadInt32() & right.ReadInt32());
        }

        public static Operand Wrap(Operand operand)
        {
            // Truncates wider operands to their low 32 bits, so an Int64Value of 0x1_0000_0002
            // becomes 2; flags are not carried.
            return new IntValue(operand.ReadInt32());
        }
    }
}
