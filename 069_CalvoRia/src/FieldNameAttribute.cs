/*
 * Field attribute that stores one name string from its constructor and returns it unchanged from
 * GetName.
 */
using System;

[AttributeUsage(AttributeTargets.Field)]
sealed class FieldNameAttribute : Attribute
{
	string name;

	public FieldNameAttribute (string name)
	{
		SetName (name);
	}

	public string GetName ()
	{
		return name;
	}

	protected void SetName (string name)
	{
		this.name = name;
	}
}
