using System;

// ReSharper disable once CheckNamespace
internal sealed class ArrayElementRef : cz
{
    /// <summary>
    /// Holds an array and a position so the slot reads and writes that one element in place, not a
    /// copy of it.
    /// </summary>
    private Array elements;

    private long index;

    public ArrayElementRef() : base(24)
    {
    }

    public Array Elements()
    {
        return elements;
    }

    public void Elements(Array a)
    {
        elements = a;
    }

    public long Index()
    {
        return index;
    }

    public void Index(long a)
    {
        index = a;
    }

    public override object Element
    {
        get
        {
            return elements.GetValue(index);
        }
        set
        {
            elements.SetValue(value, index);
        }
    }

    public override LocalSlot CopyFrom(LocalSlot a)
    {
        // The source's flags are taken before the kind check, so they are overwritten even when
        // the copy then throws.
        abm(a.doa());
        // Only another array element reference (kind 24) can be copied; any other kind throws.
        if (a.abm() == 24)
        {
            var val = (ArrayElementRef)((object)a);
            Elements(val.Elements());
            Index(val.Index());
            vz(val.vz());
        }
        else
        {
            throw new ArgumentOutOfRangeException();
        }

        return this;
    }

    public override LocalSlot Clone()
    {
        var clone = new ArrayElementRef();
        clone.Elements(elements);
        clone.Index(index);
        clone.vz(vz());
        clone.abm(doa());
        return (LocalSlot)clone;
    }

    /// <summary>
    /// Two references are the same location only when they share the same array instance and index;
    /// arrays with equal contents do not count.
    /// </summary>
    public override bool SameLocation(cz a)
    {
        var val = (ArrayElementRef)((object)a);
        return Index() == val.Index() && Elements() == val.Elements();
    }
}
