/*
 * Shows a live picture-in-picture view from each other player's head on a screen overlay, and can
 * move the held-item control hints panel to a lower-left spot on the screen. Update runs the
 * toggle key, a HUD scan every 0.5 s and a player refresh every 0.75 s. That refresh keeps one
 * PovFeed per other player and lays the panels out. LateUpdate throttles rendering to FeedFps and
 * starts an end-of-frame coroutine. For each feed, that coroutine moves the game's own camera to
 * the target's head, renders into the feed's RenderTexture, and then puts every changed camera
 * setting back. _feeds and _orderedIds are rebuilt together, and _movedItemControls keeps the HUD
 * panel's original placement so it can be restored. Initialize must run first, because Update does
 * nothing while _plugin is null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LivePOV
{
    /// <summary>
    /// Does nothing useful until Initialize supplies the plugin. After that, feeds and HUD changes
    /// are owned by this component and are undone in OnDestroy.
    /// </summary>
    internal sealed class LivePOVManager : MonoBehaviour
    {
        /// <summary>
        /// Source of every configuration value. It is read live each time, so changed settings take
        /// effect on the next refresh, layout or render.
        /// </summary>
        private Plugin _plugin;
        private Canvas _canvas;
        private RectTransform _root;
        /// <summary>
        /// Whether feeds are shown and rendered. It is toggled by the configured key and mirrored
        /// into _canvas.enabled.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// Unscaled time at which RefreshPlayers may next run, so it keeps ticking while the game's
        /// time scale is paused.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// Unscaled time at which the next round of feed renders may be scheduled. It is spaced by
        /// 1 / FeedFps.
        /// </summary>
        private float _nextPovRender;
        /// <summary>
        /// True while a RenderFeedsAtEndOfFrame coroutine is pending, so LateUpdate never queues a
        /// second one on top of it.
        /// </summary>
        private bool _renderScheduled;
        private float _nextHudScan;
        /// <summary>
        /// Original placement of the HUD rect that was moved, or null when nothing has been moved.
        /// RestoreItemControls uses it to undo the move.
        /// </summary>
        private HudMoveState _movedItemControls;

        /// <summary>
        /// Feeds keyed by the Player's Unity instance ID. An entry lives as long as that player
        /// stays in the list and still exists.
        /// </summary>
        private readonly Dictionary<int, PovFeed> _feeds = new Dictionary<int, PovFeed>();
        /// <summary>
        /// Display order of feed IDs, rebuilt on each refresh in player-list order. Layout and
        /// render both walk this list rather than the dictionary, whose order is not defined.
        /// </summary>
        private readonly List<int> _orderedIds = new List<int>();

        private const float RefreshInterval = 0.75f;
        private const float HudScanInterval = 0.5f;

        /// <summary>
        /// Must be called once before use. The starting visibility comes from EnabledAtStart, and
        /// the canvas is created disabled when that is false.
        /// </summary>
        internal void Initialize(Plugin plugin)
        {
            _plugin = plugin;
            _visible = plugin.EnabledAtStart.Value;
            CreateCanvas();
        }

        /// <summary>
        /// Builds a screen-space overlay canvas as a child of this object, with a full-screen
        /// "Feeds" rect that the panels are parented to. A sorting order of 5000 places it above
        /// overlay canvases with lower orders.
        /// </summary>
        private void CreateCanvas()
        {
            GameObject canvasObject = new GameObject("LivePOV_Canvas");
            canvasObject.transform.SetParent(transform, false);
            _canvas = canvasObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 5000;

            // Scales against 1920x1080, weighted equally between width and height. LayoutFeeds
            // assumes these same 1920 and 1080 dimensions when it works out how many panels fit.
            CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            GameObject rootObject = new GameObject("Feeds", typeof(RectTransform));
            rootObject.transform.SetParent(canvasObject.transform, false);
            _root = rootObject.GetComponent<RectTransform>();
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.offsetMin = Vector2.zero;
            _root.offsetMax = Vector2.zero;
            _canvas.enabled = _visible;
        }

        /// <summary>
        /// Runs each frame but throttles the costly work. The HUD scan runs every 0.5 s and the
        /// player refresh every 0.75 s, both on unscaled time.
        /// </summary>
        private void Update()
        {
            if (_plugin == null)
            {
                return;
            }

            // Hiding only disables the canvas. Feeds stay allocated, and LateUpdate stops
            // rendering them while they are hidden.
            if (Input.GetKeyDown(_plugin.ToggleKey.Value))
            {
                _visible = !_visible;
                if (_canvas != null)
                {
                    _canvas.enabled = _visible;
                }
            }

            // While the option is on, the scan either re-applies the position of a panel already
            // moved or searches for one to move.
            if (_plugin.MoveItemControls.Value && Time.unscaledTime >= _nextHudScan)
            {
                _nextHudScan = Time.unscaledTime + HudScanInterval;
                TryRelocateItemControls();
            }
            else if (!_plugin.MoveItemControls.Value && _movedItemControls != null)
            {
                // The option was switched off after a panel had been moved, so it is put back in
                // place. _movedItemControls is cleared at once, so this runs only once.
                RestoreItemControls();
            }

            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + RefreshInterval;
                RefreshPlayers();
            }
        }

        /// <summary>
        /// Queues at most one render round at a time. Example: FeedFps 30 gives a spacing of 1/30,
        /// about 0.033 s. Values outside 1..120 are clamped, so 0 renders once per second.
        /// </summary>
        private void LateUpdate()
        {
            if (!_visible || _feeds.Count == 0 || _renderScheduled)
            {
                return;
            }

            int fps = Mathf.Clamp(_plugin.FeedFps.Value, 1, 120);
            float now = Time.unscaledTime;
            if (now < _nextPovRender)
            {
                return;
            }
            _nextPovRender = now + 1f / fps;
            _renderScheduled = true;
            StartCoroutine(RenderFeedsAtEndOfFrame());
        }

        private IEnumerator RenderFeedsAtEndOfFrame()
        {
            // Waits until the frame has finished rendering, so moving the game camera for the feed
            // passes does not change what the player sees that frame.
            yield return new WaitForEndOfFrame();

            // The finally block clears _renderScheduled on every exit, including yield break and
            // exceptions, so LateUpdate can schedule again.
            try
            {
                if (!_visible || _feeds.Count == 0)
                {
                    yield break;
                }

                // Prefers the camera on the game's MainCamera object. If reading it throws or
                // gives nothing, it falls back to Camera.main, and if both are null this round is
                // skipped.
                Camera sourceCamera = null;
                try
                {
                    if (MainCamera.instance != null)
                    {
                        sourceCamera = MainCamera.instance.GetComponent<Camera>();
                    }
                }
                catch
                {
                    // A fallback below handles this.
                }

                if (sourceCamera == null)
                {
                    sourceCamera = Camera.main;
                }

                if (sourceCamera == null)
                {
                    yield break;
                }

                // Renders in display order. IDs whose feed has since been removed are skipped.
                for (int i = 0; i < _orderedIds.Count; i++)
                {
                    if (!_feeds.TryGetValue(_orderedIds[i], out PovFeed feed))
                    {
                        continue;
                    }

                    // The forward offset is read on every pass, so config changes apply at once.
                    // RenderWithGameCamera clamps the value itself.
                    feed.RenderWithGameCamera(sourceCamera, _plugin.CameraForwardOffset.Value);
                }
            }
            finally
            {
                _renderScheduled = false;
            }
        }

        /// <summary>
        /// Brings the feeds in line with the current player list. It drops feeds for players who
        /// left or were destroyed, creates feeds for new players, refreshes labels and brightness,
        /// and then lays everything out again.
        /// </summary>
        private void RefreshPlayers()
        {
            if (_root == null)
            {
                return;
            }

            // Every player except the local one and null entries. The list stays empty while the
            // player handler or local player is not available yet, and that empty list removes all
            // feeds below.
            List<Player> others = new List<Player>();
            try
            {
                if (PlayerHandler.instance != null && PlayerHandler.instance.players != null && Player.localPlayer != null)
                {
                    foreach (Player candidate in PlayerHandler.instance.players)
                    {
                        if (candidate == null || candidate == Player.localPlayer)
                        {
                            continue;
                        }

                        others.Add(candidate);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reading the list failed part way through, so existing feeds are left untouched
                // rather than acting on a partial list.
                Plugin.Log.LogDebug("LivePOV could not read the current player list yet: " + ex.Message);
                return;
            }

            HashSet<int> activeIds = new HashSet<int>();
            for (int i = 0; i < others.Count; i++)
            {
                activeIds.Add(others[i].GetInstanceID());
            }

            // IDs are collected first and removed after the loop, because a Dictionary cannot be
            // changed while it is being enumerated.
            List<int> removeIds = new List<int>();
            foreach (KeyValuePair<int, PovFeed> pair in _feeds)
            {
                // Target == null also catches a Player that Unity has destroyed, through its
                // overloaded null check.
                if (!activeIds.Contains(pair.Key) || pair.Value.Target == null)
                {
                    removeIds.Add(pair.Key);
                }
            }
            for (int i = 0; i < removeIds.Count; i++)
            {
                _feeds[removeIds[i]].Dispose();
                _feeds.Remove(removeIds[i]);
            }

            // The order is rebuilt from scratch, so a player's panel position follows their
            // current index in the list.
            _orderedIds.Clear();
            for (int i = 0; i < others.Count; i++)
            {
                Player target = others[i];
                int id = target.GetInstanceID();
                _orderedIds.Add(id);

                if (!_feeds.TryGetValue(id, out PovFeed feed))
                {
                    feed = CreateFeed(target);
                    _feeds.Add(id, feed);
                }

                // SetTarget re-scans the target's renderers only when the instance ID differs, so
                // calling it on every refresh costs little.
                feed.SetTarget(target);
                // The fallback name uses a 1-based index: the third other player with no readable
                // nickname is shown as "Player 3".
                feed.SetLabel(GetPlayerName(target, i + 1), _plugin.ShowNames.Value);
                // Underground darkening applies only when IsUndergroundScene is true. Otherwise
                // only the brightness lift is passed on.
                feed.SetDisplayAdjustment(_plugin.BrightnessBoost.Value, IsUndergroundScene() ? _plugin.UndergroundDarken.Value : 0f);
            }

            LayoutFeeds();
        }

        /// <summary>
        /// Builds one panel: a black 92%-opaque background, a RawImage view inset 3 units, a
        /// brightness overlay with the same inset, and a name label at the top. It then creates the
        /// RenderTexture the view displays. Size and texture resolution are clamped, for example
        /// width to 160..960 and texture height to 90..1080.
        /// </summary>
        private PovFeed CreateFeed(Player target)
        {
            int width = Mathf.Clamp(_plugin.FeedWidth.Value, 160, 960);
            int height = Mathf.Clamp(_plugin.FeedHeight.Value, 90, 540);
            int textureWidth = Mathf.Clamp(_plugin.TextureWidth.Value, 160, 1920);
            int textureHeight = Mathf.Clamp(_plugin.TextureHeight.Value, 90, 1080);

            GameObject panelObject = new GameObject("LivePOV_Panel", typeof(RectTransform), typeof(Image));
            panelObject.transform.SetParent(_root, false);
            RectTransform panel = panelObject.GetComponent<RectTransform>();
            panel.sizeDelta = new Vector2(width, height);

            Image background = panelObject.GetComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.92f);
            // None of the panel's graphics receive raycasts, so the overlay never blocks clicks
            // meant for the game UI.
            background.raycastTarget = false;

            GameObject viewObject = new GameObject("View", typeof(RectTransform), typeof(RawImage));
            viewObject.transform.SetParent(panelObject.transform, false);
            RectTransform viewRect = viewObject.GetComponent<RectTransform>();
            viewRect.anchorMin = Vector2.zero;
            viewRect.anchorMax = Vector2.one;
            viewRect.offsetMin = new Vector2(3f, 3f);
            viewRect.offsetMax = new Vector2(-3f, -3f);

            RawImage image = viewObject.GetComponent<RawImage>();
            image.raycastTarget = false;
            image.color = Color.white;

            // Transparent white overlay drawn above the view. SetDisplayAdjustment later tints it
            // white to lighten the view or black to darken it.
            GameObject brightnessObject = new GameObject("BrightnessLift", typeof(RectTransform), typeof(Image));
            brightnessObject.transform.SetParent(panelObject.transform, false);
            RectTransform brightnessRect = brightnessObject.GetComponent<RectTransform>();
            brightnessRect.anchorMin = Vector2.zero;
            brightnessRect.anchorMax = Vector2.one;
            brightnessRect.offsetMin = new Vector2(3f, 3f);
            brightnessRect.offsetMax = new Vector2(-3f, -3f);
            Image brightnessImage = brightnessObject.GetComponent<Image>();
            brightnessImage.color = new Color(1f, 1f, 1f, 0f);
            brightnessImage.raycastTarget = false;

            GameObject labelObject = new GameObject("Name", typeof(RectTransform), typeof(Text));
            labelObject.transform.SetParent(panelObject.transform, false);
            RectTransform labelRect = labelObject.GetComponent<RectTransform>();
            labelRect.anchorMin = new Vector2(0f, 1f);
            labelRect.anchorMax = new Vector2(1f, 1f);
            labelRect.pivot = new Vector2(0.5f, 1f);
            labelRect.sizeDelta = new Vector2(0f, 28f);
            // Anchored across the panel's top edge, 28 units tall and 7 units down from the top.
            // Overflow is allowed, so long names are not wrapped or cut off.
            labelRect.anchoredPosition = new Vector2(0f, -7f);
            Text label = labelObject.GetComponent<Text>();
            label.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            label.fontSize = 18;
            label.alignment = TextAnchor.UpperLeft;
            label.color = Color.white;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.raycastTarget = false;

            // The 24-bit depth buffer lets the borrowed camera depth-test the scene. The texture
            // has no mipmaps and no MSAA, to match allowMSAA being turned off during the render.
            RenderTexture texture = new RenderTexture(textureWidth, textureHeight, 24, RenderTextureFormat.ARGB32);
            // The instance ID in the name tells the feed textures apart when textures are listed
            // at runtime.
            texture.name = "LivePOV_RT_" + target.GetInstanceID();
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.useMipMap = false;
            texture.autoGenerateMips = false;
            texture.antiAliasing = 1;
            texture.Create();
            image.texture = texture;

            return new PovFeed(target, panel, image, brightnessImage, label, texture);
        }

        /// <summary>
        /// Places the panels on the 1920x1080 reference canvas. "TopRight" stacks them down columns
        /// from the top-right corner. Any other value, including null which becomes "Top", centres
        /// rows along the top edge.
        /// </summary>
        private void LayoutFeeds()
        {
            int count = _orderedIds.Count;
            if (count == 0)
            {
                return;
            }

            int width = Mathf.Clamp(_plugin.FeedWidth.Value, 160, 960);
            int height = Mathf.Clamp(_plugin.FeedHeight.Value, 90, 540);
            int margin = Mathf.Clamp(_plugin.Margin.Value, 0, 200);
            int spacing = Mathf.Clamp(_plugin.Spacing.Value, 0, 100);

            string configuredPosition = (_plugin.FeedPosition.Value ?? "Top").Trim();
            bool topRight = configuredPosition.Equals("TopRight", StringComparison.OrdinalIgnoreCase);

            if (topRight)
            {
                // Works out how many panels fit in one column. Example: margin 20, spacing 10,
                // height 180 gives floor((1080 - 40 + 10) / 190) = floor(5.52) = 5, so the sixth
                // feed starts a second column to the left. At least 1 is always used.
                int panelsPerColumn = Mathf.Max(1, Mathf.FloorToInt((1080f - margin * 2f + spacing) / (height + spacing)));
                for (int index = 0; index < count; index++)
                {
                    if (!_feeds.TryGetValue(_orderedIds[index], out PovFeed feed))
                    {
                        continue;
                    }

                    // Feeds fill a column top to bottom before moving to the next column. Each
                    // panel's top-right corner is pinned, offset left by column and down by row.
                    int column = index / panelsPerColumn;
                    int row = index % panelsPerColumn;
                    feed.Panel.anchorMin = new Vector2(1f, 1f);
                    feed.Panel.anchorMax = new Vector2(1f, 1f);
                    feed.Panel.pivot = new Vector2(1f, 1f);
                    feed.Panel.sizeDelta = new Vector2(width, height);
                    feed.Panel.anchoredPosition = new Vector2(
                        -margin - column * (width + spacing),
                        -margin - row * (height + spacing));
                }

                return;
            }

            // Works out how many panels fit in one row. Example: margin 20, spacing 10, width 320
            // gives floor((1920 - 40 + 10) / 330) = floor(5.72) = 5 panels per row.
            int panelsPerRow = Mathf.Max(1, Mathf.FloorToInt((1920f - margin * 2f + spacing) / (width + spacing)));
            for (int index = 0; index < count; index++)
            {
                if (!_feeds.TryGetValue(_orderedIds[index], out PovFeed feed))
                {
                    continue;
                }

                int row = index / panelsPerRow;
                int column = index % panelsPerRow;
                int rowStart = row * panelsPerRow;
                // Only the final row can be shorter, so it is centred on its own panel count
                // rather than on the full row width.
                int remainingInRow = count - rowStart;
                int visibleInRow = Mathf.Min(panelsPerRow, remainingInRow);
                // The X position of the first panel's centre, so the row is centred. Example: 3
                // panels 320 wide with spacing 10 span 980, so the offset is -490 + 160 = -330 and
                // the panels sit at -330, 0 and 330.
                float rowOffset = -(visibleInRow * width + Mathf.Max(0, visibleInRow - 1) * spacing) * 0.5f + width * 0.5f;

                feed.Panel.anchorMin = new Vector2(0.5f, 1f);
                feed.Panel.anchorMax = new Vector2(0.5f, 1f);
                feed.Panel.pivot = new Vector2(0.5f, 1f);
                feed.Panel.sizeDelta = new Vector2(width, height);
                feed.Panel.anchoredPosition = new Vector2(
                    rowOffset + column * (width + spacing),
                    -margin - row * (height + spacing));
            }
        }

        /// <summary>
        /// Returns the transform the feed camera is placed at. It tries the typed refs.headPos
        /// field first, then reads the same path by reflection if the typed access throws, and
        /// returns null when neither works.
        /// </summary>
        private static Transform GetHeadTransform(Player player)
        {
            if (player == null)
            {
                return null;
            }

            try
            {
                if (player.refs != null && player.refs.headPos != null)
                {
                    return player.refs.headPos;
                }
            }
            catch
            {
                // Version-safe fallback below.
            }

            try
            {
                object refs = GetMemberValue(player, "refs");
                object head = GetMemberValue(refs, "headPos");
                return head as Transform;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads refs.view.Owner.NickName by reflection. A null anywhere in the chain passes
        /// through GetMemberValue as null, so a missing step, a blank name or an exception all lead
        /// to "Player N".
        /// </summary>
        private static string GetPlayerName(Player player, int fallbackIndex)
        {
            try
            {
                object refs = GetMemberValue(player, "refs");
                object view = GetMemberValue(refs, "view");
                object photonPlayer = GetMemberValue(view, "Owner");
                object nick = GetMemberValue(photonPlayer, "NickName");
                string name = nick == null ? null : nick.ToString();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }
            }
            catch
            {
                // Any old/new runtime shape will simply use the fallback name.
            }

            return "Player " + fallbackIndex;
        }

        /// <summary>
        /// Reads an instance field, or failing that a property, by name, including non-public ones,
        /// and returns null for a null instance or an unknown name. A field wins over a property of
        /// the same name.
        /// </summary>
        private static object GetMemberValue(object instance, string name)
        {
            if (instance == null)
            {
                return null;
            }

            Type type = instance.GetType();
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                return field.GetValue(instance);
            }

            PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
            {
                return property.GetValue(instance, null);
            }

            return null;
        }

        /// <summary>
        /// ORs together the layer bit of every transform under root, inactive ones included.
        /// Example: objects on layers 0 and 9 give 1 | 512 = 513. A null root gives 0, which adds
        /// nothing to a mask.
        /// </summary>
        private static int GetHierarchyLayerMask(Transform root)
        {
            if (root == null)
            {
                return 0;
            }

            int mask = 0;
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] == null)
                {
                    continue;
                }

                int layer = transforms[i].gameObject.layer;
                if (layer >= 0 && layer < 32)
                {
                    mask |= (1 << layer);
                }
            }

            return mask;
        }

        /// <summary>
        /// Finds the local player's body renderer at the fixed child path
        /// CharacterModel/BodyRenderer. It returns null when there is no local player, the path is
        /// not found, or the lookup throws.
        /// </summary>
        private static Renderer FindLocalBodyRenderer()
        {
            try
            {
                if (Player.localPlayer == null)
                {
                    return null;
                }

                Transform model = Player.localPlayer.transform.Find("CharacterModel/BodyRenderer");
                if (model != null)
                {
                    return model.GetComponent<Renderer>();
                }
            }
            catch
            {
                // If this shape changes, the render will just hide/not show the body.
            }

            return null;
        }

        /// <summary>
        /// Returns every renderer under the local player's visor, inactive ones included. It
        /// returns an empty array rather than null, so callers can loop without a check.
        /// </summary>
        private static Renderer[] GetLocalVisorRenderers()
        {
            try
            {
                if (Player.localPlayer != null && Player.localPlayer.refs != null && Player.localPlayer.refs.visor != null)
                {
                    return Player.localPlayer.refs.visor.GetComponentsInChildren<Renderer>(true);
                }
            }
            catch
            {
                // If this shape changes, the visor just will not be shown in the POV.
            }

            return new Renderer[0];
        }

        /// <summary>
        /// Decides whether the darkening overlay applies. A case-insensitive scene-name match on
        /// any listed keyword returns true. Otherwise the result is true when a type named "Level"
        /// exists in the Player type's assembly and an object of that type is loaded. Any exception
        /// gives false.
        /// </summary>
        private static bool IsUndergroundScene()
        {
            try
            {
                string sceneName = SceneManager.GetActiveScene().name ?? string.Empty;
                if (sceneName.IndexOf("Factory", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    sceneName.IndexOf("Mines", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    sceneName.IndexOf("Mine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    sceneName.IndexOf("Harbour", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    sceneName.IndexOf("Harbor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    sceneName.IndexOf("OldWorld", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    sceneName.IndexOf("Underground", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                try
                {
                    Type levelType = typeof(Player).Assembly.GetType("Level");
                    if (levelType != null)
                    {
                        return Object.FindObjectOfType(levelType) != null;
                    }
                }
                catch
                {
                    // Scene-name detection is the safe fallback.
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Once a panel has been moved, each scan only re-applies the configured position, so
        /// config edits take effect. If that panel was destroyed, the state is dropped and a new
        /// search starts. Errors are logged at debug level and never thrown.
        /// </summary>
        private void TryRelocateItemControls()
        {
            try
            {
                if (_movedItemControls != null)
                {
                    if (_movedItemControls.Rect == null)
                    {
                        _movedItemControls = null;
                    }
                    else
                    {
                        ApplyMovedItemControlsPosition(_movedItemControls.Rect);
                        return;
                    }
                }

                // Looks at every canvas other than this overlay and scores text on the right-hand
                // side of the screen that mentions item actions. The canvas with the
                // highest-scoring container wins, and later canvases replace the winner only with
                // a strictly higher score.
                Canvas[] canvases = Object.FindObjectsOfType<Canvas>();
                RectTransform bestRect = null;
                Canvas bestCanvas = null;
                int bestScore = 0;

                for (int canvasIndex = 0; canvasIndex < canvases.Length; canvasIndex++)
                {
                    Canvas canvas = canvases[canvasIndex];
                    if (canvas == null || canvas == _canvas || !canvas.isActiveAndEnabled)
                    {
                        continue;
                    }

                    List<HintMatch> matches = new List<HintMatch>();
                    Text[] texts = canvas.GetComponentsInChildren<Text>(true);
                    for (int i = 0; i < texts.Length; i++)
                    {
                        Text text = texts[i];
                        if (text == null || !text.gameObject.activeInHierarchy)
                        {
                            continue;
                        }

                        int score = CountItemControlKeywords(text.text);
                        if (score > 0)
                        {
                            AddHintMatchIfOnRight(matches, text.rectTransform, score, canvas);
                        }
                    }

                    // Text components from the TMPro namespace are found by type name and read by
                    // reflection, so this code needs no compile-time reference to that library.
                    MonoBehaviour[] behaviours = canvas.GetComponentsInChildren<MonoBehaviour>(true);
                    for (int i = 0; i < behaviours.Length; i++)
                    {
                        MonoBehaviour behaviour = behaviours[i];
                        if (behaviour == null || !behaviour.gameObject.activeInHierarchy)
                        {
                            continue;
                        }

                        string typeName = behaviour.GetType().FullName ?? string.Empty;
                        if (!typeName.StartsWith("TMPro.", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        int score = CountItemControlKeywords(GetReflectedText(behaviour));
                        if (score <= 0)
                        {
                            continue;
                        }

                        RectTransform rect = behaviour.GetComponent<RectTransform>();
                        if (rect != null)
                        {
                            AddHintMatchIfOnRight(matches, rect, score, canvas);
                        }
                    }

                    if (matches.Count == 0)
                    {
                        continue;
                    }

                    RectTransform candidateRect;
                    int candidateScore;
                    FindBestHintContainer(canvas, matches, out candidateRect, out candidateScore);
                    if (candidateRect != null && candidateScore > bestScore)
                    {
                        bestRect = candidateRect;
                        bestCanvas = canvas;
                        bestScore = candidateScore;
                    }
                }

                // Requires a score of at least 180. One hint with one keyword gives its parent 100
                // + 35 = 135, which is rejected. The same container passes with a "hint" name
                // bonus (235) or with a two-keyword hint (235).
                if (bestRect == null || bestCanvas == null || bestScore < 180)
                {
                    return;
                }

                // Records the panel's original parent, sibling index and full layout before
                // anything changes, so RestoreItemControls can put it back exactly.
                _movedItemControls = new HudMoveState
                {
                    Rect = bestRect,
                    Parent = bestRect.parent,
                    SiblingIndex = bestRect.GetSiblingIndex(),
                    AnchorMin = bestRect.anchorMin,
                    AnchorMax = bestRect.anchorMax,
                    Pivot = bestRect.pivot,
                    AnchoredPosition = bestRect.anchoredPosition,
                    SizeDelta = bestRect.sizeDelta,
                    LocalScale = bestRect.localScale,
                    LocalRotation = bestRect.localRotation
                };

                // The size on screen is measured before reparenting, because stretch anchors would
                // give a different size under the canvas root. Sizes of 1 unit or less are not
                // reused.
                Vector2 originalSize = bestRect.rect.size;
                bestRect.SetParent(bestCanvas.transform, false);
                if (originalSize.x > 1f && originalSize.y > 1f)
                {
                    bestRect.sizeDelta = originalSize;
                }
                // Makes the panel the last child of the canvas root, so it draws above its new
                // siblings.
                bestRect.SetAsLastSibling();
                ApplyMovedItemControlsPosition(bestRect);
                Plugin.Log.LogInfo("LivePOV moved held-item control hints to the lower-left HUD area: " + bestRect.name);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("LivePOV HUD relocation skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// A text element that matched, together with its keyword count. That count becomes the
        /// match's weight.
        /// </summary>
        private sealed class HintMatch
        {
            internal RectTransform Rect;
            internal int Weight;

            internal HintMatch(RectTransform rect, int weight)
            {
                Rect = rect;
                Weight = weight;
            }
        }

        /// <summary>
        /// Keeps a match only when its pivot is in the right 45% of the screen. Example: on a
        /// 1920-wide screen, X must be at least 1056. Overlay canvases pass a null camera, as
        /// WorldToScreenPoint expects.
        /// </summary>
        private void AddHintMatchIfOnRight(List<HintMatch> matches, RectTransform rect, int weight, Canvas canvas)
        {
            if (rect == null)
            {
                return;
            }

            Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera, rect.position);
            if (screenPoint.x < Screen.width * 0.55f)
            {
                return;
            }

            matches.Add(new HintMatch(rect, weight));
        }

        /// <summary>
        /// Counts how many different keywords appear as case-insensitive substrings, not how often
        /// they appear. Example: "Drop item / Throw" scores 2, and null or empty text scores 0.
        /// Because matching is by substring, "use" also matches inside words such as "mouse".
        /// </summary>
        private static int CountItemControlKeywords(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            string lower = text.ToLowerInvariant();
            string[] keywords = { "drop", "use", "throw", "aim", "zoom", "record", "film", "flash", "place", "pick up", "pickup", "charge", "rotate", "switch", "toggle" };
            int score = 0;
            for (int i = 0; i < keywords.Length; i++)
            {
                if (lower.IndexOf(keywords[i], StringComparison.Ordinal) >= 0)
                {
                    score++;
                }
            }

            return score;
        }

        /// <summary>
        /// Reads a "text" property by reflection. It returns an empty string when the component is
        /// null, the property is missing, the value is null, or the read throws.
        /// </summary>
        private static string GetReflectedText(Component component)
        {
            try
            {
                if (component == null)
                {
                    return string.Empty;
                }

                Type type = component.GetType();
                PropertyInfo property = type.GetProperty("text", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object value = property != null ? property.GetValue(component, null) : null;
                return value == null ? string.Empty : value.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Walks up from each match's parent towards the canvas. Each ancestor that is allowed
        /// gains weight × 100 and one to its match count, while excluded or oversized ancestors are
        /// skipped but the walk continues above them. The final score adds 35 per match and bonuses
        /// for names such as "control" or "hint".
        /// </summary>
        private static void FindBestHintContainer(Canvas canvas, List<HintMatch> matches, out RectTransform best, out int bestScore)
        {
            best = null;
            bestScore = 0;
            Dictionary<RectTransform, int> scores = new Dictionary<RectTransform, int>();
            Dictionary<RectTransform, int> counts = new Dictionary<RectTransform, int>();

            for (int matchIndex = 0; matchIndex < matches.Count; matchIndex++)
            {
                HintMatch match = matches[matchIndex];
                RectTransform current = match.Rect == null ? null : match.Rect.parent as RectTransform;
                // The walk stops before the canvas's own transform, so the canvas root can never
                // be chosen and moved.
                while (current != null && current != canvas.transform)
                {
                    string currentName = (current.name ?? string.Empty).ToLowerInvariant();
                    if (IsExcludedHudContainer(currentName) || !IsReasonableHudContainer(current, canvas))
                    {
                        current = current.parent as RectTransform;
                        continue;
                    }

                    int value;
                    scores.TryGetValue(current, out value);
                    value += match.Weight * 100;
                    scores[current] = value;

                    int count;
                    counts.TryGetValue(current, out count);
                    counts[current] = count + 1;
                    current = current.parent as RectTransform;
                }
            }

            foreach (KeyValuePair<RectTransform, int> pair in scores)
            {
                RectTransform rect = pair.Key;
                int score = pair.Value;
                int count = counts.ContainsKey(rect) ? counts[rect] : 0;
                string name = (rect.name ?? string.Empty).ToLowerInvariant();

                score += count * 35;
                if (name.Contains("item")) score += 80;
                if (name.Contains("control")) score += 100;
                if (name.Contains("hint")) score += 100;
                if (name.Contains("action")) score += 60;
                if (name.Contains("input")) score += 40;

                // On a tied score, the smaller area wins, which favours the tightest container
                // around the hints over a broader parent.
                if (score > bestScore || (score == bestScore && best != null && RectArea(rect) < RectArea(best)))
                {
                    best = rect;
                    bestScore = score;
                }
            }
        }

        /// <summary>
        /// Takes an already-lowercased name. Containers named like inventory, vital stats, chat or
        /// nameplates are never chosen, even when hint text sits inside them.
        /// </summary>
        private static bool IsExcludedHudContainer(string name)
        {
            return name.Contains("inventory") ||
                   name.Contains("hotbar") ||
                   name.Contains("oxygen") ||
                   name.Contains("stamina") ||
                   name.Contains("health") ||
                   name.Contains("status") ||
                   name.Contains("chat") ||
                   name.Contains("nameplate");
        }

        /// <summary>
        /// Rejects containers wider or taller than 65% of the screen, for example wider than 1248
        /// on a 1920-wide display, so large full-screen parents are not chosen. If measuring
        /// throws, the container is allowed.
        /// </summary>
        private static bool IsReasonableHudContainer(RectTransform rect, Canvas canvas)
        {
            try
            {
                Vector3[] corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                Vector2 min = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                Vector2 max = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                float width = Mathf.Abs(max.x - min.x);
                float height = Mathf.Abs(max.y - min.y);
                if (width > Screen.width * 0.65f || height > Screen.height * 0.65f)
                {
                    return false;
                }
            }
            catch
            {
                // If the corners cannot be inspected safely, allow the candidate.
            }

            return true;
        }

        /// <summary>
        /// A null rect counts as infinitely large, so it always loses a tie-break.
        /// </summary>
        private static float RectArea(RectTransform rect)
        {
            if (rect == null)
            {
                return float.MaxValue;
            }

            Vector2 size = rect.rect.size;
            return Mathf.Abs(size.x * size.y);
        }

        /// <summary>
        /// Pins the panel's bottom-left corner to the host canvas's bottom-left. The configured
        /// offsets are clamped to 0..1800 on X and 0..1000 on Y, in that canvas's units.
        /// </summary>
        private void ApplyMovedItemControlsPosition(RectTransform rect)
        {
            if (rect == null)
            {
                return;
            }

            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2(
                Mathf.Clamp(_plugin.ItemControlsX.Value, 0, 1800),
                Mathf.Clamp(_plugin.ItemControlsY.Value, 0, 1000));
        }

        /// <summary>
        /// Clears the saved state before restoring, so a failed restore is not retried on every
        /// frame. Nothing is restored if the rect or its original parent has been destroyed.
        /// </summary>
        private void RestoreItemControls()
        {
            HudMoveState state = _movedItemControls;
            _movedItemControls = null;
            if (state == null || state.Rect == null || state.Parent == null)
            {
                return;
            }

            try
            {
                state.Rect.SetParent(state.Parent, false);
                // The original index is clamped to the parent's current child count, since
                // siblings may have been added or removed while the panel was away.
                state.Rect.SetSiblingIndex(Mathf.Clamp(state.SiblingIndex, 0, Mathf.Max(0, state.Parent.childCount - 1)));
                state.Rect.anchorMin = state.AnchorMin;
                state.Rect.anchorMax = state.AnchorMax;
                state.Rect.pivot = state.Pivot;
                state.Rect.anchoredPosition = state.AnchoredPosition;
                state.Rect.sizeDelta = state.SizeDelta;
                state.Rect.localScale = state.LocalScale;
                state.Rect.localRotation = state.LocalRotation;
            }
            catch
            {
                // Avoid throwing during scene/UI teardown.
            }
        }

        /// <summary>
        /// A snapshot of every RectTransform property that the move changes, taken before
        /// reparenting.
        /// </summary>
        private sealed class HudMoveState
        {
            internal RectTransform Rect;
            internal Transform Parent;
            internal int SiblingIndex;
            internal Vector2 AnchorMin;
            internal Vector2 AnchorMax;
            internal Vector2 Pivot;
            internal Vector2 AnchoredPosition;
            internal Vector2 SizeDelta;
            internal Vector3 LocalScale;
            internal Quaternion LocalRotation;
        }

        /// <summary>
        /// Puts any moved HUD panel back and frees every feed's texture and panel, so nothing
        /// lingers after this component is gone.
        /// </summary>
        private void OnDestroy()
        {
            RestoreItemControls();
            foreach (KeyValuePair<int, PovFeed> pair in _feeds)
            {
                pair.Value.Dispose();
            }
            _feeds.Clear();
            _orderedIds.Clear();
        }

        /// <summary>
        /// One on-screen feed. It owns the panel objects and the RenderTexture, and caches the
        /// target's renderers so they can be hidden during its own render pass.
        /// </summary>
        private sealed class PovFeed
        {
            internal readonly RectTransform Panel;
            private readonly RawImage _image;
            private readonly Image _brightnessImage;
            private readonly Text _label;
            private readonly RenderTexture _texture;
            private Renderer[] _targetRenderers = new Renderer[0];
            /// <summary>
            /// Holds each cached renderer's enabled state while it is hidden. Its length always
            /// matches _targetRenderers.
            /// </summary>
            private bool[] _targetRendererStates = new bool[0];
            /// <summary>
            /// ID of the player the renderer cache was built for. int.MinValue stands for no
            /// target, so the first SetTarget call always builds the cache.
            /// </summary>
            private int _cachedTargetId = int.MinValue;

            internal Player Target { get; private set; }

            internal PovFeed(Player target, RectTransform panel, RawImage image, Image brightnessImage, Text label, RenderTexture texture)
            {
                Panel = panel;
                _image = image;
                _brightnessImage = brightnessImage;
                _label = label;
                _texture = texture;
                SetTarget(target);
            }

            /// <summary>
            /// Replaces the target every time, but re-scans renderers only when the instance ID
            /// changes. Renderers added to the same player later are not picked up.
            /// </summary>
            internal void SetTarget(Player target)
            {
                Target = target;
                int id = target != null ? target.GetInstanceID() : int.MinValue;
                if (id != _cachedTargetId)
                {
                    _cachedTargetId = id;
                    RefreshTargetRenderers();
                }
            }

            private void RefreshTargetRenderers()
            {
                if (Target == null)
                {
                    _targetRenderers = new Renderer[0];
                    _targetRendererStates = new bool[0];
                    return;
                }

                try
                {
                    // Includes inactive children, so renderers that are turned on later are hidden
                    // during the render as well.
                    _targetRenderers = Target.GetComponentsInChildren<Renderer>(true);
                    _targetRendererStates = new bool[_targetRenderers.Length];
                }
                catch
                {
                    _targetRenderers = new Renderer[0];
                    _targetRendererStates = new bool[0];
                }
            }

            /// <summary>
            /// Hiding only disables the Text. The old text stays and is overwritten the next time
            /// the label is shown.
            /// </summary>
            internal void SetLabel(string text, bool show)
            {
                if (_label == null)
                {
                    return;
                }

                _label.enabled = show;
                if (show)
                {
                    _label.text = text;
                }
            }

            /// <summary>
            /// Blends a clamped lift of 0..0.15 against a clamped darkening of 0..0.5. Example:
            /// boost 0.1 with darken 0.3 gives net -0.2, a black overlay at alpha 0.2. Boost 0.1
            /// with no darkening gives a white overlay at alpha 0.1.
            /// </summary>
            internal void SetDisplayAdjustment(float brightness, float undergroundDarken)
            {
                if (_brightnessImage == null)
                {
                    return;
                }

                float positive = Mathf.Clamp(brightness, 0f, 0.15f);
                float negative = Mathf.Clamp(undergroundDarken, 0f, 0.5f);
                float net = positive - negative;

                if (net >= 0f)
                {
                    _brightnessImage.color = new Color(1f, 1f, 1f, net);
                }
                else
                {
                    _brightnessImage.color = new Color(0f, 0f, 0f, -net);
                }
            }

            /// <summary>
            /// Saves each renderer's enabled flag before turning it off. RestoreTargetRenderers
            /// uses those flags, so renderers that were already off stay off.
            /// </summary>
            private void HideTargetRenderers()
            {
                if (_targetRenderers == null || _targetRenderers.Length == 0)
                {
                    return;
                }

                for (int i = 0; i < _targetRenderers.Length; i++)
                {
                    Renderer renderer = _targetRenderers[i];
                    if (renderer == null)
                    {
                        continue;
                    }

                    _targetRendererStates[i] = renderer.enabled;
                    renderer.enabled = false;
                }
            }

            private void RestoreTargetRenderers()
            {
                if (_targetRenderers == null || _targetRenderers.Length == 0)
                {
                    return;
                }

                for (int i = 0; i < _targetRenderers.Length; i++)
                {
                    Renderer renderer = _targetRenderers[i];
                    if (renderer == null)
                    {
                        continue;
                    }

                    renderer.enabled = _targetRendererStates[i];
                }
            }

            /// <summary>
            /// Borrows the game camera for one render into this feed's texture. It saves every
            /// setting it will touch, moves the camera to the target's head, shows the local
            /// player's body and visor, and hides the target's own model. The finally block always
            /// puts all of it back, whether the render succeeds or throws.
            /// </summary>
            internal void RenderWithGameCamera(Camera source, float forwardOffset)
            {
                if (Target == null || source == null || _texture == null)
                {
                    return;
                }

                Transform head = GetHeadTransform(Target);
                if (head == null)
                {
                    return;
                }

                Vector3 originalPosition = source.transform.position;
                Quaternion originalRotation = source.transform.rotation;
                RenderTexture originalTarget = source.targetTexture;
                Rect originalRect = source.rect;
                int originalCullingMask = source.cullingMask;
                CameraClearFlags originalClearFlags = source.clearFlags;
                Color originalBackground = source.backgroundColor;
                float originalNearClip = source.nearClipPlane;
                bool originalOcclusionCulling = source.useOcclusionCulling;
                bool originalAllowMsaa = source.allowMSAA;
                RenderTexture originalActive = RenderTexture.active;
                Renderer localBodyRenderer = null;
                bool localBodyWasEnabled = false;
                Renderer[] localVisorRenderers = new Renderer[0];
                bool[] localVisorStates = new bool[0];
                bool targetRenderersHidden = false;

                try
                {
                    // Clamps the forward offset to 0.02..0.35. Example: 0.5 becomes 0.35. The view
                    // also sits 0.02 above the head.
                    float offset = Mathf.Clamp(forwardOffset, 0.02f, 0.35f);
                    Vector3 viewPosition = head.position + head.forward * offset + head.up * 0.02f;
                    source.transform.SetPositionAndRotation(viewPosition, head.rotation);
                    source.targetTexture = _texture;
                    source.rect = new Rect(0f, 0f, 1f, 1f);

                    source.nearClipPlane = 0.03f;
                    source.useOcclusionCulling = false;
                    source.allowMSAA = false;
                    // Adds every layer used by the local player's hierarchy, in case the main
                    // camera culls them for first person, and always removes the UI layer from the
                    // feed.
                    int combinedMask = originalCullingMask;
                    if (Player.localPlayer != null)
                    {
                        combinedMask |= GetHierarchyLayerMask(Player.localPlayer.transform);
                    }
                    int uiLayer = LayerMask.NameToLayer("UI");
                    if (uiLayer >= 0)
                    {
                        combinedMask &= ~(1 << uiLayer);
                    }
                    source.cullingMask = combinedMask;

                    // A camera that clears only depth, or nothing at all, would leave the previous
                    // contents in the texture. It is switched to skybox, or to a solid colour when
                    // there is no skybox.
                    if (originalClearFlags == CameraClearFlags.Depth || originalClearFlags == CameraClearFlags.Nothing)
                    {
                        source.clearFlags = RenderSettings.skybox != null ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
                        source.backgroundColor = originalBackground;
                    }

                    localBodyRenderer = FindLocalBodyRenderer();
                    if (localBodyRenderer != null)
                    {
                        localBodyWasEnabled = localBodyRenderer.enabled;
                        localBodyRenderer.enabled = true;
                    }

                    // Show every visor renderer only for this POV pass.
                    localVisorRenderers = GetLocalVisorRenderers();
                    localVisorStates = new bool[localVisorRenderers.Length];
                    for (int i = 0; i < localVisorRenderers.Length; i++)
                    {
                        if (localVisorRenderers[i] == null)
                        {
                            continue;
                        }

                        localVisorStates[i] = localVisorRenderers[i].enabled;
                        localVisorRenderers[i].enabled = true;
                    }

                    // Hidden last, just before Render. The flag records that hiding happened, so
                    // the finally block restores the renderers only in that case.
                    HideTargetRenderers();
                    targetRenderersHidden = true;

                    source.Render();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("LivePOV render skipped: " + ex.Message);
                }
                finally
                {
                    if (targetRenderersHidden)
                    {
                        RestoreTargetRenderers();
                    }

                    if (localBodyRenderer != null)
                    {
                        localBodyRenderer.enabled = localBodyWasEnabled;
                    }

                    for (int i = 0; i < localVisorRenderers.Length; i++)
                    {
                        if (localVisorRenderers[i] != null)
                        {
                            localVisorRenderers[i].enabled = localVisorStates[i];
                        }
                    }

                    source.transform.SetPositionAndRotation(originalPosition, originalRotation);
                    source.targetTexture = originalTarget;
                    source.rect = originalRect;
                    source.cullingMask = originalCullingMask;
                    source.clearFlags = originalClearFlags;
                    source.backgroundColor = originalBackground;
                    source.nearClipPlane = originalNearClip;
                    source.useOcclusionCulling = originalOcclusionCulling;
                    source.allowMSAA = originalAllowMsaa;
                    // Restores the active render texture too, in case the render changed it.
                    RenderTexture.active = originalActive;
                }
            }

            /// <summary>
            /// Detaches the texture from the view before releasing and destroying it, then destroys
            /// the whole panel along with its children.
            /// </summary>
            internal void Dispose()
            {
                if (_image != null)
                {
                    _image.texture = null;
                }

                if (_texture != null)
                {
                    _texture.Release();
                    Object.Destroy(_texture);
                }

                if (Panel != null)
                {
                    Object.Destroy(Panel.gameObject);
                }
            }
        }
    }
}
