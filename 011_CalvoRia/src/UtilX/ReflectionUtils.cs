/*
 * Reads and writes fields and calls constructors and methods by name through reflection, reaching
 * non-public members as well as public ones. The field helpers search the runtime type of the
 * given instance. The call helpers first build a parameter-type array from the runtime types of
 * the arguments and use it to pick the overload. A lookup that matches nothing returns null, and
 * the following GetValue, SetValue or Invoke call then throws.
 */
using System;
using System.Reflection;

namespace CalvoRia.UtilX
{

	class ReflectionUtils
	{

		public static object GetPrivateField(object instance, String name)
		{
			Type type = instance.GetType();
			// Private fields declared on a base class are not found by this lookup; inherited
			// protected and public ones are.
			FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
			return field.GetValue(instance);
		}

		public static object GetPrivateStaticField(object instance, String name)
		{
			Type type = instance.GetType();
			FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
			// The instance is only used to find the type here, since GetValue ignores its argument
			// for a static field.
			return field.GetValue(instance);
		}

		public static void SetPrivateField(object instance, String name, Object value)
		{
			Type type = instance.GetType();
			FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
			field.SetValue(instance, value);
		}

		public static Object CallConstructor(Type t, params Object[] paramList)
		{
         Type[] types = new Type[paramList.Length];

         int n;
         for (n = 0; n < paramList.Length; n++)
         {
				// A null argument throws at this point, because its type cannot be read.
				types[n] = paramList[n].GetType();
         }

			ConstructorInfo constructorInfo = t.GetConstructor(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, types, null);
			return constructorInfo.Invoke(paramList);
		}


		public static Object CallPrivateMethod(Object instance, String name, params Object[] paramList)
		{
			Type type = instance.GetType();

			Type[] types = new Type[paramList.Length];

			int n;
			for (n = 0; n < paramList.Length; n++)
			{
				types[n] = paramList[n].GetType();
			}
			
			MethodInfo method = type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, types, null);
			return method.Invoke(instance, paramList);
		}

		public static object CallPrivateStaticMethod(Type t, String name, params Object[] paramList)
		{
			Type[] types = new Type[paramList.Length];

			int n;
			for (n = 0; n < paramList.Length; n++)
			{
				types[n] = paramList[n].GetType();
			}

			MethodInfo method = t.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public 
				| BindingFlags.Static, null, types, null);
			return method.Invoke(null, paramList);
		}

	}

}
