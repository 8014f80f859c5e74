/*
 * Field attribute that stores one alias string from its constructor and returns it unchanged from
 * GetAlias.
 */
using System;

[AttributeUsage(AttributeTargets.Field)]
sealed class FieldAliasAttribute : Attribute
{
	string alias;

	public FieldAliasAttribute (string alias)
	{
		SetAlias (alias);
	}

	public string GetAlias ()
	{
		return alias;
	}

	protected void SetAlias (string alias)
	{
		this.alias = alias;
	}
}
