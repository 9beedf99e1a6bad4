using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.TerrainDetail;
using UnityEngine;

namespace TreehouseBranchClear.Patches
{
    /// <summary>
    /// The game re-picks a tree's model every time its distance band changes (e.g. whenever the player
    /// walks onto it). By then <c>TreeManager.HasStructure</c> is already true, so this is the one place
    /// that reliably sees a built-on tree — and re-hides it regardless of which model just loaded.
    /// </summary>
    [HarmonyPatch(typeof(WorldObjectLocator), nameof(WorldObjectLocator.OnRefreshedLods))]
    public static class BranchHider
    {
        internal static Logic.TreeChoices Choices;

        private static string[] _keywords;
        private static string[] _trunkWords;

        // Models whose materials were swapped, by instance id. Restored before every rescan, so every tree is re-scanned every time.
        private static readonly Dictionary<int, List<Swap>> HiddenModels = new();
        // Trees near a build, whose branches are cleared too despite not carrying one themselves
        private static readonly HashSet<nint> Neighbours = new();
        // The game shares one material between many trees, so a copy is made that draws nothing;
        // ours are swapped in, the game's are never touched.
        private static readonly Dictionary<int, Material> Invisible = new();
        private static readonly HashSet<int> OurCopies = new();
        private static readonly HashSet<nint> Logged = new();
        // Built-on trees seen since the last scan.
        internal static readonly Dictionary<nint, WorldObjectLocator> Built = new();
        // Where the player's tree choices are kept: the game id on a multiplayer guest, the save slot otherwise.
        private static string _world = "";
        // Slot keys whose older choices have already been looked for this session.
        private static readonly HashSet<string> Adopted = new();
        // Trees of the last scan on the ground plane, for linking build pieces to them.
        private static readonly List<(Vector2 Flat, WorldObjectLocator Tree)> Flat = new();
        // GetTreesInSphere appends to the list it is handed, so it is cleared before every use.
        private static readonly Il2CppSystem.Collections.Generic.List<WorldObjectLocator> Found = new();
        private static readonly Il2CppSystem.Collections.Generic.List<WorldObjectLocator> Near = new();
        // Trees a guest linked to a build piece.
        private static readonly HashSet<nint> GuestBuilt = new();
        // Set when builds are added or removed, so a rescan is due.
        internal static bool Dirty = true;
        private static TreeManager _trees;
        /// <summary>
        /// Unity's null check means a manager destroyed with its scene is looked up again instead
        /// of being reused.
        /// </summary>
        private static TreeManager Trees => _trees != null ? _trees : (_trees = Object.FindObjectOfType<TreeManager>());

        // Runs after the game itself has chosen this tree's model, i.e. on every refresh. Triggered by movement rather than
        // by the game's construction events, so it does get to see a tree that was built on — the structure flag is already true by then.

        private static void Postfix(WorldObjectLocator __instance)
        {
            // Caught so a failure never escapes into the game's LOD refresh. Each distinct message
            // is logged once.
            try { Refresh(__instance); }
            catch (System.Exception e) { BelneTro.SotfCommon.ModLog.Once("update " + e.Message, "Tree update failed: " + e, BepInEx.Logging.LogLevel.Error); }
        }

        private static void Refresh(WorldObjectLocator tree)
        {
            // Returns without restoring anything: switching off is undone by Reset, not here.
            if (!Plugin.Enabled.Value || tree == null || !tree.IsTree || Trees == null)
            {
                // Keep whatever was already cleared matching the current config.
                return;
            }

            bool built = IsBuilt(tree);
            if (built)
            {
                // Recorded before the keep check, so trees whose branches the player keeps are in
                // Built too.
                Built[tree.Pointer] = tree;
            }
            if (built && KeepsBranches(tree))
            {
                // A kept tree is treated as unbuilt, so its model is restored and it clears no
                // neighbours. It stays cleared only if it is itself a neighbour of another build.
                built = false;
                if (BelneTro.SotfCommon.ModLog.Changed(tree.Pointer.GetHashCode(), "kept", 1))
                {
                    BelneTro.SotfCommon.ModLog.Trace($"Tree {tree.DataName} at {tree.Position}: branches kept, as the player chose for this world");
                }
            }
            bool clear = built || Neighbours.Contains(tree.Pointer);

            // Nothing to clear and nothing hidden anywhere, so there is no model to look up or
            // restore.
            if (!clear && HiddenModels.Count == 0)
            {
                return;
            }

            var model = tree.CurrentLodTransform;
            if (model == null)
            {
                return;
            }
            if (!clear)
            {
                // Only this LOD's instance is restored. Other models of the same tree are keyed by
                // their own ids.
                Restore(model.GetInstanceID());
            }
            else
            {
                Hide(tree, model, built ? "built on" : "next to a built-on tree");
                if (built && Plugin.NeighbourRadius.Value > 0f)
                {
                    ClearNeighbours(tree);
                }
            }
        }

