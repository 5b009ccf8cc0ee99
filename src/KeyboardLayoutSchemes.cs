/*
 * Holds the default key layouts for in-game commands and routes reads and writes of the player's
 * bindings through the PlayerProfile singleton. The static constructor builds the lookup tables:
 * two default keys per command, the UI button types that share each command-panel slot,
 * localisation keys for displayable keys, and the list of keys that cannot be bound. Runtime
 * queries go from a command or a button type to the bound KeyCode and then to Unity's Input.
 * Binding edits in a settings screen rely on StoreOriginalSettings having taken a snapshot first,
 * because IsKeyboardSettingsChanged and the reset methods read that snapshot.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

internal static class KeyboardLayoutSchemes
{
    /// <summary>
    /// Default keys per command: index 0 of each array belongs to layout scheme 0 and index 1 to
    /// scheme 1. GetScheme reads them by casting a KeyboardLayoutScheme to int, so every array
    /// needs an entry for each scheme value used.
    /// </summary>
    internal static Dictionary<KeyboardCommand, KeyCode[]> schemes;
    /// <summary>
    /// Maps a command-panel or factory command to every UI button type that can take that slot.
    /// GetHotkey searches it in reverse, from a button type back to the command whose key it
    /// shares.
    /// </summary>
    internal static Dictionary<KeyboardCommand, InGameUI.CommandButtonType[]> KeyboardCommandToButtonType;
    /// <summary>
    /// Filled in the constructor, indexed by KeyboardCommand value. Entries whose command has no
    /// default keys stay null.
    /// </summary>
    private static KeyCode[][] schemesArray;

    /// <summary>
    /// Snapshot of both binding profiles, slot 0 and slot 1, taken by StoreOriginalSettings. Both
    /// slots stay null until that call, so the compare and reset methods below need it to have run
    /// first.
    /// </summary>
    private static Dictionary<KeyboardCommand, KeyCode>[] originalKeyBindings = new Dictionary<KeyboardCommand, KeyCode>[2];

    /// <summary>
    /// Layout scheme active when the snapshot was taken. ResetOriginalSettings restores it.
    /// </summary>
    private static KeyboardLayoutScheme originalKeyboardLayoutScheme;

    /// <summary>
    /// First command value counted as a tab rather than a command button.
    /// GetCommandNameByKeyboardCommand restarts its numbering here, so values 15 to 19 are labelled
    /// 1 to 5.
    /// </summary>
    public const int tabsIndex = 15;
    /// <summary>
    /// Number of command-panel slots, matching the twenty CommandPanel entries in the default
    /// tables.
    /// </summary>
    public const int commandPositionCount = 20;

    /// <summary>
    /// Keys that may be shown and bound, each mapped to the localisation key for its label. The
    /// constructor adds every KeyCode missing from this table to unbindableKeys.
    /// </summary>
    internal static Dictionary<KeyCode, string> keyCodesAndLocalisationKeys;
    /// <summary>
    /// Keys the player may not bind. It starts with modifier keys, Escape and the first three mouse
    /// buttons, and grows in the constructor by every KeyCode with no localisation entry.
    /// </summary>
    internal static List<KeyCode> unbindableKeys;
    /// <summary>
    /// Localisation keys for command names shown in the binding UI. Commands absent here, such as
    /// factory commands, get an empty name from GetCommandNameByKeyboardCommand.
    /// </summary>
    internal static Dictionary<KeyboardCommand, string> commandNames;

    static KeyboardLayoutSchemes()
    {
        // Example: CommandPanel01 defaults to S in scheme 0 and Q in scheme 1. Factory commands
        // use the same key in both schemes, so in scheme 1 Q is shared by CommandPanel01 and
        // Factory01.
        schemes = new Dictionary<KeyboardCommand, KeyCode[]>()
        {
            {KeyboardCommand.CommandPanel01, new KeyCode[] {KeyCode.S, KeyCode.Q}},
            {KeyboardCommand.CommandPanel02, new KeyCode[] {KeyCode.M, KeyCode.W}},
            {KeyboardCommand.CommandPanel03, new KeyCode[] {KeyCode.R, KeyCode.E}},
            {KeyboardCommand.CommandPanel04, new KeyCode[] {KeyCode.G, KeyCode.R}},
            {KeyboardCommand.CommandPanel05, new KeyCode[] {KeyCode.A, KeyCode.T}},
            {KeyboardCommand.CommandPanel06, new KeyCode[] {KeyCode.W, KeyCode.A}},
            {KeyboardCommand.CommandPanel07, new KeyCode[] {KeyCode.E, KeyCode.S}},
            {KeyboardCommand.CommandPanel08, new KeyCode[] {KeyCode.C, KeyCode.D}},
            {KeyboardCommand.CommandPanel09, new KeyCode[] {KeyCode.D, KeyCode.F}},
            {KeyboardCommand.CommandPanel10, new KeyCode[] {KeyCode.F, KeyCode.G}},
            {KeyboardCommand.CommandPanel11, new KeyCode[] {KeyCode.Q, KeyCode.Z}},
            {KeyboardCommand.CommandPanel12, new KeyCode[] {KeyCode.H, KeyCode.X}},
            {KeyboardCommand.CommandPanel13, new KeyCode[] {KeyCode.X, KeyCode.C}},
            {KeyboardCommand.CommandPanel14, new KeyCode[] {KeyCode.V, KeyCode.V}},
            {KeyboardCommand.CommandPanel15, new KeyCode[] {KeyCode.Y, KeyCode.B}},
            {KeyboardCommand.CommandPanel16, new KeyCode[] {KeyCode.F1, KeyCode.F1}},
            {KeyboardCommand.CommandPanel17, new KeyCode[] {KeyCode.F2, KeyCode.F2}},
            {KeyboardCommand.CommandPanel18, new KeyCode[] {KeyCode.F3, KeyCode.F3}},
            {KeyboardCommand.CommandPanel19, new KeyCode[] {KeyCode.F4, KeyCode.F4}},
            {KeyboardCommand.CommandPanel20, new KeyCode[] {KeyCode.F5, KeyCode.F5}},
            {KeyboardCommand.Factory01, new KeyCode[] {KeyCode.Q, KeyCode.Q}},
            {KeyboardCommand.Factory02, new KeyCode[] {KeyCode.W, KeyCode.W}},
            {KeyboardCommand.Factory03, new KeyCode[] {KeyCode.E, KeyCode.E}},
            {KeyboardCommand.Factory04, new KeyCode[] {KeyCode.R, KeyCode.R}},
            {KeyboardCommand.Factory05, new KeyCode[] {KeyCode.T, KeyCode.T}},
            {KeyboardCommand.Factory06, new KeyCode[] {KeyCode.A, KeyCode.A}},
            {KeyboardCommand.Factory07, new KeyCode[] {KeyCode.S, KeyCode.S}},
            {KeyboardCommand.Factory08, new KeyCode[] {KeyCode.D, KeyCode.D}},
            {KeyboardCommand.Factory09, new KeyCode[] {KeyCode.F, KeyCode.F}},
            {KeyboardCommand.Factory10, new KeyCode[] {KeyCode.G, KeyCode.G}},
            {KeyboardCommand.Factory11, new KeyCode[] {KeyCode.Z, KeyCode.Z}},
            {KeyboardCommand.Factory12, new KeyCode[] {KeyCode.X, KeyCode.X}},
            {KeyboardCommand.Factory13, new KeyCode[] {KeyCode.C, KeyCode.C}},
            {KeyboardCommand.FactoryCancel, new KeyCode[] {KeyCode.V, KeyCode.V}},
            {KeyboardCommand.FactoryConfirm, new KeyCode[] {KeyCode.B, KeyCode.B}},
            {KeyboardCommand.ScrollUp, new KeyCode[] {KeyCode.UpArrow, KeyCode.UpArrow}},
            {KeyboardCommand.ScrollDown, new KeyCode[] {KeyCode.DownArrow, KeyCode.DownArrow}},
            {KeyboardCommand.ScrollLeft, new KeyCode[] {KeyCode.LeftArrow, KeyCode.LeftArrow}},
            {KeyboardCommand.ScrollRight, new KeyCode[] {KeyCode.RightArrow, KeyCode.RightArrow}},
            {KeyboardCommand.RotateLeft, new KeyCode[] {KeyCode.I, KeyCode.I}},
            {KeyboardCommand.RotateRight, new KeyCode[] {KeyCode.O, KeyCode.O}},
            {KeyboardCommand.ResetCamera, new KeyCode[] {KeyCode.K, KeyCode.K}},
            {KeyboardCommand.PauseMode, new KeyCode[] {KeyCode.Space, KeyCode.Space}},
            {KeyboardCommand.QuickSave, new KeyCode[] {KeyCode.F7, KeyCode.F7}},
            {KeyboardCommand.QuickLoad, new KeyCode[] {KeyCode.F9, KeyCode.F9}},
            {KeyboardCommand.Signal, new KeyCode[] {KeyCode.L, KeyCode.L}},
            {KeyboardCommand.SignalAttack, new KeyCode[] {KeyCode.H, KeyCode.H}},
            {KeyboardCommand.SignalDefense, new KeyCode[] {KeyCode.J, KeyCode.J}},
            {KeyboardCommand.SubselectGeneral, new KeyCode[] {KeyCode.Tab, KeyCode.Tab}},
            {KeyboardCommand.MinorRequest, new KeyCode[] {KeyCode.F10, KeyCode.F10}},
            {KeyboardCommand.MajorRequest, new KeyCode[] {KeyCode.F11, KeyCode.F11}},
        };

        // Several button types can share one slot and therefore one key. For example, AttackButton
        // and FocusTargetButton both resolve to the key of CommandPanel05. None maps to an empty
        // array, so it never matches a button.
        KeyboardCommandToButtonType = new Dictionary<KeyboardCommand, InGameUI.CommandButtonType[]>()
        {
            {KeyboardCommand.None, new InGameUI.CommandButtonType[] {}},
            {KeyboardCommand.CommandPanel01, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.StopButton}},
            {KeyboardCommand.CommandPanel02, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.MoveButton}},
            {KeyboardCommand.CommandPanel03, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.RotateButton}},
            {KeyboardCommand.CommandPanel04, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.AttackGroundButton}},
            {KeyboardCommand.CommandPanel05, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.AttackButton, InGameUI.CommandButtonType.FocusTargetButton}},
            {KeyboardCommand.CommandPanel06, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.LayButton, InGameUI.CommandButtonType.StandButton, InGameUI.CommandButtonType.BackMoveButton}},
            {KeyboardCommand.CommandPanel07, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.UnloadPassengersButton, InGameUI.CommandButtonType.UnloadAllButton, InGameUI.CommandButtonType.LoadButton, InGameUI.CommandButtonType.UnloadToPointButton, InGameUI.CommandButtonType.FlakBarrageButton}},
            {KeyboardCommand.CommandPanel08, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.SatchelChargeButton, InGameUI.CommandButtonType.OpenHatchButton, InGameUI.CommandButtonType.CloseHatchButton, InGameUI.CommandButtonType.DetonateTNTButton, InGameUI.CommandButtonType.DisarmMineButton, InGameUI.CommandButtonType.SeaMineButton}},
            {KeyboardCommand.CommandPanel09, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.DeployHeavyGunButton, InGameUI.CommandButtonType.UndeployHeavyGunButton, InGameUI.CommandButtonType.RAMButton, InGameUI.CommandButtonType.LaunchTorpedoButton}},
            {KeyboardCommand.CommandPanel10, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FortifiedButton, InGameUI.CommandButtonType.DigInButton, InGameUI.CommandButtonType.ScatterButton}},
            {KeyboardCommand.CommandPanel11, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.OffensiveButton}},
            {KeyboardCommand.CommandPanel12, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.SmokeGrenadeTank, InGameUI.CommandButtonType.SmokeGrenadeSoldier, InGameUI.CommandButtonType.AmmoResupplyButton, InGameUI.CommandButtonType.HealingButton, InGameUI.CommandButtonType.MedicineHealButton, InGameUI.CommandButtonType.RepairButton, InGameUI.CommandButtonType.DeployFighterButton}},
            {KeyboardCommand.CommandPanel13, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.PanzerfaustButton, InGameUI.CommandButtonType.GrenadeATButton, InGameUI.CommandButtonType.LayTNTButton, InGameUI.CommandButtonType.LayMineButton, InGameUI.CommandButtonType.LayMine2Button, InGameUI.CommandButtonType.DemolishButton, InGameUI.CommandButtonType.RequestTowButton, InGameUI.CommandButtonType.TowButton, InGameUI.CommandButtonType.RescueTowButton, InGameUI.CommandButtonType.RequestRescueTowButton, InGameUI.CommandButtonType.FuelResupplyButton, InGameUI.CommandButtonType.BridgeDeployButton, InGameUI.CommandButtonType.DeployBomberButton, InGameUI.CommandButtonType.BanzaiChargeButton}},
            {KeyboardCommand.CommandPanel14, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.AttackWithAPCRButton, InGameUI.CommandButtonType.AttackWithImprovedHEButton, InGameUI.CommandButtonType.AttackWithFirepower2Button, InGameUI.CommandButtonType.GrenadeButton, InGameUI.CommandButtonType.DeployTorpedoBomberButton, InGameUI.CommandButtonType.FragGrenadesButton, InGameUI.CommandButtonType.ReinforceButton}},
            {KeyboardCommand.CommandPanel15, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.MedkitButton, InGameUI.CommandButtonType.RepairkitButton, InGameUI.CommandButtonType.TransferSupplyButton}},
            {KeyboardCommand.CommandPanel16, new InGameUI.CommandButtonType[] { InGameUI.CommandButtonType.ArtilleryButton, InGameUI.CommandButtonType.ArtilleryBarrageButton}},
            {KeyboardCommand.CommandPanel17, new InGameUI.CommandButtonType[] { InGameUI.CommandButtonType.TacBomberButton }},
            {KeyboardCommand.CommandPanel18, new InGameUI.CommandButtonType[] { InGameUI.CommandButtonType.ReconButton}},
            {KeyboardCommand.CommandPanel19, new InGameUI.CommandButtonType[] { InGameUI.CommandButtonType.HeavyBomberButton }},
            {KeyboardCommand.CommandPanel20, new InGameUI.CommandButtonType[] { InGameUI.CommandButtonType.ParatrooperPlaneButton}},
            {KeyboardCommand.Factory01, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FactoryButton01}},
            {KeyboardCommand.Factory02, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FactoryButton02}},
            {KeyboardCommand.Factory03, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FactoryButton03}},
            {KeyboardCommand.Factory04, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FactoryButton04}},
            {KeyboardCommand.Factory05, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FactoryButton05}},
            {KeyboardCommand.Factory06, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FactoryButton06}},
            {KeyboardCommand.Factory07, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FactoryButton07}},
            {KeyboardCommand.Factory08, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FactoryButton08}},
            {KeyboardCommand.Factory09, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FactoryButton09}},
            {KeyboardCommand.Factory10, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FactoryButton10}},
            {KeyboardCommand.Factory11, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FactoryButton11}},
            {KeyboardCommand.Factory12, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FactoryButton12}},
            {KeyboardCommand.Factory13, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FactoryButton13}},
            {KeyboardCommand.FactoryCancel, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FactoryCancelButton}},
            {KeyboardCommand.FactoryConfirm, new InGameUI.CommandButtonType[] {InGameUI.CommandButtonType.FactoryConfirmButton}},
        };

        // Besides labelling keys, this table decides bindability. Any KeyCode left out of it ends
        // up banned by the loop at the end of the constructor.
        keyCodesAndLocalisationKeys = new Dictionary<KeyCode, string>()
        {
            {KeyCode.None, string.Empty},
            {KeyCode.Backspace, "KeyboardBackspace"},
            {KeyCode.Delete, "KeyboardDelete"},
            {KeyCode.Tab, "KeyboardTab"},
            {KeyCode.Clear, "KeyboardClear"},
            {KeyCode.Pause, "KeyboardPause"},
            {KeyCode.Escape, "KeyboardEscape"},
            {KeyCode.Space, "KeyboardSpace"},
            {KeyCode.Keypad0, "KeyboardNumpad0"},
            {KeyCode.Keypad1, "KeyboardNumpad1"},
            {KeyCode.Keypad2, "KeyboardNumpad2"},
            {KeyCode.Keypad3, "KeyboardNumpad3"},
            {KeyCode.Keypad4, "KeyboardNumpad4"},
            {KeyCode.Keypad5, "KeyboardNumpad5"},
            {KeyCode.Keypad6, "KeyboardNumpad6"},
            {KeyCode.Keypad7, "KeyboardNumpad7"},
            {KeyCode.Keypad8, "KeyboardNumpad8"},
            {KeyCode.Keypad9, "KeyboardNumpad9"},
            {KeyCode.KeypadPeriod, "KeypadPeriod"},
            {KeyCode.KeypadDivide, "KeypadDivide"},
            {KeyCode.KeypadMultiply, "KeypadMultiply"},
            {KeyCode.KeypadMinus, "KeypadMinus"},
            {KeyCode.KeypadPlus, "KeypadPlus"},
            {KeyCode.KeypadEnter, "KeyboardNumpadEnter"},
            {KeyCode.KeypadEquals, "KeypadEquals"},
            {KeyCode.UpArrow, "KeyboardUpArrow"},
            {KeyCode.DownArrow, "KeyboardDownArrow"},
            {KeyCode.RightArrow, "KeyboardRightArrow"},
            {KeyCode.LeftArrow, "KeyboardLeftArrow"},
            {KeyCode.Insert, "KeyboardInsert"},
            {KeyCode.Home, "KeyboardHome"},
            {KeyCode.End, "KeyboardEnd"},
            {KeyCode.PageUp, "KeyboardPageUp"},
            {KeyCode.PageDown, "KeyboardPageDown"},
            {KeyCode.F1, "F1"},
            {KeyCode.F2, "F2"},
            {KeyCode.F3, "F3"},
            {KeyCode.F4, "F4"},
            {KeyCode.F5, "F5"},
            {KeyCode.F6, "F6"},
            {KeyCode.F7, "F7"},
            {KeyCode.F8, "F8"},
            {KeyCode.F9, "F9"},
            {KeyCode.F10, "F10"},
            {KeyCode.F11, "F11"},
            {KeyCode.F12, "F12"},
            {KeyCode.F13,"F13"},
            {KeyCode.F14,"F14"},
            {KeyCode.F15,"F15"},
            {KeyCode.Exclaim, "Exclaim"},
            {KeyCode.DoubleQuote, "DoubleQuote"},
            {KeyCode.Hash, "Hash"},
            {KeyCode.Dollar, "Dollar"},
            {KeyCode.Ampersand, "Ampersand"},
            {KeyCode.Quote, "Quote"},
            {KeyCode.LeftParen, "LeftParen"},
            {KeyCode.RightParen, "RightParen"},
            {KeyCode.Asterisk, "Asterisk"},
            {KeyCode.Plus, "Plus"},
            {KeyCode.Comma, "Comma"},
            {KeyCode.Minus, "Minus"},
            {KeyCode.Period, "Period"},
            {KeyCode.Slash, "Slash"},
            {KeyCode.Colon, "Colon"},
            {KeyCode.Semicolon, "Semicolon"},
            {KeyCode.Less, "Less"},
            {KeyCode.Equals, "Equals"},
            {KeyCode.Greater, "Greater"},
            {KeyCode.Question, "Question"},
            {KeyCode.At, "At"},
            {KeyCode.LeftBracket, "LeftBracket"},
            {KeyCode.Backslash, "Backslash"},
            {KeyCode.RightBracket, "RightBracket"},
            {KeyCode.Caret, "Caret"},
            {KeyCode.Underscore, "Underscore"},
            {KeyCode.BackQuote, "BackQuote"},
            {KeyCode.A, "KeyA"},
            {KeyCode.B, "KeyB"},
            {KeyCode.C, "KeyC"},
            {KeyCode.D, "KeyD"},
            {KeyCode.E, "KeyE"},
            {KeyCode.F, "KeyF"},
            {KeyCode.G, "KeyG"},
            {KeyCode.H, "KeyH"},
            {KeyCode.I, "KeyI"},
            {KeyCode.J, "KeyJ"},
            {KeyCode.K, "KeyK"},
            {KeyCode.L, "KeyL"},
            {KeyCode.M, "KeyM"},
            {KeyCode.N, "KeyN"},
            {KeyCode.O, "KeyO"},
            {KeyCode.P, "KeyP"},
            {KeyCode.Q, "KeyQ"},
            {KeyCode.R, "KeyR"},
            {KeyCode.S, "KeyS"},
            {KeyCode.T, "KeyT"},
            {KeyCode.U, "KeyU"},
            {KeyCode.V, "KeyV"},
            {KeyCode.W, "KeyW"},
            {KeyCode.X, "KeyX"},
            {KeyCode.Y, "KeyY"},
            {KeyCode.Z, "KeyZ"},
            {KeyCode.Numlock, "KeyboardNumlock"},
            {KeyCode.CapsLock, "KeyboardCapsLock"},
            {KeyCode.ScrollLock, "KeyboardScrollLock"},
            {KeyCode.Help, "KeyboardHelp"},
            {KeyCode.Print, "KeyboardPrint"},
            {KeyCode.SysReq, "KeyboardSysReq"},
            {KeyCode.Break, "KeyboardBreak"},
            {KeyCode.Menu, "KeyboardMenu"},
            {KeyCode.Mouse3, "KeyboardMouse3"},
            {KeyCode.Mouse4, "KeyboardMouse4"},
            {KeyCode.Mouse5, "KeyboardMouse5"},
            {KeyCode.Mouse6, "KeyboardMouse6"},
        };

        // Escape appears both here and in the localisation table. Membership in this list is what
        // IsBannedKeyDown checks.
        unbindableKeys = new List<KeyCode>()
        {KeyCode.RightShift, KeyCode.LeftShift, KeyCode.RightControl, KeyCode.LeftControl, KeyCode.RightAlt, KeyCode.LeftAlt, KeyCode.LeftCommand, KeyCode.LeftApple, KeyCode.LeftWindows, KeyCode.RightCommand, KeyCode.RightApple, KeyCode.RightWindows, KeyCode.AltGr, KeyCode.Escape, KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftControl, KeyCode.RightControl };

        // Panels 16 to 20 share the TabBtn label and panels 1 to 15 share CommandButton.
        // GetCommandNameByKeyboardCommand adds the slot number that tells them apart.
        commandNames = new Dictionary<KeyboardCommand, string>()
        {
            { KeyboardCommand.CommandPanel01, "CommandButton" },
            { KeyboardCommand.CommandPanel02, "CommandButton" },
            { KeyboardCommand.CommandPanel03, "CommandButton" },
            { KeyboardCommand.CommandPanel04, "CommandButton" },
            { KeyboardCommand.CommandPanel05, "CommandButton" },
            { KeyboardCommand.CommandPanel06, "CommandButton" },
            { KeyboardCommand.CommandPanel07, "CommandButton" },
            { KeyboardCommand.CommandPanel08, "CommandButton" },
            { KeyboardCommand.CommandPanel09, "CommandButton" },
            { KeyboardCommand.CommandPanel10, "CommandButton" },
            { KeyboardCommand.CommandPanel11, "CommandButton" },
            { KeyboardCommand.CommandPanel12, "CommandButton" },
            { KeyboardCommand.CommandPanel13, "CommandButton" },
            { KeyboardCommand.CommandPanel14, "CommandButton" },
            { KeyboardCommand.CommandPanel15, "CommandButton" },
            { KeyboardCommand.CommandPanel16, "TabBtn" },
            { KeyboardCommand.CommandPanel17, "TabBtn" },
            { KeyboardCommand.CommandPanel18, "TabBtn" },
            { KeyboardCommand.CommandPanel19, "TabBtn" },
            { KeyboardCommand.CommandPanel20, "TabBtn" },
            { KeyboardCommand.ScrollUp, "ScrollUp" },
            { KeyboardCommand.ScrollDown, "ScrollDown" },
            { KeyboardCommand.ScrollLeft, "ScrollLeft" },
            { KeyboardCommand.ScrollRight, "ScrollRight" },
            { KeyboardCommand.RotateLeft, "RotateLeft" },
            { KeyboardCommand.RotateRight, "RotateRight" },
            { KeyboardCommand.ResetCamera, "InGameMenu" },
            { KeyboardCommand.PauseMode, "PauseMode" },
            { KeyboardCommand.QuickSave, "QuickSave" },
            { KeyboardCommand.QuickLoad, "QuickLoad" },
            { KeyboardCommand.Signal, "Signal" },
            { KeyboardCommand.SignalAttack, "SignalAttack" },
            { KeyboardCommand.SignalDefense, "SignalDefense" },
            { KeyboardCommand.SubselectGeneral, "SubselectGeneral" }
        };

        // The array length comes from the number of CommandButtonType members, while the loop
        // below treats each index as a KeyboardCommand value.
        int count = Enum.GetValues(typeof(InGameUI.CommandButtonType)).Length;

        schemesArray = new KeyCode[count][];

        for (int i = 0; i < count; ++i)
        {
            // TryGetValue writes null into the slot when the command has no default keys, so
            // missing commands do not throw here.
            schemes.TryGetValue((KeyboardCommand)i, out schemesArray[i]);
        }

        // Runs after both tables above are built. It bans every key the UI could not label, for
        // example the F16 key or the joystick buttons, unless it is listed in
        // keyCodesAndLocalisationKeys.
        foreach (KeyCode item in Enum.GetValues(typeof(KeyCode)))
        {
            if (!keyCodesAndLocalisationKeys.ContainsKey(item))
            {
                unbindableKeys.Add(item);
            }
        }
    }

    /// <summary>
    /// Replaces the active bindings with a freshly built dictionary for the current layout scheme.
    /// The result is a new object, so later edits to the bindings never change the default tables.
    /// </summary>
    internal static void SetToDefault()
    {
        MetaGameSingleton<PlayerProfile>.instance.KeyBindings = GetScheme(ControlSettings.keyboardLayoutScheme);
    }

    /// <summary>
    /// Reads the active binding for a command. A missing command is logged as an error and yields
    /// KeyCode.None instead of throwing.
    /// </summary>
    internal static KeyCode GetHotKey(KeyboardCommand kc)
    {
        KeyCode result;

        try
        {
            result = MetaGameSingleton<PlayerProfile>.instance.KeyBindings[kc];
        }
        catch (KeyNotFoundException)
        {
            Debug.LogError("KeyboardLayoutSchemes: Button: " + kc + " has no hotkey assigned!");
            return KeyCode.None;
        }

        return result;
    }

    /// <summary>
    /// Finds the first command whose button list contains this button type and returns that
    /// command's bound key. When no list contains it, FirstOrDefault yields a default pair whose
    /// Key is the zero value of KeyboardCommand, and the lookup runs with that value. Only a
    /// KeyNotFoundException from the bindings turns into KeyCode.None.
    /// </summary>
    internal static KeyCode GetHotkey(InGameUI.CommandButtonType button)
    {
        KeyCode result;

        try
        {
            var commandPanel = KeyboardCommandToButtonType.FirstOrDefault(entry => entry.Value.Contains(button)).Key;
            result = MetaGameSingleton<PlayerProfile>.instance.KeyBindings[commandPanel];
        }
        catch (KeyNotFoundException)
        {
            return KeyCode.None;
        }

        return result;
    }

    /// <summary>
    /// Returns true only when a visible UI slot currently shows this button type and its key went
    /// down this frame. A hidden button therefore never fires, even if its key is pressed. The scan
    /// stops at the first visible slot of that type.
    /// </summary>
    internal static bool GetHotkeyDown(InGameUI.CommandButtonType button)
    {
        // Walks the default button slots from Button00 to Button19S, using each enum value cast to
        // int as the index into the InGameUI buttons array.
        for (InGameUI.DefaultCommandButtonType i = InGameUI.DefaultCommandButtonType.Button00; i <= InGameUI.DefaultCommandButtonType.Button19S; i++)
        {
            if (!MetaGameSingleton<InGameUI>.instance.buttons[(int)i].visible)
                continue;
            if (MetaGameSingleton<InGameUI>.instance.buttons[(int)i].type == button)
                return Input.GetKeyDown(GetHotkey(button));
        }

        return false;
    }

    /// <summary>
    /// Unlike GetHotKey, this indexer throws KeyNotFoundException when the command has no binding.
    /// It reports whether the key is held this frame.
    /// </summary>
    internal static bool GetKey(KeyboardCommand command)
    {
        return Input.GetKey(MetaGameSingleton<PlayerProfile>.instance.KeyBindings[command]);
    }

    /// <summary>
    /// Same lookup as GetKey, but true only on the frame the key goes down.
    /// </summary>
    internal static bool GetKeyDown(KeyboardCommand command)
    {
        return Input.GetKeyDown(MetaGameSingleton<PlayerProfile>.instance.KeyBindings[command]);
    }

    /// <summary>
    /// Builds a new dictionary of every command in the default table, picking the key at the
    /// scheme's index. A scheme value outside the array bounds throws IndexOutOfRangeException, and
    /// each call returns a separate object.
    /// </summary>
    internal static Dictionary<KeyboardCommand, KeyCode> GetScheme(KeyboardLayoutScheme schemeType)
    {
        var result = new Dictionary<KeyboardCommand, KeyCode>();

        int schemeTypeAsInt = (int)schemeType;

        foreach (var kvp in schemes)
        {
            var command = kvp.Key;
            var keyCode = kvp.Value[schemeTypeAsInt];
            result.Add(command, keyCode);
        }

        return result;
    }

    /// <summary>
    /// The position is cast straight to KeyboardCommand, so positions must equal command-panel enum
    /// values. A value with no entry throws KeyNotFoundException.
    /// </summary>
    internal static InGameUI.CommandButtonType[] GetButtonTypesByCommandPanelPosition(int position)
    {
        return KeyboardCommandToButtonType[(KeyboardCommand)position];
    }

    /// <summary>
    /// Returns the bound key only for non-factory commands present in the active bindings. Factory
    /// commands and missing commands give KeyCode.None.
    /// </summary>
    internal static KeyCode GetKeyCodeByCommand(KeyboardCommand command)
    {
        var keyBindingsWithoutFactory = GetKeyBindingsWithoutFactory();

        if (keyBindingsWithoutFactory.ContainsKey(command))
        {
            return MetaGameSingleton<PlayerProfile>.instance.KeyBindings[command];
        }

        return KeyCode.None;
    }

    /// <summary>
    /// Reverse lookup limited to non-factory bindings, so a factory key never counts as taken. When
    /// several commands share the key, the first one the enumeration yields is returned. No match
    /// returns KeyboardCommand.None.
    /// </summary>
    internal static KeyboardCommand GetCommandByKeyCode(KeyCode keyCode)
    {
        var keyBindingsWithoutFactory = GetKeyBindingsWithoutFactory();

        if (keyBindingsWithoutFactory.ContainsValue(keyCode))
        {
            var pair = keyBindingsWithoutFactory.Where(s => s.Value == keyCode).FirstOrDefault();
            return pair.Key;
        }

        return KeyboardCommand.None;
    }

    /// <summary>
    /// Inclusive range check on enum values. Commands from Factory01 through FactoryConfirm count
    /// as factory buttons.
    /// </summary>
    private static bool IsFactoryButton(KeyboardCommand command)
    {
        if ((int)KeyboardCommand.Factory01 <= (int)command && (int)command <= (int)KeyboardCommand.FactoryConfirm)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Binds a key to a command and unbinds any other non-factory command that held that key, so
    /// command-panel keys stay unique while factory keys may still overlap. Factory commands are
    /// ignored and keep their keys. Example: binding CommandPanel02 to S while CommandPanel01 holds
    /// S sets CommandPanel01 to None and CommandPanel02 to S. If the command already held the key,
    /// it is cleared and then set again, with no net change.
    /// </summary>
    public static void SetKeyBindOverrideExisting(KeyboardCommand command, KeyCode keyCode)
    {
        if (IsFactoryButton(command))
        {
            return;
        }

        // This must run before the assignment below. After the assignment, the lookup could find
        // the command itself.
        KeyboardCommand commandToOverride = GetCommandByKeyCode(keyCode);

        if (commandToOverride != KeyboardCommand.None)
        {
            MetaGameSingleton<PlayerProfile>.instance.KeyBindings[commandToOverride] = KeyCode.None;
        }
        MetaGameSingleton<PlayerProfile>.instance.KeyBindings[command] = keyCode;
    }

    /// <summary>
    /// Compares the active bindings with the defaults of the current scheme, command by command.
    /// Only commands in the defaults are checked, so extra entries in the active bindings are
    /// ignored. A default command missing from the active bindings throws KeyNotFoundException.
    /// </summary>
    public static bool IsCurrentBindingsTheDefault()
    {
        var defaultKeybindings = GetScheme(ControlSettings.keyboardLayoutScheme);

        foreach (var item in defaultKeybindings)
        {
            var command = item.Key;

            if (defaultKeybindings[command] != MetaGameSingleton<PlayerProfile>.instance.KeyBindings[command])
                return false;
        }

        return true;
    }

    /// <summary>
    /// Reports whether either profile differs from the snapshot taken by StoreOriginalSettings. It
    /// needs that snapshot: without it originalKeyBindings holds null and the lookup fails. A
    /// command present in a profile but absent from the snapshot throws KeyNotFoundException.
    /// </summary>
    public static bool IsKeyboardSettingsChanged()
    {
        foreach (var keyBinding in MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[0])
        {
            var command = keyBinding.Key;
            if (MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[0][command] != originalKeyBindings[0][command])
                return true;
        }
        foreach (var keyBinding in MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[1])
        {
            var command = keyBinding.Key;
            if (MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[1][command] != originalKeyBindings[1][command])
                return true;
        }

        return false;
    }

    /// <summary>
    /// Checks every active binding, factory commands included, so a key used only by a factory
    /// button counts as bound.
    /// </summary>
    public static bool IsKeyBound(KeyCode keyCode)
    {
        return MetaGameSingleton<PlayerProfile>.instance.KeyBindings.ContainsValue(keyCode);
    }

    internal static void SetFullKeyBindingsScheme(Dictionary<KeyboardCommand, KeyCode> keyBindings)
    {
        MetaGameSingleton<PlayerProfile>.instance.KeyBindings = keyBindings;
    }

    /// <summary>
    /// True when any banned key, including each key added by the constructor, went down this frame.
    /// A binding UI can use it to reject the press.
    /// </summary>
    internal static bool IsBannedKeyDown()
    {
        foreach(var key in unbindableKeys)
        {
            if (Input.GetKeyDown(key))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Copies both profiles into new dictionaries so later edits to the live profiles do not change
    /// the snapshot. Call this before editing bindings so the change check and the resets have a
    /// baseline.
    /// </summary>
    internal static void StoreOriginalSettings()
    {
        originalKeyBindings[0] = new Dictionary<KeyboardCommand, KeyCode>(MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[0]);
        originalKeyBindings[1] = new Dictionary<KeyboardCommand, KeyCode>(MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[1]);
        originalKeyboardLayoutScheme = ControlSettings.keyboardLayoutScheme;
    }

    /// <summary>
    /// Restores both profiles and the layout scheme from the snapshot. It assigns new copies so
    /// that editing after a reset leaves the snapshot intact and a second reset still works.
    /// </summary>
    internal static void ResetOriginalSettings()
    {
        MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[0] = new Dictionary<KeyboardCommand, KeyCode>(originalKeyBindings[0]);
        MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[1] = new Dictionary<KeyboardCommand, KeyCode>(originalKeyBindings[1]);
        ControlSettings.keyboardLayoutScheme = originalKeyboardLayoutScheme;
    }

    /// <summary>
    /// Restores just one profile from the snapshot, using the scheme value as the slot index. The
    /// active layout scheme setting is left unchanged.
    /// </summary>
    internal static void ResetOneKeyboardLayoutScheme(KeyboardLayoutScheme scheme)
    {
        int iScheme = (int)scheme;
        MetaGameSingleton<PlayerProfile>.instance.keyBindingProfiles[iScheme] = new Dictionary<KeyboardCommand, KeyCode>(originalKeyBindings[iScheme]);
    }

    /// <summary>
    /// Builds the display name for a command, such as the localised CommandButton text followed by
    /// a slot number. Commands with no entry in commandNames return an empty string.
    /// </summary>
    internal static string GetCommandNameByKeyboardCommand(KeyboardCommand keyboardCommand)
    {
        var result = string.Empty;

        if (commandNames.ContainsKey(keyboardCommand) == false)
            return string.Empty;

        result = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(commandNames[keyboardCommand]);

        // Only command-panel commands get a number. Scroll, camera, save and signal commands use
        // their localised text alone.
        if ((int)KeyboardCommand.CommandPanel01 <= (int)keyboardCommand && (int)keyboardCommand <= (int)KeyboardCommand.CommandPanel20)
        {
            result += " ";

            var panelNumber = (int)keyboardCommand;

            // Buttons and tabs are numbered separately. A value of 3 becomes 4 here, while a value
            // of 17 reaches the else branch and becomes 17 - 15 + 1 = 3.
            if (panelNumber < KeyboardLayoutSchemes.tabsIndex)
            {
                result += (panelNumber + 1).ToString();
            }
            else
            {
                result += (panelNumber - KeyboardLayoutSchemes.tabsIndex + 1).ToString();
            }
        }

        return result;
    }

    /// <summary>
    /// Returns a copy of the active bindings without the commands whose values run from just after
    /// CommandPanel20 through FactoryConfirm. Callers can use the copy freely without touching the
    /// profile.
    /// </summary>
    internal static Dictionary<KeyboardCommand, KeyCode> GetKeyBindingsWithoutFactory()
    {
        Dictionary<KeyboardCommand, KeyCode> result = new Dictionary<KeyboardCommand, KeyCode>(MetaGameSingleton<PlayerProfile>.instance.KeyBindings);

        for (int i = (int)KeyboardCommand.CommandPanel20 + 1; i <= (int)KeyboardCommand.FactoryConfirm; ++i)
        {
            result.Remove((KeyboardCommand)i);
        }

        return result;
    }

    /// <summary>
    /// Turns a command's bound key into its localised label. GetHotKey gives None for an unbound
    /// command, and None has an entry in the table. A key outside keyCodesAndLocalisationKeys makes
    /// the indexer throw KeyNotFoundException.
    /// </summary>
    internal static string GetLocalizationForKeyCommand(KeyboardCommand kc)
    {
        var keyCode = GetHotKey(kc);
        var localizationKey = keyCodesAndLocalisationKeys[keyCode];
        return MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(localizationKey);
    }
}
