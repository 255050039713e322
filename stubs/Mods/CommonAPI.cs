// Stand-in for CommonAPI, the add-ons' shared library (not served): custom key binds read from the
// input stand-in, and the item picker, which shows the items its filter lets through.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CommonAPI.Systems
{
    public struct BuiltinKey
    {
        public int id;
        public CombineKey key;
    }

    public class PressKeyBind
    {
        public BuiltinKey defaultBind;

        /// <summary>True on the frame the bound key (the player's override, else the default) comes up.</summary>
        public bool keyValue
        {
            get
            {
                CombineKey bind = VFInput.override_keys[defaultBind.id].IsNull() ? defaultBind.key : VFInput.override_keys[defaultBind.id];
                return !bind.IsNull() && Input.GetKeyUp((KeyCode)bind.keyCode);
            }
        }
    }

    public static class CustomKeyBindSystem
    {
        public static readonly Dictionary<string, PressKeyBind> KeyBinds = new Dictionary<string, PressKeyBind>();

        public static PressKeyBind GetKeyBind(string id) => KeyBinds.TryGetValue(id, out PressKeyBind bind) ? bind : null;
    }

    public static class UIItemPickerExtension
    {
        public static bool isOpen;
        public static Vector2 position;
        public static List<ItemProto> shown = new List<ItemProto>();
        static Action<ItemProto> onReturn;

        /// <summary>Opens the picker at pos with the items the filter lets through.</summary>
        public static void Popup(Vector2 pos, Action<ItemProto> onReturn, Func<ItemProto, bool> filter)
        {
            isOpen = true;
            position = pos;
            UIItemPickerExtension.onReturn = onReturn;
            shown.Clear();
            foreach (ItemProto item in LDB.items.dataArray) if (filter(item)) shown.Add(item);
        }

        /// <summary>The player's pick, or null when the picker is closed without one.</summary>
        public static void Pick(ItemProto item)
        {
            isOpen = false;
            onReturn?.Invoke(item);
        }
    }
}
