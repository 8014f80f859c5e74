/*
 * Holds a ulong as a slot value tagged 14. Payload accepts boxed numbers of several types.
 * CopyFrom converts from slots of many kinds, choosing the accessor to call by the source's abm()
 * value. Together these make the class the single point where values are converted into an
 * unsigned 64-bit number.
 */
using System;

// ReSharper disable once CheckNamespace
internal sealed class ULongValue : LocalSlot
{
    private ulong number;

    public ULongValue() : base(14)
    {
    }

    public ulong Value()
    {
        return number;
    }

    public void Value(ulong value)
    {
        number = value;
    }

    public override object Payload
    {
        get
        {
            return Value();
        }
        set
        {
            // A boxed value has to be unboxed to its exact type before a numeric cast, which is
            // why each type is tested separately. In an unchecked context a short of -1 becomes
            // 18446744073709551615.
            if (value is short)
            {
                Value((ulong)(short)value);
                return;
            }

            if (value is int)
            {
                Value((ulong)(int)value);
                return;
            }

            if (value is long)
            {
                Value((ulong)(long)value);
                return;
            }

            // Casting a float or double drops the fraction, so 3.9 is stored as 3.
            if (value is float)
            {
                Value((ulong)(float)value);
                return;
            }

            if (value is double)
            {
                Value((ulong)(double)value);
                return;
            }

            // Any other type, such as a string or a decimal, goes through Convert.ToUInt64. That
            // call throws on negative or unconvertible values, unlike the direct casts above.
            Value(Convert.ToUInt64(value));
        }
    }

    public override LocalSlot Clone()
    {
        var clone = new ULongValue();
        clone.Value(number);
        clone.abm(doa());
        return (LocalSlot)clone;
    }

    public override LocalSlot CopyFrom(LocalSlot source)
    {
        // abm is set from source.doa() before the switch, so an unknown kind has already changed
        // that value by the time ArgumentOutOfRangeException is thrown.
        abm(source.doa());
        switch (source.abm())
        {
            // Kind 15 goes through Convert.ToByte, so its value must lie between 0 and 255 or an
            // OverflowException is thrown.
            case 15:
                Value((ulong)Convert.ToByte(((eo)((object)source)).zm()));
                break;
            case 12:
                Value((ulong)((cr)((object)source)).ve());
                break;
            case 26:
                Value((ulong)((bj)((object)source)).sa());
                break;
            case 1:
                Value((ulong)((ab)((object)source)).nz());
                break;
            case 17:
                Value((ulong)((au)((object)source)).qf());
                break;
            case 16:
                Value((ulong)((fj)((object)source)).acf());
                break;
            case 3:
                Value((ulong)((iu)((object)source)).bkb());
                break;
            case 13:
                Value((ulong)((ct)((object)source)).vj());
                break;
            case 14:
                Value(((ULongValue)((object)source)).Value());
                break;
            // Kinds 19 and 7 use Convert.ToUInt64, which checks the range. The other kinds use
            // plain casts.
            case 19:
                Value(Convert.ToUInt64((object)((f)((object)source)).lm()));
                break;
            case 7:
                Value(Convert.ToUInt64(((hn)((object)source)).axt()));
                break;
            case 0:
                // The value is narrowed to long before the unsigned cast, so a long of -1 becomes
                // 18446744073709551615.
                Value((ulong)(long)((fw)((object)source)).aef());
                break;
            case 20:
                Value((ulong)((i)((object)source)).lo());
                break;
            case 22:
                Value((ulong)((bt)((object)source)).sx());
                break;
            case 8:
                Value((ulong)((er)((object)source)).zr());
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }
}
