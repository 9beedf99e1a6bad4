// The start: loads the plug-in the way the mod loader does, then plays the game from typed actions, one a line (see
// README.md), each followed by a frame of the engine's loop. The game folder is the first argument.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Construction;
using Sons.Gameplay.GameSetup;
using Sons.Gui;
using Sons.Save;
using Sons.TerrainDetail;
using TheForest.Utils;
using TreehouseBranchClear;
using UnityEngine;
using UnityEngine.Rendering;

const float FrameSeconds = 0.1f;

// The config folder is set before the plug-in loads, so its files land under the game folder's
// BepInEx/config; with no argument the current folder stands as the game folder.
Paths.ConfigPath = Path.Combine(args.Length > 0 ? args[0] : ".", "BepInEx", "config");
var plugin = new Plugin();
plugin.Load();

var trees = new GameObject("Trees").AddComponent<TreeManager>();
var view = new GameObject("Player").AddComponent<Camera>().transform;
// The first two passes carry a LightMode tag and the third an empty one, so Drawn below has a pass
// name and a tag name to check for each.
var shader = new Shader("Tree", ("FORWARD", "ForwardBase"), ("SHADOWCASTER", "ShadowCaster"), ("DEPTH", ""));
// Materials are shared by name, so every tree that names OakLeaf gets the very same Material
// object.
var materials = new Dictionary<string, Material>();
// Kept outside the loop because At reads the current line's words.
var words = Array.Empty<string>();

for (string? line; (line = Console.ReadLine()) != null;)
{
    words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case "tree":
            // "tree id x z [materials…]": without a fifth word the tree gets BranchLeaves and
            // TrunkBark, so "tree 1 0 5" places tree 1 at (0, 0, 5) with those two.
            var names = words.Length > 4 ? words[4..] : new[] { "BranchLeaves", "TrunkBark" };
            var at = At(2);
            trees.Add(new WorldObjectLocator(new WorldLocatorId(int.Parse(words[1]), at), at,
                names.Select(n => materials.TryGetValue(n, out var m) ? m : materials[n] = new Material(shader) { name = n }).ToArray()));
            break;
        case "load":
            // A missing or unknown third word loads as SinglePlayer.
            SaveGameManager.Load(words[1], words.ElementAtOrDefault(2) switch
            {
                "multi" => SaveGameType.Multiplayer,
                "character" => SaveGameType.Character,
                _ => SaveGameType.SinglePlayer,
            });
            break;
        // Only a third word of exactly "player" passes true.
        case "save": SaveGameManager.Save(words[1], "save", words.ElementAtOrDefault(2) == "player"); break;
        case "menu": LocalPlayer.Inventory = null; break;
        case "guest":
            // "guest -" leaves client mode and empties the game id; any other word becomes the
            // game id.
            BoltNetwork.isClient = words[1] != "-";
            GameSetupManager.GameId = BoltNetwork.isClient ? words[1] : "";
            break;
        case "build": trees.RegisterTreeStructure(Tree(words[1])); break;
        case "unbuild": trees.UnRegisterTreeStructure(Tree(words[1])); break;
        case "piece":
            var piece = new GameObject("piece").AddComponent<TreeStructure>();
            piece.transform.position = At(1);
            // "piece x z [treeId]": a fourth word links the piece to that tree's id and position,
            // and Tree throws if no tree has it; without one the piece has no tree data.
            piece._treeData = words.Length > 3 ? new TreeData { _locatorId = new WorldLocatorId(int.Parse(words[3]), Tree(words[3]).Position) } : null;
            TreeStructureSaveManager._treeStructures.Add(piece);
            break;
        case "at":
            // Heading in degrees: 0 faces +z and 90 faces +x; the view sits 1.7 above the ground
            // point.
            var degrees = words.Length > 3 ? float.Parse(words[3], CultureInfo.InvariantCulture) * MathF.PI / 180f : 0f;
            view.position = At(1) + new Vector3(0f, 1.7f, 0f);
            view.forward = new Vector3(MathF.Sin(degrees), 0f, MathF.Cos(degrees));
            break;
        // Held for exactly one frame, since the end of the loop clears it after that frame.
        case "use": Hud.UsePressed = true; break;
        case "wait":
            // "wait 1" runs ten frames here (the half-frame margin absorbs float drift), then the
            // line's own frame makes eleven.
            for (var left = float.Parse(words[1], CultureInfo.InvariantCulture); left > FrameSeconds / 2; left -= FrameSeconds)
                Time.RunFrame(FrameSeconds);
            break;
        // The words after the key are joined with single spaces, so a value may hold several
        // words.
        case "set": plugin.Config[words[1], words[2]].SetSerializedValue(string.Join(' ', words[3..])); break;
        case "language": Hud.Language = words[1]; break;
        case "show":
            foreach (var tree in trees.Trees)
            {
                // Inactive renderers count too; with no current LOD the list is null and nothing
                // prints after the colon.
                var shown = tree.CurrentLodTransform?.GetComponentsInChildren<Renderer>(true)
                    .Select(r => r.sharedMaterials).SelectMany(ms => Enumerable.Range(0, ms.Length).Select(i => ms[i]!))
                    .Select(m => $"{m.name} {(Drawn(m) ? "drawn" : "hidden")}");
                Console.WriteLine($"tree {tree.UniqueId} {tree.CurrentLodTransform?.gameObject.name}: {string.Join(", ", shown ?? Enumerable.Empty<string>())}");
            }
            break;
        // A blank line has no words but still runs a frame.
        case null: break;
        default: Console.WriteLine($"unknown action: {line}"); break;
    }
    Time.RunFrame(FrameSeconds);
    Hud.UsePressed = false;
}

// Words i and i+1 are x and z on the ground; the invariant culture makes "1.5" parse under any
// locale.
Vector3 At(int i) => new(float.Parse(words[i], CultureInfo.InvariantCulture), 0f, float.Parse(words[i + 1], CultureInfo.InvariantCulture));

// First throws when no tree has that id, which ends the program.
WorldObjectLocator Tree(string id) => trees.Trees.First(t => t.UniqueId.ToString() == id);

// A material draws while any of its shader's passes is on, by pass name and by LightMode.
bool Drawn(Material m) => Enumerable.Range(0, m.passCount).Any(p =>
    m.GetShaderPassEnabled(m.GetPassName(p)) && m.GetShaderPassEnabled(m.shader.FindPassTagValue(p, new ShaderTagId("LightMode")).name));
