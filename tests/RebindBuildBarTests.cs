/*
 * Runs the build-bar add-on's Update through a press frame and a release frame, then checks
 * whether the first slot of category 2 was cleared. Frame rebuilds the ten category buttons, moves
 * the pointer and adds one key before each Update. Each test sets the key override first and
 * restores the shared state afterward.
 */
using System.Collections.Generic;
using CommonAPI.Systems;
using UnityEngine;
using Xunit;
using Bar = RebindBuildBar.Patches;

namespace ModsPatch.Tests
{
    public class RebindBuildBarTests
    {
        /// <summary>One frame: the pointer over button hover (0: none) at x, key in the given set, then the add-on's Update.</summary>
        static void Frame(int hover, float x, HashSet<KeyCode> keys, KeyCode key)
        {
            // Buttons 1 to 10 are replaced every frame, and slot 0 is left alone, so a hover of 0
            // puts the pointer over no button.
            for (int i = 1; i <= 10; i++) Bar.buildMenu.childButtons[i] = new UIButton { isPointerEnter = i == hover };
            Input.mousePosition = new Vector3(x, 100, 0);
            // Both sets are emptied on every frame, so the press shows only in the first frame and
            // the release only in the second.
            Input.KeysDown.Clear();
            Input.KeysUp.Clear();
            keys.Add(key);
            Bar.Update();
        }

        /// <summary>
        /// Press and release must land on the same non-zero button. A pointer drift of 8 still
        /// clears the slot while a drift of 9 does not. The last row rebinds the action to F1 and
        /// clears with F1 over button 10.
        /// </summary>
        [Theory]
        [InlineData(3, 3, 8f, KeyCode.Delete, KeyCode.None, true)]
        [InlineData(3, 3, 9f, KeyCode.Delete, KeyCode.None, false)]
        [InlineData(3, 4, 0f, KeyCode.Delete, KeyCode.None, false)]
        [InlineData(0, 0, 0f, KeyCode.Delete, KeyCode.None, false)]
        [InlineData(10, 10, 0f, KeyCode.F1, KeyCode.F1, true)]
        public void BarIsClearedOnlyByAClickOnOneCategoryButton(int down, int up, float move, KeyCode key, KeyCode rebound, bool cleared)
        {
            World.New();
            Bar.buildMenu = new UIBuildMenu { currentCategory = 2 };
            UIBuildMenu.protoIds[2, 0] = 2001;
            int id = CustomKeyBindSystem.GetKeyBind("ClearBuildBar").defaultBind.id;
            VFInput.override_keys[id] = new CombineKey((int)rebound);
            try
            {
                Frame(down, 100, Input.KeysDown, key);
                Frame(up, 100 + move, Input.KeysUp, key);
                Assert.Equal(cleared, UIBuildMenu.protoIds[2, 0] == 0);
            }
            finally
            {
                // The override table and the menu are static, so they are reset here even when the
                // assertion fails.
                VFInput.override_keys[id] = default;
                Input.KeysDown.Clear();
                Input.KeysUp.Clear();
                Bar.buildMenu = null;
            }
        }
    }
}
