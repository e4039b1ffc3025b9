// Stand-in for Unity's engine (UnityEngine), which cannot be had here: only the MonoBehaviour
// members that this plug-in and the other stand-ins call.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        /// <summary>
        /// Calls the parameterless method of that name on this object if it has one, as Unity does
        /// for OnEnable and OnDestroy.
        /// </summary>
        public void SendMessage(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null)
            {
                method.Invoke(this, null);
            }
        }
    }
}
