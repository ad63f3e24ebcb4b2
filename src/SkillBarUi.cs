/*
 * Adds extra elements to the game's HUD skill bar and keeps them in step with the watched body
 * every frame: copies of the primary skill icon for the body's passives and its current skin, a
 * scrolling list of replacement options, key-name badges, padlock overlays, pulsing rings and two
 * timed lines of stage text. LateUpdate drives everything, rebuilding the copied icons whenever
 * the watched SkillLocator or the plugin's settings version changes, then refreshing them, laying
 * them out above the bar clear of other HUD graphics, and updating highlights, the flyout,
 * overlays, ghosts, labels, stage text and locks in that order. The flyout opens by mouse while
 * the scoreboard is held or by key presses, and picks are handed to Swapper. Objects this class
 * adds are tracked either in its own lists or in a set of extras, so the layout search can skip
 * them. Rebuild and OnDestroy tear down the copied icons, the flyout and the glows.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RainCycler
{
    // Lives on the HUD: extra icons for passives and the skin, the option
    // flyout, key hints, locks and the stage labels.
    public class SkillBarUi : MonoBehaviour
    {
        /// <summary>
        /// The HUD component on this same GameObject, found once in Awake; every other member reads
        /// the skill and equipment icons from it.
        /// </summary>
        private HUD hud;
        /// <summary>
        /// The locator the current icons were built for; comparing it each frame with the target
        /// body's locator is how a body change triggers Rebuild.
        /// </summary>
        private SkillLocator shownSkillLocator;
        /// <summary>
        /// Holds -1 until the first Rebuild; any mismatch with RainCyclerPlugin.SettingsVersion
        /// forces a rebuild, so changed settings take effect without a body change.
        /// </summary>
        private int shownSettingsVersion = -1;

        /// <summary>
        /// Extra icons in creation order: any passives first, then the skin button last; layout,
        /// hints and key lookup all walk this order.
        /// </summary>
        private readonly List<Icon> icons = new List<Icon>();

        private void Awake()
        {
            // Cached once; LateUpdate then relies on this component sitting beside a HUD.
            hud = GetComponent<HUD>();
        }

        private void OnDestroy()
        {
            // Glows first, then the flyout without its closing call, then the copied icons.
            ClearGlow();
            Close(false);
            ClearIcons();
        }

        private void LateUpdate()
        {
            // The watched body is resolved every frame, so a change of target is picked up at
            // once; a missing target gives null for both body and locator.
            CharacterBody body = hud.targetBodyObject ? hud.targetBodyObject.GetComponent<CharacterBody>() : null;
            SkillLocator skillLocator = body ? body.skillLocator : null;
            // Either a new locator or a settings change rebuilds; a null locator still rebuilds
            // once, which clears the extras and leaves the icon list empty.
            if (skillLocator != shownSkillLocator || shownSettingsVersion != RainCyclerPlugin.SettingsVersion)
            {
                Rebuild(body, skillLocator);
            }

            // Everything below is positioned relative to the HUD's first skill icon, so without
            // one nothing else runs this frame.
            if (!PrimaryIcon)
            {
                return;
            }

            foreach (Icon icon in icons)
            {
                // Refresh runs before PlaceIcons because it decides which icons are active, for
                // example hiding the skin button, and the layout only counts shown ones.
                icon.Refresh();
            }

            if (icons.Count > 0)
            {
                PlaceIcons();
            }

            UpdateHighlight(body);
            // UpdateFlyout sets open, pending and pointing, which UpdateOverlays and UpdateLabels
            // read later in the same frame, so this order keeps the cursor and badges current.
            UpdateFlyout(body);
            UpdateOverlays();
            UpdateGhosts();
            UpdateLabels();
            UpdateStageLabel();
            UpdateLocks();
        }

        private SkillIcon PrimaryIcon
        {
            // Null when the HUD has no skill icons; callers treat that as nothing to show.
            get { return hud.skillIcons != null && hud.skillIcons.Length > 0 ? hud.skillIcons[0] : null; }
        }

        private void Rebuild(CharacterBody body, SkillLocator skillLocator)
        {
            // Tears down the flyout options, glows and copied icons before building again, so
            // icons made for the previous locator do not linger.
            Close();
            ClearGlow();
            ClearIcons();
            shownSkillLocator = skillLocator;
            shownSettingsVersion = RainCyclerPlugin.SettingsVersion;
            // Zeroing the throttle makes the skin button's first Refresh look up the skin at once
            // instead of reusing data from the previous body.
            nextSkinCheck = 0f;
            skinInfo.Visible = false;
            // The locator and version are stored before this check, so a body without a locator is
            // not retried every frame.
            if (!skillLocator || !PrimaryIcon)
            {
                return;
            }

            Color titleColor = GetTooltipTitleColor(body);
            if (RainCyclerPlugin.ShowPassives.Value)
            {
                AddPassives(body, skillLocator, titleColor);
            }
            // The skin button is created whenever a locator exists and reads its state through a
            // closure over this body; whether it is visible is decided later, in Refresh.
            AddIcon(new Icon(() => SkinInfoFor(body)), titleColor, false);
        }

        private void AddPassives(CharacterBody body, SkillLocator skillLocator, Color titleColor)
        {
            // Same rule the character select uses
            // (CharacterSelectController.CacheSkills): the base passive itself,
            // then every GenericSkill on the body not wired into a locator
            // slot and not hidden.
            if (skillLocator.passiveSkill.enabled)
            {
                // The base passive has no GenericSkill, so its icon can show a tooltip and a lock
                // but never opens a flyout.
                AddIcon(new Icon(skillLocator.passiveSkill), titleColor, true);
            }
            foreach (GenericSkill row in body.GetComponents<GenericSkill>())
            {
                // The third test goes past the character-select rule: a row whose family shares a
                // SkillDef with one of the four slots is treated as a copy of that slot and gets
                // no icon.
                if (!row.hideInCharacterSelect
                    && skillLocator.FindSkillSlot(row) == SkillSlot.None
                    && !SharesSkillsWithSlot(row, skillLocator))
                {
                    AddIcon(new Icon(row), titleColor, true);
                }
            }
        }

        /// <summary>
        /// Time before which SkinInfoFor returns its cached answer; Rebuild resets it to 0.
        /// </summary>
        private float nextSkinCheck;
        /// <summary>
        /// One shared instance, changed in place and returned on every call, so the skin icon
        /// always reads the latest values.
        /// </summary>
        private readonly SkinInfo skinInfo = new SkinInfo();

        /// <summary>
        /// Holds what the skin button shows; Visible false hides the button.
        /// </summary>
        private sealed class SkinInfo
        {
            public bool Visible;
            public Sprite Icon;
            public string NameToken;
        }

        private SkinInfo SkinInfoFor(CharacterBody body)
        {
            // Checked at most four times a second.
            if (Time.unscaledTime < nextSkinCheck)
            {
                // Within the quarter second the previous answer is returned unchanged; example: a
                // check at 10.0 seconds is reused by every call until 10.25.
                return skinInfo;
            }
            nextSkinCheck = Time.unscaledTime + 0.25f;

            // Visible is cleared first so each early return below hides the button, while Icon and
            // NameToken keep their previous values.
            skinInfo.Visible = false;
            // Only while Swapper.IsPeaceful() holds and both the skin-swap and passives-safe
            // settings are on.
            if (!body || !Swapper.IsPeaceful() || !RainCyclerPlugin.ModSkinSwap.Value
                || !RainCyclerPlugin.ModPassivesSafe.Value)
            {
                return skinInfo;
            }

            LocalUser user = LocalUserManager.GetFirstLocalUser();
            ModelSkinController controller = Swapper.SkinController(body);
            if (user == null || !controller)
            {
                return skinInfo;
            }
            var unlocked = Swapper.UnlockedSkins(user, controller);
            int current = Swapper.CurrentSkin(body, controller);
            // The button needs at least two unlocked skins to choose between, and a current index
            // that lies inside the controller's skins array and points at a non-null entry.
            if (unlocked.Count < 2 || current < 0 || current >= controller.skins.Length
                || !controller.skins[current])
            {
                return skinInfo;
            }
            skinInfo.Icon = controller.skins[current].icon;
            skinInfo.NameToken = controller.skins[current].nameToken;
            skinInfo.Visible = true;
            return skinInfo;
        }

        /// <summary>
        /// True when any variant of the row's family uses the same SkillDef as any variant of a
        /// filled slot's family; a row without a family never matches. Example: a row whose family
        /// lists the primary's default SkillDef matches on the primary.
        /// </summary>
        private static bool SharesSkillsWithSlot(GenericSkill row, SkillLocator skillLocator)
        {
            if (!row.skillFamily)
            {
                return false;
            }
            // Only the four main slots are compared; null slots and slots without a family are
            // skipped.
            GenericSkill[] slots = { skillLocator.primary, skillLocator.secondary, skillLocator.utility, skillLocator.special };
            foreach (GenericSkill slot in slots)
            {
                if (!slot || !slot.skillFamily)
                {
                    continue;
                }
                foreach (SkillFamily.Variant slotVariant in slot.skillFamily.variants)
                {
                    foreach (SkillFamily.Variant rowVariant in row.skillFamily.variants)
                    {
                        if (rowVariant.skillDef == slotVariant.skillDef)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// TryCreate fails when the copied HUD icon has no image of its own; the icon is then
        /// dropped, so the list holds only icons that were created.
        /// </summary>
        private void AddIcon(Icon icon, Color titleColor, bool round)
        {
            if (!icon.TryCreate(PrimaryIcon, titleColor, round))
            {
                return;
            }
            icons.Add(icon);
        }

        /// <summary>
        /// The list is this class's only reference to the copied icons, so each root is destroyed
        /// before the list is cleared.
        /// </summary>
        private void ClearIcons()
        {
            foreach (Icon icon in icons)
            {
                icon.Destroy();
            }
            icons.Clear();
        }

        /// <summary>
        /// Boxes of the skill row's slots in the bar's local space, refilled by FindSlots and
        /// sorted right to left.
        /// </summary>
        private readonly List<Rect> slots = new List<Rect>();
        /// <summary>
        /// Scratch list that FindFreeBottom fills with the bar's graphics.
        /// </summary>
        private readonly List<Graphic> graphics = new List<Graphic>();
        /// <summary>
        /// Shared corner buffer for GetBox and ScreenRect; each fills and reads it within one call,
        /// so calls never mix their corners.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        private void PlaceIcons()
        {
            // Everything here works in the bar's local space: boxes are measured there and icons
            // are moved by offsets from the primary icon's local position.
            RectTransform primary = (RectTransform)PrimaryIcon.transform;
            Transform bar = primary.parent;
            Rect primaryBox = GetBox(primary, bar);
            SkillIcon second = hud.skillIcons.Length > 1 ? hud.skillIcons[1] : null;
            // step is the bar's column spacing, measured between the first two skill icons, or 1.1
            // icon widths with only one; gap is the space between neighbours. Example: width 60
            // and icons 70 apart give step 70 and gap 10; one icon alone gives step 66 and gap 6.
            float step = second ? Mathf.Abs(primary.localPosition.x - second.transform.localPosition.x) : primaryBox.width * 1.1f;
            float gap = step - primaryBox.width;

            // With no level slot found, the primary's own box is added so slots[0] and the last
            // slot exist below.
            FindSlots(bar, primaryBox);
            if (slots.Count == 0)
            {
                slots.Add(primaryBox);
            }
            // topLine is the highest top edge in the row, the base from which the passive icons
            // are stacked upward.
            float topLine = primaryBox.yMax;
            foreach (Rect slot in slots)
            {
                topLine = Mathf.Max(topLine, slot.yMax);
            }

            // The skin button is placed beside the row rather than in a column, and is left out of
            // the count below.
            PlaceSkinButton(primary, primaryBox, gap);

            int shownCount = 0;
            foreach (Icon icon in icons)
            {
                if (icon.IsShown && !icon.IsSkin)
                {
                    shownCount++;
                }
            }
            // With no shown passive there is nothing left to place once the skin button is done.
            if (shownCount == 0)
            {
                return;
            }
            // Each passive icon sits in a column of the bar; past the last
            // slot, the columns continue at the bar's own spacing.
            Rect lastSlot = slots[slots.Count - 1];
            // Column c takes the c-th slot from the right; past the last slot the columns continue
            // leftward by step. Example: three slots, the leftmost centered at -100, step 70:
            // column 4 lands at -100 - 70 * 2 = -240.
            float ColumnCenter(int column)
            {
                return column < slots.Count
                    ? slots[column].center.x
                    : lastSlot.center.x - step * (column - slots.Count + 1);
            }
            var columns = new List<Rect>();
            for (int c = 0; c < shownCount; c++)
            {
                float x = ColumnCenter(c);
                // Only the x extent matters: each column is 0.8 icon widths wide around its
                // center, and its zero y range is never read by FindFreeBottom.
                columns.Add(Rect.MinMaxRect(x - primaryBox.width * 0.4f, 0f, x + primaryBox.width * 0.4f, 0f));
            }

            // The row goes past whatever sits in the way of its columns.
            float popupLine = topLine + primaryBox.height * 0.5f;
            // The search starts one gap above the row's top; slot graphics whose top stays below
            // popupLine, half an icon above topLine, never push the row.
            float bottom = FindFreeBottom(bar, columns, topLine + gap, primaryBox.height, gap, popupLine, primaryBox);
            int column2 = 0;
            foreach (Icon icon in icons)
            {
                if (!icon.IsShown || icon.IsSkin)
                {
                    continue;
                }
                // Each icon is moved by its offset from the primary box: across to its column
                // center and up so its bottom sits on the free line.
                Vector2 offset = new Vector2(ColumnCenter(column2) - primaryBox.center.x, bottom - primaryBox.yMin);
                icon.SetLocalPosition(primary.localPosition + (Vector3)offset);
                column2++;
            }
        }

        private void PlaceSkinButton(RectTransform primary, Rect primaryBox, float gap)
        {
            // Should several shown skin icons exist the last one wins; Rebuild creates only one.
            Icon skinButton = null;
            foreach (Icon icon in icons)
            {
                if (icon.IsSkin && icon.IsShown)
                {
                    skinButton = icon;
                }
            }
            // Also returns when the skin icon has no root.
            if (skinButton == null || !skinButton.Rect)
            {
                return;
            }
            // Beside the first slot, level with it — or beside the last one
            // when that would run off the right edge of the screen.
            Rect firstSlot = slots[0];
            // Slots are sorted right to left, so slots[0] is the rightmost: the button's center
            // goes one gap plus half a width past its right edge. Example: xMax 200, gap 10, width
            // 60 give x = 240.
            float x = firstSlot.xMax + gap + primaryBox.width / 2f;
            float y = firstSlot.center.y;
            skinButton.SetLocalPosition(primary.localPosition + new Vector3(x - primaryBox.center.x, y - primaryBox.center.y, 0f));
            // The overflow test measures the button's screen box after the first move, so it must
            // be placed once before it can be checked.
            if (ScreenRect(skinButton.Rect).xMax > Screen.width)
            {
                // Mirrored to the left of the leftmost slot, at the same height.
                x = slots[slots.Count - 1].xMin - gap - primaryBox.width / 2f;
                skinButton.SetLocalPosition(primary.localPosition + new Vector3(x - primaryBox.center.x, y - primaryBox.center.y, 0f));
            }
        }

        // Boxes of the skill and equipment icons, in the bar's space.
        private void FindSlots(Transform bar, Rect primaryBox)
        {
            // Both skill and equipment icons can become columns, but AddSlot keeps only those
            // level with the primary icon.
            slots.Clear();
            foreach (SkillIcon slotIcon in hud.skillIcons)
            {
                AddSlot(slotIcon, bar, primaryBox);
            }
            foreach (EquipmentIcon equipmentSlot in hud.equipmentIcons)
            {
                AddSlot(equipmentSlot, bar, primaryBox);
            }
            // Right to left.
            slots.Sort((a, b) => b.center.x.CompareTo(a.center.x));
        }

        private void AddSlot(Component slot, Transform bar, Rect primaryBox)
        {
            // Inactive slots take no column.
            if (!slot || !slot.gameObject.activeInHierarchy)
            {
                return;
            }
            Rect box = GetBox((RectTransform)slot.transform, bar);
            // Level means centers less than 0.3 icon heights apart vertically; example: with a
            // 60-unit icon, up to 18 units off still counts.
            if (Mathf.Abs(box.center.y - primaryBox.center.y) >= primaryBox.height * 0.3f)
            {
                // Not in the skill row — don't base a column on it.
                return;
            }
            slots.Add(box);
        }

        // The first line the row can sit at without colliding with anything
        // in the HUD.
        private float FindFreeBottom(Transform bar, List<Rect> columns, float bottom, float height, float gap, float popupLine, Rect iconBox)
        {
            // At most eight passes: each finds obstacles that overlap the band from bottom to
            // bottom + height in any column, moves bottom one gap above the highest of them, and
            // repeats until a pass finds nothing. Example: bottom 70, height 60, gap 10 and an
            // obstacle from 100 to 130 move bottom to 140; the next pass tests 140 to 200. After
            // the eighth pass the last bottom is returned as it stands.
            bar.GetComponentsInChildren<Graphic>(false, graphics);
            for (int pass = 0; pass < 8; pass++)
            {
                float pushEnd = float.NegativeInfinity;
                foreach (Graphic graphic in graphics)
                {
                    if (!IsObstacle(graphic))
                    {
                        continue;
                    }
                    Rect box = GetBox(graphic.rectTransform, bar);
                    // Example: with 60-unit icons, anything wider or taller than 96 units is
                    // skipped.
                    if (box.width > iconBox.width * 1.6f || box.height > iconBox.height * 1.6f)
                    {
                        // A background panel — it just sits behind the row.
                        continue;
                    }
                    if (box.yMax <= popupLine && IsPartOfSlot(graphic.transform))
                    {
                        // The icon slots and everything in them; the layout
                        // follows them rather than displacing them.
                        continue;
                    }
                    // Boxes wholly below or above the band do not touch it; a shared edge counts
                    // as clear.
                    if (box.yMax <= bottom || box.yMin >= bottom + height)
                    {
                        continue;
                    }
                    bool overlaps = false;
                    foreach (Rect column in columns)
                    {
                        if (box.xMax > column.xMin && box.xMin < column.xMax)
                        {
                            overlaps = true;
                            break;
                        }
                    }
                    if (overlaps)
                    {
                        // The push goes to the highest top among all overlapping obstacles, so one
                        // pass clears every obstacle it found.
                        pushEnd = Mathf.Max(pushEnd, box.yMax);
                    }
                }
                // No overlap in this pass, so the current bottom is free.
                if (float.IsNegativeInfinity(pushEnd))
                {
                    break;
                }
                bottom = pushEnd + gap;
            }
            return bottom;
        }

        // Visible graphics of the HUD that aren't ours: no empty text, nothing
        // added by this class.
        private bool IsObstacle(Graphic graphic)
        {
            // Disabled graphics and those with alpha at or below 0.01 draw nothing, so they cannot
            // collide.
            if (!graphic.enabled || graphic.color.a <= 0.01f)
            {
                return false;
            }
            if (IsExtra(graphic.transform))
            {
                return false;
            }
            TMP_Text text = graphic as TMP_Text;
            // A text object with no text draws nothing either.
            if (text != null && string.IsNullOrEmpty(text.text))
            {
                return false;
            }
            // The copied icons and flyout options are not registered in extras, so they are
            // checked here.
            foreach (Icon owns in icons)
            {
                if (owns.Contains(graphic.transform))
                {
                    return false;
                }
            }
            foreach (Icon owns in options)
            {
                if (owns.Contains(graphic.transform))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// IsChildOf also matches the slot transform itself, so the slot's own graphic counts as
        /// part of it.
        /// </summary>
        private bool IsPartOfSlot(Transform t)
        {
            foreach (SkillIcon slot in hud.skillIcons)
            {
                if (slot && t.IsChildOf(slot.transform))
                {
                    return true;
                }
            }
            foreach (EquipmentIcon slot in hud.equipmentIcons)
            {
                if (slot && t.IsChildOf(slot.transform))
                {
                    return true;
                }
            }
            return false;
        }

        // A box around a rect, in another transform's local space.
        private static Rect GetBox(RectTransform rectTransform, Transform space)
        {
            // The four world corners are converted into space's local coordinates and bounded, so
            // a rotated or scaled rect yields the axis-aligned box that contains it.
            rectTransform.GetWorldCorners(corners);
            Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            foreach (Vector3 corner in corners)
            {
                Vector2 local = space.InverseTransformPoint(corner);
                min = Vector2.Min(min, local);
                max = Vector2.Max(max, local);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        // The same box, in screen space.
        private static Rect ScreenRect(RectTransform rt)
        {
            // For an overlay canvas the world corners already are screen pixels; otherwise they
            // are projected with the root canvas's world camera, and without a camera the corners
            // are used as they are.
            rt.GetWorldCorners(corners);
            Camera camera = null;
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            if (canvas)
            {
                canvas = canvas.rootCanvas;
                if (canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    camera = canvas.worldCamera;
                }
            }
            Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            foreach (Vector3 corner in corners)
            {
                Vector2 p = camera ? (Vector2)camera.WorldToScreenPoint(corner) : (Vector2)corner;
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        // The body's color, capped in brightness, for the tooltip title.
        private static Color GetTooltipTitleColor(CharacterBody body)
        {
            // Hue and saturation are kept and the brightness capped at 0.7; example: a pure white
            // body color becomes a grey of 0.7, while a color of brightness 0.5 passes unchanged.
            float h, s, v;
            Color.RGBToHSV(body.bodyColor, out h, out s, out v);
            return Color.HSVToRGB(h, s, Mathf.Min(v, 0.7f));
        }

        /// <summary>
        /// This class only clears these flags: each stays set until an UpdateHighlight finds the
        /// local player's body with its conditions met.
        /// </summary>
        internal static bool HighlightPending;
        internal static bool ProudPending;
        /// <summary>
        /// One entry per highlighted icon, each with its own overlay image.
        /// </summary>
        private readonly List<Glow> glows = new List<Glow>();

        /// <summary>
        /// Duration 0 means the glow lasts until the mouse enters its icon; a positive Duration is
        /// a lifetime in seconds counted from Start.
        /// </summary>
        private sealed class Glow
        {
            public Image Image;
            public RectTransform Icon;
            public float Start;
            public float Duration;
        }

        // A spiral around the rows that can swap, once asked for and while
        // the passives are open.
        private void UpdateHighlight(CharacterBody body)
        {
            // New glows start only for the local user's own player-controlled body; glows already
            // running keep animating below.
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            if (body && body.isPlayerControlled && PrimaryIcon && user != null && user.cachedBody == body)
            {
                // HighlightPending is tried first and gives an untimed glow; if its conditions
                // fail, ProudPending can still start a ten-second glow, and a flag whose
                // conditions fail stays set for a later frame.
                if (HighlightPending && Swapper.IsPeaceful() && Swapper.PassivesOpen())
                {
                    HighlightPending = false;
                    StartGlow(user, body, 0f);
                }
                else if (ProudPending && Swapper.IsProud() && Swapper.PassivesOpen())
                {
                    ProudPending = false;
                    StartGlow(user, body, 10f);
                }
            }
            if (glows.Count == 0)
            {
                return;
            }
            // Closing the passives removes every glow; they only return if a flag is set again.
            if (!Swapper.PassivesOpen())
            {
                ClearGlow();
                return;
            }
            RectTransform primary = (RectTransform)PrimaryIcon.transform;
            Transform bar = primary.parent;
            Vector2 mouse = Input.mousePosition;
            // Walks backward so RemoveAt does not skip the entry after a removed one.
            for (int i = glows.Count - 1; i >= 0; i--)
            {
                Glow glow = glows[i];
                float age = Time.unscaledTime - glow.Start;
                // A glow ends when its image or icon is gone, when an untimed glow's icon is under
                // the mouse, or when a timed one outlives its duration.
                if (glow.Image == null || !glow.Icon
                    || (glow.Duration <= 0f && ScreenRect(glow.Icon).Contains(mouse))
                    || (glow.Duration > 0f && age > glow.Duration))
                {
                    if (glow.Image != null)
                    {
                        Object.Destroy(glow.Image.gameObject);
                    }
                    glows.RemoveAt(i);
                    continue;
                }
                // phase repeats every 1.6 seconds; in each cycle the ring shrinks from 1.6 to 1.15
                // icon sizes, while it turns at 55 degrees a second.
                float phase = (age / 1.6f) % 1f;
                PlaceOverlay(glow.Image, glow.Icon, bar, Mathf.Lerp(1.6f, 1.15f, phase), primary.localPosition.z);
                glow.Image.rectTransform.localEulerAngles = new Vector3(0f, 0f, -age * 55f);
                // Timed glows fade out over their last 1.5 seconds.
                float fadeIn = Mathf.Clamp01(age / 0.6f);
                // Alpha multiplies a 0.6-second fade-in, the timed fade-out and a pulse between
                // 0.6 and 1.0 that peaks mid-cycle, then scales by 0.8. Example: at age 0.3,
                // fade-in 0.5, phase 0.1875 and pulse about 0.82 give about 0.33; a ten-second
                // glow at age 9.25 is further halved by its fade-out.
                if (glow.Duration > 0f)
                {
                    fadeIn *= Mathf.Clamp01((glow.Duration - age) / 1.5f);
                }
                float fade = 0.6f + 0.4f * Mathf.Sin(phase * Mathf.PI);
                glow.Image.color = new Color(SpiralColor.r, SpiralColor.g, SpiralColor.b, fadeIn * fade * 0.8f);
            }
        }

        /// <summary>
        /// Shared tint for the glow, the skin spiral and the cursor; its own alpha is used only by
        /// the skin spiral.
        /// </summary>
        private static readonly Color SpiralColor = new Color(0.8f, 0.8f, 0.84f, 0.45f);

        /// <summary>
        /// Replaces any glows with one per shown passive row that has at least two options for this
        /// user and body; the base passive and the skin button have no Skill and are skipped.
        /// </summary>
        private void StartGlow(LocalUser user, CharacterBody body, float duration)
        {
            ClearGlow();
            RectTransform primary = (RectTransform)PrimaryIcon.transform;
            // Only on rows that can actually swap now.
            foreach (Icon icon in icons)
            {
                if (!icon.Skill || !icon.IsShown || !icon.Rect
                    || Swapper.GetOptions(user, body, icon.Skill, true).Count < 2)
                {
                    continue;
                }
                // Each overlay starts transparent; the loop in UpdateHighlight that follows this
                // call places it and starts its fade in the same frame.
                Image image = MakeOverlay(RoundSprites.Glow, "RainCyclerSpiral", primary.parent, primary);
                image.color = new Color(SpiralColor.r, SpiralColor.g, SpiralColor.b, 0f);
                glows.Add(new Glow { Image = image, Icon = icon.Rect, Start = Time.unscaledTime, Duration = duration });
            }
            // passiveHintStart feeds HintAlpha, so the passive key badges show for about seven
            // seconds along with the glow.
            if (glows.Count > 0)
            {
                // Show the passive key hints alongside the glow.
                passiveHintStart = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Overlay objects already destroyed with their parent fail the Image check and are
        /// skipped.
        /// </summary>
        private void ClearGlow()
        {
            foreach (Glow glow in glows)
            {
                if (glow.Image != null)
                {
                    Object.Destroy(glow.Image.gameObject);
                }
            }
            glows.Clear();
        }

        /// <summary>
        /// Time the skin spiral became visible, or -1 while hidden, so its fade-in restarts each
        /// time the button reappears.
        /// </summary>
        private float spiralShownAt = -1f;
        /// <summary>
        /// Roots of the overlays, key labels, locks, quote and arrows added under the HUD; entries
        /// whose object is gone are skipped by the check in IsExtra.
        /// </summary>
        private readonly HashSet<Transform> extras = new HashSet<Transform>();

        // Objects this class added to the HUD.
        private bool IsExtra(Transform t)
        {
            // A transform is extra when it is an entry itself or any descendant of one.
            foreach (Transform extra in extras)
            {
                if (extra && (t == extra || t.IsChildOf(extra)))
                {
                    return true;
                }
            }
            return false;
        }

        // A plain image over the HUD, animated in LateUpdate.
        private Image MakeOverlay(Sprite sprite, string name, Transform bar, Transform like)
        {
            // ignoreLayout keeps a layout group on the bar from moving the overlay, the copied
            // layer makes it render with the HUD, and turning off raycasts leaves clicks to the
            // icons underneath.
            GameObject root = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            root.GetComponent<LayoutElement>().ignoreLayout = true;
            root.layer = like.gameObject.layer;
            Image image = root.GetComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Simple;
            image.raycastTarget = false;
            RectTransform rt = image.rectTransform;
            rt.SetParent(bar, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Registered as an extra so FindFreeBottom does not treat it as an obstacle.
            extras.Add(rt);
            return image;
        }

        // Centered on an icon, scaled to it, and first child so it never covers
        // the other icons.
        private void PlaceOverlay(Image image, RectTransform on, Transform bar, float scale, float zFrom)
        {
            // Reparents only if the overlay was moved elsewhere.
            RectTransform rt = image.rectTransform;
            if (rt.parent != bar)
            {
                rt.SetParent(bar, false);
            }
            rt.SetAsFirstSibling();
            Rect box = GetBox(on, bar);
            // The overlay is square, the larger side of the icon's box times scale; example: a 60
            // by 56 box at scale 1.35 gives 81 by 81.
            float size = Mathf.Max(box.width, box.height) * scale;
            rt.sizeDelta = new Vector2(size, size);
            rt.localPosition = new Vector3(box.center.x, box.center.y, zFrom);
            rt.localScale = Vector3.one;
        }

        private Image skinSpiral;
        private Image cursor;
        /// <summary>
        /// Set once on first use; the skin spiral's rotation is measured from it.
        /// </summary>
        private float overlayStart;
        /// <summary>
        /// The rect the cursor last targeted; a different one restarts the cursor's pulse.
        /// </summary>
        private RectTransform lastWant;
        private float cursorStart;

        // The skin button's spiral and the cursor ring.
        private void UpdateOverlays()
        {
            // Relies on PrimaryIcon, which LateUpdate checks before calling.
            RectTransform primary = (RectTransform)PrimaryIcon.transform;
            Transform bar = primary.parent;
            float zFrom = primary.localPosition.z;
            // 0 doubles as unset, so the first frame stamps the time.
            if (overlayStart == 0f)
            {
                overlayStart = Time.unscaledTime;
            }
            float age = Time.unscaledTime - overlayStart;

            RectTransform skinButton = null;
            foreach (Icon icon in icons)
            {
                if (icon.IsSkin && icon.IsShown)
                {
                    skinButton = icon.Rect;
                }
            }
            // The spiral exists only while the skin button is shown; otherwise it is hidden, not
            // destroyed.
            if (skinButton)
            {
                if (skinSpiral == null)
                {
                    skinSpiral = MakeOverlay(RoundSprites.SkinSpiral, "RainCyclerSkinSpiral", bar, primary);
                }
                if (spiralShownAt < 0f)
                {
                    spiralShownAt = Time.unscaledTime;
                }
                skinSpiral.gameObject.SetActive(true);
                PlaceOverlay(skinSpiral, skinButton, bar, 1.35f, zFrom);
                // It turns at 40 degrees a second and fades in, smoothed, over 2.5 seconds from
                // when the button appeared; example: 1.25 seconds in, the fade is 0.5, so alpha is
                // 0.225 of the base 0.45.
                skinSpiral.rectTransform.localEulerAngles = new Vector3(0f, 0f, -age * 40f);
                float fadeIn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.unscaledTime - spiralShownAt) / 2.5f));
                skinSpiral.color = new Color(SpiralColor.r, SpiralColor.g, SpiralColor.b, SpiralColor.a * fadeIn);
            }
            else
            {
                spiralShownAt = -1f;
                if (skinSpiral != null)
                {
                    skinSpiral.gameObject.SetActive(false);
                }
            }

            // With the flyout open, the cursor sits on the pending option once
            // one is pointed at, and on the icon it opened from before that.
            RectTransform want = null;
            // After a mouse open pointing stays false until an option is hovered or scrolled to,
            // so the cursor first sits on the source icon.
            if (open && pointing && pending >= 0 && pending < options.Count)
            {
                want = options[pending].Rect;
            }
            else if (open && targetRect)
            {
                want = targetRect;
            }
            if (want)
            {
                if (cursor == null)
                {
                    cursor = MakeOverlay(RoundSprites.Outline, "RainCyclerCursor", bar, primary);
                }
                cursor.gameObject.SetActive(true);
                if (want != lastWant)
                {
                    lastWant = want;
                    cursorStart = Time.unscaledTime;
                }
                // phase repeats every 3.6 seconds: the ring shrinks from 1.45 to 1.08 sizes while
                // its alpha rises to 0.7 at mid-cycle and falls back, smoothed. Example: phase
                // 0.25 gives a ramp of 0.5 and alpha 0.35.
                float phase = (Time.unscaledTime - cursorStart) / 3.6f % 1f;
                PlaceOverlay(cursor, want, bar, Mathf.Lerp(1.45f, 1.08f, phase), zFrom);
                cursor.rectTransform.localEulerAngles = Vector3.zero;
                float cursorFade = Mathf.SmoothStep(0f, 1f, phase < 0.5f ? phase * 2f : (1f - phase) * 2f);
                cursor.color = new Color(SpiralColor.r, SpiralColor.g, SpiralColor.b, 0.7f * cursorFade);
            }
            else
            {
                lastWant = null;
                if (cursor != null)
                {
                    cursor.gameObject.SetActive(false);
                }
            }
        }

        // The skill that will replace each icon's, shown half-transparent over
        // it until the change lands. Swapper owns the state; this just shows it.
        private readonly Dictionary<GenericSkill, Image> ghosts = new Dictionary<GenericSkill, Image>();

        /// <summary>
        /// Shows the icon of the SkillDef that Swapper.PendingFor reports for each active skill
        /// slot; entries are keyed by GenericSkill and dropped once PendingFor returns null or the
        /// skill or image is gone.
        /// </summary>
        private void UpdateGhosts()
        {
            RectTransform primary = (RectTransform)PrimaryIcon.transform;
            Transform bar = primary.parent;
            float zFrom = primary.localPosition.z;

            // Drop any whose skill has gone or whose change landed (the HUD's own
            // icon takes over then).
            List<GenericSkill> stale = null;
            // Stale keys are gathered first because a dictionary cannot be changed while it is
            // enumerated.
            foreach (KeyValuePair<GenericSkill, Image> pair in ghosts)
            {
                if (!pair.Key || pair.Value == null || Swapper.PendingFor(pair.Key) == null)
                {
                    (stale ?? (stale = new List<GenericSkill>())).Add(pair.Key);
                }
            }
            if (stale != null)
            {
                foreach (GenericSkill skill in stale)
                {
                    Image old;
                    if (ghosts.TryGetValue(skill, out old) && old != null)
                    {
                        Object.Destroy(old.gameObject);
                    }
                    ghosts.Remove(skill);
                }
            }

            foreach (SkillIcon icon in hud.skillIcons)
            {
                if (!icon || !icon.gameObject.activeInHierarchy || !icon.targetSkill)
                {
                    continue;
                }
                SkillDef pendingDef = Swapper.PendingFor(icon.targetSkill);
                if (!pendingDef)
                {
                    continue;
                }
                Image image;
                if (!ghosts.TryGetValue(icon.targetSkill, out image) || image == null)
                {
                    // A new ghost starts invisible and fades toward half opacity below.
                    image = MakeOverlay(pendingDef.icon, "RainCyclerPending", bar, primary);
                    image.color = new Color(1f, 1f, 1f, 0f);
                    ghosts[icon.targetSkill] = image;
                }
                // The sprite is set every frame, so a changed pending SkillDef shows at once on
                // the same image.
                image.sprite = pendingDef.icon;
                RectTransform rt = image.rectTransform;
                // Sized and centered to the slot's box in the bar's space.
                Rect box = GetBox((RectTransform)icon.transform, bar);
                rt.sizeDelta = new Vector2(box.width, box.height);
                rt.localPosition = new Vector3(box.center.x, box.center.y, zFrom);
                // Right after its own icon.
                if (icon.transform.parent == bar)
                {
                    // The index is clamped to the last child; when the icon is not a direct child
                    // of the bar, the ghost goes on top of all the bar's children instead.
                    rt.SetSiblingIndex(Mathf.Min(icon.transform.GetSiblingIndex() + 1, bar.childCount - 1));
                }
                else
                {
                    rt.SetAsLastSibling();
                }
                Color c = image.color;
                // Alpha moves at 2 per second, so 0 to 0.5 takes a quarter second.
                c.a = Mathf.MoveTowards(c.a, 0.5f, Time.unscaledDeltaTime * 2f);
                image.color = c;
            }
        }

        /// <summary>
        /// Used marks labels requested in the current frame; unmarked ones are hidden at the end of
        /// UpdateLabels.
        /// </summary>
        private sealed class KeyLabel
        {
            public GameObject Root;
            public Image Back;
            public TMP_Text Text;
            public bool Used;
        }

        /// <summary>
        /// A request gathered during UpdateLabels before any label object is touched.
        /// </summary>
        private sealed class LabelWant
        {
            public RectTransform On;
            public string Text;
            public float Alpha;
            public float Scale = 1f;
        }

        /// <summary>
        /// Static, so the once-per-run skill hint is shared by every instance of this component.
        /// </summary>
        private static Run hintedRun;
        /// <summary>
        /// Labels keyed by the icon they sit on, one per icon, reused across frames.
        /// </summary>
        private readonly Dictionary<RectTransform, KeyLabel> labels = new Dictionary<RectTransform, KeyLabel>();
        private readonly List<LabelWant> labelWants = new List<LabelWant>();
        /// <summary>
        /// Start times of the two hint fades, -1 when not started or reset.
        /// </summary>
        private float skillHintStart = -1f;
        private float passiveHintStart = -1f;

        // How shown the one-shot key hints are: in over 0.4 seconds, held,
        // out by 7 seconds.
        private static float HintAlpha(float start)
        {
            // Example: 0.2 seconds in gives 0.5; 6.8 seconds in gives 0.5 on the way out; past 7
            // seconds it stays 0 until the start time is set again.
            if (start < 0f)
            {
                return 0f;
            }
            float age = Time.unscaledTime - start;
            if (age < 0.4f)
            {
                return age / 0.4f;
            }
            if (age < 6.6f)
            {
                return 1f;
            }
            if (age < 7f)
            {
                return (7f - age) / 0.4f;
            }
            return 0f;
        }

        /// <summary>
        /// The body is read from the HUD again; a row counts as switchable only with at least two
        /// options.
        /// </summary>
        private bool SwitchableRow(Icon icon, LocalUser user)
        {
            CharacterBody body = hud.targetBodyObject ? hud.targetBodyObject.GetComponent<CharacterBody>() : null;
            return body && Swapper.GetOptions(user, body, icon.Skill, true).Count >= 2;
        }

        /// <summary>
        /// Requests at or below 0.01 alpha or without a target are dropped, so faded-out hints
        /// create no label objects.
        /// </summary>
        private void WantLabel(RectTransform on, string text, float alpha, float scale = 1f)
        {
            if (!on || alpha <= 0.01f)
            {
                return;
            }
            labelWants.Add(new LabelWant { On = on, Text = text, Alpha = alpha, Scale = scale });
        }

        // Key names in a circle on the icons they open.
        private void UpdateLabels()
        {
            // Rebuilt every frame: requests are gathered from the hint timers, the skin button and
            // the keyboard flyout, then matched to existing label objects.
            labelWants.Clear();
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            if (user != null && PrimaryIcon)
            {
                // The skill hint starts on the first interact press in a run not hinted yet;
                // Keys.InteractDown is read only when the other conditions hold.
                if (RainCyclerPlugin.ShowKeyHints.Value && RoR2.Run.instance != null
                    && hintedRun != RoR2.Run.instance && Keys.InteractDown(user))
                {
                    // Once per run.
                    hintedRun = RoR2.Run.instance;
                    skillHintStart = Time.unscaledTime;
                }
                if (!RainCyclerPlugin.ShowKeyHints.Value)
                {
                    // Turning hints off cancels both fades at once, including one started by
                    // StartGlow.
                    skillHintStart = passiveHintStart = -1f;
                }
                float skillHintAlpha = HintAlpha(skillHintStart);
                if (skillHintAlpha > 0f && RainCyclerPlugin.UseKeys.Value)
                {
                    // s < 4 limits the badges to the first four slots, the indices passed to
                    // Keys.Skill.
                    for (int s = 0; s < hud.skillIcons.Length && s < 4; s++)
                    {
                        SkillIcon slot = hud.skillIcons[s];
                        if (!slot || !slot.gameObject.activeInHierarchy || !slot.targetSkill)
                        {
                            continue;
                        }
                        float fresh = Swapper.SecondsSinceUse(slot.targetSkill);
                        // Grows right after every cast, easing out over 0.45s.
                        float grow = 1f + 0.9f * Mathf.Clamp01(1f - fresh / 0.45f);
                        // grow example: right after a cast it is 1.9, 0.225 seconds later 1.45,
                        // and from 0.45 seconds on 1.
                        WantLabel((RectTransform)slot.transform, Keys.Label(Keys.Skill(s)), skillHintAlpha, grow);
                    }
                }
                // Passive badges go on every shown row that can switch, all with the passive key's
                // name.
                float passiveHintAlpha = HintAlpha(passiveHintStart);
                if (passiveHintAlpha > 0f && RainCyclerPlugin.UseKeys.Value)
                {
                    foreach (Icon icon in icons)
                    {
                        if (icon.IsShown && icon.Skill && icon.Rect && SwitchableRow(icon, user))
                        {
                            WantLabel(icon.Rect, Keys.Label(Keys.Passive), passiveHintAlpha);
                        }
                    }
                }
                // The skin button's interact label is requested whenever keys are on, at 0.95
                // alpha, with no timer.
                if (RainCyclerPlugin.UseKeys.Value)
                {
                    foreach (Icon icon in icons)
                    {
                        if (icon.IsSkin && icon.IsShown && icon.Rect)
                        {
                            WantLabel(icon.Rect, Keys.InteractName(user), 0.95f);
                        }
                    }
                }
                if (open && keyboard && pending >= 0 && pending < options.Count)
                {
                    // Choosing by keyboard: the interact key goes on the
                    // selected option.
                    WantLabel(options[pending].Rect, Keys.InteractName(user), 1f);
                }
            }

            // Every label is unmarked first, so those not requested this frame end up hidden
            // below.
            foreach (KeyLabel label in labels.Values)
            {
                label.Used = false;
            }
            foreach (LabelWant want in labelWants)
            {
                RectTransform on = want.On;
                KeyLabel label;
                // A missing entry, or one whose root was destroyed, gets a new label that
                // overwrites the dictionary entry.
                if (!labels.TryGetValue(on, out label) || label.Root == null)
                {
                    label = labels[on] = MakeLabel(on);
                }
                label.Used = true;
                label.Root.SetActive(true);
                label.Text.text = want.Text;
                // Scale and both alphas are reapplied each frame; the disc gets 0.7 of the text's
                // alpha.
                label.Root.transform.localScale = Vector3.one * want.Scale;
                Color back = label.Back.color;
                back.a = 0.7f * want.Alpha;
                label.Back.color = back;
                Color text = label.Text.color;
                text.a = want.Alpha;
                label.Text.color = text;
            }
            // Labels not wanted this frame are hidden; those of gone icons dropped.
            List<RectTransform> dead = null;
            // Entries whose icon was destroyed or whose label root is gone are removed after the
            // loop, again because the dictionary cannot change while enumerated.
            foreach (KeyValuePair<RectTransform, KeyLabel> pair in labels)
            {
                if (!pair.Key || pair.Value.Root == null)
                {
                    (dead ?? (dead = new List<RectTransform>())).Add(pair.Key);
                }
                else if (!pair.Value.Used)
                {
                    pair.Value.Root.SetActive(false);
                }
            }
            if (dead != null)
            {
                foreach (RectTransform icon in dead)
                {
                    labels.Remove(icon);
                }
            }
        }

        // A circle centered on the icon, drawn over it as its last child.
        private KeyLabel MakeLabel(RectTransform on)
        {
            // The label is a child of the icon itself, so it moves and goes away with it; as the
            // last sibling it draws over the icon's other children.
            GameObject root = new GameObject("RainCyclerKey", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            root.layer = on.gameObject.layer;
            root.GetComponent<LayoutElement>().ignoreLayout = true;
            RectTransform rt = (RectTransform)root.transform;
            rt.SetParent(on, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // A fixed 26 by 26 disc centered on the icon whatever the icon's size, then scaled by
            // the request's Scale.
            rt.sizeDelta = new Vector2(26f, 26f);
            rt.anchoredPosition = Vector2.zero;
            rt.SetAsLastSibling();
            Image back = root.GetComponent<Image>();
            back.sprite = RoundSprites.Disc;
            back.color = new Color(0f, 0f, 0f, 0.7f);
            back.raycastTarget = false;

            GameObject textObject = new GameObject("Text", typeof(RectTransform))
            {
                layer = root.layer
            };
            RectTransform textRect = (RectTransform)textObject.transform;
            textRect.SetParent(rt, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // The text area is inset one unit inside the disc, leaving 24 by 24.
            textRect.offsetMin = new Vector2(1f, 1f);
            textRect.offsetMax = new Vector2(-1f, -1f);
            TextMeshProUGUI text = textObject.AddComponent<TextMeshProUGUI>();
            // Match the font of the game's own icon text.
            TMP_Text cooldown = PrimaryIcon ? PrimaryIcon.GetComponentInChildren<TMP_Text>(true) : null;
            if (cooldown)
            {
                text.font = cooldown.font;
                text.fontSharedMaterial = cooldown.fontSharedMaterial;
            }
            text.alignment = TextAlignmentOptions.Center;
            // Long key names shrink to fit.
            text.enableAutoSizing = true;
            // Auto sizing picks a size between 6 and 14 that fits the text area.
            text.fontSizeMin = 6f;
            text.fontSizeMax = 14f;
            text.fontStyle = FontStyles.Bold;
            text.color = Color.white;
            text.raycastTarget = false;
            // Registered as an extra so the layout search ignores it.
            extras.Add(rt);
            return new KeyLabel { Root = root, Back = back, Text = text };
        }

        /// <summary>
        /// Lock overlays keyed by the copied icon's rect; a rebuild makes new rects and so new
        /// entries.
        /// </summary>
        private readonly Dictionary<RectTransform, LockState> lockStates = new Dictionary<RectTransform, LockState>();

        /// <summary>
        /// Locked stays true through the opening fade; OpenedAt is -1 while closed and the time the
        /// lock opened afterwards.
        /// </summary>
        private sealed class LockState
        {
            public GameObject Root;
            public Image Dark;
            public Image Lock;
            public bool Locked;
            public float OpenedAt = -1f;
        }

        // A darkened padlock over the passive and skin icons while they can't
        // change; it opens and fades once they can.
        private void UpdateLocks()
        {
            // The skin button locks on Swapper.SkinCooldownRemaining, every other shown icon on
            // Swapper.PassiveLockRemaining while Swapper.IsProud() holds; nothing is created for
            // an icon until it first has time remaining.
            foreach (Icon icon in icons)
            {
                if (!icon.Rect || !icon.IsShown)
                {
                    continue;
                }
                float remaining;
                if (icon.IsSkin)
                {
                    remaining = Swapper.SkinCooldownRemaining();
                }
                else
                {
                    remaining = Swapper.IsProud() ? Swapper.PassiveLockRemaining() : 0f;
                }
                LockState state;
                lockStates.TryGetValue(icon.Rect, out state);
                if (state == null && remaining <= 0f)
                {
                    continue;
                }
                // The state is recreated if its root was destroyed along with an earlier icon.
                if (state == null || !state.Root)
                {
                    state = MakeLock(icon);
                    lockStates[icon.Rect] = state;
                }
                if (remaining > 0f)
                {
                    state.Root.SetActive(true);
                    state.Locked = true;
                    state.OpenedAt = -1f;
                    state.Lock.sprite = RoundSprites.LockClosed;
                    SetLockAlpha(state, 1f);
                    // Kept last every locked frame so it covers anything added to the icon later,
                    // such as a key label.
                    state.Root.transform.SetAsLastSibling();
                }
                else if (state.Locked)
                {
                    // First unlocked frame after a lock: the sprite switches to the open padlock
                    // once per opening.
                    if (state.OpenedAt < 0f)
                    {
                        state.OpenedAt = Time.unscaledTime;
                        state.Lock.sprite = RoundSprites.LockOpen;
                        if (hud.targetBodyObject)
                        {
                            Fx.Engi(hud.targetBodyObject);
                        }
                    }
                    // Alpha holds at full for 0.25 seconds, then falls to 0 over 0.7 seconds.
                    // Example: 0.6 seconds after opening it is 1 - 0.35 / 0.7 = 0.5; after 0.95
                    // seconds the overlay is hidden and Locked cleared.
                    float alpha = 1f - (Time.unscaledTime - state.OpenedAt - 0.25f) / 0.7f;
                    if (alpha <= 0f)
                    {
                        state.Locked = false;
                        state.Root.SetActive(false);
                    }
                    else
                    {
                        SetLockAlpha(state, Mathf.Clamp01(alpha));
                    }
                }
            }
        }

        /// <summary>
        /// The dark backing peaks at 0.6 alpha, the padlock at full.
        /// </summary>
        private static void SetLockAlpha(LockState state, float alpha)
        {
            state.Dark.color = new Color(0f, 0f, 0f, 0.6f * alpha);
            state.Lock.color = new Color(1f, 1f, 1f, alpha);
        }

        private LockState MakeLock(Icon icon)
        {
            // The root stretches over the whole icon and is registered as an extra.
            GameObject root = new GameObject("RainCyclerLock", typeof(RectTransform), typeof(LayoutElement));
            root.layer = icon.Rect.gameObject.layer;
            root.GetComponent<LayoutElement>().ignoreLayout = true;
            RectTransform rt = (RectTransform)root.transform;

            // Each child fills the root inset by the given fraction on every side; example: 0.2
            // leaves the middle 60 percent.
            Image Child(string name, Sprite sprite, float inset)
            {
                GameObject child = new GameObject(name, typeof(RectTransform), typeof(Image))
                {
                    layer = root.layer
                };
                RectTransform childRect = (RectTransform)child.transform;
                childRect.SetParent(rt, false);
                childRect.anchorMin = new Vector2(inset, inset);
                childRect.anchorMax = new Vector2(1f - inset, 1f - inset);
                childRect.offsetMin = childRect.offsetMax = Vector2.zero;
                Image image = child.GetComponent<Image>();
                image.sprite = sprite;
                image.raycastTarget = false;
                return image;
            }

            rt.SetParent(icon.Rect, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            extras.Add(rt);
            // Round icons get a disc-shaped dark layer to match their mask; square ones get a
            // plain rectangle, as an Image without a sprite draws one.
            Image dark = Child("Dark", icon.IsRound ? RoundSprites.Disc : null, 0f);
            Image padlock = Child("Padlock", RoundSprites.LockClosed, 0.2f);
            padlock.preserveAspect = true;
            return new LockState { Root = root, Dark = dark, Lock = padlock };
        }

        // A centered, unwrapped text in the font of the game's icon text.
        private TMP_Text MakeText(Transform parent, string name, float size, FontStyles style)
        {
            // Copies font and material from the first TMP text under the HUD's primary icon,
            // inactive ones included; without one the default font stays.
            GameObject textObject = new GameObject(name, typeof(RectTransform))
            {
                layer = parent.gameObject.layer
            };
            RectTransform rt = (RectTransform)textObject.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            TextMeshProUGUI text = textObject.AddComponent<TextMeshProUGUI>();
            TMP_Text like = PrimaryIcon ? PrimaryIcon.GetComponentInChildren<TMP_Text>(true) : null;
            if (like)
            {
                text.font = like.font;
                text.fontSharedMaterial = like.fontSharedMaterial;
            }
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Returns the first transform, in GetComponentsInChildren order and including root and
        /// inactive objects, whose name contains part ignoring case, or null.
        /// </summary>
        private static Transform FindDeep(Transform root, string part)
        {
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return child;
                }
            }
            return null;
        }

        private RectTransform stageRoot;
        private RectTransform seerRoot;
        private Image stageIcon;
        private TMP_Text stageText;
        private TMP_Text stageSub;
        private TMP_Text seerText;
        private float stageHoverStart = -1f;
        /// <summary>
        /// Current subtitle alpha, eased toward its target each frame.
        /// </summary>
        private float stageSubAlpha;
        /// <summary>
        /// Found by name and cached; searched again only while missing.
        /// </summary>
        private RectTransform timerPanel;
        /// <summary>
        /// Eases toward 1 while the scoreboard is held, keeping the quote visible.
        /// </summary>
        private float seerScoreboard;

        // The stage's name or category above the run timer, and the Seer's
        // quote above the skill row.
        private void UpdateStageLabel()
        {
            // Both lines need the stage-names and skill-cycler settings, a running run and
            // StageInfo.Ready; the quote also needs its own setting.
            bool on = RainCyclerPlugin.ModStageNames.Value && RainCyclerPlugin.ModSkillCycler.Value
                && RoR2.Run.instance != null && StageInfo.Ready;
            UpdateEnvLabel(on);
            UpdateSeerLine(on && RainCyclerPlugin.ModSeerQuotes.Value);
        }

        // Above the run timer: the stage category first, tinted with its
        // demand's color and icon, then the place name with its subtitle
        // while the scoreboard is held.
        private void UpdateEnvLabel(bool on)
        {
            // When off the label is only hidden; its objects are kept for later.
            if (!on)
            {
                if (stageRoot)
                {
                    stageRoot.gameObject.SetActive(false);
                }
                return;
            }
            RectTransform mainRect = hud.mainContainer ? (RectTransform)hud.mainContainer.transform : null;
            if (!mainRect)
            {
                return;
            }
            if (!timerPanel)
            {
                // A transform named like the run info panel is tried first, then the difficulty
                // icon; the label is placed above whichever is found.
                Transform t = FindDeep(mainRect, "RunInfoHudPanel") ?? FindDeep(mainRect, "DifficultyIcon");
                timerPanel = t ? t as RectTransform : null;
            }

            // Built once: a root holding an icon image, the name text at 21 and the italic
            // subtitle at 15.
            if (!stageRoot)
            {
                GameObject go = new GameObject("RainCyclerStage", typeof(RectTransform));
                go.layer = mainRect.gameObject.layer;
                stageRoot = (RectTransform)go.transform;
                stageRoot.SetParent(mainRect, false);
                stageRoot.anchorMin = stageRoot.anchorMax = new Vector2(0.5f, 0.5f);
                stageRoot.pivot = new Vector2(0.5f, 0.5f);
                GameObject iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                iconObject.layer = go.layer;
                iconObject.transform.SetParent(stageRoot, false);
                stageIcon = iconObject.GetComponent<Image>();
                stageIcon.raycastTarget = false;
                // Icons keep their aspect within the 26x26 box.
                stageIcon.preserveAspect = true;
                stageText = MakeText(stageRoot, "Name", 21f, FontStyles.Normal);
                stageSub = MakeText(stageRoot, "Subtitle", 15f, FontStyles.Italic);
            }
            stageRoot.gameObject.SetActive(true);
            // Last sibling so it draws over the container's other children.
            stageRoot.SetAsLastSibling();

            float age = Time.unscaledTime - StageInfo.EnteredAt;
            bool hasCategory = StageInfo.Category.Length > 0;
            // The category fades in after two seconds and out from seven to
            // ten, taking on its demand's color from 2.3 seconds; the place
            // name follows it.
            float catText = 0f, intro = 0f, nameAlpha;
            // Example with a category, in seconds since entering: at 2.5 the category is half in,
            // at 8.5 half out, gone at 10; its color shifts from white to the demand color between
            // 2.3 and 3.5; the name then fades in from 10 to 11.5. Without a category the name
            // fades in from 2 to 4.
            if (hasCategory)
            {
                if (age < 3f)
                {
                    catText = Mathf.Clamp01(age - 2f);
                }
                else if (age < 7f)
                {
                    catText = 1f;
                }
                else
                {
                    catText = Mathf.Clamp01(1f - (age - 7f) / 3f);
                }
                intro = Mathf.Clamp01((age - 2.3f) / 1.2f);
                nameAlpha = Mathf.Clamp01((age - 10f) / 1.5f);
            }
            else
            {
                nameAlpha = Mathf.Clamp01((age - 2f) / 2f);
            }
            // hold chooses which text the single label shows: the category while it is visible,
            // the place name after.
            bool hold = catText > 0.01f;
            // The category's leading text picks one of two colors and one of two buff icons.
            bool cata = StageInfo.Category.StartsWith("Cata");
            Color demand = cata ? new Color(0.93f, 0.4f, 0.34f) : new Color(0.72f, 0.97f, 1f);
            // Whether the scoreboard is held.
            bool holding = Swapper.ScoreboardHeld(RoR2.LocalUserManager.GetFirstLocalUser());

            if (hold)
            {
                stageText.text = StageInfo.Category;
                Color c = Color.Lerp(Color.white, demand, intro);
                stageText.color = new Color(c.r, c.g, c.b, catText);
                Sprite demandIcon = StageInfo.BuffIcon(cata ? "contract" : "brittle");
                stageIcon.sprite = demandIcon;
                // The icon is hidden when no sprite is found, which also drops its width from the
                // layout below.
                stageIcon.gameObject.SetActive(demandIcon);
                stageIcon.color = new Color(1f, 1f, 1f, catText);
            }
            else
            {
                stageText.text = StageInfo.Name;
                Color c = StageInfo.NameColor;
                stageText.color = new Color(c.r, c.g, c.b, nameAlpha);
                stageIcon.sprite = StageInfo.Icon;
                stageIcon.gameObject.SetActive(StageInfo.Icon);
                stageIcon.color = new Color(1f, 1f, 1f, nameAlpha);
            }
            // The subtitle under the name, only while the scoreboard is held.
            bool showSub = !hold && nameAlpha > 0.9f && StageInfo.Subtitle.Length > 0 && holding;
            // The subtitle eases at 4 per second, so it appears within a quarter second of holding
            // the scoreboard once the name is almost fully in.
            stageSubAlpha = Mathf.MoveTowards(stageSubAlpha, showSub ? 1f : 0f, Time.unscaledDeltaTime * 4f);

            // Lays the new text out now so preferredWidth matches this frame's string.
            stageText.ForceMeshUpdate();
            // Center the icon+name group on the panel (a hidden icon takes no room).
            float iconWidth = stageIcon.gameObject.activeSelf ? 31f : 0f;
            // The text is shifted left by half the icon width and the icon sits at the group's
            // right end. Example: text 100 wide with an icon makes a group of 131, the text
            // centered at -15.5 and the icon at 52.5.
            float width = iconWidth + stageText.preferredWidth;
            stageRoot.sizeDelta = new Vector2(width, 26f);
            if (timerPanel)
            {
                Rect timerBox = timerPanel.rect;
                // Centered on the panel and 15 units above its top edge in the panel's own space,
                // half the 26 height plus 2, then converted to world space; the rotation follows
                // the panel.
                stageRoot.position = timerPanel.TransformPoint(new Vector3(timerBox.center.x, timerBox.yMax + 13f + 2f, 0f));
                stageRoot.rotation = timerPanel.rotation;
            }
            else
            {
                Rect mainBox = mainRect.rect;
                // Without a timer panel the label sits 170 in from the right and 80 down from the
                // top of the main container.
                stageRoot.localPosition = new Vector3(mainBox.xMax - 170f, mainBox.yMax - 80f, 0f);
            }
            stageText.rectTransform.sizeDelta = new Vector2(stageText.preferredWidth + 6f, 26f);
            stageText.rectTransform.anchoredPosition = new Vector2(-iconWidth * 0.5f, 0f);
            RectTransform stageIconRect = (RectTransform)stageIcon.transform;
            stageIconRect.sizeDelta = new Vector2(26f, 26f);
            stageIconRect.anchoredPosition = new Vector2(width * 0.5f - 13f, 0f);

            stageSub.text = StageInfo.Subtitle;
            stageSub.color = new Color(0.8f, 0.8f, 0.86f, stageSubAlpha * nameAlpha);
            stageSub.ForceMeshUpdate();
            float subWidth = stageSub.preferredWidth + 4f;
            stageSub.rectTransform.sizeDelta = new Vector2(subWidth, 20f);
            float nameCenter = -iconWidth * 0.5f;
            // The subtitle sits 19 units below, centered under the name rather than the whole
            // group, and its alpha also follows the name's.
            stageSub.rectTransform.anchoredPosition = new Vector2(nameCenter, -19f);
        }

        // The Seer's quote by the skill row: shown for a few seconds after
        // entering a stage, and while the scoreboard is held.
        private void UpdateSeerLine(bool on)
        {
            // age counts from two seconds after entering; reel ramps in over one second, holds
            // until six, fades out over two. Example: age 7 gives 0.5. Holding the scoreboard
            // raises it toward 1 at 4 per second.
            float age = Time.unscaledTime - StageInfo.EnteredAt - 2f;
            float reel = age < 0f ? 0f : age < 1f ? age : age < 6f ? 1f : age < 8f ? (8f - age) / 2f : 0f;
            bool holding = Swapper.ScoreboardHeld(LocalUserManager.GetFirstLocalUser());
            seerScoreboard = Mathf.MoveTowards(seerScoreboard, holding ? 1f : 0f, Time.unscaledDeltaTime * 4f);
            reel = Mathf.Max(reel, seerScoreboard);
            // At or below 0.005 the quote is hidden rather than drawn transparent.
            if (!on || StageInfo.Quote.Length == 0 || reel <= 0.005f)
            {
                if (seerRoot)
                {
                    seerRoot.gameObject.SetActive(false);
                }
                return;
            }
            // PrimaryIcon is set here, as LateUpdate returns early without it.
            RectTransform primary = (RectTransform)PrimaryIcon.transform;
            Transform bar = primary.parent;
            if (!seerRoot)
            {
                GameObject go = new GameObject("RainCyclerSeer", typeof(RectTransform), typeof(LayoutElement));
                go.GetComponent<LayoutElement>().ignoreLayout = true;
                go.layer = primary.gameObject.layer;
                seerRoot = (RectTransform)go.transform;
                seerRoot.SetParent(bar, false);
                seerRoot.anchorMin = seerRoot.anchorMax = new Vector2(0.5f, 0.5f);
                seerRoot.pivot = new Vector2(0.5f, 0.5f);
                seerText = MakeText(seerRoot, "Quote", 26f, FontStyles.Italic);
                extras.Add(seerRoot);
            }
            seerRoot.gameObject.SetActive(true);
            seerRoot.SetAsLastSibling();

            // Centered on the skill icons as they are laid out.
            float left = float.PositiveInfinity, right = float.NegativeInfinity, top = float.PositiveInfinity;
            // Bounds of the active skill icons in the bar's space: the leftmost and rightmost
            // edges and the lowest bottom edge.
            foreach (SkillIcon slot in hud.skillIcons)
            {
                if (slot && slot.gameObject.activeInHierarchy)
                {
                    Rect r = GetBox((RectTransform)slot.transform, bar);
                    left = Mathf.Min(left, r.xMin);
                    right = Mathf.Max(right, r.xMax);
                    top = Mathf.Min(top, r.yMin);
                }
            }
            // With no active skill icon left stays infinite and there is nothing to center on.
            if (float.IsInfinity(left))
            {
                seerRoot.gameObject.SetActive(false);
                return;
            }
            seerText.text = StageInfo.Quote;
            seerText.color = new Color(0.7f, 0.7f, 0.7f, reel);
            seerText.ForceMeshUpdate();
            float width = seerText.preferredWidth + 6f;
            seerText.rectTransform.sizeDelta = new Vector2(width, 34f);
            seerRoot.sizeDelta = new Vector2(width, 34f);
            // Centered between those edges, 72 units below the lowest bottom edge, at the primary
            // icon's depth.
            seerRoot.localPosition = new Vector3((left + right) * 0.5f, top - 72f, primary.localPosition.z);
        }

        // The flyout: a scrolling list of options over the icon it opened
        // from, by mouse while the scoreboard is held or by keys.
        private bool open;
        /// <summary>
        /// The GenericSkill the flyout replaces; null for the skin flyout.
        /// </summary>
        private GenericSkill target;
        private bool targetIsRow;
        private bool targetIsSkin;
        // Fixed-size window over the option list; the arrows point at the
        // rest of the list when it's longer than that.
        private const int WindowSize = 5;
        /// <summary>
        /// Fractional scroll position eased toward scrollTop, used to place and fade options.
        /// </summary>
        private float scrollPos;
        /// <summary>
        /// Index of the first option inside the window.
        /// </summary>
        private int scrollTop;
        /// <summary>
        /// Option data and its icons are kept index for index.
        /// </summary>
        private readonly List<Option> optionDefs = new List<Option>();
        private readonly List<Icon> options = new List<Icon>();
        private RectTransform targetRect;
        private GameObject moreArrow;
        private GameObject lessArrow;
        /// <summary>
        /// Hover key, a GenericSkill or an Icon, whose Open failed; compared by reference so the
        /// same icon is not retried every frame.
        /// </summary>
        private object rejected;
        /// <summary>
        /// Index of the highlighted option, set by hover, wheel or Open.
        /// </summary>
        private int pending;
        /// <summary>
        /// Index of the current skill or skin in the list, or -1 when it was left out.
        /// </summary>
        private int currentIndex = -1;
        /// <summary>
        /// Whether the user has pointed at an option, which moves the cursor off the source icon.
        /// </summary>
        private bool pointing;
        /// <summary>
        /// Keyboard mode, the key that opened it (0-3 skills, 4 passive, 5 skin) and the frame it
        /// opened on.
        /// </summary>
        private bool keyboard;
        private int keyboardWhich;
        private int openedFrame;
        /// <summary>
        /// Mouse position of the previous frame, to tell a moved mouse from a still one.
        /// </summary>
        private Vector2 lastMouse;
        /// <summary>
        /// True after Close, so the next PlaceFlyout jumps straight to scrollTop instead of easing.
        /// </summary>
        private bool scrollSnap = true;
        /// <summary>
        /// -1 after Close, so the first selection after opening is only recorded.
        /// </summary>
        private int soundPending = -1;

        /// <summary>
        /// Skill entries set Skill and the text tokens; skin entries set Icon, Name and SkinIndex
        /// only.
        /// </summary>
        private sealed class Option
        {
            public Sprite Icon;
            public string Name;
            public string Desc;
            public string[] Keywords;
            public SkillDef Skill;
            public int SkinIndex;
        }

        private void UpdateFlyout(CharacterBody body)
        {
            // Runs only for the local user's own player-controlled body; otherwise any list closes
            // quietly and the rejected key is forgotten.
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            CharacterBody userBody = user != null ? user.cachedBody : null;
            if (!body || !userBody || userBody != body || !body.isPlayerControlled)
            {
                Close(false);
                rejected = null;
                return;
            }
            bool held = Swapper.ScoreboardHeld(user);
            // Keyboard mode runs instead of mouse mode until it closes.
            if (keyboard)
            {
                UpdateKeyboard(user, body, held);
                return;
            }
            // Releasing the scoreboard closes a mouse flyout; only then are the opening keys
            // checked.
            if (!held)
            {
                Close(true);
                rejected = null;
                HandleKeys(user, body);
                return;
            }

            Vector2 mouse = Input.mousePosition;
            // moved needs more than one pixel of travel since the last frame.
            bool moved = (mouse - lastMouse).sqrMagnitude > 1f;
            lastMouse = mouse;
            // Leaving the icon and its visible options by more than the 12-pixel margin closes the
            // list.
            if (open && (!targetRect || !Inside(mouse)))
            {
                Close(true);
                rejected = null;
            }
            if (!open)
            {
                object key;
                GenericSkill skill;
                bool row, skin;
                RectTransform rect;
                if (!FindHover(mouse, out key, out skill, out row, out skin, out rect))
                {
                    rejected = null;
                    return;
                }
                // An icon that had nothing to offer stays closed until the
                // mouse leaves it.
                if (key == rejected)
                {
                    return;
                }
                // Mouse opens leave the current entry out; a failed open remembers its key.
                if (!Open(user, body, skill, row, skin, rect, false))
                {
                    rejected = key;
                    return;
                }
                Fx.MenuOpen(body.gameObject);
            }

            float wheel = Input.mouseScrollDelta.y;
            if (RainCyclerPlugin.UseWheel.Value && Mathf.Abs(wheel) > 0.01f && optionDefs.Count > 0)
            {
                // Wheel up moves pending to the next entry, which sits higher on screen, and down
                // to the previous one, clamped to the list; example: with four entries, pending 3
                // stays at 3 on another wheel up.
                pending = Mathf.Clamp(pending + (wheel > 0f ? 1 : -1), 0, optionDefs.Count - 1);
                pointing = true;
            }
            int hovered = HoveredOption(mouse);
            if (hovered >= 0)
            {
                // A hovered option takes over pending only when the mouse moved, so a still
                // pointer does not undo a wheel choice.
                if (moved)
                {
                    pending = hovered;
                }
                pointing = true;
            }
            PlaceFlyout();
            Tint();
            if (targetIsSkin && pending != soundPending)
            {
                if (soundPending >= 0 && pointing)
                {
                    Fx.Hover(body.gameObject);
                }
                soundPending = pending;
            }

            if (Input.GetMouseButtonDown(0))
            {
                // A click on an option picks it; a click on the source icon itself picks the
                // pending entry.
                int chosen = hovered;
                if (chosen < 0 && ScreenRect(targetRect).Contains(mouse))
                {
                    chosen = pending;
                }
                if (chosen >= 0 && chosen < optionDefs.Count)
                {
                    if (targetIsSkin)
                    {
                        // Stays open on the skin button for the next pick.
                        RectTransform keepRect = targetRect;
                        // After a skin pick the list reopens on the same button for another pick;
                        // if that open fails the list stays closed.
                        Swapper.CommitSkin(body, optionDefs[chosen].SkinIndex);
                        Close(false);
                        Open(user, body, null, false, true, keepRect, false);
                        return;
                    }
                    // Skill picks go to Swapper.Commit and close the list.
                    Swapper.Commit(user, body, target, optionDefs[chosen].Skill, targetIsRow, false);
                    Close(false);
                }
            }
        }

        // Greyed while the row is locked; the pending option bright.
        private void Tint()
        {
            // A locked target greys every option to 0.4; otherwise the pending one is white and
            // the rest 0.65. Skin lists are never shown as locked.
            bool locked = !targetIsSkin && Swapper.IsLocked(target, targetIsRow);
            for (int i = 0; i < options.Count; i++)
            {
                Color tint = locked
                    ? new Color(0.4f, 0.4f, 0.4f, 1f)
                    : i == pending ? Color.white : new Color(0.65f, 0.65f, 0.65f, 1f);
                // SetState also shows the ready frame on the current entry for square icons.
                options[i].SetState(i == currentIndex, tint);
            }
        }

        private void HandleKeys(LocalUser user, CharacterBody body)
        {
            // No keys while key use is off, while typing, while paused, or while the body is dead
            // or has no health component.
            if (!RainCyclerPlugin.UseKeys.Value || Keys.Typing() || Keys.Paused()
                || !body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }
            // Keys are tried in the order skill 0 to 3, passive, interact; only the first one
            // pressed opens a list this frame.
            for (int slot = 0; slot < 4; slot++)
            {
                if (Input.GetKeyDown(Keys.Skill(slot)))
                {
                    OpenWithKey(user, body, slot);
                    return;
                }
            }
            if (Input.GetKeyDown(Keys.Passive))
            {
                OpenWithKey(user, body, 4);
                return;
            }
            // The interact key opens skins only while Swapper.IsPeaceful() holds, skin swapping is
            // on and nothing interactable is targeted.
            if (Keys.InteractDown(user) && Swapper.IsPeaceful() && RainCyclerPlugin.ModSkinSwap.Value
                && !Keys.InteractableTargeted(body))
            {
                OpenWithKey(user, body, 5);
            }
        }

        // which: 0-3 the skill slots, 4 the first switchable passive row,
        // 5 the skin button.
        private bool OpenWithKey(LocalUser user, CharacterBody body, int which)
        {
            // Returns false without changing state when the chosen icon is missing or Open fails;
            // on success it enters keyboard mode, which Open had cleared through Close.
            GenericSkill skill = null;
            RectTransform rect = null;
            bool row = false;
            bool skin = false;
            if (which < 4)
            {
                SkillIcon slot = which < hud.skillIcons.Length ? hud.skillIcons[which] : null;
                if (!slot || !slot.gameObject.activeInHierarchy || !slot.targetSkill)
                {
                    return false;
                }
                skill = slot.targetSkill;
                rect = (RectTransform)slot.transform;
            }
            else if (which == 4)
            {
                if (!Swapper.PassivesOpen())
                {
                    return false;
                }
                // The first shown row with at least two options is taken.
                foreach (Icon icon in icons)
                {
                    if (icon.IsShown && icon.Skill && icon.Rect && SwitchableRow(icon, user))
                    {
                        skill = icon.Skill;
                        rect = icon.Rect;
                        row = true;
                        break;
                    }
                }
                if (!skill)
                {
                    return false;
                }
            }
            else
            {
                // No break: with several shown skin icons the last one is used.
                foreach (Icon icon in icons)
                {
                    if (icon.IsSkin && icon.IsShown && icon.Rect)
                    {
                        rect = icon.Rect;
                    }
                }
                if (!rect)
                {
                    return false;
                }
                skin = true;
            }
            // Keyboard opens include the current entry, so it can be seen and chosen.
            if (!Open(user, body, skill, row, skin, rect, true))
            {
                return false;
            }
            keyboard = true;
            keyboardWhich = which;
            // UpdateKeyboard ignores interact on the frame stored here.
            openedFrame = Time.frameCount;
            Fx.MenuOpen(body.gameObject);
            return true;
        }

        private void UpdateKeyboard(LocalUser user, CharacterBody body, bool held)
        {
            // Holding the scoreboard hands over to the mouse: this closes, and the next frame runs
            // the mouse branch.
            if (held || Keys.Typing() || Keys.Paused() || !body.healthComponent || !body.healthComponent.alive || !targetRect)
            {
                Close(true);
                return;
            }
            // Skill and passive keys are checked while the list is open; the interact key is not,
            // so it confirms an entry instead.
            for (int which = 0; which < 5; which++)
            {
                if (Input.GetKeyDown(which < 4 ? Keys.Skill(which) : Keys.Passive))
                {
                    // The same key again closes; another one switches.
                    if (which == keyboardWhich)
                    {
                        Close(true);
                        return;
                    }
                    // Switching closes quietly before opening the other list; if that open fails
                    // nothing stays open.
                    Close(false);
                    OpenWithKey(user, body, which);
                    return;
                }
            }
            float wheel = Input.mouseScrollDelta.y;
            // Unlike the mouse branch, the wheel works here regardless of the wheel setting.
            if (Mathf.Abs(wheel) > 0.01f && optionDefs.Count > 0)
            {
                pending = Mathf.Clamp(pending + (wheel > 0f ? 1 : -1), 0, optionDefs.Count - 1);
            }
            // pointing is forced so the cursor follows pending.
            pointing = true;
            PlaceFlyout();
            Tint();
            if (targetIsSkin && pending != soundPending)
            {
                if (soundPending >= 0)
                {
                    Fx.Hover(body.gameObject);
                }
                soundPending = pending;
            }
            // An interact press confirms the pending entry, except on the frame the list opened.
            if (!Keys.InteractDown(user) || Time.frameCount == openedFrame || pending < 0 || pending >= optionDefs.Count)
            {
                return;
            }
            Option chosen = optionDefs[pending];
            if (targetIsSkin)
            {
                ModelSkinController controller = Swapper.SkinController(body);
                // Confirming the skin already worn just closes the list.
                if (controller && chosen.SkinIndex == Swapper.CurrentSkin(body, controller))
                {
                    Close(true);
                    return;
                }
                RectTransform keepRect = targetRect;
                Swapper.CommitSkin(body, chosen.SkinIndex);
                Close(false);
                // Reopens in keyboard mode on the skin button, current skin included, with the
                // opening frame reset.
                if (Open(user, body, null, false, true, keepRect, true))
                {
                    keyboard = true;
                    keyboardWhich = 5;
                    openedFrame = Time.frameCount;
                }
                return;
            }
            Swapper.Commit(user, body, target, chosen.Skill, targetIsRow, false);
            Close(false);
        }

        // The skill icon, passive row or skin button under the mouse.
        private bool FindHover(Vector2 mouse, out object key, out GenericSkill skill, out bool row, out bool skin, out RectTransform rect)
        {
            // Skill slots are checked first and win over extra icons; extra icons count only while
            // Swapper.PassivesOpen() holds, and those with neither a skill nor the skin role, the
            // base passive, are skipped.
            key = null;
            skill = null;
            row = false;
            skin = false;
            rect = null;
            foreach (SkillIcon slot in hud.skillIcons)
            {
                if (!slot || !slot.gameObject.activeInHierarchy || !slot.targetSkill)
                {
                    continue;
                }
                RectTransform slotRect = (RectTransform)slot.transform;
                if (ScreenRect(slotRect).Contains(mouse))
                {
                    skill = slot.targetSkill;
                    // key is the GenericSkill for a slot and the Icon object for an extra icon;
                    // rejected is compared against it.
                    key = skill;
                    rect = slotRect;
                    return true;
                }
            }
            if (!Swapper.PassivesOpen())
            {
                return false;
            }
            foreach (Icon icon in icons)
            {
                if (!icon.IsShown || (!icon.Skill && !icon.IsSkin))
                {
                    continue;
                }
                RectTransform iconRect = icon.Rect;
                if (iconRect && ScreenRect(iconRect).Contains(mouse))
                {
                    skill = icon.Skill;
                    key = icon;
                    skin = icon.IsSkin;
                    // row is set for every extra icon that is not the skin button.
                    row = !skin;
                    rect = iconRect;
                    return true;
                }
            }
            return false;
        }

        private bool Open(LocalUser user, CharacterBody body, GenericSkill skill, bool row, bool skin, RectTransform rect, bool includeCurrent)
        {
            // All entries and icons are built before the current list is touched, so a failure
            // leaves any open list as it was.
            List<Option> defs = new List<Option>();
            int current = -1;
            if (skin)
            {
                // Skin lists need the skin cooldown over and a skin controller.
                if (Swapper.SkinCooldownRemaining() > 0f)
                {
                    return false;
                }
                ModelSkinController controller = Swapper.SkinController(body);
                if (!controller)
                {
                    return false;
                }
                int currentSkin = Swapper.CurrentSkin(body, controller);
                // Entries follow the order of Swapper.UnlockedSkins; the current skin is skipped
                // or its position remembered.
                foreach (int index in Swapper.UnlockedSkins(user, controller))
                {
                    if (index == currentSkin)
                    {
                        if (!includeCurrent)
                        {
                            continue;
                        }
                        current = defs.Count;
                    }
                    SkinDef skinDef = controller.skins[index];
                    defs.Add(new Option { Icon = skinDef.icon, Name = skinDef.nameToken, SkinIndex = index });
                }
            }
            else
            {
                if (row && !Swapper.PassivesOpen())
                {
                    return false;
                }
                // The current SkillDef is matched by reference against the options.
                foreach (SkillDef def in Swapper.GetOptions(user, body, skill, row))
                {
                    if (def == skill.skillDef)
                    {
                        if (!includeCurrent)
                        {
                            continue;
                        }
                        current = defs.Count;
                    }
                    defs.Add(new Option
                    {
                        Icon = def.icon,
                        Name = def.skillNameToken,
                        Desc = def.skillDescriptionToken,
                        Keywords = def.keywordTokens,
                        Skill = def
                    });
                }
            }
            // With the current entry included at least two are needed so there is something to
            // change to; without it one is enough. Example: a skill with one alternative opens by
            // mouse with one entry and by key with two.
            if (defs.Count < (includeCurrent ? 2 : 1))
            {
                return false;
            }

            Color titleColor = GetTooltipTitleColor(body);
            // Only passive rows get round option icons.
            bool round = row && !skin;
            List<Icon> made = new List<Icon>();
            foreach (Option def in defs)
            {
                Icon icon = new Icon(def);
                // If any icon fails, those made so far are destroyed and nothing changes.
                if (!icon.TryCreate(PrimaryIcon, titleColor, round))
                {
                    foreach (Icon done in made)
                    {
                        done.Destroy();
                    }
                    return false;
                }
                made.Add(icon);
            }

            // Clears the previous list before the new one is stored.
            Close(false);
            open = true;
            target = skill;
            targetIsRow = row;
            targetIsSkin = skin;
            targetRect = rect;
            optionDefs.AddRange(defs);
            options.AddRange(made);
            currentIndex = includeCurrent ? current : -1;
            // pending starts on the current entry when there is one, else on the first. Example:
            // current at index 2 gives pending 2; a mouse open gives 0.
            pending = Mathf.Max(0, currentIndex);
            // Keyboard opens count as pointing, so the cursor starts on the current entry.
            pointing = includeCurrent;
            foreach (Icon option in options)
            {
                // Moved to the end of their parent so they draw over the bar's other children.
                option.Rect.SetAsLastSibling();
            }
            return true;
        }

        private void Close(bool sound = false)
        {
            // Can be called with nothing open: it resets scrolling, hides the arrows and clears
            // the lists and target.
            scrollTop = 0;
            scrollSnap = true;
            soundPending = -1;
            if (moreArrow)
            {
                moreArrow.SetActive(false);
            }
            if (lessArrow)
            {
                lessArrow.SetActive(false);
            }
            // The closing call is made only when asked for and a list was open.
            if (sound && open && hud.targetBodyObject)
            {
                Fx.MenuClose(hud.targetBodyObject);
            }
            foreach (Icon option in options)
            {
                option.Destroy();
            }
            options.Clear();
            optionDefs.Clear();
            open = false;
            keyboard = false;
            currentIndex = -1;
            target = null;
            targetIsSkin = false;
            targetRect = null;
        }

        // The opened icon and the visible options, with a margin.
        private bool Inside(Vector2 mouse)
        {
            // Unites the screen boxes of the source icon and every active option, then widens by
            // 12 pixels each side; example: an icon from 100 to 160 with options up to 400 gives
            // 88 to 412 vertically.
            Rect area = ScreenRect(targetRect);
            foreach (Icon option in options)
            {
                if (option.Rect && option.Rect.gameObject.activeSelf)
                {
                    Rect box = ScreenRect(option.Rect);
                    area = Rect.MinMaxRect(Mathf.Min(area.xMin, box.xMin), Mathf.Min(area.yMin, box.yMin),
                        Mathf.Max(area.xMax, box.xMax), Mathf.Max(area.yMax, box.yMax));
                }
            }
            area = Rect.MinMaxRect(area.xMin - 12f, area.yMin - 12f, area.xMax + 12f, area.yMax + 12f);
            return area.Contains(mouse);
        }

        /// <summary>
        /// Options faded to half or less at the window edges cannot be hovered or clicked; without
        /// a CanvasGroup an option counts as visible.
        /// </summary>
        private static bool VisibleEnough(RectTransform rect)
        {
            CanvasGroup group = rect.GetComponent<CanvasGroup>();
            return !group || group.alpha > 0.5f;
        }

        private int HoveredOption(Vector2 mouse)
        {
            for (int i = 0; i < options.Count; i++)
            {
                RectTransform rect = options[i].Rect;
                if (rect && rect.gameObject.activeSelf && VisibleEnough(rect) && ScreenRect(rect).Contains(mouse))
                {
                    return i;
                }
            }
            return -1;
        }

        // The options stacked over the opened icon, scrolled so the pending
        // one is in the window, fading at the window's edges.
        private void PlaceFlyout()
        {
            // Nothing to place without options or a source icon.
            if (options.Count == 0 || !targetRect)
            {
                return;
            }
            RectTransform primary = (RectTransform)PrimaryIcon.transform;
            Transform bar = primary.parent;
            Rect primaryBox = GetBox(primary, bar);
            Rect targetBox = GetBox(targetRect, bar);
            // Rows are one icon height apart plus a gap of a tenth of that height.
            float gap = primaryBox.height * 0.1f;
            float top = targetBox.yMax;
            if (!targetIsRow && !targetIsSkin)
            {
                // A skill's list starts past any passive icon in its column.
                foreach (Icon icon in icons)
                {
                    // A skill list starts above any shown extra icon that overlaps its slot
                    // horizontally.
                    if (icon.IsShown && icon.Rect)
                    {
                        Rect box = GetBox(icon.Rect, bar);
                        if (box.xMax > targetBox.xMin && box.xMin < targetBox.xMax && box.yMax > top)
                        {
                            top = box.yMax;
                        }
                    }
                }
            }

            // scrollTop moves just enough to keep pending inside the five-entry window. Example:
            // eight options with pending 6 give scrollTop 2, showing 2 to 6; it is then clamped to
            // 0 through count - 5.
            if (pending >= 0)
            {
                if (pending < scrollTop)
                {
                    scrollTop = pending;
                }
                if (pending >= scrollTop + WindowSize)
                {
                    scrollTop = pending - WindowSize + 1;
                }
            }
            scrollTop = Mathf.Clamp(scrollTop, 0, Mathf.Max(0, options.Count - WindowSize));
            // After Close the position jumps; otherwise it covers 1 - e^(-14 dt) of the distance
            // each frame, about 21 percent at 60 frames a second, and snaps within 0.002.
            if (scrollSnap)
            {
                scrollPos = scrollTop;
                scrollSnap = false;
            }
            else
            {
                scrollPos = Mathf.Lerp(scrollPos, scrollTop, 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime));
                if (Mathf.Abs(scrollPos - scrollTop) < 0.002f)
                {
                    scrollPos = scrollTop;
                }
            }

            float first = top + gap;
            float rowStep = primaryBox.height + gap;
            for (int i = 0; i < options.Count; i++)
            {
                Icon option = options[i];
                if (!option.Rect)
                {
                    continue;
                }
                float slot = i - scrollPos;
                // Alpha is 1 for window slots 0 to 4 and fades over one slot on either side.
                // Example: scrollPos 1.5 puts option 1 at slot -0.5 and option 6 at slot 4.5, both
                // at 0.5 alpha.
                float alpha = Mathf.Clamp01(slot + 1f) * Mathf.Clamp01(WindowSize - slot);
                bool visible = alpha > 0.01f;
                if (option.Rect.gameObject.activeSelf != visible)
                {
                    option.Rect.gameObject.SetActive(visible);
                }
                if (!visible)
                {
                    continue;
                }
                // A CanvasGroup is added on first need and carries the fade that VisibleEnough
                // reads back.
                CanvasGroup group = option.Rect.GetComponent<CanvasGroup>();
                if (!group)
                {
                    group = option.Rect.gameObject.AddComponent<CanvasGroup>();
                }
                group.alpha = alpha;
                // Entries stack upward from first, centered on the source icon's column.
                Vector2 offset = new Vector2(targetBox.center.x - primaryBox.center.x, first + slot * rowStep - primaryBox.yMin);
                option.SetLocalPosition(primary.localPosition + (Vector3)offset);
            }

            // listEnd is the top of the fifth row; the up arrow sits 12 above it while entries
            // remain past the window.
            float listEnd = first + WindowSize * rowStep - gap;
            if (scrollTop + WindowSize < options.Count)
            {
                if (!moreArrow)
                {
                    TMP_Text arrow = MakeText(bar, "RainCyclerMore", 20f, FontStyles.Bold);
                    arrow.text = "▲";
                    arrow.color = new Color(0.9f, 0.9f, 0.95f, 0.85f);
                    moreArrow = arrow.gameObject;
                    moreArrow.AddComponent<LayoutElement>().ignoreLayout = true;
                    ((RectTransform)moreArrow.transform).sizeDelta = new Vector2(30f, 24f);
                    extras.Add(moreArrow.transform);
                }
                moreArrow.SetActive(true);
                moreArrow.transform.localPosition = new Vector3(targetBox.center.x, listEnd + 12f, primary.localPosition.z);
            }
            else if (moreArrow)
            {
                moreArrow.SetActive(false);
            }

            // The down arrow appears under the first row once the window has scrolled.
            if (scrollTop > 0)
            {
                if (!lessArrow)
                {
                    TMP_Text arrow = MakeText(bar, "RainCyclerLess", 16f, FontStyles.Bold);
                    arrow.text = "▼";
                    arrow.color = new Color(0.9f, 0.9f, 0.95f, 0.85f);
                    lessArrow = arrow.gameObject;
                    lessArrow.AddComponent<LayoutElement>().ignoreLayout = true;
                    ((RectTransform)lessArrow.transform).sizeDelta = new Vector2(26f, 20f);
                    extras.Add(lessArrow.transform);
                }
                lessArrow.SetActive(true);
                lessArrow.transform.localPosition = new Vector3(targetBox.center.x, first - gap * 0.5f - 2f, primary.localPosition.z);
            }
            else if (lessArrow)
            {
                lessArrow.SetActive(false);
            }
        }

        // A copy of the HUD's primary skill icon, showing a passive, a
        // passive row, an option of the flyout or the current skin.
        private sealed class Icon
        {
            /// <summary>
            /// The constructor used fills one of the four sources; the others keep their defaults,
            /// and the checks below pick the icon's role from them.
            /// </summary>
            private readonly GenericSkill skill;
            private readonly SkillLocator.PassiveSkill passive;
            private readonly Option option;
            private readonly Func<SkinInfo> skinProvider;
            /// <summary>
            /// Name token last shown on the skin button, so its art is rewritten only when the skin
            /// changes.
            /// </summary>
            private string shownSkinName;
            private GameObject root;
            private Image image;
            private TooltipProvider tooltip;
            private GameObject readyPanel;
            private bool round;
            /// <summary>
            /// Whether Show has run; option icons are shown once, skill and passive icons again
            /// when the skill or language changes.
            /// </summary>
            private bool shown;
            private Object shownSkillDef;
            private string shownLanguage;
            // How far the ring sits outside the round mask.
            private const float RingMargin = 1f;

            public Icon(SkillLocator.PassiveSkill passive)
            {
                this.passive = passive;
            }

            public Icon(GenericSkill skill)
            {
                this.skill = skill;
            }

            public Icon(Option option)
            {
                this.option = option;
            }

            public Icon(Func<SkinInfo> skinProvider)
            {
                this.skinProvider = skinProvider;
            }

            public bool IsSkin
            {
                get { return skinProvider != null; }
            }

            public bool IsRound
            {
                get { return round; }
            }

            public GenericSkill Skill
            {
                get { return skill; }
            }

            public RectTransform Rect
            {
                get { return root ? (RectTransform)root.transform : null; }
            }

            /// <summary>
            /// The copy is made as a sibling of the template, then stripped of everything tied to
            /// the original skill before Refresh fills in this icon's content.
            /// </summary>
            public bool TryCreate(SkillIcon template, Color titleColor, bool round)
            {
                this.round = round;
                root = Object.Instantiate(template.gameObject, template.transform.parent);
                root.name = option != null ? "RainCyclerOption" : skinProvider != null ? "RainCyclerSkin" : "PassiveSkillIcon";
                // A key label on the template is not the copy's: no one would hide it.
                foreach (Transform copied in root.GetComponentsInChildren<Transform>(true))
                {
                    // DestroyImmediate removes it before the searches below run.
                    if (copied.name == "RainCyclerKey") { Object.DestroyImmediate(copied.gameObject); }
                }
                SkillIcon source = root.GetComponent<SkillIcon>();
                // Owns makes sure each reference read from the copied SkillIcon points inside the
                // copy, so nothing on the HUD's own icon is changed; without an image of its own
                // the copy is abandoned.
                image = Owns(source.iconImage) ? source.iconImage : null;
                if (!image)
                {
                    RainCyclerPlugin.Log.LogWarning("The HUD's skill icon has an unexpected layout; icons not shown.");
                    Destroy();
                    return false;
                }
                // Falls back to any tooltip provider in the copy, then to a new one on the image,
                // which must then take raycasts to be hovered.
                tooltip = Owns(source.tooltipProvider) ? source.tooltipProvider : root.GetComponentInChildren<TooltipProvider>();
                if (!tooltip)
                {
                    tooltip = image.gameObject.AddComponent<TooltipProvider>();
                    image.raycastTarget = true;
                }
                tooltip.titleColor = titleColor;

                // Nothing of the skill's live state belongs on the copy.
                if (Owns(source.cooldownText))
                {
                    source.cooldownText.gameObject.SetActive(false);
                }
                if (Owns(source.stockText))
                {
                    source.stockText.gameObject.SetActive(false);
                }
                if (Owns(source.flashPanelObject))
                {
                    source.flashPanelObject.SetActive(false);
                }
                if (Owns(source.cooldownRemapPanel))
                {
                    source.cooldownRemapPanel.enabled = false;
                }
                if (Owns(source.animator))
                {
                    source.animator.enabled = false;
                }
                // Nor the key binding, with its frame where that isn't the
                // icon's own.
                foreach (InputBindingDisplayController binding in root.GetComponentsInChildren<InputBindingDisplayController>(true))
                {
                    // A binding whose parent is a separate frame, neither the root nor an ancestor
                    // of the image, hides with that frame; otherwise only the binding hides, and
                    // the root itself is never hidden.
                    Transform parent = binding.transform.parent;
                    Transform hide = parent != root.transform && !image.transform.IsChildOf(parent) ? parent : binding.transform;
                    if (hide != root.transform)
                    {
                        hide.gameObject.SetActive(false);
                    }
                }
                readyPanel = Owns(source.isReadyPanelObject) ? source.isReadyPanelObject : null;
                if (readyPanel)
                {
                    // The ready panel stays on for round icons, where it becomes the ring, and for
                    // non-option icons; options start without it and SetState shows it on the
                    // current one.
                    readyPanel.SetActive(round || option == null);
                }
                // The SkillIcon goes only after its references were read above.
                Object.DestroyImmediate(source);
                if (round)
                {
                    MakeRound(readyPanel);
                }
                LayoutElement layout = root.GetComponent<LayoutElement>();
                if (!layout)
                {
                    layout = root.AddComponent<LayoutElement>();
                }
                // ignoreLayout lets the icon be placed freely even inside a layout group on the
                // bar.
                layout.ignoreLayout = true;
                Refresh();
                return true;
            }

            // The square art masked by a disc, with the ready panel as a ring
            // around it.
            private void MakeRound(GameObject readyPanel)
            {
                // The background, if any, becomes a disc.
                Image background = root.GetComponent<Image>();
                if (background)
                {
                    UseSprite(background, RoundSprites.Disc);
                }

                // Everything in the icon renders through this mask.
                GameObject maskObject = new GameObject("RoundMask", typeof(RectTransform), typeof(Image), typeof(Mask))
                {
                    layer = image.gameObject.layer
                };
                // The mask takes the image's exact place and sibling index, then the image moves
                // inside and fills it; showMaskGraphic off hides the disc while still clipping.
                RectTransform rect = (RectTransform)maskObject.transform;
                RectTransform inner = image.rectTransform;
                rect.SetParent(inner.parent, false);
                rect.SetSiblingIndex(inner.GetSiblingIndex());
                rect.anchorMin = inner.anchorMin;
                rect.anchorMax = inner.anchorMax;
                rect.pivot = inner.pivot;
                rect.offsetMin = inner.offsetMin;
                rect.offsetMax = inner.offsetMax;
                Image maskImage = maskObject.GetComponent<Image>();
                UseSprite(maskImage, RoundSprites.Disc);
                maskImage.raycastTarget = false;
                maskObject.GetComponent<Mask>().showMaskGraphic = false;
                inner.SetParent(rect, false);
                inner.anchorMin = Vector2.zero;
                inner.anchorMax = Vector2.one;
                inner.offsetMin = Vector2.zero;
                inner.offsetMax = Vector2.zero;

                // The HUD's ready panel: a bright border, clear of the mask.
                Image border = readyPanel ? readyPanel.GetComponent<Image>() : null;
                // Without a ready panel image there is no ring.
                if (!border)
                {
                    return;
                }
                UseSprite(border, RoundSprites.Ring);
                RectTransform borderRect = border.rectTransform;
                borderRect.SetParent(rect.parent, false);
                borderRect.SetAsLastSibling();
                borderRect.anchorMin = rect.anchorMin;
                borderRect.anchorMax = rect.anchorMax;
                borderRect.pivot = rect.pivot;
                // The ring is a sibling of the mask, last among them so it is not clipped, and
                // reaches RingMargin past the mask on each side.
                borderRect.offsetMin = rect.offsetMin - Vector2.one * RingMargin;
                borderRect.offsetMax = rect.offsetMax + Vector2.one * RingMargin;
            }

            /// <summary>
            /// Simple type without preserved aspect stretches the sprite over the whole rect.
            /// </summary>
            private static void UseSprite(Image target, Sprite sprite)
            {
                target.sprite = sprite;
                target.type = Image.Type.Simple;
                target.preserveAspect = false;
            }

            /// <summary>
            /// True for a live component on the root or any descendant; false for null or destroyed
            /// references.
            /// </summary>
            private bool Owns(Component component)
            {
                return component && component.transform.IsChildOf(root.transform);
            }

            private bool Owns(GameObject obj)
            {
                return obj && obj.transform.IsChildOf(root.transform);
            }

            /// <summary>
            /// Uses activeSelf, so an icon counts as shown even under an inactive parent.
            /// </summary>
            public bool IsShown
            {
                get { return root && root.activeSelf; }
            }

            public bool Contains(Transform transform)
            {
                return root && transform.IsChildOf(root.transform);
            }

            public void SetLocalPosition(Vector3 position)
            {
                if (root && root.transform.localPosition != position)
                {
                    root.transform.localPosition = position;
                }
            }

            /// <summary>
            /// Round icons keep their ring as it is; for square icons the ready panel marks the
            /// current entry.
            /// </summary>
            public void SetState(bool current, Color tint)
            {
                if (!root)
                {
                    return;
                }
                if (image)
                {
                    image.color = tint;
                }
                if (!round && readyPanel)
                {
                    readyPanel.SetActive(current);
                }
            }

            // Shows what the icon stands for, again only when that changed.
            public void Refresh()
            {
                // Does nothing once the root is gone.
                if (!root)
                {
                    return;
                }
                if (option != null)
                {
                    if (shown)
                    {
                        return;
                    }
                    shown = true;
                    Show(option.Icon, option.Name, option.Desc, option.Keywords);
                    return;
                }
                if (skinProvider != null)
                {
                    // The provider returns its cached answer between checks; visibility follows
                    // its Visible flag.
                    SkinInfo info = skinProvider();
                    bool visible = info != null && info.Visible;
                    if (root.activeSelf != visible)
                    {
                        root.SetActive(visible);
                    }
                    // Art and tooltip are rewritten only when the skin's name token changes.
                    if (visible && info.NameToken != shownSkinName)
                    {
                        shownSkinName = info.NameToken;
                        Show(info.Icon, info.NameToken, null, null);
                    }
                    return;
                }

                SkillDef def = skill ? skill.skillDef : null;
                string language = RoR2.Language.currentLanguageName;
                // Skill and passive icons are shown again when the SkillDef or the game language
                // changes, because the tooltip body is built from resolved strings.
                if (shown && def == shownSkillDef && language == shownLanguage)
                {
                    return;
                }
                shown = true;
                shownSkillDef = def;
                shownLanguage = language;
                if (skill)
                {
                    // A skill without a SkillDef hides its icon.
                    root.SetActive(def);
                    if (!def)
                    {
                        return;
                    }
                    Show(skill.icon, skill.skillNameToken, skill.skillDescriptionToken, def.keywordTokens);
                    return;
                }
                // The passive has at most one keyword, wrapped in an array when present.
                string[] keywords = string.IsNullOrEmpty(passive.keywordToken) ? null : new[] { passive.keywordToken };
                Show(passive.icon, passive.skillNameToken, passive.skillDescriptionToken, keywords);
            }

            /// <summary>
            /// Sets the sprite, resets the tint to white and fills the tooltip; bodyToken gets an
            /// empty string for null.
            /// </summary>
            private void Show(Sprite sprite, string nameToken, string descriptionToken, string[] keywordTokens)
            {
                image.sprite = sprite;
                image.color = Color.white;
                tooltip.titleToken = nameToken;
                tooltip.bodyToken = descriptionToken ?? string.Empty;
                tooltip.overrideBodyText = BuildBodyText(descriptionToken, keywordTokens);
            }

            // The description followed by its keywords, as the character
            // select shows them.
            private static string BuildBodyText(string descriptionToken, string[] keywordTokens)
            {
                // Returns null when there are no keywords, leaving the tooltip to its body token;
                // otherwise the resolved description followed by each non-empty keyword, separated
                // by blank lines. Example: one keyword gives the description, two line breaks,
                // then the keyword's text.
                if (keywordTokens == null || keywordTokens.Length <= 0)
                {
                    return null;
                }
                StringBuilder text = new StringBuilder(RoR2.Language.GetString(descriptionToken));
                foreach (string keyword in keywordTokens)
                {
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        text.Append("\n\n").Append(RoR2.Language.GetString(keyword));
                    }
                }
                return text.ToString();
            }

            /// <summary>
            /// root is nulled at once, so Rect, IsShown and Contains treat the icon as gone in the
            /// same frame, before Unity removes the object at the end of the frame.
            /// </summary>
            public void Destroy()
            {
                if (root)
                {
                    Object.Destroy(root);
                }
                root = null;
            }
        }
    }
}
