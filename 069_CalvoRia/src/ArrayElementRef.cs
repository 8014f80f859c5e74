/*
 * Holds a reference to one element of an array as an array plus a long index, so reading or
 * writing Element goes straight to that array slot. CopyFrom and Clone carry over the array, the
 * index and the base-class values. SameLocation treats two references as the same when both the
 * index and the array object match.
 */
using System;

// ReSharper disable once CheckNamespace
internal sealed class ArrayElementRef : cz
{
    private Array elements;

    private long index;

    /// <summary>
    /// The 24 passed to the base constructor is the same value that CopyFrom requires from
    /// source.abm().
    /// </summary>
    public ArrayElementRef() : base(24)
    {
    }

    public Array Elements()
    {
        return elements;
    }

    public void Elements(Array value)
    {
        elements = value;
    }

    public long Index()
    {
        return index;
    }

    public void Index(long value)
    {
        index = value;
    }

    /// <summary>
    /// GetValue and SetValue box and unbox through object, so this works for arrays of any element
    /// type. An index outside the array throws.
    /// </summary>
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

    public override LocalSlot CopyFrom(LocalSlot source)
    {
        abm(source.doa());
        // abm has already been set from source.doa() before this check, so a source of the wrong
        // kind leaves that value changed and then throws ArgumentOutOfRangeException.
        if (source.abm() == 24)
        {
            var val = (ArrayElementRef)((object)source);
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

    public override bool SameLocation(cz other)
    {
        // The arrays are compared by reference, so two copies of an array with equal contents
        // count as different locations. An argument that is not an ArrayElementRef makes the cast
        // throw.
        var val = (ArrayElementRef)((object)other);
        return Index() == val.Index() && Elements() == val.Elements();
    }
}
