// Stand-in for the Unity engine: console logging, game objects and the per-frame Update call.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public class Object
    {
        /// <summary>
        /// The stand-in loads no scenes, so every object already survives them.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        private static readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        /// <summary>
        /// Creates T through its pointer constructor, as the Il2Cpp runtime does for a registered
        /// type.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            if (!ClassInjector.IsRegistered(typeof(T)))
            {
                throw new InvalidOperationException(typeof(T).Name + " is not registered in Il2Cpp");
            }
            T component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            components.Add(component);
            return component;
        }

        /// <summary>
        /// Runs one frame: sends Update to every component, as Unity does.
        /// </summary>
        public static void RunFrame()
        {
            foreach (MonoBehaviour component in components)
            {
                MethodInfo update = component.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                update?.Invoke(component, null);
            }
        }
    }

    public class MonoBehaviour : Object
    {
        public MonoBehaviour(IntPtr pointer)
        {
        }
    }
}