        /// <summary>True when this tree is built on and its player keeps the branches.</summary>
        internal static bool KeepsBranches(WorldObjectLocator tree)
            => Choices.Count > 0 && Choices.IsShown(_world, tree.UniqueId.ToString());

        /// <summary>
        /// Flips one tree between keeping and clearing, and reports whether it is kept now.
        /// </summary>
        internal static bool Toggle(WorldObjectLocator tree)
        {
            // Recomputed here because a toggle can come before any scan has set the world.
            _world = World();
            bool kept = Choices.Toggle(_world, tree.UniqueId.ToString());
            Dirty = true;
            return kept;
        }

        /// <summary>
        /// The world id choices are kept under: the game id on a multiplayer guest, the save slot otherwise.
        /// </summary>
        private static string World()
        {
            if (BoltNetwork.isClient)
            {
                string name = Sons.Gameplay.GameSetup.GameSetupManager.GetGameId();
                // An empty game id falls back to "0". Spaces become underscores here as in the
                // adoption below, so both produce the same key.
                return string.IsNullOrEmpty(name) ? "0" : name.Replace(' ', '_');
            }
            string key = BelneTro.SotfCommon.GameSlot.Key;
            // Runs once per slot key per session, only for a numbered slot, and only when the key
            // has no choices yet, so existing choices are never overwritten.
            if (BelneTro.SotfCommon.GameSlot.Slot != 0 && Adopted.Add(key) && !Choices.HasAny(key))
            {
                // Choices kept by older versions are copied over once: from the save name, then the slot number, then "0".
                string named = BelneTro.SotfCommon.GameSlot.MultiplayerSave
                    ? Sons.Gameplay.GameSetup.GameSetupManager.GetGameId() : null;
                // Each fallback is tried only if the previous one copied nothing. For example,
                // slot 3 with nothing under the save name takes the choices under "3", or else
                // those under "0".
                int count = string.IsNullOrEmpty(named) ? 0
                    : Choices.Adopt(named.Replace(' ', '_'), key);
                if (count == 0)
                {
                    count = Choices.Adopt(
                        BelneTro.SotfCommon.GameSlot.Slot.ToString(
                            System.Globalization.CultureInfo.InvariantCulture), key);
                }
                if (count == 0)
                {
                    count = Choices.Adopt("0", key);
                }
                if (count > 0)
                {
                    Plugin.Logger.LogInfo(
                        $"{count} tree choice(s) kept by 0.2.18 and before copied to save slot "
                        + $"{BelneTro.SotfCommon.GameSlot.Slot}");
                }
            }
            return key;
        }

        /// <summary>
        /// Copies the tree choices kept under one world id to another when the world is saved to a new slot.
        /// </summary>
        internal static void SlotMoved(string from, string to)
        {
            int moved = Choices.Adopt(from, to);
            if (moved > 0)
            {
                Plugin.Logger.LogInfo($"{moved} tree choice(s) copied from {from} to {to}: the world was saved to that slot");
                return;
            }
            BelneTro.SotfCommon.ModLog.Trace($"World saved to a new slot ({from} -> {to}): no tree choice to copy");
        }

