// The stand-in game program: the game's world, run frame by frame. A World lays out the game
// folder and the world, loads the plug-in through the BepInEx stand-in and has one method per
// player command; each returns what happened (Program prints it). A new World is a new game
// process: the stand-ins' registries and the plug-in's process-wide state start afresh.
using System.Globalization;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using SOD.Common.Lib;
using SyleRa;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Game;

public sealed partial class World
{
    /// <summary>Real seconds a frame takes: under the 0.75 s the cruncher's match sound waits for.</summary>
    public const float FrameSeconds = .5f;
    /// <summary>Game hours a frame takes: a whole GarroNex broadcast (80 to 110 lines) takes about an hour.</summary>
    public const float FrameHours = .003f;
    /// <summary>A new game starts on day 1 at 08:00.</summary>
    public const double StartTime = 32.0;
    /// <summary>How far the player hears and sees citizens, and reaches one to talk to, in metres.</summary>
    public const float NearBy = 15f, Reach = 3f;

    public readonly string Folder, Saves;
    /// <summary>What the game found in its folder at start: settings, ads and saves.</summary>
    public readonly string Opening;
    public readonly SessionData Session;
    public readonly CityData City;
    public readonly GameplayController Gameplay;
    public readonly Player Player;
    public readonly ComputerController Cruncher;
    /// <summary>Print each line the TV plays.</summary>
    public bool TvOn;

    private readonly InteractablePreset _cruncherPreset;
    private readonly Interactable _cruncher;
    private readonly List<DesktopApp> _desktop = new();
    /// <summary>Game hours since the city began; SessionData's clock is set from it every frame.</summary>
    private double _time = StartTime;
    private static Action<SessionData.TelevisionChannel, string> _onAir;

    public World(string folder)
    {
        NewProcess();
        Paths.SetGameRoot(folder);
        Folder = Paths.GameRootPath;
        Saves = Path.Combine(Folder, "saves");
        Directory.CreateDirectory(Saves);
        string Found(string file) => File.Exists(Path.Combine(Paths.ConfigPath, file)) ? "found" : "none yet";
        Opening = $"game folder {Folder}: settings {Found(Plugin.Guid + ".cfg")}, ads file {Found("garronex.ads.txt")}, "
                + $"saves: {string.Join(", ", SaveNames().DefaultIfEmpty("none"))}";

        var world = new GameObject("World");
        Session = world.AddComponent<SessionData>();
        City = world.AddComponent<CityData>();
        City.seed = "HP-4471";
        City.cityName = "Harrow Point";
        Gameplay = world.AddComponent<GameplayController>();
        world.AddComponent<AudioController>();
        var sounds = world.AddComponent<AudioControls>();
        sounds.payphoneMoneyIn = new AudioEvent { name = "payphone coins in" };
        sounds.pickUpMoney = new AudioEvent { name = "pick up money" };
        sounds.purchaseItem = new AudioEvent { name = "purchase" };
        Session.televisionChannels.Add(Channel());
        Player = new GameObject("Player").AddComponent<Player>();
        Player.citizenName = "You";
        Populate();

        _cruncherPreset = Computers();
        var desk = new GameObject("Cruncher");
        desk.transform.position = new Vector3(-2f, 0f, 0f);
        _cruncher = new Interactable { name = "Cruncher", preset = _cruncherPreset, node = new NewNode(), wPos = desk.transform.position };
        var ic = desk.AddComponent<InteractableController>();
        ic.interactable = _cruncher;
        Cruncher = desk.AddComponent<ComputerController>();
        Cruncher.ic = ic;
        var screen = new GameObject("Screen").AddComponent<RectTransform>();
        screen.SetParent(desk.transform, false);
        screen.sizeDelta = new Vector2(1024f, 768f);
        Cruncher.appParent = screen;

        SessionData.TelevisionChannel.OnAir -= _onAir;
        _onAir = (channel, text) => { if (TvOn) Console.WriteLine($"[tv] {channel.name}: {text}"); };
        SessionData.TelevisionChannel.OnAir += _onAir;

        Chainloader.Load(typeof(SOD.Common.SodCommonPlugin).Assembly, typeof(Plugin).Assembly);
        new GameObject("MainMenu").AddComponent<MainMenuController>();
        Step();
    }

