// The stand-in game program: the world it lays out. The cruncher apps (VMail's screen, Login) and
// the computer presets, the TV channel with its shows (the GarroNex show holds the commentary
// corpus, as the game's asset does), and the city: rooms, citizens in small groups, the player.
using GarroNex.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Clip = BroadcastPreset.DynamicClip;
using ClipEvent = BroadcastPreset.DynamicClipEvent;
using Param = BroadcastPreset.ShowParamType;

namespace Game;

public sealed partial class World
{
    // ---- the cruncher's apps and the computers ----------------------------------------------

    private static TMP_FontAsset Font(string name)
    {
        var material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
        material.SetFloat("_FaceDilate", 0f);
        return new TMP_FontAsset { name = name, material = material, m_AtlasTexture = new Texture2D(512, 512) { name = name + " Atlas" } };
    }

    /// <summary>A rectangle stretched over a fraction of its parent.</summary>
    private static RectTransform Rect(Transform parent, string name, float x0, float y0, float x1, float y1)
    {
        var rt = new GameObject(name).AddComponent<RectTransform>();
        if (parent != null) rt.SetParent(parent, false);
        rt.anchorMin = new Vector2(x0, y0);
        rt.anchorMax = new Vector2(x1, y1);
        rt.offsetMax = rt.offsetMin = Vector2.zero;
        return rt;
    }

    private static TextMeshProUGUI Text(Transform parent, string name, string text, TMP_FontAsset font,
        float x0 = 0f, float y0 = 0f, float x1 = 1f, float y1 = 1f)
    {
        var t = Rect(parent, name, x0, y0, x1, y1).gameObject.AddComponent<TextMeshProUGUI>();
        t.font = font;
        t.text = text;
        return t;
    }

    private static Button Button(Transform parent, string name, string label, TMP_FontAsset font, AudioEvent click,
        float x0, float y0, float x1, float y1)
    {
        var rt = Rect(parent, name, x0, y0, x1, y1);
        var b = rt.gameObject.AddComponent<Button>();
        var ui = rt.gameObject.AddComponent<ComputerOSUIComponent>();
        ui.sfx = click;
        ui.button = b;
        Text(rt, "Text (TMP)", label, font);
        return b;
    }

    /// <summary>
    /// The VMail app, its screen template (title, mail list with its element prefab and scroll
    /// buttons, mail reader, Exit) and the Login app; the computer presets that carry them.
    /// </summary>
    private InteractablePreset Computers()
    {
        TMP_FontAsset title = Font("CruncherTitle"), body = Font("CruncherBody");
        var click = new AudioEvent { name = "computer click" };

        var mail = Rect(null, "VMailContent", 0f, 0f, 1f, 1f);
        mail.gameObject.SetActive(false);
        mail.gameObject.AddComponent<VMailApp>();
        Text(mail, "AppTitleText", "VMail", title, 0f, .92f, .8f, 1f);
        var reader = Rect(Rect(Rect(mail, "VmailDisplay", .32f, 0f, 1f, .9f), "VmaiDisplay", 0f, 0f, 1f, 1f), "ElementParent", 0f, 0f, 1f, 1f);
        Text(reader, "VmailText", "No new messages.", body).gameObject.AddComponent<ComputerAutoTextController>();
        var list = Rect(mail, "VmaiList", 0f, 0f, .3f, .9f);
        var element = Rect(null, "VmailElement", 0f, 0f, 1f, .1f).gameObject;
        element.SetActive(false);
        var item = element.AddComponent<ComputerOSMultiSelectElement>();
        item.elementText = Text(element.transform, "Sender", "", title);
        item.elementText2 = Text(element.transform, "Subject", "", body);
        list.gameObject.AddComponent<ComputerOSMultiSelect>().elementPrefab = element;
        Button(list, "ScrollUp", "Up", body, click, .85f, .9f, 1f, 1f);
        Button(list, "ScrollDown", "Down", body, click, .85f, 0f, 1f, .1f);
        Button(mail, "Exit", "Close", title, click, .85f, .92f, 1f, 1f);
        mail.gameObject.AddComponent<ComputerOSUIComponent>().sfx = click;
        var vmail = new CruncherAppPreset { name = "VMail" };
        vmail.appContent.Add(mail.gameObject);

        var logon = Rect(null, "LoginContent", 0f, 0f, 1f, 1f);
        logon.gameObject.SetActive(false);
        Text(logon, "AppTitleText", "Cruncher OS", title, 0f, .92f, 1f, 1f);
        Text(logon, "Prompt", "Logged in. Have a productive day.", body, .1f, .4f, .9f, .6f);
        var login = new CruncherAppPreset { name = "Login" };
        login.appContent.Add(logon.gameObject);

        Lib.DdsStrings.AddOrUpdate("computer", "vmail", "VMail");
        Lib.DdsStrings.AddOrUpdate("computer", "login", "Log Out");

        InteractablePreset home = null;
        foreach (var name in new[] { "Cruncher", "CruncherWorkstation", "SecurityTerminal" })
        {
            var preset = new InteractablePreset { name = name };
            preset.additionalApps.Add(vmail);
            if (name.Contains("Cruncher")) preset.additionalApps.Add(login);
            home ??= preset;
        }
        return home;
    }

