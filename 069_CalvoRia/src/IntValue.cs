/*
 * Wraps an int as a slot value tagged 23. CopyFrom accepts only a source whose abm() is also 23,
 * and it throws ArgumentOutOfRangeException for any other source. Clone builds a new slot holding
 * the same number and the same doa value.
 */
using System;

// ReSharper disable once CheckNamespace
internal sealed class IntValue : ak
{
    private int number;

    public IntValue() : base(23)
    {
    }

    public int Value()
    {
        return number;
    }

    public void Value(int value)
    {
        number = value;
    }

    public override LocalSlot CopyFrom(LocalSlot source)
    {
        this.abm(source.doa());
        if (source.abm() == 23)
        {
            Value(((IntValue)(object)source).Value());
        }
        else
        {
            throw new ArgumentOutOfRangeException();
        }

        return this;
    }

    public override LocalSlot Clone()
    {
        var val = new IntValue();
        val.Value(number);
        val.abm(doa());
        return (LocalSlot)(object)val;
    }
}
