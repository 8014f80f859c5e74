/// <summary>
/// Abstract holder tied to a fixed slot index; subclasses define get, set, combine and copy.
/// </summary>
internal abstract class LocalSlot
{
    private readonly int slotIndex;

    public abstract object GetValue();

    public abstract void SetValue(object value);

    public abstract LocalSlot Combine(LocalSlot other);

    public abstract LocalSlot Copy();

    protected LocalSlot(int slotIndex)
    {
        this.slotIndex = slotIndex;
    }
}