    // ---- the TV -----------------------------------------------------------------------------

    private static ClipEvent Event(string name, IEnumerable<string> lines, params (Param, float)[] apply)
    {
        var e = new ClipEvent { name = name };
        foreach (var line in lines) e.audioEvents.Add(new AudioEvent { name = line });
        foreach (var (type, value) in apply) e.applyParameters.Add(new BroadcastPreset.DynamicShowParam(type, value));
        return e;
    }

    /// <summary>The event plays only while the show's parameter has that value.</summary>
    private static ClipEvent When(ClipEvent e, Param type, float value)
    {
        e.OrConditions.Add(new BroadcastPreset.DynamicShowCondition { paramType = type, value = value });
        return e;
    }

    private static IEnumerable<string> Takes(string key, params string[] takes) => takes.Select(t => key + " - " + t);
    private static IEnumerable<string> Ids(IEnumerable<Line> pool) => pool.Select(l => l.Id);

    /// <summary>The team clips' full-name takes by team index; team 2's sugarbirds have their own take.</summary>
    private static readonly string[] TeamTakes =
        { "candor city bloodhounds", "el gen proteans", "kaizen woodpeckers", "kensington blues", "starch kola sugarbirds" };

    /// <summary>
    /// The GarroNex show: 42 clips, clip N holding the events step N of the commentary plays.
    /// 22 and 26 are gates, 23 and 34 go back to the plays at 19; 28–30 and 36–37 carry the show's
    /// logic, not lines; the optional steps play only by chance.
    /// </summary>
    private static BroadcastPreset GarroNexShow()
    {
        var show = new BroadcastPreset { name = "GarroNex", lengthHours = 2.5f, audioEvent = new AudioEvent { name = "GarroNex broadcast" } };
        for (int i = 0; i < 42; i++)
            show.dynamicClips.Add(new Clip { name = "GarroNex " + i, chance = BroadcastPlan.OptionalSteps.Contains(i) ? .5f : 1f });
        void Add(int step, ClipEvent e) => show.dynamicClips[step].possibleEvents.Add(e);
        var teams = Roster.Build();
        int n = teams.Length;

        Add(0, Event("Intro", Ids(Commentary.Intro)));
        for (int t = 0; t < n; t++)
        {
            var key = Roster.Keys[t];
            Add(1, Event("Team 1 " + Roster.ShortNames[t], new[] { "team 1 " + TeamTakes[t] }, (Param.team1, t)));
            Add(2, Event("Team 2 " + Roster.ShortNames[t], new[] { "team 2 " + (t == 4 ? "stark kola sugarbirds" : TeamTakes[t]) }, (Param.team2, t)));
            var intro = Takes(t == 4 ? "team intro - sugarbirds" : "team intro " + key, "01", "02").ToList();
            Add(5, When(Event("Intro " + Roster.ShortNames[t], intro), Param.team1, t));
            Add(11, When(Event("Intro " + Roster.ShortNames[t], intro), Param.team2, t));
            var players = teams[t].Players.SelectMany(p => Takes(p.VoiceKey, "01", "02")).ToList();
            foreach (var step in new[] { 6, 8, 10 }) Add(step, When(Event("Players " + Roster.ShortNames[t], players), Param.team1, t));
            foreach (var step in new[] { 12, 14, 16 }) Add(step, When(Event("Players " + Roster.ShortNames[t], players), Param.team2, t));
        }
        foreach (var step in new[] { 7, 9, 13, 15 }) Add(step, Event("Name Interjection", Ids(Commentary.NameInterjections)));
        Add(3, Event("Opening End", Ids(Commentary.OpeningEnd)));
        Add(4, Event("Line-up", Commentary.LineUp));
        Add(17, Event("Organ", new[] { "organ match start" }));
        Add(18, Event("First Play", Commentary.FirstPlay));

        // The plays, one event per kind in PlayKind order.
        foreach (var (kind, name) in new[] { (PlayKind.CheerSmall, "Cheer Small"), (PlayKind.CheerMedium, "Cheer Medium"),
                     (PlayKind.CheerLarge, "Cheer Large"), (PlayKind.Boo, "Boo"), (PlayKind.NearMiss, "Near Miss"), (PlayKind.Strike, "Strike") })
            Add(19, Event(name, Ids(Commentary.Plays[kind])));
        Add(20, Event("Play Interjection", Ids(Commentary.Interjections)));
        Add(21, Event("Advert", Commentary.Ads));
        Add(22, Event("Half Over", Array.Empty<string>()));
        Add(23, Event("Next Position", Ids(Commentary.NextPosition)));
        show.dynamicClips[22].jumpIfPlayed = 24;
        show.dynamicClips[23].jumpIfPlayed = show.dynamicClips[23].jumpOtherwise = 19;

        Add(24, Event("No Score", Takes("score amount no score", "01", "02")));
        string[] amounts = { "one", "two", "three" };
        for (int s = 1; s <= 3; s++)
        {
            Add(24, Event("Score " + s, Takes("score amount score", "01", "02")));
            Add(25, Event("Score " + s, Takes("score amount thats " + amounts[s - 1], "01", "02")));
        }
        Add(26, Event("Match Over", Array.Empty<string>()));
        show.dynamicClips[26].jumpIfPlayed = 35;
        for (int side = 1; side <= 2; side++)
            for (int t = 0; t < n; t++)
            {
                var lead = Takes(t == 3 ? "lead the blues" : "lead " + Roster.Keys[t], "01", "01b");
                Add(27, When(Event($"Team {side} {Roster.ShortNames[t]}", lead), side == 1 ? Param.team1 : Param.team2, t));
                Add(39, When(Event($"Winning Team {side}: {Roster.ShortNames[t]}", Takes("winning team signoff " + Roster.Keys[t], "01", "02")),
                    side == 1 ? Param.team1 : Param.team2, t));
            }
        // The logic clips: the crowd swells, reacts, and the show marks its end.
        Add(28, new ClipEvent { name = "Crowd Swell", overrideCrowdNoiseParam = true, crowdLayerVolume = .8f });
        Add(29, new ClipEvent { name = "Crowd Reaction", triggerCrowdReaction = true });
        Add(30, new ClipEvent { name = "Crowd Settle", overrideCrowdNoiseParam = true, crowdLayerVolume = .4f });
        Add(31, Event("Narrative", Ids(Commentary.Narrative)));
        Add(32, Event("Organ", new[] { "organ final innings" }));
        Add(33, Event("Final Innings", Commentary.FinalInnings));
        Add(34, Event("Next Position", Ids(Commentary.NextPosition)));
        show.dynamicClips[34].jumpIfPlayed = show.dynamicClips[34].jumpOtherwise = 19;

        Add(35, Event("Organ", new[] { "organ match end" }));
        Add(36, Event("Show Ends", Array.Empty<string>(), (Param.ShowHasEnded, 1f)));
        Add(37, new ClipEvent { name = "Crowd Reaction", triggerCrowdReaction = true });
        Add(38, Event("Win", Ids(Commentary.FinalWin)));
        Add(38, Event("Draw", Ids(Commentary.FinalDraw)));
        Add(40, Event("Ending", Commentary.Ending));
        Add(41, Event("Sign Off", Ids(Commentary.SignOff)));
        return show;
    }

