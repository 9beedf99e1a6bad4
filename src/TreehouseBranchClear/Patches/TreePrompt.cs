using Sons.Gui;
using Sons.TerrainDetail;
using UnityEngine;

namespace TreehouseBranchClear.Patches
{
    /// <summary>
    /// The game's use prompt on the trunk of a built-on tree: the use key keeps or clears that tree's branches.
    /// </summary>
    internal static class TreePrompt
    {
        // The tree whose trunk the player looked at in the last check.
        private static WorldObjectLocator? _aimed;
        // Which trunk the player looks at is checked again from this unscaled time on.
        private static float _nextCheck;

        /// <summary>Whether the prompt shows.</summary>
        internal static bool Visible => _aimed != null;

        internal static void Update(Camera camera)
        {
            if (Time.unscaledTime >= _nextCheck)
            {
                _nextCheck = Time.unscaledTime + Plugin.PromptCheckSeconds.Value;
                _aimed = Plugin.ShowPrompt.Value ? Aimed(camera.transform) : null;
                if (BelneTro.SotfCommon.ModLog.Changed(0, "aimed", _aimed == null ? 0 : _aimed.Pointer.GetHashCode()))
                {
                    BelneTro.SotfCommon.ModLog.Trace(_aimed == null
                        ? "Prompt: no built-on trunk aimed at"
                        : $"Prompt: aiming at the trunk of tree {_aimed.DataName} at {_aimed.Position}");
                }
                if (_aimed == null)
                {
                    Hud.HidePrompt();
                }
                else
                {
                    BelneTro.SotfCommon.ModLog.Once("icons", $"Prompt icons the game has loaded: {string.Join(", ", Hud.LoadedIcons)}");
                    Hud.ShowPrompt(_aimed.Position + new Vector3(0f, Plugin.PromptHeight.Value, 0f), Plugin.PromptIcon.Value);
                }
            }

            if (_aimed != null && Hud.UsePressed)
            {
                bool kept = BranchHider.Toggle(_aimed);
                BelneTro.SotfCommon.ModLog.Trace($"Tree {_aimed.DataName} at {_aimed.Position}: branches {(kept ? "kept" : "cleared")}, as the player chose");
                // An empty setting gives the automatic message, in the game's language.
                string message = kept ? Plugin.ShownMessage.Value : Plugin.HiddenMessage.Value;
                if (Plugin.MessageSeconds.Value > 0f)
                {
                    Hud.ShowMessage(message.Length > 0 ? message : Logic.Texts.Message(!kept, Hud.Language), Plugin.MessageSeconds.Value);
                }
            }
        }

        /// <summary>
        /// The built-on tree whose trunk the player looks at: the middle of its trunk (the axis through its position)
        /// within Prompt/Reach of the view and within Prompt/AimWidth of the view's line, ahead of it; the nearest first.
        /// </summary>
        private static WorldObjectLocator? Aimed(Transform view)
        {
            // On the ground plane, where the trunk's axis is a point.
            Vector3 eye = view.position;
            Vector3 look = view.forward;
            float flat = new Vector2(look.x, look.z).magnitude;
            WorldObjectLocator? best = null;
            float bestDistance = float.MaxValue;
            foreach (var tree in BranchHider.Built.Values)
            {
                float dx = tree.Position.x - eye.x;
                float dz = tree.Position.z - eye.z;
                float distance = new Vector2(dx, dz).magnitude;
                float ahead = (dx * look.x + dz * look.z) / flat;
                float beside = System.Math.Abs(dx * look.z - dz * look.x) / flat;
                if (ahead > 0f && beside <= Plugin.PromptAimWidth.Value && distance <= Plugin.PromptReach.Value && distance < bestDistance)
                {
                    best = tree;
                    bestDistance = distance;
                }
            }
            return best;
        }
    }
}