    /// <summary>
    /// What a fresh process would find: no objects, listeners, dialogs, text-table entries or
    /// plug-ins, and none of the plug-in's Harmony patches. What the plug-in keeps for the life of
    /// a process (its log file, its once-only LeagueNet install, the league, the match on air and
    /// its sound at the cruncher, its caches and timers) is put back as a new process has it.
    /// </summary>
    private static void NewProcess()
    {
        Frame.Reset();
        SaveGame.Reset();
        Lib.Dialogs.Registered.Clear();
        Lib.DdsStrings.Clear();
        Chainloader.Plugins.Clear();
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        FieldInfo Field(string type, string name) =>
            typeof(Plugin).Assembly.GetType("SyleRa." + type)?.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        (Field("Plugin", "_file")?.GetValue(null) as IDisposable)?.Dispose();
        // Each static field goes back to the value it had before any plug-in code ran (taken the
        // first time), and each collection the plug-in keeps in a read-only field is emptied.
        var statics = typeof(Plugin).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters)
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)).Where(f => !f.IsLiteral).ToList();
        _fresh ??= statics.Where(f => !f.IsInitOnly).ToDictionary(f => f, f => f.GetValue(null));
        foreach (var (field, value) in _fresh) field.SetValue(null, value);
        foreach (var field in statics.Where(f => f.IsInitOnly && !f.FieldType.IsArray))
            field.FieldType.GetMethod("Clear", Type.EmptyTypes)?.Invoke(field.GetValue(null), null);
    }

    /// <summary>The plug-in's static fields as a fresh process has them.</summary>
    private static Dictionary<FieldInfo, object> _fresh;

    // ---- frames -----------------------------------------------------------------------------

    /// <summary>
    /// One frame: while a game runs, the clock moves on and the TV channels play; then every
    /// active script runs and destroyed objects go.
    /// </summary>
    public void Step()
    {
        if (Session.startedGame)
        {
            _time += FrameHours;
            SetClock();
            foreach (var channel in Session.televisionChannels) channel.ProcessTelevisionBroadcast();
        }
        Frame.Step(FrameSeconds);
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Step();
    }

    private void SetClock()
    {
        Session.gameTime = (float)_time;
        Session.decimalClock = (float)(_time % 24.0);
    }

    private string NoGame => Session.startedGame ? null : "no game is running: newgame or load first";

    // ---- commands ---------------------------------------------------------------------------

    public string NewGame()
    {
        _time = StartTime;
        SetClock();
        Weather("clear");
        Gameplay.money = 500;
        Player.computerInteractable = null;
        Session.startedGame = true;
        SaveGame.RaiseAfterNewGame();
        Step();
        return $"a new game starts in {City.cityName}: {Time()}, {Gameplay.money} crows";
    }

    /// <summary>Hours pass frame by frame.</summary>
    public string Wait(double hours)
    {
        if (NoGame != null) return NoGame;
        double until = _time + hours;
        while (_time < until - 1e-6) Step();
        return "it is " + Time();
    }

    /// <summary>Hours pass at once, as resting does; then one frame.</summary>
    public string Sleep(double hours)
    {
        if (NoGame != null) return NoGame;
        _time += hours;
        SetClock();
        Step();
        return $"you wake up: {Time()}";
    }

    public string Time()
    {
        double hour = _time % 24.0;
        int minutes = (int)Math.Round(hour * 60.0);
        return $"day {(int)(_time / 24.0)} {minutes / 60 % 24:00}:{minutes % 60:00}, {WeatherNow()}";
    }

    private string WeatherNow() =>
        Session.currentFog > .5f ? "fog" : Session.currentSnow > .5f ? "snow" : Session.currentRain > .5f ? "rain" : "clear";

    public string Weather(string kind)
    {
        kind = kind.Trim().ToLowerInvariant();
        if (kind is not ("clear" or "rain" or "snow" or "fog")) return "weather is clear, rain, snow or fog";
        Session.currentRain = kind == "rain" ? 1f : 0f;
        Session.currentSnow = kind == "snow" ? 1f : 0f;
        Session.currentFog = kind == "fog" ? 1f : 0f;
        return "the weather: " + kind;
    }

    public string Tv(bool on)
    {
        TvOn = on;
        var channel = Session.televisionChannels[0];
        return on ? $"the TV is on: {channel.name} shows {channel.currentShow?.name ?? "nothing yet"}" : "the TV is off";
    }

    // ---- the cruncher -----------------------------------------------------------------------

    /// <summary>Sits at the player's cruncher: its desktop names each app.</summary>
    public string Computer()
    {
        Leave();
        Player.computerInteractable = _cruncher;
        foreach (var app in _cruncherPreset.additionalApps)
        {
            var icon = new GameObject("DesktopApp").AddComponent<DesktopApp>();
            icon.transform.SetParent(Cruncher.transform, false);
            icon.preset = app;
            icon.OnSetup();
            _desktop.Add(icon);
        }
        return "you sit at your cruncher. " + Desktop();
    }

    private string Desktop() => "desktop: " + string.Join(", ", _desktop.Select(d => d.label));

    public string Open(string name)
    {
        if (_desktop.Count == 0) return "sit at the computer first";
        var app = _desktop.FirstOrDefault(d => string.Equals(d.label, name.Trim(), StringComparison.OrdinalIgnoreCase))
               ?? _desktop.FirstOrDefault(d => string.Equals(d.preset.name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (app == null) return $"no app called {name}; {Desktop()}";
        Cruncher.OnAppSelect(app.preset);
        Frames(3);
        return Screen();
    }

    /// <summary>The open app's visible text, a label a line, buttons in [brackets].</summary>
    public string Screen()
    {
        if (Cruncher.currentContent == null) return _desktop.Count > 0 ? "(no app open) " + Desktop() : "(not at the computer)";
        var lines = new List<string>();
        string last = null;
        foreach (var (button, label, at) in Visible(Cruncher.currentContent.transform))
        {
            // A shadowed label is the same text twice in the same place: it shows once.
            if (last != label + at) lines.Add(button == null ? label : $"[{label}]");
            last = label + at;
        }
        return string.Join("\n", lines);
    }

    /// <summary>The visible labels and buttons under t, in screen order; a button's label is the text inside it.</summary>
    private static IEnumerable<(Button, string, string)> Visible(Transform t)
    {
        if (!t.gameObject.activeSelf) yield break;
        var button = t.GetComponent<Button>();
        if (button != null)
        {
            // Every text inside shows as drawn; a shadowed one (the same text twice in the same
            // place) shows once.
            var texts = button.GetComponentsInChildren<TextMeshProUGUI>().Select(x => (Text: Parsed(x), At: At(x))).Where(x => x.Text.Length > 0).ToList();
            var label = string.Join(" ", texts.Where((x, i) => i == 0 || x != texts[i - 1]).Select(x => x.Text));
            yield return (button, label, "");
            yield break;
        }
        var text = t.GetComponent<TextMeshProUGUI>();
        if (text != null && text.enabled && Parsed(text).Length > 0)
            yield return (null, Parsed(text), At(text));
        for (int i = 0; i < t.childCount; i++)
            foreach (var item in Visible(t.GetChild(i))) yield return item;
    }

    private static string Parsed(TextMeshProUGUI t) => t.GetParsedText().Replace('\n', ' ').Trim();

    private static string At(TextMeshProUGUI t) => $"{t.rectTransform.anchorMin.x},{t.rectTransform.anchorMin.y},{t.rectTransform.anchorMax.x}";

    /// <summary>
    /// Clicks the n-th visible button whose label holds the text (labels that are the text, then
    /// those that start with it, come first), lets the app redraw and shows the screen.
    /// </summary>
    public string Click(string text, int n = 1)
    {
        if (Cruncher.currentContent == null) return Screen();
        text = text.Trim();
        int Rank(string label) => label.Equals(text, StringComparison.OrdinalIgnoreCase) ? 0
            : label.StartsWith(text, StringComparison.OrdinalIgnoreCase) ? 1 : label.Contains(text, StringComparison.OrdinalIgnoreCase) ? 2 : 3;
        var hits = Visible(Cruncher.currentContent.transform).Where(x => x.Item1 != null && Rank(x.Item2) < 3)
            .GroupBy(x => Rank(x.Item2)).OrderBy(g => g.Key).FirstOrDefault()?.ToList() ?? new();
        if (hits.Count < n || n < 1) return $"no button '{text}'{(n > 1 ? " #" + n : "")} on the screen";
        var (button, label, _) = hits[n - 1];
        var sound = button.GetComponent<ComputerOSUIComponent>()?.sfx;
        if (sound != null) AudioController.Instance.Play2DSound(sound);
        button.onClick.Invoke();
        Frames(2);
        return $"you click [{label}]\n" + Screen();
    }

    public string Leave()
    {
        bool was = Player.computerInteractable != null;
        Cruncher.OnAppExit();
        foreach (var icon in _desktop) UnityEngine.Object.Destroy(icon.gameObject);
        _desktop.Clear();
        Player.computerInteractable = null;
        Step();
        return was ? "you leave the computer" : "you are not at the computer";
    }

    // ---- citizens ---------------------------------------------------------------------------

    private float Distance(Human h) => (float)Math.Sqrt((h.transform.position - Player.transform.position).sqrMagnitude);

    private Citizen Citizen(string id) =>
        int.TryParse(id.Trim().TrimStart('#'), out int n) ? City.citizenDirectory.FirstOrDefault(c => c.humanID == n) : null;

    private static bool Busy(Citizen c) => c.isAsleep || c.isSpeaking || c.inConversation || c.isDead || c.isStunned;

    /// <summary>The citizens near the player, nearest first.</summary>
    public string Citizens()
    {
        var near = City.citizenDirectory.Where(c => Distance(c) <= NearBy).OrderBy(Distance)
            .Select(c => $"#{c.humanID} {c.GetCitizenName()}, {c.currentRoom?.name}, {Distance(c):0.0} m{(Busy(c) ? " (busy)" : "")}").ToList();
        return $"you are in the {Player.currentRoom?.name}. " + (near.Count == 0 ? "nobody near" : "near you:\n" + string.Join("\n", near));
    }

    public string Goto(string id)
    {
        var c = Citizen(id);
        if (c == null) return $"no citizen {id}";
        Player.transform.position = c.transform.position + new Vector3(0f, 0f, 1f);
        Player.currentRoom = c.currentRoom;
        Step();
        return $"you walk over to {c.GetCitizenName()} in the {c.currentRoom?.name}";
    }

    /// <summary>Talks to a citizen: the options the registered dialogs show them, then GarroNex's question and its answer.</summary>
    public string Ask(string id)
    {
        var c = Citizen(id);
        if (c == null) return $"no citizen {id}";
        if (Distance(c) > Reach) return $"{c.GetCitizenName()} is too far away: goto {c.humanID} first";
        if (Busy(c)) return $"{c.GetCitizenName()} is busy";
        var options = Lib.Dialogs.Registered.Where(d => d.Logic == null || d.Logic.IsDialogShown(d.Preset, c, null)).ToList();
        var said = new List<string> { $"you talk to {c.GetCitizenName()}. options: " + string.Join(" | ", options.Select(d => d.Text).Append("Goodbye")) };
        var question = options.FirstOrDefault(d => (d.Name + " " + d.Text).Contains("GarroNex", StringComparison.OrdinalIgnoreCase));
        if (question == null) return string.Join("\n", said.Append("(no GarroNex question for them)"));
        said.Add($"you: \"{question.Text}\"");
        var force = question.Logic?.ShouldDialogSucceedOverride(null, null, c, null, Player) ?? DialogController.ForceSuccess.none;
        bool success = force != DialogController.ForceSuccess.fail;
        question.Logic?.OnDialogExecute(null, c, null, null, Player, success, c.currentRoom, null);
        foreach (var answer in question.Responses.Where(r => success ? r.OnSuccess : r.OnFailure))
            said.Add($"{c.GetCitizenName()}: \"{answer.Text()}\"");
        return string.Join("\n", said);
    }

    // ---- keys, money, saves -----------------------------------------------------------------

    public string Key(string name)
    {
        if (!Enum.TryParse<KeyCode>(name.Trim(), true, out var key)) return $"no key {name}";
        Frame.Press(key);
        Step();
        return $"you press {key}";
    }

    public string Money() => $"you have {Gameplay.money} crows";

    private string SavePath(string name) => Path.Combine(Saves, name.Trim() + ".sav");

    private IEnumerable<string> SaveNames() =>
        Directory.GetFiles(Saves, "*.sav").Select(Path.GetFileNameWithoutExtension).Order();

    /// <summary>The game's own save: the clock, the weather and the money, around the save events.</summary>
    public string Save(string name)
    {
        if (NoGame != null) return NoGame;
        var path = SavePath(name);
        SaveGame.RaiseBeforeSave(path);
        File.WriteAllLines(path, new[]
        {
            "time = " + _time.ToString("R", CultureInfo.InvariantCulture),
            "weather = " + WeatherNow(),
            "money = " + Gameplay.money,
        });
        return $"saved '{name}' ({Time()})";
    }

    public string Load(string name)
    {
        var path = SavePath(name);
        if (!File.Exists(path)) return $"no save '{name}'; saves: {string.Join(", ", SaveNames().DefaultIfEmpty("none"))}";
        SaveGame.RaiseBeforeLoad(path);
        var values = File.ReadAllLines(path).Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
        _time = double.Parse(values["time"], CultureInfo.InvariantCulture);
        SetClock();
        Weather(values["weather"]);
        Gameplay.money = int.Parse(values["money"], CultureInfo.InvariantCulture);
        Session.startedGame = true;
        SaveGame.RaiseAfterLoad(path);
        Step();
        return $"loaded '{name}': {Time()}, {Gameplay.money} crows";
    }

    public string Delete(string name)
    {
        var path = SavePath(name);
        if (!File.Exists(path)) return $"no save '{name}'";
        SaveGame.RaiseBeforeDelete(path);
        File.Delete(path);
        return $"deleted '{name}'";
    }
}
