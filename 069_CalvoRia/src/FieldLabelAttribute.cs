/*
 * Field attribute that carries one label string, set in the constructor and read through GetLabel.
 */
using System;

[AttributeUsage(AttributeTargets.Field)]
internal sealed class FieldLabelAttribute : Attribute
{
    private string label;

    public FieldLabelAttribute(string label)
    {
        SetLabel(label);
    }

    public string GetLabel()
    {
        return label;
    }

    protected void SetLabel(string value)
    {
        label = value;
    }
}