    /// <summary>A channel on "FilmNoirChannel"'s schedule: the news, GarroNex, a picture, the weather.</summary>
    private static SessionData.TelevisionChannel Channel()
    {
        var schedule = new BroadcastSchedule { name = "Film Noir", presetName = "FilmNoirChannel" };
        foreach (var (name, hours) in new[] { ("City News", .5f), ("GarroNex", 0f), ("Late Picture", 1.5f), ("Weather Watch", .25f) })
            schedule.broadcasts.Add(hours == 0f ? GarroNexShow()
                : new BroadcastPreset { name = name, lengthHours = hours, audioEvent = new AudioEvent { name = name } });
        return new SessionData.TelevisionChannel { name = "Channel 3", currentBroadcastSchedule = schedule };
    }

    // ---- the city ---------------------------------------------------------------------------

    private static readonly string[] FirstNames =
        { "Mara", "Otto", "Ines", "Cyril", "Dot", "Hal", "Wren", "Boris", "Lena", "Ike", "Noor", "Gus", "Ada", "Reg", "Tova" };
    private static readonly string[] LastNames =
        { "Quill", "Bramble", "Okafor", "Sato", "Marsh", "Lindqvist", "Pell", "Varga", "Crane", "Duarte", "Holm" };
    private static readonly string[] Rooms = { "Diner", "Bar", "Laundromat", "Office Lobby", "Apartment Hall" };

    /// <summary>
    /// Six citizens to a room, in two groups of three standing close together; the rooms lie far
    /// apart. The last of each room is on the phone (busy). The player stands in the diner.
    /// </summary>
    private void Populate()
    {
        int id = 100;
        for (int r = 0; r < Rooms.Length; r++)
        {
            var room = new NewRoom { roomID = r + 1, name = Rooms[r] };
            for (int k = 0; k < 6; k++, id++)
            {
                var c = new GameObject("Citizen " + id).AddComponent<Citizen>();
                c.humanID = id;
                c.citizenName = FirstNames[id * 7 % FirstNames.Length] + " " + LastNames[id * 5 % LastNames.Length];
                c.currentRoom = room;
                c.ai = new NewAIController();
                c.inConversation = k == 5;
                c.transform.position = new Vector3(r * 60f + k / 3 * 6f + k % 3 * 1.2f, 0f, k % 2 * .8f);
                City.citizenDirectory.Add(c);
            }
        }
        Player.currentRoom = City.citizenDirectory[0].currentRoom;
        Player.transform.position = new Vector3(3.5f, 0f, 1.5f);
    }
}
