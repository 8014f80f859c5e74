/*
 * Holds a string as a slot value tagged 10, reachable through Text or the Payload property.
 * CopyFrom fills it from another string slot or from a kind 7 slot, and any other kind throws.
 */
using System;

// ReSharper disable once CheckNamespace
internal sealed class StringValue : LocalSlot
{
    private string text;

    public StringValue() : base(10)
    {
    }

    public string Text()
    {
        return text;
    }

    public void Text(string value)
    {
        text = value;
    }

    public override object Payload
    {
        get
        {
            return Text();
        }
        set
        {
            // A value that is not a string makes this cast throw InvalidCastException, while null
            // is stored as null.
            Text((string)value);
        }
    }

    public override LocalSlot CopyFrom(LocalSlot source)
    {
        abm(source.doa());
        switch (source.abm())
        {
            // Kind 7 returns an object from axt(), which is cast here to string.
            case 7:
                Text((string)((hn)((object)source)).axt());
                break;
            case 10:
                Text(((StringValue)((object)source)).Text());
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return this;
    }

    public override LocalSlot Clone()
    {
        var clone = new StringValue();
        clone.Text(text);
        clone.abm(doa());
        return (LocalSlot)clone;
    }
}
