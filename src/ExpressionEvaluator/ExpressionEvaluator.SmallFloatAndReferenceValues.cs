/*
 * Holds evaluator operand wrappers for short, bool, float, double and MethodBase values, and
 * accessors that route reads and writes to another operand or to an array slot, plus signed
 * helpers for a 128-bit product. Each wrapper keeps one field; its Read* and To* overrides convert
 * that field with plain C# casts, and Clone copies it into a new wrapper. The static FloatValue
 * and DoubleValue methods read their inputs through Operand conversions and return a new result
 * operand instead of changing an input. Flags travel on operands: a set 2 bit on the input picks
 * an unsigned reading, and ToNumericValue sets 8 on its result for out-of-range input.
 */
using System;
using System.Reflection;

public partial class ExpressionEvaluator
{
	private sealed partial class WideProduct
	{
		/// <summary>
		/// Negates the 128-bit value held in HighValue and Value. When the low word was zero, the
		/// borrow carries into HighValue. For example, 1 (HighValue 0, Value 1) becomes Value
		/// 0xFFFFFFFFFFFFFFFF and HighValue all ones, which is -1.
		/// </summary>
		public void Negate()
		{
			ulong low = Value;
			Value = (ulong)-(long)Value;
			if (low == 0)
			{
				HighValue -= 1;
			}
			HighValue = ~HighValue;
		}

		/// <summary>
		/// Multiplies the magnitudes unsigned and negates the 128-bit result when exactly one sign
		/// was negative. In an unchecked context long.MinValue stays negative after -left, but
		/// casting it to ulong gives 2^63, which is its correct magnitude.
		/// </summary>
		public void MultiplyWideSigned(long left, long right)
		{
			bool leftNegative = left < 0;
			if (leftNegative)
			{
				left = -left;
			}
			bool rightNegative = right < 0;
			if (rightNegative)
			{
				right = -right;
			}
			MultiplyWide((ulong) left, (ulong) right);
			if (leftNegative ^ rightNegative)
			{
				Negate();
			}
		}

		/// <summary>
		/// Adds addend into target with wraparound and returns the carry out: 0xFFFFFFFF plus 2
		/// leaves 1 in target, which is below the previous value, so 1 is returned.
		/// </summary>
		private uint AddWrap(ref uint target, uint addend)
		{
			uint previous = target;
			target = target + addend;
			if (target >= previous)
			{
				return 0u;
			}
			return 1u;
		}
	}

	/// <summary>
	/// Abstract slot that stores and loads a single int; subclasses decide where the value lives.
	/// </summary>
	private abstract class NodeTableBase
	{
		protected NodeTableBase()
		{
		}
		public abstract void Store(int value);
		public abstract int Load();
	}

	private sealed partial class ShortValue : Operand
	{
		private short shortValue;

		public ShortValue(short value)
		{
			shortValue = value;
		}

		public override short ReadInt16()
		{
			return shortValue;
		}

		public override void AssignValue(object value)
		{
			shortValue = Convert.ToInt16(value);
		}

		public override object GetValue()
		{
			return shortValue;
		}

		/// <summary>
		/// Keeps only the low 8 bits, so -1 reads as 255.
		/// </summary>
		public override byte ReadByte()
		{
			return (byte) shortValue;
		}

		public override Type GetValueType()
		{
			return typeof(short);
		}

		public override Operand Clone()
		{
			return new ShortValue(shortValue);
		}

		public override ushort ReadUInt16()
		{
			return (ushort) shortValue;
		}

		public override PrimitiveValue AsPrimitive()
		{
			// Short operands are widened to a 32-bit IntValue before they are operated on.
			return new IntValue(ReadInt32());
		}

		public override sbyte ReadSByte()
		{
			return (sbyte) shortValue;
		}

		public override int ReadInt32()
		{
			return shortValue;
		}

		public override uint ReadUInt32()
		{
			// Sign-extends before the cast, so -1 reads as 4294967295 rather than 65535.
			return (uint) shortValue;
		}
	}

	private sealed partial class BoolValue : Operand
	{
		private bool boolValue;