        private static void Hide(WorldObjectLocator tree, Transform model, string why)
        {
            int modelId = model.GetInstanceID();
            // An entry exists even when no slot matched (an empty list), so such a model is not
            // walked again until the next rescan.
            if (HiddenModels.ContainsKey(modelId))
            {
                // Already handled this model.
                return;
            }

            var swaps = new List<Swap>();
            // The material list is gathered only under full logging, and only the first time this
            // tree is cleared, to keep the log from repeating.
            var seen = BelneTro.SotfCommon.ModLog.Full && Logged.Add(tree.Pointer) ? new SortedSet<string>() : null;
            int slots = 0;
            int hidden = 0;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                Il2CppReferenceArray<Material> changed = null;
                for (int i = 0; i < materials.Length; i++)
                {
                    var m = materials[i];
                    slots++;
                    if (m == null)
                    {
                        continue;
                    }
                    var replacement = InvisibleFor(m);
                    seen?.Add(replacement == null ? m.name : m.name + " (hidden)");
                    if (replacement == null)
                    {
                        continue;
                    }
                    (changed ??= renderer.sharedMaterials)[i] = replacement;
                    hidden++;
                }
                if (changed != null)
                {
                    renderer.sharedMaterials = changed;
                    swaps.Add(new Swap(renderer, materials));
                }
            }
            // Stored even when empty, which marks the model as handled.
            HiddenModels[modelId] = swaps;
            if (seen != null)
            {
                BelneTro.SotfCommon.ModLog.Trace($"Cleared tree {tree.DataName} at {tree.Position} ({why}): {hidden}/{slots} material slots hidden; materials [{string.Join(", ", seen)}]");
            }
        }

        private static void Restore(int modelId)
        {
            if (!HiddenModels.Remove(modelId, out var swaps))
            {
                return;
            }
            foreach (var swap in swaps)
            {
                Restore(swap);
            }
        }

        private static void Restore(Swap swap)
        {
            // A renderer destroyed with its tree reads as null and is skipped.
            if (swap.Renderer == null)
            {
                return;
            }
            // Only put back what this mod put there. The game may have replaced the materials, or the tree swapped models, since.
            var current = swap.Renderer.sharedMaterials;
            bool changed = false;
            // Both lengths bound the loop, because the renderer may now hold a different number of
            // slots than when it was swapped.
            for (int i = 0; i < current.Length && i < swap.Original.Length; i++)
            {
                if (current[i] != null && OurCopies.Contains(current[i].GetInstanceID()))
                {
                    current[i] = swap.Original[i];
                    changed = true;
                }
            }
            if (changed)
            {
                swap.Renderer.sharedMaterials = current;
            }
        }

        private static void RestoreAll()
        {
            foreach (var swaps in HiddenModels.Values)
            {
                foreach (var swap in swaps)
                {
                    Restore(swap);
                }
            }
            HiddenModels.Clear();
            Neighbours.Clear();
        }

        /// <summary>
        /// The copy of a material that draws nothing, made once per material. Trunk and leaves are told apart by the names
        /// that are actually in the game's materials; a material that matches neither gets no copy.
        /// </summary>
        private static Material InvisibleFor(Material m)
        {
            int key = m.GetInstanceID();
            if (Invisible.TryGetValue(key, out var copy))
            {
                // `is null` is true only for a cached null, meaning the material matched no
                // keyword and gets no copy. `!= null` uses Unity's check, so a copy the engine
                // destroyed fails both tests and is made again below.
                if (copy is null || copy != null)
                {
                    return copy;
                }
                // Loading a world destroys every material the old scene had, the copies included.
                BelneTro.SotfCommon.ModLog.Trace($"Invisible copy of material {m.name} was unloaded by the game (world change): made again");
            }

            // Read from config once, then kept until Reset clears them, so keyword changes apply
            // after a reset.
            _keywords ??= Logic.Texts.Words(Plugin.Keywords.Value);
            _trunkWords ??= Logic.Texts.Words(Plugin.TrunkKeywords.Value);

            Material hidden = null;
            if (Logic.Texts.IsLeafMaterial(m.name, _keywords, _trunkWords))
            {
                hidden = new Material(m)
                {
                    name = m.name + " (hidden by TreehouseBranchClear)"
                };
                // All the passes, so the shadow a tree casts comes from the copy too, not just what the camera sees. A tag with
                // no value is not a pass, so it is skipped rather than mistaken for one.
                var lightMode = new UnityEngine.Rendering.ShaderTagId("LightMode");
                // Each pass is switched off by its own name and, where it has one, by its
                // LightMode tag value. Either may be the name the shader uses to select it.
                for (int p = 0; p < hidden.passCount; p++)
                {
                    hidden.SetShaderPassEnabled(hidden.GetPassName(p), false);
                    var pass = hidden.shader.FindPassTagValue(p, lightMode).name;
                    if (!string.IsNullOrEmpty(pass))
                    {
                        hidden.SetShaderPassEnabled(pass, false);
                    }
                }
                // Restore recognises a slot as ours only through this set.
                OurCopies.Add(hidden.GetInstanceID());
            }
            // A null is cached as well, so a material that matched no keyword is not tested again.
            Invisible[key] = hidden;
            return hidden;
        }

