// Stand-in for MelonLoader, the mod loader that runs inside the game. It is not served by any
// registry reached here, so this holds only what the mod and its host (example/) use: the mod base
// class, its logger and the two attributes through which the loader finds the mod.
using System;

namespace MelonLoader;

public abstract class MelonMod
{
    public MelonLogger.Instance LoggerInstance { get; } = new();

    public virtual void OnInitializeMelon()
    {
    }

    public virtual void OnDeinitializeMelon()
    {
    }

    public virtual void OnUpdate()
    {
    }

    public virtual void OnGUI()
    {
    }
}

public static class MelonLogger
{
    public sealed class Instance
    {
        public void Msg(string text)
        {
            Console.WriteLine(text);
        }

        public void Warning(string text)
        {
            Console.WriteLine("[WARNING] " + text);
        }

        public void Error(string text)
        {
            Console.WriteLine("[ERROR] " + text);
        }
    }
}

/// <summary>
/// Names the mod class that the loader creates.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        Type = type;
    }

    public Type Type { get; }
}

/// <summary>
/// Names the game the mod is for; without names, any game.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonGameAttribute : Attribute
{
    public MelonGameAttribute(string developer = null, string name = null)
    {
    }
}
