using UnityEngine;

namespace Quaravel.Utilities
{
    /// <summary>
    /// Calls into the SDK's Java classes. Off a device there is no class: calls do nothing and
    /// answer the default value.
    /// </summary>
    internal static class AndroidReflection
    {
        public static object GetAndroidInstance(string pClassName)
        {
            return new AndroidJavaClass(pClassName);
        }

        public static T CallStatic<T>(object pJavaClass, string pMethodName, object[] pArguments)
        {
            var javaClass = pJavaClass as AndroidJavaObject;
            return javaClass == null ? default(T) : javaClass.CallStatic<T>(pMethodName, pArguments);
        }

        public static void CallStatic(object pJavaClass, string pMethodName, object[] pArguments)
        {
            var javaClass = pJavaClass as AndroidJavaObject;
            if (javaClass != null)
                javaClass.CallStatic(pMethodName, pArguments);
        }
    }
}