        private static void ClearNeighbours(WorldObjectLocator tree)
        {
            // A fresh list, not Found: this runs from Refresh inside Scan's loop over Found, and
            // clearing Found here would change the list being walked.
            var near = new Il2CppSystem.Collections.Generic.List<WorldObjectLocator>();
            Trees.GetTreesInSphere(near, tree.Position, Plugin.NeighbourRadius.Value);
            foreach (var other in near)
            {
                if (other == null)
                {
                    continue;
                }
                Neighbours.Add(other.Pointer);
                var model = other.CurrentLodTransform;
                if (model != null)
                {
                    Hide(other, model, "next to a built-on tree");
                }
            }
        }

        /// <summary>
        /// Walks every tree around the given point once and re-applies the clearing; otherwise the mod
        /// relies on <see cref="Postfix"/> to catch trees as they load.
        /// </summary>
        public static void Scan(Vector3 center)
        {
            // Cleared first and everything restored, so this scan decides every tree anew. A tree
            // that is no longer built or near a build stays restored.
            Dirty = false;
            RestoreAll();
            // Rebuilt from scratch like everything around it: a destroyed tree must not stay in any list this mod still reads.
            Built.Clear();
            // 1 means the mod is off, 2 means no TreeManager, 0 means proceed. The trace is
            // written only when this state changes.
            int note = !Plugin.Enabled.Value ? 1 : Trees == null ? 2 : 0;
            if (BelneTro.SotfCommon.ModLog.Changed(0, "scan", note))
            {
                BelneTro.SotfCommon.ModLog.Trace(note switch
                {
                    2 => "Scan: no TreeManager in this scene (menus or loading), nothing to clear",
                    1 => "Scan: mod off (General/Enabled), every branch shown",
                    _ => "Scan: TreeManager found, clearing the built-on trees around you",
                });
            }
            if (note != 0)
            {
                return;
            }

            // Taken on every scan so a change of slot or game takes effect.
            _world = World();
            if (BelneTro.SotfCommon.ModLog.Changed(0, "world", _world.GetHashCode()))
            {
                BelneTro.SotfCommon.ModLog.Trace(
                    $"World id {_world}: the player's tree choices are kept under it "
                    + $"({Choices.Count} line(s) in the file)");
            }

            Found.Clear();
            Trees.GetTreesInSphere(Found, center, Plugin.Radius.Value);

            // On a multiplayer guest the game's registry of built-on trees stays empty, so build pieces are linked to trees here.
            GuestBuilt.Clear();
            bool guest = BoltNetwork.isClient;
            BelneTro.SotfCommon.ModLog.Once("role " + _world, guest
                ? Plugin.GuestLinkMeters.Value > 0f
                    ? $"Multiplayer guest: the game does not tell a guest which trees carry a build, so build pieces are linked to trees (GuestLinkMeters {Plugin.GuestLinkMeters.Value} m)"
                    : "Multiplayer guest: GuestLinkMeters is 0, so no tree is linked and every branch shows"
                : "Host or solo: built-on trees read from the game's own registry", BepInEx.Logging.LogLevel.Info);
            // A guest links only when GuestLinkMeters allows it; a host or solo game only to check the linking in the full log.
            if (guest ? Plugin.GuestLinkMeters.Value > 0f : BelneTro.SotfCommon.ModLog.Full)
            {
                LinkBuilds(guest);
            }

            int built = 0;
            // Only built trees are refreshed here. Their neighbours are cleared through
            // ClearNeighbours.
            foreach (var tree in Found)
            {
                if (tree != null && IsBuilt(tree))
                {
                    built++;
                    Refresh(tree);
                }
            }

            if (BelneTro.SotfCommon.ModLog.Changed(0, "built", built))
            {
                BelneTro.SotfCommon.ModLog.Trace($"{built} tree(s) with a build within {Plugin.Radius.Value} m");
            }
        }

