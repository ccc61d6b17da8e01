using System.Linq;
using Il2CppInterop.Runtime;
using SOD.Common;
using SOD.Common.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace SyleRa.App;

/// <summary>
/// Puts LeagueNet on cruncher-type computers as an app. A template copied from the game's VMail app,
/// whose items the code fills in when the app opens.
/// </summary>
internal static class AppInstaller
{
    internal const string AppName = "LeagueNet";
    /// <summary>
    /// MainMenuController.Start runs on every return to the menu; this flag limits the install to
    /// once per process.
    /// </summary>
    private static bool _done;

    // Instantiating needs live scene objects, so it waits for the first MainMenu start.
    public static void MainMenuStartPrefix()
    {
        if (_done) return;
        _done = true;
        try { Install(); }
        catch (System.Exception e) { Plugin.Out("!! could not install LeagueNet: " + e); }
    }

    // Name the app on the desktop.
    public static void DesktopOnSetupPrefix()
    {
        try { SetLabel(); } catch { }
    }

    private static void Install()
    {
        var vmailPreset = Resources.FindObjectsOfTypeAll<CruncherAppPreset>().FirstOrDefault(a => a.name == "VMail");
        GameObject template = (vmailPreset != null && vmailPreset.appContent != null && vmailPreset.appContent.Count > 0)
            ? vmailPreset.appContent[0] : null;
        if (vmailPreset == null || template == null) { Plugin.Out("!! VMail app not found; LeagueNet not installed"); return; }

        var holder = new GameObject("LeagueNetTemplates");
        // The holder is inactive, so the copied content, and the LeagueNetApp added to it, do not
        // wake while they serve as a template. DontDestroyOnLoad keeps them across scene loads.
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        holder.hideFlags = HideFlags.HideAndDontSave;

        var content = Object.Instantiate(template, holder.transform);
        content.name = "LeagueNetApp";
        // VMail's scripts and button wiring are removed before LeagueNetApp is added.
        Strip(content);
        content.AddComponent<LeagueNetApp>();

        var preset = Object.Instantiate(vmailPreset);
        preset.name = AppName;
        // Keeps Unity's unused-asset unloading from removing the preset copy.
        preset.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // New lists, so the copy carries only LeagueNet's content and no address limits taken over
        // from VMail.
        preset.appContent = new Il2CppSystem.Collections.Generic.List<GameObject>();
        preset.appContent.Add(content);
        preset.onlyInAddresses = new Il2CppSystem.Collections.Generic.List<AddressPreset>();

        var icon = Ui.MakeIcon();       // the app's own icon
        // Without an icon of its own, the copy keeps VMail's.
        if (icon != null) preset.desktopIcon = icon;

        // Add to every cruncher install, for citizens and the player alike.
        int added = 0;
        foreach (var inter in Resources.FindObjectsOfTypeAll<InteractablePreset>())
        {
            var apps = inter.additionalApps;
            if (apps == null || apps.Count == 0 || !inter.name.Contains("Cruncher")) continue;
            bool already = false;
            for (int i = 0; i < apps.Count; i++)
                if (apps[i]?.name == AppName) already = true;
            // The name check keeps a second run from adding the app twice to the same preset.
            if (already) continue;
            int idx = -1;                               // keep Login last
            for (int i = 0; i < apps.Count; i++)
                if (apps[i]?.name == "Login") idx = i;
            // Inserted before the last Login entry, or appended when there is none.
            apps.Insert(idx >= 0 ? idx : apps.Count, preset);
            added++;
        }
        SetLabel();
        Plugin.Out($"LeagueNet installed on {added} cruncher presets.");
    }

    private static void SetLabel()
    {
        // Runs again on each desktop setup, so the app's label entry is in place whenever a
        // desktop is built.
        Lib.DdsStrings.AddOrUpdate("computer", AppName.ToLowerInvariant(), AppName);
    }

    /// <summary>Removes VMail's behaviour from the copy.</summary>
    private static void Strip(GameObject app)
    {
        var vmail = app.GetComponent<VMailApp>();
        // DestroyImmediate, so the components are gone before the template is ever instantiated.
        if (vmail != null) Object.DestroyImmediate(vmail);
        foreach (var auto in app.GetComponentsInChildren<ComputerAutoTextController>(true))
            Object.DestroyImmediate(auto);
        // The copy keeps VMail's button wiring; clear it (the scroll arrows keep their own scripts).
        foreach (var button in app.GetComponentsInChildren<Button>(true))
            if (!button.name.StartsWith("Scroll")) button.onClick = new Button.ButtonClickedEvent();
    }
}
