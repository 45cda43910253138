/*
 * Starts the add-on and runs its periodic work. Awake registers the hat, applies every Harmony
 * patch in the assembly, binds the HUD settings and creates a hidden, persistent Runner object.
 * The Runner's Update and OnGUI call Tick and DrawGUI through the static Instance. Once per
 * unscaled second, Tick logs changes in each player's protection and keeps trying to copy item
 * sounds onto the hat until a donor is found. Both of these reset whenever no round exists.
 * DrawGUI draws a badge only while the local player is protected.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CaptainsHat
{
    [BepInPlugin(Id, "Captain's Hat", Version)]
    [BepInDependency("evaisa.lethallib", "1.2.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "fenvalio.rocketbeer";
        public const string Version = "0.2.5";

        // Items whose grab, drop and pocket sounds the hat borrows
        private static readonly string[] SoundDonors = { "Comedy", "Tragedy" };

        /// <summary>
        /// Both are set in Awake before the Runner exists, so Runner calls always find Instance
        /// assigned.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;
        private Harmony harmony;
        private bool soundsReady;
        /// <summary>
        /// Unscaled time keeps the one-second throttle running even when the time scale is 0.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// The key is the index in allPlayerScripts and the value is the Describe text. A missing
        /// key reads as null, the same as unprotected, so a player who starts without the hat
        /// produces no log line.
        /// </summary>
        private readonly Dictionary<int, string> loggedProtection = new Dictionary<int, string>();

        private ConfigEntry<bool> showIndicator;
        private ConfigEntry<float> indicatorX;
        private ConfigEntry<float> indicatorY;
        private ConfigEntry<float> indicatorScale;
        /// <summary>
        /// Created lazily inside DrawGUI because Unity allows GUI.skin to be read only during
        /// OnGUI.
        /// </summary>
        private GUIStyle indicatorStyle;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            HatItem.Register();
            harmony = new Harmony(Id);
            // This applies every class marked HarmonyPatch, including those that pick their
            // targets through TargetMethods.
            harmony.PatchAll(typeof(Plugin).Assembly);
            BindIndicator();

            var runner = new GameObject("CaptainsHat.Runner");
            // HideAndDontSave together with DontDestroyOnLoad keeps the runner out of the
            // hierarchy and alive across scene loads.
            runner.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(runner);
            runner.AddComponent<Runner>();

            Log.LogInfo("Captain's Hat " + Version + " loaded with " + harmony.GetPatchedMethods().Count() +
                        " patched methods. Install on the host and all clients.");
        }

        internal void Tick()
        {
            // nextCheck is moved forward before any work is done, so an early return further down
            // still waits a full second.
            if (Time.unscaledTime < nextCheck)
                return;
            nextCheck = Time.unscaledTime + 1f;

            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                // Without a round, start over once the next one is loaded
                soundsReady = false;
                // After the clear, every player in the next round starts from null, and only
                // players who are protected get an ON line.
                loggedProtection.Clear();
                return;
            }
            LogProtectionChanges(round);
            if (!soundsReady)
                soundsReady = BorrowSounds(round);
        }

        private void LogProtectionChanges(StartOfRound round)
        {
            PlayerControllerB[] players = round.allPlayerScripts;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (player == null)
                    continue;

                string now = Protection.Describe(player);
                loggedProtection.TryGetValue(i, out string before);
                // Plain string equality means null compared with null, a player who stays
                // unprotected, logs nothing.
                if (now == before)
                    continue;

                // Players without a username are named by their slot index, for example "player
                // 3".
                string name = string.IsNullOrEmpty(player.playerUsername) ? "player " + i : player.playerUsername;
                Log.LogInfo(now != null
                    ? "Captain's hat protection ON for " + name + ": " + now + "."
                    : "Captain's hat protection OFF for " + name + ".");
                loggedProtection[i] = now;
            }
        }

        /// <summary>
        /// Returns false when no donor exists yet, so Tick tries again each second until one does.
        /// The named donors are tried in array order, and both grab and drop sounds must be
        /// present. The pocket sound is copied even when it is null.
        /// </summary>
        private static bool BorrowSounds(StartOfRound round)
        {
            List<Item> items = round.allItemsList.itemsList;
            Item donor = null;
            foreach (string name in SoundDonors)
            {
                donor = items.FirstOrDefault(item => item != null && item.itemName == name &&
                                                     item.grabSFX != null && item.dropSFX != null);
                if (donor != null)
                    break;
            }
            // Without those items, any one-handed item with grab and drop sounds will do
            if (donor == null)
            {
                // The hat's own definition is excluded so that it can never serve as its own
                // donor.
                donor = items.FirstOrDefault(item => item != null && item != HatItem.Definition && !item.twoHanded &&
                                                     item.grabSFX != null && item.dropSFX != null);
            }
            if (donor == null)
                return false;

            HatItem.Definition.grabSFX = donor.grabSFX;
            HatItem.Definition.dropSFX = donor.dropSFX;
            HatItem.Definition.pocketSFX = donor.pocketSFX;
            return true;
        }

        private void BindIndicator()
        {
            showIndicator = Config.Bind("HUD", "ShowIndicator", true,
                "Local preference: show CAPTAIN'S HAT PROTECTED while your player has enemy concealment. This does not mean damage immunity.");
            indicatorX = Config.Bind("HUD", "IndicatorX", 0.5f, new ConfigDescription(
                "Local preference: horizontal screen position (0=left, 0.5=center, 1=right). The badge stays on screen.",
                new AcceptableValueRange<float>(0f, 1f)));
            indicatorY = Config.Bind("HUD", "IndicatorY", 0.16f, new ConfigDescription(
                "Local preference: vertical screen position (0=top, 1=bottom). Adjust if another HUD overlaps.",
                new AcceptableValueRange<float>(0f, 1f)));
            indicatorScale = Config.Bind("HUD", "IndicatorScale", 1f, new ConfigDescription(
                "Local preference: badge size multiplier, on top of automatic scaling for screen height.",
                new AcceptableValueRange<float>(0.6f, 2f)));
        }

        internal void DrawGUI()
        {
            // OnGUI runs several times per frame, once for each event. Drawing only on Repaint
            // draws the badge once and skips the layout and input passes.
            if (showIndicator == null || !showIndicator.Value || Event.current.type != EventType.Repaint)
                return;
            GameNetworkManager manager = GameNetworkManager.Instance;
            // IsProtected returns false for a null local player, so no badge appears before a
            // player exists.
            if (manager == null || !Protection.IsProtected(manager.localPlayerController))
                return;

            // The size follows screen height with 1080 as the base. 1440 gives 1.333 and 600 gives
            // 0.556, which is raised to 0.65. The configured multiplier is applied afterwards.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.65f, 2.5f) * indicatorScale.Value;
            float width = Mathf.Min(350f * scale, Screen.width - 16f);
            float height = 38f * scale;
            // Centres the badge on the configured fraction with an 8-pixel margin. At 1920 wide,
            // 0.5 and a width of 350, x is 960 − 175 = 785. Because width is at most Screen.width
            // − 16, the upper bound never falls below 8.
            float x = Mathf.Clamp(Screen.width * indicatorX.Value - width / 2f, 8f, Screen.width - width - 8f);
            // Max keeps the upper bound at 8 or more when the badge is taller than the space
            // available, so the clamp range stays valid.
            float y = Mathf.Clamp(Screen.height * indicatorY.Value, 8f, Mathf.Max(8f, Screen.height - height - 8f));
            var rect = new Rect(x, y, width, height);

            if (indicatorStyle == null)
            {
                indicatorStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    wordWrap = false
                };
                indicatorStyle.normal.textColor = new Color(0.48f, 1f, 0.68f, 1f);
            }
            // Font size is set on every draw because the scale can change with resolution or
            // settings.
            indicatorStyle.fontSize = Mathf.RoundToInt(18f * scale);

            Color previousColor = GUI.color;
            int previousDepth = GUI.depth;
            // The finally block restores the GUI colour and depth even if drawing throws, so other
            // OnGUI code does not inherit the tint.
            try
            {
                // Between OnGUI scripts, a lower GUI.depth draws on top.
                GUI.depth = -100;
                GUI.color = new Color(0.025f, 0.08f, 0.055f, 0.90f);
                // Tinting the white texture with GUI.color gives a dark translucent panel. The
                // next draw adds a green bar, 3 scaled pixels wide, along the badge's left edge.
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = new Color(0.35f, 0.95f, 0.55f, 1f);
                GUI.DrawTexture(new Rect(x, y, 3f * scale, height), Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Label(rect, "CAPTAIN'S HAT PROTECTED", indicatorStyle);
            }
            finally
            {
                GUI.color = previousColor;
                GUI.depth = previousDepth;
            }
        }
    }

    internal sealed class Runner : MonoBehaviour
    {
        private void Update() { Plugin.Instance.Tick(); }
        private void OnGUI() { Plugin.Instance.DrawGUI(); }
    }
}
