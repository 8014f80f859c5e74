/*
 * Static helpers that use reflection to read and write fields and to call constructors and
 * methods, whatever their visibility, on objects or types. Each call looks the member up by name
 * on the runtime type and uses it at once, caching nothing, so a wrong name shows up as a
 * NullReferenceException from the null lookup result.
 */
using System;
using System.Reflection;

namespace CalvoRia.UtilX
{

    internal class ReflectionUtils
    {
        public static object GetPrivateField(object instance, string name)
        {
            // Lookup runs on the object's runtime type, so private fields declared only in a base
            // class are not found.
            return instance.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(instance);
        }

        public static object GetPrivateStaticField(object instance, string name)
        {
            // The field is looked up on the instance's runtime type; for a static field the object
            // passed to GetValue is ignored.
            return instance.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public).GetValue(instance);
        }

        public static void SetPrivateField(object instance, string name, object value)
        {
            instance.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).SetValue(instance, value);
        }

        public static object CallConstructor(Type t, params object[] paramList)
        {
            // Parameter types come from the arguments' runtime types, so a null argument throws
            // here and the signature is chosen from what was actually passed.
            var ptypes = new Type[paramList.Length];
            for (var i = 0; i < paramList.Length; i++)
            {
                ptypes[i] = paramList[i].GetType();
            }
            return t.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, ptypes, null).Invoke(paramList);
        }

        public static object CallPrivateMethod(object instance, string name, params object[] paramList)
        {
            var ptypes = new Type[paramList.Length];
            for (var i = 0; i < paramList.Length; i++)
            {
                ptypes[i] = paramList[i].GetType();
            }
            // A null result means no method matched that name and argument-type list, and Invoke
            // then throws.
            return instance.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, ptypes, null).Invoke(instance, paramList);
        }

        public static object CallPrivateStaticMethod(Type t, string name, params object[] paramList)
        {
            var ptypes = new Type[paramList.Length];
            for (var i = 0; i < paramList.Length; i++)
            {
                ptypes[i] = paramList[i].GetType();
            }
            // Invoke gets null as its target because the method is static.
            return t.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public, null, ptypes, null).Invoke(null, paramList);
        }

    }


}
