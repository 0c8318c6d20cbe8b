// Stand-in for LethalConfig (the in-game mod config menu): not LethalConfig itself. It keeps each mod's
// description and items, so a host can change an entry or press a button as a player would in the menu.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;

namespace LethalConfig
{
    [BepInPlugin("ainavt.lc.lethalconfig", "LethalConfig", "1.0.0")]
    public sealed class LethalConfigPlugin : BaseUnityPlugin { }

    public sealed class ModMenu
    {
        public string Description { get; internal set; }
        public List<BaseConfigItem> Items { get; } = new List<BaseConfigItem>();
    }

    public static class LethalConfigManager
    {
        /// <summary>Every mod's menu, filed by the mod's assembly.</summary>
        public static Dictionary<Assembly, ModMenu> Mods { get; } = new Dictionary<Assembly, ModMenu>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetModDescription(string description) => Menu(Assembly.GetCallingAssembly()).Description = description;

        public static void AddConfigItem(BaseConfigItem configItem, Assembly assembly) => Menu(assembly).Items.Add(configItem);

        private static ModMenu Menu(Assembly assembly)
        {
            if (!Mods.TryGetValue(assembly, out var menu)) Mods[assembly] = menu = new ModMenu();
            return menu;
        }
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public class BaseOptions
    {
        public bool RequiresRestart { get; set; } = true;
    }

    public sealed class IntSliderOptions : BaseOptions
    {
        public int Min { get; set; }
        public int Max { get; set; }
    }

    public sealed class FloatSliderOptions : BaseOptions
    {
        public float Min { get; set; }
        public float Max { get; set; }
    }

    public sealed class BoolCheckBoxOptions : BaseOptions { }

    public sealed class EnumDropDownOptions : BaseOptions { }
}

namespace LethalConfig.ConfigItems
{
    using Options;

    public abstract class BaseConfigItem
    {
        public string Section { get; protected set; }
        public string Name { get; protected set; }
    }

    /// <summary>An item bound to a config entry; setting Entry.BoxedValue is the menu's change.</summary>
    public abstract class BaseValueConfigItem : BaseConfigItem
    {
        protected BaseValueConfigItem(ConfigEntryBase entry)
        {
            Entry = entry;
            Section = entry.Definition.Section;
            Name = entry.Definition.Key;
        }

        public ConfigEntryBase Entry { get; }
    }

    public sealed class IntSliderConfigItem : BaseValueConfigItem
    {
        /// <summary>
        /// This and the other item constructors in this stub ignore their options, unlike
        /// LethalConfig, which uses them for the slider range and for whether a change asks for a
        /// restart.
        /// </summary>
        public IntSliderConfigItem(ConfigEntry<int> entry, IntSliderOptions options) : base(entry) { }
    }

    public sealed class FloatSliderConfigItem : BaseValueConfigItem
    {
        public FloatSliderConfigItem(ConfigEntry<float> entry, FloatSliderOptions options) : base(entry) { }
    }

    public sealed class BoolCheckBoxConfigItem : BaseValueConfigItem
    {
        public BoolCheckBoxConfigItem(ConfigEntry<bool> entry, BoolCheckBoxOptions options) : base(entry) { }
    }

    public sealed class EnumDropDownConfigItem<T> : BaseValueConfigItem where T : Enum
    {
        public EnumDropDownConfigItem(ConfigEntry<T> entry, EnumDropDownOptions options) : base(entry) { }
    }

    public sealed class GenericButtonConfigItem : BaseConfigItem
    {
        /// <summary>
        /// The description and button text are dropped in this stub, unlike LethalConfig, which
        /// shows them in the menu.
        /// </summary>
        public GenericButtonConfigItem(string section, string name, string description, string buttonText, Action buttonHandler)
        {
            Section = section;
            Name = name;
            ButtonHandler = buttonHandler;
        }
        /// <summary>What the menu runs when the button is clicked.</summary>
        public Action ButtonHandler { get; }
    }
}
