/*
 * Wears cosmetics on one skinned mesh. Wardrobe's Dresser gets a Wearer through On and calls Wear
 * with a cleaned id list. Wear compares that list with what is already built, destroys dropped
 * cosmetics, builds new ones through Dress and then Collect refreshes the renderer list. Dress
 * records spinning axes, wobbling holders and watch texts in lists that LateUpdate animates every
 * frame. LateUpdate also shows or hides everything and copies the body's shadow mode. Built
 * objects hang under the body's bones rather than this component, so OnDestroy removes them. The
 * component destroys itself once the body is gone.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using TMPro;

namespace ExtraHeads.Cosmetics
{
    // Wears cosmetics on a body's skinned mesh: each is built from its pieces and parented to
    // the bone it names; a missing "spine" bone is stood in for at the hip below spine.001.
    // Lamps copy a player's helmet light, watch screens show the ship's clock, spinning parts
    // turn and some cosmetics wobble.
    internal sealed class Wearer : MonoBehaviour
    {
        /// <summary>
        /// Set by On. When it becomes null, LateUpdate destroys the component.
        /// </summary>
        internal SkinnedMeshRenderer Body;

        // The cosmetics currently worn, in the order given; recorded so the same ones are
        // not rebuilt every frame, but re-dressed when any one of them changes.
        internal string Worn { get; private set; } = "";

        /// <summary>
        /// Maps each id to the root object built for it under a bone.
        /// </summary>
        readonly Dictionary<string, GameObject> wearing = new Dictionary<string, GameObject>();
        /// <summary>
        /// Axis transforms that LateUpdate turns about their local up.
        /// </summary>
        readonly List<Transform> spinners = new List<Transform>();
        /// <summary>
        /// Holders that LateUpdate scales, each with the cosmetic's up direction.
        /// </summary>
        readonly List<(Transform Holder, Vector3 Up)> wobblers = new List<(Transform Holder, Vector3 Up)>();
        readonly List<TextMeshPro> watches = new List<TextMeshPro>();
        readonly List<Renderer> renderers = new List<Renderer>();
        /// <summary>
        /// The shadow mode last copied onto the renderers.
        /// </summary>
        ShadowCastingMode shadows = ShadowCastingMode.On;
        /// <summary>
        /// Set by Collect so the next shown frame applies visibility and shadow mode to newly built
        /// renderers even if the body itself did not change.
        /// </summary>
        bool dirty;
        bool shown = true;
        float nextWatchRead;

        internal static Wearer On(SkinnedMeshRenderer body)
        {
            // Reuses an existing component, and reassigns Body on every call.
            Wearer wearer = body.GetComponent<Wearer>() ?? body.gameObject.AddComponent<Wearer>();
            wearer.Body = body;
            return wearer;
        }

        internal void Wear(string worn)
        {
            // Wardrobe passes cleaned strings in library order, so an unchanged set matches and
            // nothing is rebuilt.
            if (worn == Worn)
                return;
            Worn = worn;
            HashSet<string> want = new HashSet<string>(Wardrobe.Split(worn));
            // Copied to a list because the loop removes from wearing.
            foreach (string id in wearing.Keys.Where(id => !want.Contains(id)).ToList())
            {
                Transform gone = wearing[id].transform;
                // The lists are pruned before Destroy, which Unity defers to the end of the frame,
                // so IsChildOf still works. IsChildOf also matches the root itself.
                spinners.RemoveAll(s => s == null || s.IsChildOf(gone));
                wobblers.RemoveAll(w => w.Holder == null || w.Holder.IsChildOf(gone));
                watches.RemoveAll(w => w == null || w.transform.IsChildOf(gone));
                Destroy(wearing[id]);
                wearing.Remove(id);
            }
            foreach (string id in want)
                if (!wearing.ContainsKey(id) && CosmeticLibrary.ById.TryGetValue(id, out CosmeticLibrary.Cosmetic cosmetic))
                {
                    GameObject made = Dress(cosmetic);
                    if (made != null)
                        wearing[id] = made;
                }
            Collect();
        }

        GameObject Dress(CosmeticLibrary.Cosmetic cosmetic)
        {
            // The bone is found by name among the body's bones, and StandIn is the fallback.
            Transform bone = Body.bones.FirstOrDefault(b => b != null && b.name == cosmetic.Bone)
                ?? StandIn(cosmetic.Bone);
            if (bone == null)
            {
                Plugin.Logger.LogWarning($"No bone '{cosmetic.Bone}' on {Body.name}; {cosmetic.Id} not shown.");
                return null;
            }

            // Copying the body's layer makes cameras cull the cosmetic the same way they cull the
            // body.
            GameObject root = new GameObject("ExtraHeads " + cosmetic.Id) { layer = Body.gameObject.layer };
            root.transform.SetParent(bone, false);
            Transform holder = new GameObject("Holder").transform;
            holder.gameObject.layer = root.layer;
            holder.SetParent(root.transform, false);
            // The holder sits at Base, and each part sits at Pivot minus Base inside it. With Base
            // (0,0.2,0) and Pivot (0,0.3,0), the part's local position is (0,0.1,0), which is
            // Pivot in bone space. Wobble scaling then happens about Base.
            holder.localPosition = cosmetic.Base;

            // Piece.MaterialIds index into this array, which is derived from the body's material.
            Material[] mats = CosmeticLibrary.Materials(Body.sharedMaterial);
            foreach (CosmeticLibrary.Piece piece in cosmetic.Pieces)
            {
                GameObject part = new GameObject(piece.Role == "" ? "Model" : piece.Role,
                    typeof(MeshFilter), typeof(MeshRenderer)) { layer = root.layer };
                part.transform.SetParent(holder, false);
                part.transform.localPosition = piece.Pivot - cosmetic.Base;
                part.GetComponent<MeshFilter>().sharedMesh = piece.Mesh;
                part.GetComponent<MeshRenderer>().sharedMaterials =
                    piece.MaterialIds.Select(i => mats[i]).ToArray();

                switch (piece.Role)
                {
                    case "spin":
                        // The part spins about its own axis: parented to a pivot lying along
                        // that axis at its own place, then to the spinner.
                        Transform axis = new GameObject("Axis").transform;
                        axis.SetParent(holder, false);
                        axis.localPosition = piece.Pivot - cosmetic.Base;
                        // The axis's local up is turned onto piece.Axis, so rotating about local
                        // up spins the part about piece.Axis.
                        axis.localRotation = Quaternion.FromToRotation(Vector3.up, piece.Axis);
                        // worldPositionStays keeps the part in place while it moves under the
                        // axis.
                        part.transform.SetParent(axis, true);
                        spinners.Add(axis);
                        break;
                    case "lamp":
                        AddLamp(part.transform, piece.Axis, cosmetic.Up);
                        break;
                    case "screen":
                        AddWatchText(part.transform, piece, cosmetic.Forward);
                        break;
                }
            }
            if (cosmetic.Motion == "wobble")
                wobblers.Add((holder, cosmetic.Up));
            return root;
        }

        // Only "spine" has a stand-in: a point at the hip, placed below the body's spine.001
        // bone and reused once made.
        Transform StandIn(string bone)
        {
            if (bone != "spine")
                return null;
            Transform at = Body.bones.FirstOrDefault(b => b != null && b.name == "spine.001");
            if (at == null)
                return null;
            Transform made = at.Find("ExtraHeads hip") ?? new GameObject("ExtraHeads hip").transform;
            made.SetParent(at, false);
            // This inverts the hip-to-spine.001 transform: the rotation is undone and the offset
            // is rotated and negated, which puts the point where the hip lies relative to
            // spine.001.
            made.localRotation = Quaternion.Inverse(Spine001InHip);
            made.localPosition = -(made.localRotation * Spine001FromHip);
            made.localScale = Vector3.one;
            return made;
        }

        void AddLamp(Transform at, Vector3 axis, Vector3 up)
        {
            // The first player with a helmet light is copied. If no player has one, the cosmetic
            // gets no lamp and no warning.
            Light lamp = StartOfRound.Instance?.allPlayerScripts?.FirstOrDefault(
                p => p != null && p.helmetLight != null)?.helmetLight;
            if (lamp == null)
                return;
            GameObject light = Object.Instantiate(lamp.gameObject, at, false);
            // Children are removed so only the light object itself is kept.
            foreach (Transform child in light.transform)
                Destroy(child.gameObject);
            light.name = "Headlamp";
            light.transform.localPosition = Vector3.zero;
            // The light's forward, which is its beam direction, points along the piece's axis.
            light.transform.localRotation = Quaternion.LookRotation(axis, up);
            light.transform.localScale = Vector3.one;
            Light instance = light.GetComponent<Light>();
            // The lamp shines at 35% of the helmet light's intensity.
            instance.intensity = lamp.intensity * LampBrightness;
            instance.enabled = true;
            light.SetActive(true);
        }

        void AddWatchText(Transform screen, CosmeticLibrary.Piece piece, Vector3 forward)
        {
            GameObject text = new GameObject("Time", typeof(TextMeshPro)) { layer = screen.gameObject.layer };
            text.transform.SetParent(screen, false);
            // Size is the diagonal of the mesh bounds. A diagonal of 0.1 places the text 0.004 out
            // along the axis.
            float size = piece.Mesh.bounds.size.magnitude;
            text.transform.localPosition = piece.Axis * size * 0.04f;
            // The text faces out along piece.Axis, with the cosmetic's forward as its up.
            text.transform.localRotation = Quaternion.LookRotation(-piece.Axis, forward);
            TextMeshPro clock = text.GetComponent<TextMeshPro>();
            TMP_FontAsset font = HUDManager.Instance?.clockNumber?.font;
            if (font != null)
                clock.font = font;
            // The box is 0.32 by 0.2 of the size, and autosizing fits the text inside it.
            clock.rectTransform.sizeDelta = new Vector2(size * WatchTextWidth, size * WatchTextHeight);
            clock.enableAutoSizing = true;
            clock.fontSizeMin = 0.01f;
            clock.fontSizeMax = 50f;
            clock.alignment = TextAlignmentOptions.Center;
            clock.color = new Color(0.05f, 0.25f, 0.1f);
            // Placeholder until LateUpdate first reads the clock.
            clock.text = "12:00";
            watches.Add(clock);
        }

        void Collect()
        {
            renderers.Clear();
            foreach (GameObject made in wearing.Values)
                renderers.AddRange(made.GetComponentsInChildren<Renderer>(true));
            dirty = true;
        }

        // Each frame: show the cosmetics only where the body is drawn and cosmetics are on,
        // match the body's shadows, and animate.
        void LateUpdate()
        {
            if (Body == null)
            {
                // Destroying the component also runs OnDestroy, which removes the cosmetics.
                Destroy(this);
                return;
            }
            if (wearing.Count == 0)
                return;
            bool show = Body.enabled && Wardrobe.ShowCosmetics;
            if (show != shown || dirty)
            {
                shown = show;
                foreach (GameObject made in wearing.Values)
                    made.SetActive(show);
            }
            if (!show)
                return;
            if (Body.shadowCastingMode != shadows || dirty)
            {
                // Dirty is cleared only on a shown frame, so renderers built while hidden get the
                // shadow mode as soon as they appear.
                dirty = false;
                shadows = Body.shadowCastingMode;
                // When the body only casts shadows, the cosmetics do the same.
                foreach (Renderer renderer in renderers)
                    if (renderer != null)
                        renderer.shadowCastingMode = shadows;
            }

            float now = Time.time;
            foreach (Transform spinner in spinners)
                spinner.Rotate(Vector3.up, PropellerDegreesPerSecond * Time.deltaTime, Space.Self);
            foreach ((Transform holder, Vector3 up) in wobblers)
            {
                float wobble = Mathf.Sin(now * WobbleSpeed) * WobbleAmount;
                // Wobble swings between -0.06 and 0.06. At 0.06 with up (0,1,0), the scale is
                // (0.97,1.06,0.97).
                holder.localScale = Vector3.one * (1f - wobble * 0.5f) + up * wobble * 1.5f;
            }
            if (watches.Count > 0 && now >= nextWatchRead)
            {
                // The clock is read every half second, and all watches share one string.
                nextWatchRead = now + WatchReadInterval;
                string time = Clock();
                foreach (TextMeshPro clock in watches)
                    clock.text = time;
            }
        }

        // The ship's clock on one line, and the device's clock where there is none.
        static string Clock()
        {
            HUDManager hud = HUDManager.Instance;
            string ship = hud != null && hud.clockNumber != null ? hud.clockNumber.text : "";
            // "8:30\nAM" becomes "8:30 AM".
            ship = ship.Replace("\n", " ").Replace("  ", " ").Trim();
            // The device fallback looks like "3:05".
            return ship.Length > 0 ? ship : System.DateTime.Now.ToString("h:mm");
        }

        void OnDestroy()
        {
            // Roots hang under bones, not under this object, so they are destroyed here. Ones
            // already gone are skipped.
            foreach (GameObject made in wearing.Values)
                if (made != null)
                    Destroy(made);
        }

        /// <summary>
        /// Tuning values read by LateUpdate, AddLamp and AddWatchText.
        /// </summary>
        const float PropellerDegreesPerSecond = 540f;
        const float WobbleAmount = 0.06f;
        const float WobbleSpeed = 5f;
        const float WatchReadInterval = 0.5f;
        const float LampBrightness = 0.35f;
        const float WatchTextWidth = 0.32f;
        const float WatchTextHeight = 0.2f;

        // How spine.001 lies relative to the hip.
        static readonly Quaternion Spine001InHip = new Quaternion(-0.0309f, 0f, 0f, 0.9995f);
        /// <summary>
        /// Used only by StandIn, which inverts it together with the rotation above.
        /// </summary>
        static readonly Vector3 Spine001FromHip = new Vector3(0f, 0.1347f, 0f);
    }
}
