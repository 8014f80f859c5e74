/*
 * Immutable holder of a private-key flag and two key components. The constructor throws
 * ArgumentNullException before storing anything if either component is null, and the getters
 * return the same instances that were passed in.
 */
using System;

internal sealed class KeyData
{
    private readonly bool isPrivateKey;
    private readonly KeyComponent primaryPart;
    private readonly KeyComponent secondaryPart;

    public KeyData(bool isPrivateKey, KeyComponent primaryPart, KeyComponent secondaryPart)
    {
        if (primaryPart == null)
        {
            throw new ArgumentNullException(StringResolver.Resolve(-523396666));
        }
        if (secondaryPart == null)
        {
            throw new ArgumentNullException(StringResolver.Resolve(-523396652));
        }
        this.isPrivateKey = isPrivateKey;
        this.primaryPart = primaryPart;
        this.secondaryPart = secondaryPart;
    }

    public bool IsPrivateKey()
    {
        return isPrivateKey;
    }

    public KeyComponent GetPrimaryPart()
    {
        return primaryPart;
    }

    public KeyComponent GetSecondaryPart()
    {
        return secondaryPart;
    }
}
