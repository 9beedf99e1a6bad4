// Stand-in for the game: trees with two models that the game re-picks when the player's distance band changes (then
// it calls OnRefreshedLods), the registry of built-on trees, the build pieces linked to trees, multiplayer, saves,
// the player, and the on-screen prompt, message, use key and language. The world is what the host places in it; a
// shown prompt or message is printed. The methods the plug-in patches are not inlined.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Sons.TerrainDetail;
using UnityEngine;
using Object = UnityEngine.Object;

public static class BoltNetwork
{
    /// True on a multiplayer guest.
    public static bool isClient { get; set; }
}

namespace TheForest.Utils
{
    public class PlayerInventory : Object { }

    public static class LocalPlayer
    {
        /// Null while no player is in a world (the main menu).
        public static PlayerInventory? Inventory { get; set; }
    }
}

namespace Sons.Gameplay.GameSetup
{
    public static class GameSetupManager
    {
        /// The multiplayer game's id.
        public static string GameId { get; set; } = "";

        public static string GetGameId() => GameId;
    }
}

namespace Sons.Save
{
    public enum SaveGameType { SinglePlayer, Multiplayer, Character }

    public static class SaveGameManager
    {
        /// A player is in the world from then on; a world (not a guest's own character) registers its builds anew.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load(string dir, SaveGameType saveGameType)
        {
            TheForest.Utils.LocalPlayer.Inventory = new TheForest.Utils.PlayerInventory();
            if (saveGameType != SaveGameType.Character)
                Object.FindObjectOfType<TreeManager>()?.RegisterAgain();
        }

        /// What a save writes is the game's own business; nothing here reads it back.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Save(string dir, string saveName, bool savePlayerOnly) { }
    }
}

namespace Sons.TerrainDetail
{
    /// The game's id of a tree: a number and roughly where the tree stands.
    public class WorldLocatorId
    {
        private readonly int _id;
        private readonly Vector3 _position;

        public WorldLocatorId(int id, Vector3 position)
        {
            _id = id;
            _position = position;
        }

        /// The position to the metre.
        public Vector3 GetLossyPosition() => new(MathF.Round(_position.x), MathF.Round(_position.y), MathF.Round(_position.z));

        public override bool Equals(object? other) => other is WorldLocatorId id && id._id == _id;

        public override int GetHashCode() => _id;

        public override string ToString() => _id.ToString(CultureInfo.InvariantCulture);
    }

    public class WorldObjectLocator : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        /// The near model shows within this distance of the player, the far one beyond.
        private const float NearModelMeters = 40f;

        private readonly Transform[] _models;
        private int _band = -1;

        /// A tree whose two models draw the given materials.
        public WorldObjectLocator(WorldLocatorId id, Vector3 position, Material[] materials)
        {
            UniqueId = id;
            Position = position;
            DataName = "Tree" + id;
            _models = new[] { "near", "far" }.Select(band =>
            {
                var model = new GameObject($"{DataName} {band}");
                var mesh = new GameObject("mesh");
                mesh.transform.SetParent(model.transform);
                mesh.AddComponent<Renderer>().sharedMaterials = new(materials);
                return model.transform;
            }).ToArray();
        }

        /// Only trees are placed here.
        public bool IsTree => true;
        public string DataName { get; }
        public Vector3 Position { get; }
        public WorldLocatorId UniqueId { get; }
        public Transform? CurrentLodTransform => _band < 0 ? null : _models[_band];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRefreshedLods() { }

        internal void PickModel(Vector3 player)
        {
            var band = (Position - player).magnitude <= NearModelMeters ? 0 : 1;
            if (band == _band)
                return;
            _band = band;
            OnRefreshedLods();
        }
    }

    public class TreeManager : MonoBehaviour
    {
        private readonly List<WorldObjectLocator> _trees = new();
        private readonly HashSet<WorldObjectLocator> _built = new();

        public TreeManager(IntPtr pointer) : base(pointer) { }

        public IReadOnlyList<WorldObjectLocator> Trees => _trees;

        public void Add(WorldObjectLocator tree) => _trees.Add(tree);

        public bool HasStructure(WorldObjectLocator tree) => _built.Contains(tree);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterTreeStructure(WorldObjectLocator tree) => _built.Add(tree);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnRegisterTreeStructure(WorldObjectLocator tree) => _built.Remove(tree);

        /// Appends the trees within the radius.
        public void GetTreesInSphere(Il2CppSystem.Collections.Generic.List<WorldObjectLocator> found, Vector3 center, float radius)
            => found.AddRange(_trees.Where(t => (t.Position - center).magnitude <= radius));

        internal void RegisterAgain()
        {
            foreach (var tree in _built.ToList())
                RegisterTreeStructure(tree);
        }

        private void Update()
        {
            var camera = Camera.main;
            if (camera != null)
                _trees.ForEach(t => t.PickModel(camera.transform.position));
        }
    }

    /// The tree a build piece is attached to, where the piece knows it.
    public class TreeData
    {
        public WorldLocatorId? _locatorId;
    }
}

namespace Sons.Crafting.Structures
{
    public class ScrewTreeLinker : Component
    {
        public TreeData? _treeData;
    }

    public static class ScrewTreeLinkerSaveManager
    {
        public static Il2CppSystem.Collections.Generic.List<ScrewTreeLinker> _treeBuiltLinkers = new();
        public static Il2CppSystem.Collections.Generic.List<ScrewTreeLinker> _treeNodeLinkers = new();
    }
}

namespace Construction
{
    public class TreeStructure : Component
    {
        public TreeData? _treeData;
    }

    public static class TreeStructureSaveManager
    {
        public static Il2CppSystem.Collections.Generic.List<TreeStructure> _treeStructures = new();
    }
}

namespace Sons.Gui
{
    public static class Hud
    {
        /// The prompt icon ids the game has loaded; a prompt with another icon shows nothing.
        public static readonly string[] LoadedIcons = { "screen.use", "screen.take", "screen.open" };

        private static string? _prompt;

        /// The game's language, as a code such as "en".
        public static string Language { get; set; } = "en";

        /// True in the frame in which the player presses the use key.
        public static bool UsePressed { get; set; }

        public static void ShowPrompt(Vector3 position, string icon) => Prompt(LoadedIcons.Contains(icon) ? $"{icon} at {position}" : null);

        public static void HidePrompt() => Prompt(null);

        public static void ShowMessage(string text, float seconds)
            => Console.WriteLine($"[message] {text} ({seconds.ToString(CultureInfo.InvariantCulture)} s)");

        private static void Prompt(string? prompt)
        {
            if (prompt != _prompt)
                Console.WriteLine(prompt == null ? "[prompt] none" : $"[prompt] {prompt}");
            _prompt = prompt;
        }
    }
}
