// Stand-in for SOD.Common, the shared modding library of the game: Lib with its dialog and
// game-string helpers, the save-game events with a data folder kept beside each save, and the
// library's own plug-in, which BepInEx loads as "Venomaus.SOD.Common".
using BepInEx;
using BepInEx.Unity.IL2CPP;
using SOD.Common.Helpers;
using SOD.Common.Helpers.DialogObjects;

/// <summary>
/// The library's entry points. The plug-in reaches them as Lib.Dialogs and Lib.DdsStrings while
/// it also imports the namespace SOD.Common.Lib, so the class sits at the root, beside that
/// namespace rather than in SOD.Common.
/// </summary>
public static class Lib
{
    public static readonly Dialogs Dialogs = new();
    public static readonly DdsStrings DdsStrings = new();
}

namespace SOD.Common
{
    [BepInPlugin("Venomaus.SOD.Common", "SOD.Common", "2.0.0")]
    public class SodCommonPlugin : BasePlugin
    {
        public override void Load() => Log.LogInfo("ready");
    }
}

namespace SOD.Common.Extensions
{
    /// <summary>Extension helpers; the plug-in imports the namespace only.</summary>
    public static class Extensions
    {
    }
}

namespace SOD.Common.Lib
{
    /// <summary>
    /// The game's save events. The stand-in game raises them around its own new game, load, save
    /// and delete.
    /// </summary>
    public static class SaveGame
    {
        public static event EventHandler OnAfterNewGame;
        public static event EventHandler<SaveGameArgs> OnBeforeLoad, OnAfterLoad, OnBeforeSave, OnBeforeDelete;

        /// <summary>A file of that name in a folder kept beside the save ("NAME.sav" keeps "NAME.sav.data/").</summary>
        public static string GetSaveGameDataPath(SaveGameArgs args, string fileName)
        {
            var folder = args.FilePath + ".data";
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }

        /// <summary>A new process for the stand-in game: nothing listens to the events yet.</summary>
        public static void Reset()
        {
            OnAfterNewGame = null;
            OnBeforeLoad = OnAfterLoad = OnBeforeSave = OnBeforeDelete = null;
        }

        public static void RaiseAfterNewGame() => OnAfterNewGame?.Invoke(null, EventArgs.Empty);
        public static void RaiseBeforeLoad(string filePath) => OnBeforeLoad?.Invoke(null, new SaveGameArgs(filePath));
        public static void RaiseAfterLoad(string filePath) => OnAfterLoad?.Invoke(null, new SaveGameArgs(filePath));
        public static void RaiseBeforeSave(string filePath) => OnBeforeSave?.Invoke(null, new SaveGameArgs(filePath));

        /// <summary>Raised before the save is deleted; the folder beside it goes once it is empty.</summary>
        public static void RaiseBeforeDelete(string filePath)
        {
            OnBeforeDelete?.Invoke(null, new SaveGameArgs(filePath));
            var folder = filePath + ".data";
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        }
    }
}

namespace SOD.Common.Helpers
{
    public sealed class SaveGameArgs : EventArgs
    {
        public SaveGameArgs(string filePath) => FilePath = filePath;

        /// <summary>The save file's full path.</summary>
        public string FilePath { get; }
    }

    /// <summary>Custom dialog options, kept for the game to offer, and lines spoken over citizens.</summary>
    public sealed class Dialogs
    {
        public readonly List<CustomDialog> Registered = new();

        public DialogBuilder Builder(string name) => new(this, name);

        /// <summary>Shows a line over the speaker's head: the stand-in prints it.</summary>
        public void Speak(Human speaker, string text, bool shout = false)
            => Console.WriteLine($"[says] {speaker?.GetCitizenName()}: \"{text}\"");

        internal void Register(CustomDialog dialog) => Registered.Add(dialog);
    }

    /// <summary>The game's text tables, by dictionary and key.</summary>
    public sealed class DdsStrings
    {
        private readonly Dictionary<(string, string), string> _entries = new();

        public void AddOrUpdate(string dictionary, string key, string value) => _entries[(dictionary, key)] = value;

        /// <summary>The text under that key, or null.</summary>
        public string Get(string dictionary, string key) => _entries.TryGetValue((dictionary, key), out var v) ? v : null;

        /// <summary>A new process for the stand-in game: no entries yet.</summary>
        public void Clear() => _entries.Clear();
    }
}

namespace SOD.Common.Helpers.DialogObjects
{
    /// <summary>Decides when a custom option is offered and how it turns out.</summary>
    public interface IDialogLogic
    {
        bool IsDialogShown(DialogPreset preset, Citizen saysTo, SideJob jobRef);

        void OnDialogExecute(DialogController instance, Citizen saysTo, Interactable saysToInteractable,
            NewNode where, Actor saidBy, bool success, NewRoom roomRef, SideJob jobRef);

        DialogController.ForceSuccess ShouldDialogSucceedOverride(DialogController instance,
            EvidenceWitness.DialogOption dialog, Citizen saysTo, NewNode where, Actor saidBy);
    }

    /// <summary>A registered option: its text, its logic and the answers it gives.</summary>
    public sealed class CustomDialog
    {
        public string Name;
        public string Text;
        public DialogPreset Preset;
        public IDialogLogic Logic;
        public readonly List<(Func<string> Text, bool OnSuccess, bool OnFailure)> Responses = new();
    }

    public sealed class DialogBuilder
    {
        private readonly Dialogs _owner;
        private readonly CustomDialog _dialog;

        internal DialogBuilder(Dialogs owner, string name)
        {
            _owner = owner;
            _dialog = new CustomDialog { Name = name };
        }

        public DialogBuilder SetText(string text) { _dialog.Text = text; return this; }
        public DialogBuilder SetDialogLogic(IDialogLogic logic) { _dialog.Logic = logic; return this; }

        /// <summary>An answer the citizen gives when the option succeeds and/or fails.</summary>
        public DialogBuilder AddResponse(Func<string> text, bool onSuccess = true, bool onFailure = false)
        {
            _dialog.Responses.Add((text, onSuccess, onFailure));
            return this;
        }

        public CustomDialog CreateAndRegister()
        {
            _dialog.Preset = new DialogPreset { name = _dialog.Name };
            _owner.Register(_dialog);
            return _dialog;
        }
    }
}
