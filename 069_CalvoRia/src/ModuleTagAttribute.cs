/*
 * Marks a module with a single integer tag, which is kept in the readonly Tag field.
 */
using System;

[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
[cg]
internal sealed class ModuleTagAttribute : Attribute
{
    public readonly int Tag;

    public ModuleTagAttribute(int tag)
    {
        Tag = tag;
    }
}
