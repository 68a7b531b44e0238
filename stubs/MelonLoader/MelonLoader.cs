// Stand-in for MelonLoader (the mod loader): MelonMod, MelonLogger, MelonPreferences and
// MelonInfo, plus the loader's own small part (MelonHost), which loads a mod by its MelonInfo and
// drives its callbacks frame by frame. Not the loader: no game is hooked.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Tomlet;
using Tomlet.Models;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>The stand-in loader needs only the mod's type; name, version and author go unused.</summary>
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; }

        public Type SystemType { get; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    /// <summary>One line a message on standard output; warnings and errors are marked.</summary>
    public static class MelonLogger
    {
        public static void Msg(string txt) { Console.WriteLine(txt); }
        public static void Msg(string txt, params object[] args) { Msg(string.Format(txt, args)); }
        public static void Warning(string txt) { Console.WriteLine("[WARNING] " + txt); }
        public static void Warning(string txt, params object[] args) { Warning(string.Format(txt, args)); }
        public static void Error(string txt) { Console.WriteLine("[ERROR] " + txt); }
        public static void Error(string txt, params object[] args) { Error(string.Format(txt, args)); }

        public sealed class Instance
        {
            public void Msg(string txt) { MelonLogger.Msg(txt); }
            public void Msg(string txt, params object[] args) { MelonLogger.Msg(txt, args); }
            public void Warning(string txt) { MelonLogger.Warning(txt); }
            public void Warning(string txt, params object[] args) { MelonLogger.Warning(txt, args); }
            public void Error(string txt) { MelonLogger.Error(txt); }
            public void Error(string txt, params object[] args) { MelonLogger.Error(txt, args); }
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// Settings from the preferences file (TOML): a key in table [Category] gives an entry its
    /// value, else the entry keeps its default.
    /// </summary>
    public static class MelonPreferences
    {
        public static string FilePath { get; set; } = Path.Combine("UserData", "MelonPreferences.cfg");

        private static TomlDocument _file;

        /// <summary>The file is read afresh here, as the loader reads it at start.</summary>
        public static void CreateCategory(string identifier, string displayName)
        {
            _file = File.Exists(FilePath) ? new TomlParser().Parse(File.ReadAllText(FilePath)) : null;
        }

        public static MelonPreferences_Entry<T> CreateEntry<T>(string categoryIdentifier, string identifier, T defaultValue, string displayName)
        {
            var entry = new MelonPreferences_Entry<T> { Value = defaultValue };
            if (_file == null || !_file.ContainsKey(categoryIdentifier)) return entry;
            var table = _file.GetSubTable(categoryIdentifier);
            if (!table.ContainsKey(identifier)) return entry;
            object raw = table.GetValue(identifier) switch
            {
                TomlBoolean b => b.Value,
                TomlLong l => l.Value,
                TomlDouble d => d.Value,
                TomlString s => s.Value,
                var other => other.StringValue,
            };
            try
            {
                // An integer written for a float entry reads as that number.
                entry.Value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                MelonLogger.Warning("[MelonPreferences] " + categoryIdentifier + "." + identifier + ": " + e.Message + ", default kept");
            }
            return entry;
        }
    }

    /// <summary>
    /// The loader's part: loads a mod from its assembly through MelonInfo, calls OnInitializeMelon,
    /// OnSceneWasLoaded on each scene load, runs frames and, at the end, OnDeinitializeMelon.
    /// </summary>
    public static class MelonHost
    {
        private static readonly List<MelonMod> Mods = new List<MelonMod>();

        static MelonHost()
        {
            // No scene here comes from the build settings, so the build index is -1, as Unity gives for those.
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                foreach (var mod in Mods.ToArray()) mod.OnSceneWasLoaded(-1, scene.name);
            };
        }

        public static MelonMod Load(string assemblyPath)
        {
            var assembly = Assembly.LoadFrom(assemblyPath);
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(assemblyPath + " carries no MelonInfo: not a mod");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance();
            Mods.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }

        /// <summary>One frame: the clock moves by deltaTime, then fixed update, the physics step, update and late update.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            foreach (var mod in Mods) mod.OnFixedUpdate();
            Physics.Simulate(Time.fixedDeltaTime);
            foreach (var mod in Mods) mod.OnUpdate();
            foreach (var mod in Mods) mod.OnLateUpdate();
        }

        public static void Unload()
        {
            foreach (var mod in Mods) mod.OnDeinitializeMelon();
            Mods.Clear();
        }
    }
}
