using System;
using System.Reflection;
using System.Collections.Generic;

/// <summary>
/// A cache of common Type objects.
/// </summary>
static class TypeHelper
{
	static class TypeCodeTable
	{
		/// <summary>
		/// Exact-type lookup only. Derived and constructed types are not found here and fall
		/// through to the checks in GetTypeCode.
		/// </summary>
		public static readonly Dictionary<Type, int> TypeCodes = new Dictionary<Type, int> {
			{
				// System.Object
				typeof (object), 7
			}, {
				// System.Byte
				typeof (byte), 12
			}, {
				// System.SByte
				typeof (sbyte), 17
			}, {
				// System.Int16
				typeof (short), 26
			}, {
				// System.Int32
				typeof (int), 1
			}, {
				// System.Int64
				typeof (long), 13
			}, {
				// System.UInt16
				typeof (ushort), 16
			}, {
				// System.UInt32
				typeof (uint), 3
			}, {
				// System.UInt64
				typeof (ulong), 14
			}, {
				// System.IntPtr
				typeof (IntPtr), 0
			}, {
				// System.UIntPtr
				typeof (UIntPtr), 20
			}, {
				// System.Single
				typeof (float), 22
			}, {
				// System.Double
				typeof (double), 8
			}, {
				// System.Boolean
				typeof (bool), 15
			}, {
				// System.Char
				typeof (char), 6
			}, {
				// System.String
				typeof (string), 10
			}
		};
	}

	/// <summary>
	/// A common Type for <see cref="object"/>.
	/// </summary>
	public static readonly Type ObjectType = typeof (object);

	/// <summary>
	/// A common Type for <see cref="System.ValueType"/>.
	/// </summary>
	public static readonly Type ValueBaseType = typeof (ValueType);

	/// <summary>
	/// A common Type for <see cref="System.Enum"/>.
	/// </summary>
	public static readonly Type EnumType = typeof (Enum);

	/// <summary>
	/// A common Type for <see cref="System.Nullable{T}"/>.
	/// </summary>
	public static readonly Type NullableType = typeof (Nullable<>);

	/// <summary>
	/// A common Type for <see cref="System.Void"/>.
	/// </summary>
	public static readonly Type VoidType = typeof (void);

	/// <summary>
	/// The <see cref="System.Reflection.Assembly"/> that contains this type.
	/// </summary>
	public static readonly Assembly HostAssembly = typeof (TypeHelper).Assembly;

	/// <summary>
	/// Check whether a type is an instance of <see cref="System.Nullable{T}"/>.
	/// </summary>
	/// <remarks>
	/// Checks whether a type is a constructed <see cref="System.Nullable{T}"/> type.
	/// </remarks>
	/// <returns>
	/// <c>true</c> if the specified type
	/// is a nullable type; otherwise, <c>false</c>.
	/// </returns>
	/// <param name="type">The type.</param>
	public static bool IsNullableType (Type type)
	{
		// The open Nullable<> definition itself returns false; only constructed types such as int?
		// return true.
		return type.IsGenericType && !type.IsGenericTypeDefinition && type.GetGenericTypeDefinition () == NullableType;
	}

	/// <summary>
	/// Get the element type.
	/// </summary>
	/// <remarks>
	/// Gets the type of the non-array element that an array type originates from.
	/// </remarks>
	/// <returns>The final element type.</returns>
	/// <param name="type">The array type.</param>
	public static Type GetRootElementType (Type type)
	{
		// Strips every level, so int[][] and int*[] both give int.
		while (type.HasElementType)
			type = type.GetElementType ();

		return type;
	}

	/// <summary>
	/// Get the value type.
	/// </summary>
	/// <remarks>
	/// Gets the element type of a by-ref or pointer type; array types are returned unchanged.
	/// </remarks>
	/// <returns>The value type.</returns>
	/// <param name="type">The type to get the value type of.</param>
	public static Type GetElementTypeIfNotArray (Type type)
	{
		// Strips one level only and leaves array types unchanged.
		if (type.HasElementType && !type.IsArray)
			type = type.GetElementType ();

		return type;
	}