		public BoolValue(bool value)
		{
			boolValue = value;
		}

		public override PrimitiveValue AsPrimitive()
		{
			return new IntValue(ReadInt32());
		}

		/// <summary>
		/// True maps to 1 and false to 0, which is also what AsPrimitive passes on as the IntValue.
		/// </summary>
		public override int ReadInt32()
		{
			return boolValue ? 1 : 0;
		}

		public override Operand Clone()
		{
			return new BoolValue(boolValue);
		}

		public override void AssignValue(object value)
		{
			// Convert.ToBoolean gives true for any nonzero number, so assigning 2 stores true.
			boolValue = Convert.ToBoolean(value);
		}

		public override object GetValue()
		{
			return boolValue;
		}
	}

	private sealed partial class FloatValue : PrimitiveValue
	{
		private float floatValue;

		public FloatValue(float value)
		{
			floatValue = value;
		}

		/// <summary>
		/// Float division does not throw on a zero divisor; 1f / 0f gives positive infinity.
		/// </summary>
		public static Operand Divide(Operand left, Operand right)
		{
			return new FloatValue(left.ReadSingle() / right.ReadSingle());
		}

		public override double ToDouble()
		{
			return floatValue;
		}

		public override byte ReadByte()
		{
			return (byte) floatValue;
		}

		public override ushort ReadUInt16()
		{
			return (ushort) floatValue;
		}

		public override long ReadInt64()
		{
			return (long) floatValue;
		}

		public static Operand Quotient(Operand left, Operand right)
		{
			return new FloatValue(left.ReadSingle() / right.ReadSingle());
		}

		public override uint ReadUInt32()
		{
			return (uint) floatValue;
		}

		public override Operand Clone()
		{
			return new FloatValue(floatValue);
		}

		public override ulong ReadUInt64()
		{
			return (ulong) floatValue;
		}

		public static Operand CopyFrom(Operand source)
		{
			return new FloatValue(source.ReadSingle());
		}

		public override int ReadInt32()
		{
			return (int) floatValue;
		}

		/// <summary>
		/// On a 4-byte pointer size the value goes through int first, so the IntPtr is built from a
		/// 32-bit result.
		/// </summary>
		public override nint ToIntPtr()
		{
			long value;
			if (IntPtr.Size != 4)
			{
				value = (long) floatValue;
			}
			else
			{
				value = (int) floatValue;
			}
			return new IntPtr(value);
		}

		public override object GetValue()
		{
			return floatValue;
		}

		public static Operand Negate(Operand value)
		{
			return new FloatValue(-value.ReadSingle());
		}

		/// <summary>
		/// Returns 1 for equal, 32 for less than, and 0 for greater than; if either side is NaN
		/// both tests fail, so the result is also 0.
		/// </summary>
		public static Operand CompareTo(Operand left, Operand right)
		{
			float leftValue = left.ReadSingle();
			float rightValue = right.ReadSingle();
			int flags = 0;
			if (leftValue == rightValue)
			{
				flags |= 1;
			}
			else if (leftValue < rightValue)
			{
				flags |= 32;
			}
			return new IntValue(flags);
		}

		public static Operand FromUInt64(Operand value)
		{
			ulong bits = value.ReadUInt64();
			float result;
			// Bit 2 of the flags selects an unsigned read of the 64 bits. Otherwise they are taken
			// as signed, so all ones gives -1f rather than about 1.8e19.
			if ((value.GetFlags() & 2) == 0)
			{
				result = (long) bits;
			}
			else
			{
				result = bits;
			}
			return new FloatValue(result);
		}

		public static Operand Add(Operand left, Operand right)
		{
			return new FloatValue(left.ReadSingle() + right.ReadSingle());
		}

		public static Operand Remainder(Operand left, Operand right)
		{
			// Uses the C# float remainder, whose sign follows the dividend: -5f % 3f is -2f.
			return new FloatValue(left.ReadSingle() % right.ReadSingle());
		}

