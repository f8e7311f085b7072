// Stand-in for BepInEx (IL2CPP), the plugin host: only the attribute and base class the plugin uses.
using System;

namespace BepInEx
{
    /// <summary>
    /// Marks the class that the host creates and loads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
        }
    }
}

namespace BepInEx.IL2CPP
{
    /// <summary>
    /// Base of an IL2CPP plugin. The host calls Load once after creating it.
    /// </summary>
    public abstract class BasePlugin
    {
        public abstract void Load();
    }
}
