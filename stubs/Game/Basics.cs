// Stands in for the game's API (basics, localization, Unity's key codes and Steam): a plain
// replacement with the members HarbourParty calls, so the mod builds and runs without the game.
using System;
using System.Collections.Generic;

namespace Mafi {
    public static class Log {
        public static void Info(string message) { Console.WriteLine("[info] " + message); }

        public static void Warning(string message) { Console.WriteLine("[warning] " + message); }
    }

    public readonly struct Option<T> where T : class {
        private readonly T m_value;

        public Option(T value) { m_value = value; }

        public bool HasValue => m_value != null;

        public T Value => m_value ?? throw new InvalidOperationException("Option has no value.");

        public static implicit operator Option<T>(T value) => new Option<T>(value);
    }

    public interface IConfig { }

    public readonly struct VersionSlim { }

    /// <summary>Colours style the UI only, which draws nothing here.</summary>
    public readonly struct ColorRgba {
        public static ColorRgba DarkGray => default;
        public static ColorRgba LightGray => default;
        public static ColorRgba Gold => default;
        public static ColorRgba Gray => default;
        public static ColorRgba Green => default;
        public static ColorRgba Red => default;
    }

    public readonly struct Quantity {
        public readonly int Value;

        public Quantity(int value) { Value = value; }
    }

    /// <summary>Collects what the game offers to mods; the host registers the world's parts here.</summary>
    public sealed class DependencyResolverBuilder {
        private readonly Dictionary<Type, object> m_instances = new Dictionary<Type, object>();

        public void Register<T>(T instance) where T : class { m_instances[typeof(T)] = instance; }

        public DependencyResolver BuildResolver() => new DependencyResolver(new Dictionary<Type, object>(m_instances));
    }

    /// <summary>Hands out what the host registered, and throws for any other type.</summary>
    public sealed class DependencyResolver {
        private readonly Dictionary<Type, object> m_instances;

        internal DependencyResolver(Dictionary<Type, object> instances) { m_instances = instances; }

        public T Resolve<T>() where T : class {
            if (!m_instances.TryGetValue(typeof(T), out object instance)) {
                throw new InvalidOperationException("No dependency registered for " + typeof(T).Name + ".");
            }
            return (T)instance;
        }
    }
}

namespace Mafi.Collections {
    public class Lyst<T> : List<T> { }

    public class Dict<TKey, TValue> : Dictionary<TKey, TValue> { }
}

namespace Mafi.Localization {
    /// <summary>A translated text; ToString gives the text.</summary>
    public readonly struct LocStr {
        public readonly string TranslatedString;

        public LocStr(string text) { TranslatedString = text; }

        public override string ToString() => TranslatedString;
    }

    public readonly struct LocStrFormatted {
        public readonly string Value;

        public LocStrFormatted(string value) { Value = value; }
    }

    public static class LocExtensions {
        public static LocStrFormatted AsLoc(this string text) => new LocStrFormatted(text);
    }
}

namespace UnityEngine {
    public enum KeyCode { F4 }
}

namespace Steamworks {
    /// <summary>Steam is not running here: the client is never valid, so the captain is named after the machine.</summary>
    public static class SteamClient {
        public static bool IsValid => false;

        public static bool IsLoggedOn => false;

        public static string Name => null;
    }
}