		/// <summary>
		/// As in ToIntPtr, a 4-byte pointer size routes the value through uint.
		/// </summary>
		public override nuint ReadUIntPtr()
		{
			ulong value;
			if (IntPtr.Size != 4)
			{
				value = (ulong) floatValue;
			}
			else
			{
				value = (uint) floatValue;
			}
			return new UIntPtr(value);
		}

		public override sbyte ReadSByte()
		{
			return (sbyte) floatValue;
		}

		public override void AssignValue(object value)
		{
			floatValue = Convert.ToSingle(value);
		}

		public override float ReadSingle()
		{
			return floatValue;
		}

		public override short ReadInt16()
		{
			return (short) floatValue;
		}

		public override bool ReadBoolean()
		{
			// Any nonzero value, including fractions such as 0.5f, reads as true.
			return Convert.ToBoolean(floatValue);
		}

		public override char ToChar()
		{
			return (char) floatValue;
		}
	}

	private sealed partial class DoubleValue : PrimitiveValue
	{
		private double doubleValue;

		public DoubleValue(double value)
		{
			doubleValue = value;
		}

		public static Operand Remainder(Operand left, Operand right)
		{
			return new DoubleValue(left.ToDouble() % right.ToDouble());
		}

		public override Operand Clone()
		{
			return new DoubleValue(doubleValue);
		}

		public override nuint ReadUIntPtr()
		{
			ulong value;
			if (IntPtr.Size != 4)
			{
				value = (ulong) doubleValue;
			}
			else
			{
				value = (uint) doubleValue;
			}
			return new UIntPtr(value);
		}

		public override long ReadInt64()
		{
			return (long) doubleValue;
		}

		public override short ReadInt16()
		{
			return (short) doubleValue;
		}

		public override float ReadSingle()
		{
			return (float) doubleValue;
		}

		public static Operand Negate(Operand value)
		{
			return new DoubleValue(-value.ToDouble());
		}

		public override void AssignValue(object value)
		{
			// Unlike FloatValue, this unboxes instead of converting, so the argument must be a
			// boxed double; a boxed int throws InvalidCastException.
			doubleValue = (double)value;
		}

		public static Operand Multiply(Operand left, Operand right)
		{
			return new DoubleValue(left.ToDouble() * right.ToDouble());
		}

		public override char ToChar()
		{
			return (char) doubleValue;
		}

		public override nint ToIntPtr()
		{
			long value;
			if (IntPtr.Size != 4)
			{
				value = (long) doubleValue;
			}
			else
			{
				value = (int) doubleValue;
			}
			return new IntPtr(value);
		}

		public override byte ReadByte()
		{
			return (byte) doubleValue;
		}

		public static Operand Divide(Operand left, Operand right)
		{
			return new DoubleValue(left.ToDouble() / right.ToDouble());
		}

		/// <summary>
		/// Converts to a 64-bit integer and sets flag 8 on the result when the source is
		/// out of range for the target. NaN fails every range test and always sets it.
		/// </summary>
		public static Operand ToNumericValue(Operand value)
		{
			double number = value.ToDouble();
			ulong bits = (ulong) (long) number;
			int flags = 0;
			// Unsigned branch: the valid range is above -1 and below 2^64, so -0.5 passes and
			// truncates to 0 while -1 sets flag 8.
			if ((value.GetFlags() & 2) != 0)
			{
				if (!(number > -1d && number < ulong.MaxValue))
				{
					flags |= 8;
				}
				// Values of 2^63 and up do not fit the signed cast, so 2^63 is subtracted first
				// and the top bit is put back by adding long.MinValue; 2^63 + 4096 gives shifted
				// 4096 and bits 0x8000000000001000.
				if (number >= long.MaxValue)
				{
					ulong shifted = (ulong) (number - long.MaxValue);
					bits = (ulong) ((long) shifted + long.MinValue);
				}
			}
			else if (!(number > -9.223372036854778E+18 && number < long.MaxValue))
			{
				flags |= 8;
			}
			Operand result = new Int64Value((long) bits);
			result.SetFlags(flags);
			return result;
		}

		public override sbyte ReadSByte()
		{
			return (sbyte) doubleValue;
		}