        private static bool IsBuilt(WorldObjectLocator tree)
            => Trees.HasStructure(tree)
                || GuestBuilt.Contains(tree.Pointer);

        /// <summary>
        /// Links every active tree build piece to a tree: by the game's own tree id where the piece carries one,
        /// otherwise to the nearest tree axis within GuestLinkMeters.
        /// </summary>
        private static void LinkBuilds(bool guest)
        {
            Flat.Clear();
            foreach (var tree in Found)
            {
                if (tree != null && tree.IsTree)
                {
                    // Height is dropped, so a piece high in the crown still measures against the
                    // trunk axis below it.
                    Flat.Add((new Vector2(tree.Position.x, tree.Position.z), tree));
                }
            }
            int pieces = 0;
            int byId = 0;
            int byDistance = 0;
            int noId = 0;
            foreach (var pieceList in new[] { Sons.Crafting.Structures.ScrewTreeLinkerSaveManager._treeBuiltLinkers,
                                              Sons.Crafting.Structures.ScrewTreeLinkerSaveManager._treeNodeLinkers })
            {
                if (pieceList == null)
                {
                    continue;
                }
                foreach (var piece in pieceList)
                {
                    if (piece != null && piece.gameObject.activeInHierarchy)
                    {
                        // A piece without tree data passes a null id and falls back to distance.
                        Link(piece, piece._treeData?._locatorId, "ScrewTreeLinker", guest, ref pieces, ref byId, ref byDistance, ref noId);
                    }
                }
            }
            var structures = Construction.TreeStructureSaveManager._treeStructures;
            if (structures != null)
            {
                foreach (var structure in structures)
                {
                    if (structure != null && structure.gameObject.activeInHierarchy)
                    {
                        Link(structure, structure._treeData?._locatorId, "TreeStructure", guest, ref pieces, ref byId, ref byDistance, ref noId);
                    }
                }
            }
            // Unlinked is what is left, e.g. 5 pieces, 3 by id and 1 by distance leave 1.
            var tally = $"{(guest ? $"Multiplayer guest: {GuestBuilt.Count} tree(s) linked to a build" : "Host check of the guest linking")}; {pieces} tree build piece(s) found: {byId} by the game's tree id, {byDistance} by distance ({Plugin.GuestLinkMeters.Value} m), {pieces - byId - byDistance} unlinked, {noId} of them without a tree id";
            // Full tracing gets every change; otherwise the count is logged once per world.
            if (BelneTro.SotfCommon.ModLog.Full)
            {
                if (BelneTro.SotfCommon.ModLog.Changed(0, "tree links", tally.GetHashCode()))
                {
                    BelneTro.SotfCommon.ModLog.Trace(tally);
                }
            }
            else
            {
                // The key holds the world and whether anything linked, so the tally is logged
                // again when that flips.
                BelneTro.SotfCommon.ModLog.Once($"guest links {_world} {GuestBuilt.Count > 0}", tally, BepInEx.Logging.LogLevel.Info);
            }
        }

