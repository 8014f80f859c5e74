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

    public void Value(int a)
    {
        number = a;
    }

    /// <summary>
    /// The source's flags are taken first; only another int value (kind 23) is accepted, others
    /// throw.
    /// </summary>
    public override LocalSlot CopyFrom(LocalSlot a)
    {
        this.abm(a.doa());
        if (a.abm() == 23)
        {
            Value(((IntValue)(object)a).Value());
        }
        else
        {
            throw new ArgumentOutOfRangeException();
        }

        return this;
    }

    /// <summary>
    /// The clone keeps the number and the flags from doa.
    /// </summary>
    public override LocalSlot Clone()
    {
        var val = new IntValue();
        val.Value(number);
        val.abm(doa());
        return (LocalSlot)(object)val;
    }
}
