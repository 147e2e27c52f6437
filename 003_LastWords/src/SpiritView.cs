/*
 * Runs the dead local player's side of speaking from the body. SpiritView keeps a small status
 * line under the spectating text and turns a press of the speak key into a SpiritNet.Ask request.
 * While the player is speaking, it moves the spectator camera behind the body; its timers are set
 * from outside through Speaking, StoppedSpeaking, Resting and Refused, and cleared by Reset.
 * SpiritVoice takes over a player's existing voice source: Create checks the voice chain and the
 * constructor snapshots the source and its filters. Apply replaces them with a range-limited,
 * filtered, higher-pitched voice, Place moves it to the body, and Restore puts the snapshot back.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace LastWords
{
    internal static class SpiritView
    {
        private const float ViewDistance = 2.5f; // collapsed toward the body if a wall is in the way
        private const float ViewHeight = 0.2f;
        /// <summary>
        /// How long a non-resting refusal message stays on the line after Refused.
        /// </summary>
        private const float RefusalSeconds = 2.5f;
        private const float LineGap = 30f; // under the spectating line
        /// <summary>
        /// Fraction of the spectating text's font size that EnsureLine gives the line.
        /// </summary>
        private const float LineScale = 0.8f;

        /// <summary>
        /// Created lazily by EnsureLine and dropped by Reset; every write goes through Show.
        /// </summary>
        private static TMPro.TextMeshProUGUI? line;
        private static DeadBodyInfo? speakingFrom; // the body a lesser spirit is speaking from
        /// <summary>
        /// Time.time at which the speaking countdown reaches zero; it only drives the shown number,
        /// and speaking ends only through StoppedSpeaking or Reset.
        /// </summary>
        private static float speakingUntil;
        private static float restingUntil; // after speaking until the cooldown is over
        /// <summary>
        /// Time.time until which a refusal message may be shown.
        /// </summary>
        private static float refusalUntil;
        private enum Shown { Nothing, Speaking, Refused, NoBody, Resting, Ready }
        /// <summary>
        /// The last state written to the line; together with shownCount it lets Show skip rewriting
        /// unchanged text.
        /// </summary>
        private static Shown shown = Shown.Nothing;
        private static int shownCount = -1; // the seconds being written now
        /// <summary>
        /// Null until CreateKey runs; Tick and Show dereference it once the player is dead with a
        /// body, so CreateKey must be called before then.
        /// </summary>
        private static InputAction? speakKey = null;
        /// <summary>
        /// Text for the Refused state; an empty string means no refusal message is shown, even
        /// inside the refusal window.
        /// </summary>
        private static string refusal = "";

        /// <summary>
        /// Builds a button action from an Input System binding path and enables it so
        /// WasPressedThisFrame can report presses.
        /// </summary>
        internal static void CreateKey(string path)
        {
            speakKey = new InputAction("LastWordsSpeak", type: InputActionType.Button, binding: path);
            speakKey.Enable();
        }

        /// <summary>
        /// Starts the speaking state from the given body; clearing refusal keeps an old refusal
        /// message from showing once speaking ends.
        /// </summary>
        internal static void Speaking(DeadBodyInfo body, float seconds)
        {
            speakingFrom = body;
            speakingUntil = Time.time + seconds;
            refusal = "";
        }

        /// <summary>
        /// Only clears the body; the speaking text and the LateTick camera placement both stop
        /// because they check speakingFrom.
        /// </summary>
        internal static void StoppedSpeaking() => speakingFrom = null;

        /// <summary>
        /// Starts the rest countdown; until Time.time reaches restingUntil, Tick sends no request.
        /// </summary>
        internal static void Resting(float cooldown) => restingUntil = Time.time + cooldown;

        /// <summary>
        /// A Resting refusal only restarts the rest countdown with the given length; any other
        /// reason opens a RefusalSeconds window instead.
        /// </summary>
        internal static void Refused(SpiritNet.Refusal why, float resting)
        {
            if (why == SpiritNet.Refusal.Resting)
                restingUntil = Time.time + resting;
            else
            {
                // Only NoBody gets text; other reasons leave refusal empty, so Tick skips the
                // Refused branch. For example, such a refusal at t = 10 sets refusalUntil to 12.5,
                // but the line still shows NoBody, Resting or Ready.
                refusal = why == SpiritNet.Refusal.NoBody ? "Your body is gone" : "";
                refusalUntil = Time.time + RefusalSeconds;
            }
        }

        /// <summary>
        /// Clears every timer and drops the line reference, so the next Tick with a HUD builds a
        /// fresh line through EnsureLine.
        /// </summary>
        internal static void Reset()
        {
            speakingFrom = null;
            refusalUntil = restingUntil = speakingUntil = 0f;
            refusal = "";
            line = null;
        }

        /// <summary>
        /// Per-frame update: builds the line if needed, turns a key press into a request and picks
        /// one status to show.
        /// </summary>
        internal static void Tick()
        {
            // Either manager may be missing outside a game; both cases end the tick before the HUD
            // is touched.
            var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (me == null || HUDManager.Instance == null)
                return;
            EnsureLine();
            // A living player gets an empty line, so nothing shows until death.
            if (!me.isPlayerDead)
            {
                Show(Shown.Nothing);
                return;
            }

            var hasBody = Spirit.BodyOf(me) != null;
            // Zero or more once the rest has ended; after Reset, restingUntil is 0, so this is
            // never negative.
            var sinceRestEnded = Time.time - restingUntil;
            // A request goes out only when the player is not already speaking, the rest is over
            // and the body still exists. The key must also have been pressed this frame, with
            // neither chat typing nor the quick menu open.
            if (speakingFrom == null && sinceRestEnded >= 0f && hasBody && speakKey!.WasPressedThisFrame()
                && !me.isTypingChat && !me.quickMenuManager.isMenuOpen)
            {
                // The local client id is passed as an int.
                SpiritNet.Ask((int)me.playerClientId);
            }

            // Priority order: speaking, then a refusal message, then a missing body, then resting,
            // then ready. Counts round up, so 3.2 s left shows 4, and the speaking count stays at
            // 0 once speakingUntil has passed.
            if (speakingFrom != null)
                Show(Shown.Speaking, Mathf.CeilToInt(Mathf.Max(0f, speakingUntil - Time.time)));
            else if (Time.time < refusalUntil && refusal != "")
                Show(Shown.Refused);
            else if (!hasBody)
                Show(Shown.NoBody);
            else if (Time.time < restingUntil)
                Show(Shown.Resting, Mathf.CeilToInt(restingUntil - Time.time));
            else
                Show(Shown.Ready);
        }

        /// <summary>
        /// Writes text only when the state or count changed since the last write, so calling it
        /// every frame is cheap. For example, resting with 4.6 s and then 4.1 s left both give 5,
        /// so the text is written once.
        /// </summary>
        private static void Show(Shown what, int count = 0)
        {
            // Without a line, nothing is recorded, so the pending write happens on a later frame
            // once the line exists.
            if (line == null || (what == shown && count == shownCount))
                return;
            shown = what;
            shownCount = count;
            // Ready reads the key's display string each time the text is written, so a new binding
            // appears on the next state change.
            line.text = what switch
            {
                Shown.Speaking => $"Your spirit speaks… {count}",
                Shown.Refused => refusal,
                Shown.NoBody => "Your body is gone",
                Shown.Resting => $"Your spirit rests… {count}",
                Shown.Ready => "[" + speakKey!.GetBindingDisplayString() + "] Speak from your body",
                _ => "",
            };
        }

        /// <summary>
        /// Overrides the spectator camera while speaking: the pivot goes above the body's chest and
        /// the camera sits behind it, looking back at the pivot.
        /// </summary>
        internal static void LateTick()
        {
            var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Does nothing unless the local player is dead and speaking, leaving normal spectating
            // untouched.
            if (speakingFrom == null || me == null || !me.isPlayerDead)
                return;
            var pivot = me.spectateCameraPivot;
            // The pivot sits just above the chest, and the camera backs away along the pivot's
            // reverse facing.
            pivot.position = speakingFrom.bodyParts[Spirit.Chest].position + Vector3.up * ViewHeight;
            var eye = StartOfRound.Instance.spectateCamera.transform;
            // Direction from the pivot toward the camera, opposite to where the pivot faces.
            var from = -pivot.forward;
            var distance = ViewDistance;
            // A sphere of radius ViewHeight is swept toward the camera spot; a hit pulls the
            // camera in to 0.1 m short of it, but never closer than 0.4 m. For example, a wall 1.0
            // m away gives 0.9 m, and a wall 0.3 m away gives 0.4 m.
            if (Physics.SphereCast(pivot.position, ViewHeight, from, out var hit, ViewDistance,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                distance = Mathf.Max(0.4f, hit.distance - 0.1f);
            eye.position = pivot.position + from * distance;
            // Keeps the camera aimed at the pivot whatever distance was chosen.
            eye.LookAt(pivot);
        }

        // One line under the spectating text, copying its position and font, but small.
        private static void EnsureLine()
        {
            // Runs every Tick but builds only when there is no line reference; Reset clears the
            // reference to force a rebuild.
            if (line != null)
                return;
            var spectating = HUDManager.Instance.spectatingPlayerText;
            if (spectating == null)
                return; // not built yet
            // Cloning the spectating text brings its font, style and parent along, so only name,
            // size, text and position need changing.
            line = Object.Instantiate(spectating, spectating.transform.parent);
            line.name = "LastWordsLine";
            line.text = "";
            line.fontSize = spectating.fontSize * LineScale;
            // Shifted straight down by LineGap from the spectating text's anchored position.
            line.rectTransform.anchoredPosition = spectating.rectTransform.anchoredPosition + Vector2.down * LineGap;
            shown = Shown.Nothing; // force a write
            shownCount = -1;
        }
    }

    /// <summary>
    /// A lesser spirit's voice: the player's own voice source, placed at the body, with its own volume,
    /// rolloff curve, high-pass, chorus, reverb and pitch, all put back on restore.
    /// </summary>
    internal class SpiritVoice
    {
        /// <summary>
        /// Cutoff Apply gives the high-pass while the spirit speaks; Restore puts the saved cutoff
        /// back.
        /// </summary>
        private const float HighPassHz = 380f;

        /// <summary>
        /// The chorus and reverb values below are written by Apply; the reverb ones take effect
        /// through the User preset set there.
        /// </summary>
        private const float ChorusDry = 0.7f;
        private const float ChorusWet = 0.35f;
        private const float ChorusDelayMs = 24f;
        private const float ChorusRate = 0.5f;
        private const float ChorusDepth = 0.06f;

        private const float ReverbDry = 0f;
        private const float ReverbRoom = -250f;
        private const float ReverbRoomHF = -150f;
        private const float ReverbDecay = 3.4f;
        private const float ReverbDecayHFRatio = 1.25f;
        private const float ReverbReflections = -900f;
        private const float ReverbReflectionsDelay = 0.02f;
        private const float ReverbLevel = 250f;
        private const float ReverbDelay = 0.045f;

        /// <summary>
        /// Pitch target written into the game's per-player voice pitch array while speaking;
        /// Restore writes 1.
        /// </summary>
        private const float Pitch = 1.06f;

        // Full loudness up to this fraction of the range, silence at the range
        private const float FullVolumeFraction = 0.15f;

        private readonly GameNetcodeStuff.PlayerControllerB player;
        private readonly DeadBodyInfo body;
        private readonly PlayerVoiceIngameSettings settings; // the living player's voice chain, reused
        private readonly AudioSource source;
        /// <summary>
        /// The reverb, high-pass and low-pass filters are used only if the voice object already has
        /// them; only the chorus is added when missing.
        /// </summary>
        private readonly AudioReverbFilter? reverb;
        private readonly AudioHighPassFilter? highPass;
        private readonly AudioLowPassFilter? lowPass;

        private readonly AudioChorusFilter chorus;
        private readonly bool addedChorus; // destroyed on restore only if it was added
        private readonly ChorusSettings savedChorus; // the chorus as it was before

        // What the source and its filters were before, to put back on restore
        private readonly AudioRolloffMode savedRolloff;
        private readonly float savedMinDistance;
        private readonly float savedMaxDistance;
        /// <summary>
        /// The custom curve as it was; Restore sets it back along with the old rolloff mode.
        /// </summary>
        private readonly AnimationCurve savedCurve;
        private readonly bool savedBypassEffects;
        private readonly bool savedBypassListenerEffects;
        private readonly bool savedHighPassOn;
        private readonly bool savedLowPassOn;
        private readonly bool savedReverbOn;
        private readonly float savedHighPassHz;
        private readonly float savedHighPassQ;
        private readonly ReverbSettings savedReverb;

        /// <summary>The loudness of this player's voice: Dissonance's amplitude while speaking, zero
        /// otherwise. The local player is looked up through the voice chat module.</summary>
        internal static float Loudness(GameNetcodeStuff.PlayerControllerB p)
        {
            // Starts with the player's own voice state; for the local player, it is replaced by
            // the state found through the voice chat module under the local name, when that module
            // exists.
            var state = p.voicePlayerState;
            var comms = StartOfRound.Instance != null ? StartOfRound.Instance.voiceChatModule : null;
            if (comms != null && p == GameNetworkManager.Instance.localPlayerController)
                state = comms.FindPlayer(comms.LocalPlayerName);
            // Zero for a missing state or a silent player, so callers get a number without null
            // checks.
            return state != null && state.IsSpeaking ? state.Amplitude : 0f;
        }

        /// <summary>Null while the player's voice chain is not set up.</summary>
        internal static SpiritVoice? Create(GameNetcodeStuff.PlayerControllerB player, DeadBodyInfo body)
        {
            // The voice settings, the audio source and a voice state must all exist, or no spirit
            // voice is made and the caller gets null.
            var settings = player.currentVoiceChatIngameSettings;
            var source = player.currentVoiceChatAudioSource;
            if (settings == null || source == null || player.voicePlayerState == null)
                return null;
            return new SpiritVoice(player, body, settings, source);
        }

        /// <summary>
        /// Takes over the player's voice object: finds its filters, adds a chorus if there is none,
        /// and snapshots everything Apply changes so that Restore can undo it.
        /// </summary>
        private SpiritVoice(GameNetcodeStuff.PlayerControllerB player, DeadBodyInfo body,
            PlayerVoiceIngameSettings settings, AudioSource source)
        {
            this.player = player;
            this.body = body;
            this.settings = settings;
            this.source = source;
            var go = source.gameObject;
            reverb = go.GetComponent<AudioReverbFilter>();
            highPass = go.GetComponent<AudioHighPassFilter>();
            lowPass = go.GetComponent<AudioLowPassFilter>();
            // Checked before AddComponent, so addedChorus records whether the chorus already
            // belonged to the object.
            addedChorus = go.GetComponent<AudioChorusFilter>() == null;
            chorus = addedChorus ? go.AddComponent<AudioChorusFilter>() : go.GetComponent<AudioChorusFilter>();
            // For an added chorus, this snapshot holds a fresh component's values, which Restore
            // never uses because it destroys that chorus.
            savedChorus = ChorusSettings.From(chorus);
            savedRolloff = source.rolloffMode;
            savedMinDistance = source.minDistance;
            savedMaxDistance = source.maxDistance;
            savedCurve = source.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
            savedBypassEffects = source.bypassEffects;
            savedBypassListenerEffects = source.bypassListenerEffects;
            savedHighPassOn = highPass != null && highPass.enabled;
            // The defaults for a missing high-pass are never applied, since Restore touches only
            // filters that exist.
            savedHighPassHz = highPass != null ? highPass.cutoffFrequency : 0f;
            savedHighPassQ = highPass != null ? highPass.highpassResonanceQ : 1f;
            savedLowPassOn = lowPass != null && lowPass.enabled;
            savedReverbOn = reverb != null && reverb.enabled;
            // Left as default when there is no reverb; Restore skips the reverb in that case.
            savedReverb = reverb != null ? ReverbSettings.From(reverb) : default;
        }

        /// <summary>Whether the player still uses the voice source this spirit took over.</summary>
        internal bool IsCurrent => source != null && settings != null
            && player.currentVoiceChatAudioSource == source;

        /// <summary>
        /// Turns the player's voice into the spirit voice; it returns early if the player no longer
        /// uses this source, leaving a replaced voice object alone.
        /// </summary>
        internal void Apply()
        {
            if (!IsCurrent || player.voicePlayerState == null)
                return;
            var cfg = Plugin.BoundConfig;
            // The configured volume is clamped to 0..1, so a setting of 1.5 plays at 1.
            player.voicePlayerState.Volume = Mathf.Clamp01(cfg.Volume.Value);

            // Forces 3D playback, so distance from the listener to the body governs loudness.
            settings.set2D = false;
            source.spatialBlend = 1f;
            source.bypassEffects = false;
            source.bypassListenerEffects = false;
            source.rolloffMode = AudioRolloffMode.Custom;
            // The range is at least 1 m. The curve's x runs over 0..maxDistance, so with the
            // default 15 m range the voice is full up to 2.25 m (0.15 × 15) and fades to silence
            // at 15 m.
            source.maxDistance = Mathf.Max(1f, cfg.HearingRange.Value);
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(FullVolumeFraction, 1f),
                new Keyframe(1f, 0f)));
            // The low-pass is only switched on; its cutoff is left as it was.
            if (lowPass != null)
                lowPass.enabled = true;
            if (highPass != null)
            {
                highPass.enabled = true;
                highPass.cutoffFrequency = HighPassHz;
                highPass.highpassResonanceQ = 1.0f;
            }
            chorus.enabled = true;
            chorus.dryMix = ChorusDry;
            chorus.wetMix1 = ChorusWet;
            chorus.wetMix2 = ChorusWet;
            chorus.wetMix3 = ChorusWet;
            chorus.delay = ChorusDelayMs;
            chorus.rate = ChorusRate;
            chorus.depth = ChorusDepth;
            if (reverb != null)
            {
                reverb.enabled = true;
                // The User preset lets the explicit values below take effect.
                reverb.reverbPreset = AudioReverbPreset.User;
                reverb.dryLevel = ReverbDry;
                reverb.room = ReverbRoom;
                reverb.roomHF = ReverbRoomHF;
                reverb.decayTime = ReverbDecay;
                reverb.decayHFRatio = ReverbDecayHFRatio;
                reverb.reflectionsLevel = ReverbReflections;
                reverb.reflectionsDelay = ReverbReflectionsDelay;
                reverb.reverbLevel = ReverbLevel;
                reverb.reverbDelay = ReverbDelay;
            }
            // Pitch goes through the game's pitch target array rather than being set on the
            // source.
            SetPitch(Pitch);
        }

        /// <summary>Every frame: the voice is placed at the body.</summary>
        internal void Place()
        {
            // Follows the head bone, so the voice tracks the body as it moves; it does nothing
            // once the body or settings object is gone.
            if (body != null && settings != null)
                settings.transform.position = body.bodyParts[Spirit.Head].position;
        }

        /// <summary>
        /// Puts back what the constructor saved; each filter is touched only if it was found then.
        /// </summary>
        internal void Restore()
        {
            if (source != null)
            {
                source.rolloffMode = savedRolloff;
                source.minDistance = savedMinDistance;
                source.maxDistance = savedMaxDistance;
                source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, savedCurve);
                source.bypassEffects = savedBypassEffects;
                source.bypassListenerEffects = savedBypassListenerEffects;
            }
            if (highPass != null)
            {
                highPass.enabled = savedHighPassOn;
                highPass.cutoffFrequency = savedHighPassHz;
                highPass.highpassResonanceQ = savedHighPassQ;
            }
            if (lowPass != null)
                lowPass.enabled = savedLowPassOn;
            if (reverb != null)
            {
                savedReverb.ApplyTo(reverb);
                reverb.enabled = savedReverbOn;
            }
            if (chorus != null)
            {
                // An added chorus is destroyed; an existing one gets its saved values and enabled
                // state back.
                if (addedChorus)
                    Object.Destroy(chorus);
                else
                    savedChorus.ApplyTo(chorus);
            }
            SetPitch(1f);
            // After the reset, the round manager is asked to update player voice effects.
            StartOfRound.Instance.UpdatePlayerVoiceEffects();
        }

        private void SetPitch(float pitch)
        {
            var targets = SoundManager.Instance != null ? SoundManager.Instance.playerVoicePitchTargets : null;
            // A missing sound manager or a client id beyond the array skips the write.
            if (targets != null && player.playerClientId < (ulong)targets.Length)
                targets[player.playerClientId] = pitch;
        }

        /// <summary>The chorus filter as it was, asked of the component itself.</summary>
        private readonly struct ChorusSettings
        {
            /// <summary>
            /// Captures the enabled state too; ApplyTo sets it last, after the values.
            /// </summary>
            private readonly bool enabled;
            private readonly float dry, wet1, wet2, wet3, delay, rate, depth;

            private ChorusSettings(AudioChorusFilter c)
            {
                enabled = c.enabled;
                dry = c.dryMix;
                wet1 = c.wetMix1;
                wet2 = c.wetMix2;
                wet3 = c.wetMix3;
                delay = c.delay;
                rate = c.rate;
                depth = c.depth;
            }

            internal static ChorusSettings From(AudioChorusFilter c) => new ChorusSettings(c);

            internal void ApplyTo(AudioChorusFilter c)
            {
                c.dryMix = dry;
                c.wetMix1 = wet1;
                c.wetMix2 = wet2;
                c.wetMix3 = wet3;
                c.delay = delay;
                c.rate = rate;
                c.depth = depth;
                c.enabled = enabled;
            }
        }

        /// <summary>The reverb filter as it was, asked of the component itself: the preset and, only
        /// if the preset is User, its values.</summary>
        private readonly struct ReverbSettings
        {
            private readonly AudioReverbPreset preset;
            private readonly float dry, room, roomHF, roomLF, decay, decayHFRatio,
                reflections, reflectionsDelay, level, delay, hfReference, lfReference, diffusion, density;

            /// <summary>
            /// Every field is read whatever the preset, though ApplyTo uses them only for User.
            /// </summary>
            private ReverbSettings(AudioReverbFilter r)
            {
                preset = r.reverbPreset;
                dry = r.dryLevel;
                room = r.room;
                roomHF = r.roomHF;
                roomLF = r.roomLF;
                decay = r.decayTime;
                decayHFRatio = r.decayHFRatio;
                reflections = r.reflectionsLevel;
                reflectionsDelay = r.reflectionsDelay;
                level = r.reverbLevel;
                delay = r.reverbDelay;
                hfReference = r.hfReference;
                lfReference = r.lfReference;
                diffusion = r.diffusion;
                density = r.density;
            }

            internal static ReverbSettings From(AudioReverbFilter r) => new ReverbSettings(r);

            internal void ApplyTo(AudioReverbFilter r)
            {
                r.reverbPreset = preset;
                if (preset != AudioReverbPreset.User)
                    return; // restored by the above
                r.dryLevel = dry;
                r.room = room;
                r.roomHF = roomHF;
                r.roomLF = roomLF;
                r.decayTime = decay;
                r.decayHFRatio = decayHFRatio;
                r.reflectionsLevel = reflections;
                r.reflectionsDelay = reflectionsDelay;
                r.reverbLevel = level;
                r.reverbDelay = delay;
                r.hfReference = hfReference;
                r.lfReference = lfReference;
                r.diffusion = diffusion;
                r.density = density;
            }
        }
    }
}