		public override int ReadInt32()
		{
			return (int) doubleValue;
		}

		public override bool ReadBoolean()
		{
			return Convert.ToBoolean(doubleValue);
		}

		public static Operand FromDouble(Operand value)
		{
			return new DoubleValue(value.ToDouble());
		}

		public override uint ReadUInt32()
		{
			return (uint) doubleValue;
		}

		public override double ToDouble()
		{
			return doubleValue;
		}

		public override object GetValue()
		{
			return doubleValue;
		}

		public override ushort ReadUInt16()
		{
			return (ushort) doubleValue;
		}

		public override ulong ReadUInt64()
		{
			return (ulong) doubleValue;
		}
	}

	private sealed partial class MethodBaseValue : PrimitiveValue
	{
		private MethodBase method;

		public MethodBaseValue(MethodBase method)
		{
			this.method = method;
		}

		public override nint ToIntPtr()
		{
			// Returns the native entry point from the method's runtime handle, not a reference to
			// the MethodBase object.
			return method.MethodHandle.GetFunctionPointer();
		}

		public override Operand Clone()
		{
			// The clone wraps the same MethodBase reference.
			return new MethodBaseValue(method);
		}

		public override void AssignValue(object value)
		{
			method = (MethodBase)value;
		}

		public override Type GetValueType()
		{
			return typeof(MethodBase);
		}

		public override object GetValue()
		{
			return method;
		}
	}

	private sealed partial class DeferredValue : ValueAccessor
	{
		private Operand inner;

		public DeferredValue(Operand inner)
		{
			this.inner = inner;
		}

		public override object GetFieldValue(FieldInfo field)
		{
			return inner.GetFieldValue(field);
		}

		public override Type GetValueType()
		{
			return inner.GetValueType();
		}

		public override Operand Clone()
		{
			// The clone wraps the same inner operand, so an assignment through either copy reaches
			// the same target.
			return new DeferredValue(inner);
		}

		public override void AssignValue(object value)
		{
			inner.AssignValue(value);
		}

		public override void SetFieldValue(FieldInfo field, object value)
		{
			inner.SetFieldValue(field, value);
		}

		public override object GetValue()
		{
			return inner.GetValue();
		}
	}

	/// <summary>
	/// Stands for one slot of an array, and reads and writes go to the array at the stored index.
	/// </summary>
	private sealed class ArrayElement : ValueAccessor
	{
		private int index;
		private Array array;

		public override object GetValue()
		{
			return array.GetValue(index);
		}

		public override void AssignValue(object value)
		{
			// Array.SetValue throws when a boxed value cannot be stored in the element type, such
			// as a boxed int into a short array, so integral and char targets are converted first;
			// 300 into a byte array still fails, with an OverflowException from Convert. Other
			// element types receive the value unchanged.
			switch (Type.GetTypeCode(GetValueType()))
			{
			case TypeCode.Char:
				value = Convert.ToChar(value);
				break;
			case TypeCode.SByte:
				value = Convert.ToSByte(value);
				break;
			case TypeCode.Byte:
				value = Convert.ToByte(value);
				break;
			case TypeCode.Int16:
				value = Convert.ToInt16(value);
				break;
			case TypeCode.UInt16:
				value = Convert.ToUInt16(value);
				break;
			case TypeCode.Int32:
				value = Convert.ToInt32(value);
				break;
			case TypeCode.UInt32:
				value = Convert.ToUInt32(value);
				break;
			case TypeCode.Int64:
				value = Convert.ToInt64(value);
				break;
			case TypeCode.UInt64:
				value = Convert.ToUInt64(value);
				break;
			}
			array.SetValue(value, index);
		}

		public override Type GetValueType()
		{
			// Uses the array's declared element type, so an object array reports object whatever
			// the slot holds.
			return array.GetType().GetElementType();
		}

		public override Operand Clone()
		{
			// The clone refers to the same array and index, so writes through it change the
			// original array.
			return new ArrayElement(array, index);
		}

		public ArrayElement(Array array, int index)
		{
			this.array = array;
			this.index = index;
		}
	}
}