	/// <summary>
	/// Gets a Stack of the type modifiers.
	/// </summary>
	/// <remarks>
	/// Gets a Stack of the type modifiers.
	/// </remarks>
	/// <returns>The type modifiers.</returns>
	/// <param name="type">The type.</param>
	public static Stack<Point> GetTypeModifiers (Type type)
	{
		// X encodes the modifier: 2 is an array with its rank in Y, 1 is by-ref, 0 is a pointer.
		// The outermost modifier is pushed first, so the innermost ends on top. For int*[] the
		// stack pops pointer then array, the order ApplyTypeModifiers needs.
		var decorators = new Stack<Point> ();
		Type t = type;

		while (true) {
			if (t.IsArray) {
				decorators.Push (new Point { X = 2, Y = t.GetArrayRank () });
			} else if (t.IsByRef) {
				decorators.Push (new Point { X = 1 });
			} else if (t.IsPointer) {
				decorators.Push (new Point { X = 0 });
			} else {
				break;
			}

			t = t.GetElementType ();
		}

		return decorators;
	}

	/// <summary>
	/// Determine the type modifiers for the specified type name.
	/// </summary>
	/// <remarks>
	/// Determines the type modifiers for the specified type name.
	/// </remarks>
	/// <returns>The type modifiers.</returns>
	/// <param name="name">The name of the type.</param>
	public static Stack<Point> ParseTypeModifiers (string name)
	{
		// Reads suffixes from the end, outermost first, giving the same stack order as
		// GetTypeModifiers. For example, "int*[,]" pushes (2,2) then (0). Brackets may hold only
		// commas, so "int[5]" throws.
		var decorators = new Stack<Point> ();
		string type = name;
		int n;

		while (true) {
			if (type.EndsWith ("&", StringComparison.Ordinal)) {
				decorators.Push (new Point { X = 1 });
				type = type.Substring (0, type.Length - 1);
			} else if (type.EndsWith ("*", StringComparison.Ordinal)) {
				decorators.Push (new Point { X = 0 });
				type = type.Substring (0, type.Length - 1);
			} else if (type.EndsWith ("[]", StringComparison.Ordinal)) {
				decorators.Push (new Point { X = 2, Y = 1 });
				type = type.Substring (0, type.Length - 2);
			} else if (type.EndsWith ("]", StringComparison.Ordinal)) {
				int rank = 1, open = -1;

				// Scans left from just before ']'. Each comma adds one dimension, and setting n to
				// -1 stops the loop at '['.
				for (n = type.Length - 2; n >= 0; n--) {
					switch (type[n]) {
					case ',':
						rank++;
						break;
					case '[':
						open = n;
						n = -1;
						break;
					default:
						throw new InvalidOperationException (StringResolver.ya (-523396558));
					}
				}

				// Reached when only commas precede ']' and no '[' is found.
				if (open < 0)
					throw new InvalidOperationException (StringResolver.ya (-523396544));

				type = type.Substring (0, open);

				decorators.Push (new Point { X = 2, Y = rank });
			} else {
				break;
			}
		}

		return decorators;
	}

	/// <summary>
	/// Applies the modifiers to a base type.
	/// </summary>
	/// <remarks>
	/// Applies the modifiers to a base type.
	/// </remarks>
	/// <returns>The modified type.</returns>
	/// <param name="baseType">The base type.</param>
	/// <param name="decorators">The type modifiers.</param>
	public static Type ApplyTypeModifiers (Type baseType, Stack<Point> decorators)
	{
		// Consumes the stack, which is empty afterwards; pass a copy if it must be reused.
		var type = baseType;

		while (decorators.Count > 0) {
			var decorator = decorators.Pop ();

			switch (decorator.X) {
			case 2:
				// Rank 1 uses MakeArrayType() to get a vector T[]; MakeArrayType(1) would give the
				// multidimensional rank-1 type T[*].
				if (decorator.Y == 1)
					type = type.MakeArrayType ();
				else
					type = type.MakeArrayType (decorator.Y);
				break;
			case 1:
				type = type.MakeByRefType ();
				break;
			case 0:
				type = type.MakePointerType ();
				break;
			}
		}

		return type;
	}

	/// <summary>
	/// Gets the type code.
	/// </summary>
	/// <remarks>
	/// Gets the type code for the specified type.
	/// </remarks>
	/// <returns>The type code.</returns>
	/// <param name="type">The type to get the type code of.</param>
	public static int GetTypeCode (Type type)
	{
		int code;

		// Order matters: table hits win, then arrays, then enums before Nullable, then other value
		// types. Any remaining reference type gets 4.
		if (TypeCodeTable.TypeCodes.TryGetValue (type, out code))
			return code;

		if (type.IsArray)
			return 9;

		if (type.IsValueType) {
			if (type.IsSubclassOf (EnumType))
				return 19;

			if (IsNullableType (type))
				return 5;

			return 25;
		}

		return 4;
	}
}