        /// <summary>
        /// Finds, and on a guest remembers, the tree a build piece belongs to: the game's own tree id first, the tree whose
        /// axis lies nearest within range otherwise.
        /// </summary>
        private static void Link(Component piece, WorldLocatorId id, string kind, bool guest, ref int pieces, ref int byId, ref int byDistance, ref int noId)
        {
            pieces++;
            Vector3 position = piece.transform.position;
            // The game's own id wins. Distance is tried only when it finds no tree.
            WorldObjectLocator best = id == null ? null : ById(id);
            bool byTreeId = best != null;
            float bestDistance = float.MaxValue;
            if (!byTreeId)
            {
                foreach (var (flat, tree) in Flat)
                {
                    float d = (flat - new Vector2(position.x, position.z)).magnitude;
                    // `<` keeps the first of two equally near trees.
                    if (d <= Plugin.GuestLinkMeters.Value && d < bestDistance)
                    {
                        best = tree;
                        bestDistance = d;
                    }
                }
            }
            if (best != null)
            {
                if (byTreeId) byId++; else byDistance++;
                if (guest)
                {
                    GuestBuilt.Add(best.Pointer);
                }
            }
            else if (id == null)
            {
                noId++;
            }
            if (BelneTro.SotfCommon.ModLog.Full)
            {
                // Logged when the link or the tree's registered state changes (a log that repeats every refresh misleads).
                bool registered = best != null && !guest && Trees.HasStructure(best);
                // No trace for a piece with neither id nor tree, nor for an id link that is a
                // guest's or already in the registry. What gets written: distance links, id links
                // the host registry does not mark, and ids with no tree in range.
                bool silent = best == null ? id == null : byTreeId && (guest || registered);
                // The key combines the linked tree, how it was found and the registry state, so a
                // piece is traced again only when one of those changes.
                if (BelneTro.SotfCommon.ModLog.Changed(piece.Pointer.GetHashCode(), "tree link", System.HashCode.Combine(best != null ? best.Pointer : System.IntPtr.Zero, byTreeId, registered)))
                {
                    if (!silent)
                    {
                        BelneTro.SotfCommon.ModLog.Trace(best != null
                            ? $"Tree link: {kind} at {position} -> tree {best.DataName} {(byTreeId ? "by the game's tree id" : $"{bestDistance:F2} m from its axis")}{(guest ? ", linked as guest" : $" (game's registry says built: {registered})")}"
                            : $"Tree link: {kind} at {position} has the game's tree id {id} but no tree there within {Plugin.GuestLinkMeters.Value} m");
                    }
                }
            }
        }

        /// <summary>The tree near where this game locator id says it is whose id matches it.</summary>
        private static WorldObjectLocator ById(WorldLocatorId id)
        {
            Near.Clear();
            // The id's position is only approximate, so trees within GuestLinkMeters of it are
            // searched and matched by exact id.
            Trees.GetTreesInSphere(Near, id.GetLossyPosition(), Plugin.GuestLinkMeters.Value);
            foreach (var tree in Near)
            {
                if (tree != null && tree.UniqueId != null && tree.UniqueId.Equals(id))
                {
                    return tree;
                }
            }
            return null;
        }

        /// <summary>
        /// Called when the mod is switched off or a world unloads: every tree is put back the way the game left it, the data
        /// the game keeps about the world is untouched either way.
        /// </summary>
        public static void Reset()
        {
            RestoreAll();
            // Copies are destroyed only after RestoreAll, so no renderer is left pointing at a
            // destroyed material.
            foreach (var copy in Invisible.Values)
            {
                if (copy != null)
                {
                    Object.Destroy(copy);
                }
            }
            Invisible.Clear();
            OurCopies.Clear();
            Logged.Clear();
            _trunkWords = null;
            _keywords = null;
            Dirty = true;
        }

        /// <summary>Remembers the game's own materials of a renderer, so it can be returned to exactly what it was.</summary>
        private record Swap(Renderer Renderer, Il2CppReferenceArray<Material> Original);
    }

    /// <summary>A build was added or removed, so the next scan has to see it.</summary>
    [HarmonyPatch(typeof(TreeManager), nameof(TreeManager.RegisterTreeStructure))]
    internal static class BuildAdded
    {
        /// <summary>
        /// Any registration marks a rescan as due, whichever tree it concerns.
        /// </summary>
        private static void Postfix() => BranchHider.Dirty = true;
    }

    /// <inheritdoc cref="BuildAdded"/>
    [HarmonyPatch(typeof(TreeManager), nameof(TreeManager.UnRegisterTreeStructure))]
    internal static class BuildRemoved
    {
        private static void Postfix() => BranchHider.Dirty = true;
    }
}
