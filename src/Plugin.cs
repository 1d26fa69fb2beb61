/*
 * Hosts the plugin and installs the game hooks. Every frame it watches the run, opening a Shift
 * when a new floor finishes generating and closing it when the level or generator changes. Closed
 * shifts are kept in a newest-first history. Hooks report into the Active shift and call Finish.
 * Update handles the keys for toggling, paging, copying and saving, and rebuilds the receipt
 * texture when the shown shift changes. OnGUI only draws that cached texture and a footer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ShiftSlip;

[BepInPlugin(Id, "ShiftSlip", "1.0.1")]
[BepInProcess("REPO.exe")]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Id = "com.norvolix.shiftslip";

    private Harmony harmony;
    private ConfigEntry<Key> toggleKey;
    private ConfigEntry<Key> copyKey;
    private ConfigEntry<Key> imageKey;
    private ConfigEntry<bool> autoOpen;
    /// <summary>
    /// The generator a shift was last started from; a shift starts at most once per generator, even
    /// after it has finished.
    /// </summary>
    private LevelGenerator lastGenerator;
    /// <summary>
    /// The level the active shift started on; leaving it closes the shift as interrupted.
    /// </summary>
    private Level activeLevel;
    /// <summary>
    /// Closed shifts, newest first, capped at eight by Finish.
    /// </summary>
    private readonly List<Shift> history = new();
    /// <summary>
    /// 0 selects the newest receipt, which is the active shift when there is one and otherwise the
    /// latest closed shift; higher values go further back.
    /// </summary>
    private int receiptIndex;
    private bool visible;
    /// <summary>
    /// Footer text shown instead of the controls until messageEnds.
    /// </summary>
    private string message;
    private double messageEnds;
    private Texture2D card;
    /// <summary>
    /// Together with renderedRevision and renderedSeconds, records what card currently shows, so
    /// Update redraws only when one of them differs.
    /// </summary>
    private Shift rendered;
    private int renderedRevision;
    private int renderedSeconds;
    private GUIStyle footer;

    internal static Plugin Instance { get; private set; }
    /// <summary>
    /// Real time since startup, so timestamps keep advancing when the game's time scale changes.
    /// </summary>
    internal static double Now => Time.realtimeSinceStartupAsDouble;
    internal Shift Active { get; private set; }

    private void Awake()
    {
        toggleKey = Config.Bind("Controls", "Toggle", Key.F8, "Show or hide the receipt.");
        copyKey = Config.Bind("Controls", "CopyText", Key.F9, "Copy the displayed receipt to the clipboard.");
        imageKey = Config.Bind("Controls", "SaveImage", Key.F10, "Save the displayed receipt as a PNG.");
        autoOpen = Config.Bind("Display", "OpenAfterShift", false,
            "Show a receipt automatically after a cleared or failed floor.");

        // Instance is set before the hooks are installed, because the hooks reach the shift
        // through it.
        Instance = this;
        harmony = new Harmony(Id);
        try
        {
            GameHooks.Install(harmony);
            Logger.LogInfo("ShiftSlip is ready.");
        }
        catch (Exception error)
        {
            // On failure, removes any patches already applied and clears Instance so hooks do
            // nothing. It also disables the component so Update and OnGUI stop.
            harmony.UnpatchSelf();
            Instance = null;
            enabled = false;
            Logger.LogError("ShiftSlip could not attach to this R.E.P.O. build. " + error);
        }
    }

    private void Update()
    {
        // Floor tracking runs before the keyboard check, so shifts open and close even when there
        // is no keyboard.
        ObserveFloor();

        var keyboard = Keyboard.current;
        if (keyboard == null)
        {
            return;
        }

        if (Pressed(keyboard, toggleKey.Value))
        {
            visible = !visible;
            // Every toggle jumps back to the newest receipt.
            receiptIndex = 0;
        }

        if (!visible)
        {
            return;
        }

        // The highest selectable index. With an active shift, index 0 is that shift and 1 to
        // history.Count are closed ones; without one, the range is 0 to history.Count - 1. Three
        // closed shifts give 3 with an active shift and 2 without.
        var oldest = Math.Max(0, history.Count - (Active == null ? 1 : 0));
        if (Pressed(keyboard, Key.PageUp))
        {
            receiptIndex = Math.Min(oldest, receiptIndex + 1);
        }

        if (Pressed(keyboard, Key.PageDown))
        {
            receiptIndex = Math.Max(0, receiptIndex - 1);
        }

        var shift = Selected();
        if (shift == null)
        {
            return;
        }

        shift.Tick(Now);

        // The copy and save keys are ignored when bound to the same key as an earlier action, so
        // one press never triggers two actions.
        if (copyKey.Value != toggleKey.Value && Pressed(keyboard, copyKey.Value))
        {
            GUIUtility.systemCopyBuffer = ReceiptText.Format(shift);
            Tell("Copied receipt text.");
        }

        if (imageKey.Value != toggleKey.Value
            && imageKey.Value != copyKey.Value && Pressed(keyboard, imageKey.Value))
        {
            Save(shift);
        }

        if (!ReferenceEquals(rendered, shift) || renderedRevision != shift.Revision
            || renderedSeconds != shift.Seconds)
        {
            Refresh(shift);
        }
    }

    /// <summary>
    /// Keys outside the range above None and below OEM5 are treated as never pressed, so binding
    /// one does nothing.
    /// </summary>
    private static bool Pressed(Keyboard keyboard, Key key)
    {
        return key > Key.None && key < Key.OEM5 && keyboard[key].wasPressedThisFrame;
    }

    internal void ObserveFloor()
    {
        var runs = RunManager.instance;
        var generator = LevelGenerator.Instance;
        // A running shift is closed as interrupted when the run manager is gone, the current level
        // is not the one it started on, or a different generator exists.
        if (Active != null && (!runs || runs.levelCurrent != activeLevel
            || generator && generator != lastGenerator))
        {
            Finish(ShiftEnd.Interrupted);
        }

        // A new shift needs no active shift and a generator that has finished generating and was
        // not used before.
        if (Active != null || !runs || !generator || !generator.Generated
            || generator == lastGenerator)
        {
            return;
        }

        var level = runs.levelCurrent;
        // The level must be the generator's level rather than the recording level, and
        // SemiFunc.RunIsLevel must hold.
        if (!level || generator.Level != level || level == runs.levelRecording || !SemiFunc.RunIsLevel())
        {
            return;
        }

        lastGenerator = generator;
        activeLevel = level;
        // The floor is levelsCompleted + 1 with a minimum of 1, so two completed levels give floor
        // 3.
        Active = new Shift(Math.Max(1, runs.levelsCompleted + 1), level.NarrativeName, Now, 180);
        receiptIndex = 0;
    }

    internal void Finish(ShiftEnd end)
    {
        if (Active == null)
        {
            return;
        }

        // The closed shift goes to the front of history, and the oldest is dropped past eight. The
        // receipt opens by itself only when OpenAfterShift is set and the end is not Interrupted.
        Active.Close(end, Now);
        history.Insert(0, Active);
        if (history.Count > 8)
        {
            history.RemoveAt(history.Count - 1);
        }

        Active = null;
        activeLevel = null;
        receiptIndex = 0;
        if (autoOpen.Value && end != ShiftEnd.Interrupted)
        {
            visible = true;
        }
    }

    /// <summary>
    /// Maps receiptIndex to a shift. With an active shift, index 0 is that shift and index n is
    /// history[n - 1]; otherwise index n is history[n]. So index 2 with an active shift gives
    /// history[1], and out-of-range indexes give null.
    /// </summary>
    private Shift Selected()
    {
        if (receiptIndex == 0 && Active != null)
        {
            return Active;
        }

        var previous = receiptIndex - (Active != null ? 1 : 0);
        return previous < 0 || previous >= history.Count ? null : history[previous];
    }

    private void Refresh(Shift shift)
    {
        // Draw returns rows top first, while Unity's raw texture data starts with the bottom row,
        // so rows are swapped pairwise through the spare buffer. With the even height of 704,
        // every row moves.
        var pixels = ReceiptArt.Draw(shift);
        var rowBytes = ReceiptArt.Width * 3;
        var spare = new byte[rowBytes];
        for (var y = 0; y < ReceiptArt.Height / 2; y++)
        {
            var top = y * rowBytes;
            var bottom = (ReceiptArt.Height - 1 - y) * rowBytes;
            Buffer.BlockCopy(pixels, top, spare, 0, rowBytes);
            Buffer.BlockCopy(pixels, bottom, pixels, top, rowBytes);
            Buffer.BlockCopy(spare, 0, pixels, bottom, rowBytes);
        }

        // The texture is created once and reloaded on each refresh; Apply(false, false) skips
        // mipmaps and keeps the texture readable.
        if (!card)
        {
            card = new Texture2D(ReceiptArt.Width, ReceiptArt.Height, TextureFormat.RGB24, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
        }

        card.LoadRawTextureData(pixels);
        card.Apply(false, false);
        rendered = shift;
        renderedRevision = shift.Revision;
        renderedSeconds = shift.Seconds;
    }

    private void Save(Shift shift)
    {
        try
        {
            var folder = Path.Combine(Paths.BepInExRootPath, "ShiftSlip");
            Directory.CreateDirectory(folder);
            // Names combine the two-digit floor and a fresh GUID, and CreateNew refuses to
            // overwrite an existing file. The PNG is drawn again by Draw, whose top-row-first
            // order is what Png expects.
            var name = string.Format(CultureInfo.InvariantCulture,
                "shift-{0:00}-{1:N}.png", shift.Floor, Guid.NewGuid());
            var png = ReceiptArt.Png(ReceiptArt.Draw(shift), ReceiptArt.Width, ReceiptArt.Height);
            using (var output = new FileStream(Path.Combine(folder, name), FileMode.CreateNew, FileAccess.Write))
            {
                output.Write(png, 0, png.Length);
            }

            Tell("Saved to BepInEx/ShiftSlip/");
        }
        catch (IOException)
        {
            Tell("Could not save the receipt.");
        }
        catch (UnauthorizedAccessException)
        {
            Tell("The receipt folder is read-only.");
        }
    }

    private void Tell(string text)
    {
        message = text;
        // The message replaces the footer controls for 3.5 seconds of real time.
        messageEnds = Now + 3.5;
    }

    private void OnGUI()
    {
        // Draws only on Repaint events.
        if (!visible || Event.current.type != EventType.Repaint)
        {
            return;
        }

        // Built lazily here because GUI.skin can only be read inside OnGUI.
        if (footer == null)
        {
            footer = new GUIStyle(GUI.skin.box)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 15,
                normal = { textColor = Color.white },
                wordWrap = true,
            };
        }

        // Scales the card to fit 92% of the screen width and 84% of the height, with 50 extra
        // pixels counted for the footer. On 1920x1080 the height term wins at about 1.203, giving
        // a card about 1155 by 847 pixels, about 92 pixels from the top.
        var scale = Mathf.Min(
            Screen.width * 0.92f / ReceiptArt.Width,
            Screen.height * 0.84f / (ReceiptArt.Height + 50f));
        var width = ReceiptArt.Width * scale;
        var height = ReceiptArt.Height * scale;
        var left = (Screen.width - width) / 2f;
        var top = (Screen.height - height - 48f) / 2f;

        var shift = Selected();
        if (shift == null)
        {
            GUI.Box(
                new Rect(left, top + height / 2f, width, 52f),
                string.Format(CultureInfo.InvariantCulture,
                    "No shift recorded yet. Start a salvage floor. [{0} to close]", toggleKey.Value),
                footer);
            return;
        }

        // Drawn only when the texture was built for the selected shift; until Update refreshes it,
        // only the footer shows.
        if (card && ReferenceEquals(rendered, shift))
        {
            GUI.DrawTexture(new Rect(left, top, width, height), card);
        }

        var controls = string.Format(CultureInfo.InvariantCulture,
            "[{0}] Close    [{1}] Copy text    [{2}] Save PNG", toggleKey.Value, copyKey.Value, imageKey.Value);
        // The history hint appears only when more than one receipt can be selected.
        if (history.Count > 1 || (history.Count > 0 && Active != null))
        {
            controls += "    [PgUp / PgDn] History";
        }

        var footerText = Now < messageEnds ? message : controls;
        GUI.Box(new Rect(left, top + height + 5f, width, 43f), footerText, footer);
    }

    private void OnDestroy()
    {
        // Clears Instance only when it still points at this component.
        harmony?.UnpatchSelf();
        if (card)
        {
            Destroy(card);
        }

        if (Instance == this)
        {
            Instance = null;
        }
    }
}
