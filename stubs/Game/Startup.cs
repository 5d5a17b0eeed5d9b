/*
 * Stand-in for RimWorld's start of a mod (Verse, LudeonTK), which can't be had here: a mod folder is
 * loaded as the game loads it (Assemblies/*.dll, Languages/English/Keyed/*.xml), its Mod subclass
 * is constructed, [StaticConstructorOnStartup] classes are run, and mod settings, the settings
 * window, Keyed translations and the debug actions menu work as the game's do, with no GUI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute
    {
    }

    public class ModContentPack
    {
        public readonly string RootDir;
        public string FolderName => Path.GetFileName(Path.GetFullPath(RootDir).TrimEnd(Path.DirectorySeparatorChar));

        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
        }
    }

    public static class GenFilePaths
    {
        /// <summary>Where mod settings files are kept between starts.</summary>
        public static string ConfigFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RimWorldStandIn", "Config");
    }

    public static class LoadedModManager
    {
        public static readonly List<Assembly> RunningAssemblies = new List<Assembly>();
        public static readonly List<Mod> ModHandles = new List<Mod>();

        /// <summary>Loads a mod from its folder in the order the game does: assemblies, Keyed texts, the Mod subclass, then the static constructors.</summary>
        public static ModContentPack LoadMod(string rootDir)
        {
            var content = new ModContentPack(rootDir);
            var assemblies = new List<Assembly>();
            string asmDir = Path.Combine(rootDir, "Assemblies");
            foreach (string file in Directory.Exists(asmDir) ? Directory.GetFiles(asmDir, "*.dll") : new string[0])
            {
                // An assembly already loaded under that name (a host that references it) is reused.
                string name = AssemblyName.GetAssemblyName(file).Name;
                assemblies.Add(AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file));
            }
            RunningAssemblies.AddRange(assemblies.Except(RunningAssemblies));
            Translator.LoadKeyed(Path.Combine(rootDir, "Languages", "English", "Keyed"));

            var types = assemblies.SelectMany(a => a.GetTypes()).ToList();
            foreach (Type type in types.Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
                ModHandles.Add((Mod)Activator.CreateInstance(type, content));
            foreach (Type type in types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            return content;
        }
    }

    public abstract class ModSettings : IExposable
    {
        public virtual void ExposeData()
        {
        }
    }

    public abstract class Mod
    {
        private readonly ModContentPack content;
        private ModSettings modSettings;

        protected Mod(ModContentPack content)
        {
            this.content = content;
        }

        public ModContentPack Content => content;

        private string SettingsPath => Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + content.FolderName + "_" + GetType().Name + ".xml");

        /// <summary>Loads the settings file written at an earlier start, or makes new settings.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                if (File.Exists(SettingsPath))
                {
                    Scribe.InitLoading(SettingsPath);
                    if (Scribe.EnterNode("ModSettings"))
                        modSettings.ExposeData();
                    Scribe.FinalizeLoading();
                }
            }
            return (T)modSettings;
        }

        public virtual void WriteSettings()
        {
            if (modSettings == null)
                return;
            Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
            Scribe.InitWriting(SettingsPath, "SettingsBlock");
            Scribe.EnterNode("ModSettings");
            modSettings.ExposeData();
            Scribe.FinalizeWriting();
        }

        public virtual string SettingsCategory() => "";

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }
    }

    /// <summary>The game's mod settings window: each draw shows the mod's page, and closing it saves the settings.</summary>
    public class Dialog_ModSettings
    {
        public readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
        }

        public void DoWindowContents(Rect inRect) => mod.DoSettingsWindowContents(inRect);

        public void Close() => mod.WriteSettings();
    }

    /// <summary>
    /// Lays out the page top to bottom into Lines, numbering the controls from 1. A player's input
    /// (Input) is taken by the control with that number on the next draw: a radio button reports a
    /// click, a slider returns the new value within its range.
    /// </summary>
    public class Listing_Standard
    {
        public static readonly List<string> Lines = new List<string>();
        public static (int control, float value)? Input;
        private int controls;

        public void Begin(Rect rect)
        {
            Lines.Clear();
            controls = 0;
        }

        public void End() => Input = null;

        public void Gap(float gapHeight = 12f) => Lines.Add("");

        public void Label(string label) => Lines.Add(label);

        public bool RadioButton(string label, bool active)
        {
            bool clicked = TakeInput(out _);
            Lines.Add($"[{controls}] ({(active ? "*" : " ")}) {label}");
            return clicked;
        }

        public float Slider(float val, float min, float max)
        {
            if (TakeInput(out float input))
                val = Mathf.Clamp(input, min, max);
            Lines.Add($"[{controls}] slider {val:0.###} ({min:0.###} to {max:0.###})");
            return val;
        }

        private bool TakeInput(out float value)
        {
            controls++;
            value = Input?.value ?? 0f;
            return Input?.control == controls;
        }
    }

    public struct TaggedString
    {
        private readonly string rawText;

        public TaggedString(string rawText)
        {
            this.rawText = rawText;
        }

        public string Resolve() => rawText;
        public override string ToString() => rawText;
        public static implicit operator string(TaggedString s) => s.rawText;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
    }

    public static class Translator
    {
        private static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        /// <summary>Reads each file's LanguageData entries, one key per element.</summary>
        public static void LoadKeyed(string folder)
        {
            if (!Directory.Exists(folder))
                return;
            foreach (string file in Directory.GetFiles(folder, "*.xml"))
                foreach (XElement entry in XDocument.Load(file).Root.Elements())
                    keyed[entry.Name.LocalName] = entry.Value.Replace("\\n", "\n");
        }

        /// <summary>Fills {0}, {1}, ... from the arguments; a missing key shows the key itself.</summary>
        public static TaggedString Translate(this string key, params object[] args)
        {
            string text = keyed.TryGetValue(key, out string found) ? found : key;
            for (int i = 0; i < args.Length; i++)
                text = text.Replace("{" + i + "}", Convert.ToString(args[i]));
            return text;
        }
    }

    public class DebugTool
    {
        public readonly string label;
        public readonly Action clickAction;

        public DebugTool(string label, Action clickAction)
        {
            this.label = label;
            this.clickAction = clickAction;
        }
    }

    public static class DebugTools
    {
        public static DebugTool curTool;
    }
}

namespace LudeonTK
{
    [AttributeUsage(AttributeTargets.Method)]
    public class DebugActionAttribute : Attribute
    {
        public readonly string category;
        public readonly string name;

        public DebugActionAttribute(string category = null, string name = null)
        {
            this.category = category;
            this.name = name;
        }
    }

    /// <summary>The debug actions menu: every [DebugAction] method of the game and the loaded mods.</summary>
    public static class Dialog_Debug
    {
        public static List<MethodInfo> AllActions() => Verse.LoadedModManager.RunningAssemblies.Append(typeof(Dialog_Debug).Assembly)
            .SelectMany(a => a.GetTypes())
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(m => m.IsDefined(typeof(DebugActionAttribute), false))
            .ToList();

        public static string Label(MethodInfo action)
        {
            var attr = action.GetCustomAttribute<DebugActionAttribute>();
            return attr.category + ": " + (attr.name ?? action.Name);
        }

        public static void Run(MethodInfo action) => action.Invoke(null, null);
    }
}
