using System;
using TMPro;
using UnityEngine;

namespace ValsaVan
{
    // Pure policy behind the embedded chat surface.
    public static class ChatRules
    {
        // Constraints on the aspect-corrected input box, in percentage units.
        public const float InputTextHorizontal = -50f;
        /// <summary>
        /// Send button sits at the right edge of the input row; the text field is offset to the
        /// left half.
        /// </summary>
        public const float SendButtonWidth = 6.5f;
        public const float SendButtonHeight = 100f;
        public const float SendButtonHorizontal = 49.5f;
        public const float HorizontalSpacing = 3f;
        public const float ContentPositionY = 34f;

        // Named position presets: left / center / right column crossed with bottom / middle / top row.
        public static readonly string[] PresetNames = { "BOTTOM LEFT", "BOTTOM CENTER", "BOTTOM RIGHT", "MIDDLE LEFT", "CENTER", "MIDDLE RIGHT", "TOP LEFT", "TOP CENTER", "TOP RIGHT" };
        /// <summary>
        /// PresetX and PresetY run parallel to PresetNames, so all three arrays must stay the same
        /// length and order.
        /// </summary>
        public static readonly int[] PresetX = { 2, 50, 98, 2, 50, 98, 2, 50, 98 };
        public static readonly int[] PresetY = { 18, 18, 18, 50, 50, 50, 82, 82, 82 };

        // Index of the preset matching a position exactly, or -1 once the player has moved it by hand.
        public static int PresetIndex(int x, int y)
        {
            for (int i = 0; i < PresetX.Length; i++)
                if (PresetX[i] == x && PresetY[i] == y) return i;
            return -1;
        }

        // The matched preset's name, or the raw coordinates once moved by hand.
        public static string PresetLabel(int x, int y)
        {
            int i = PresetIndex(x, y);
            return i < 0 ? "CUSTOM (" + x + "%, " + y + "%)" : PresetNames[i];
        }

        // Captured-key -> directly typeable character for the send hotkey line. 0 = not a printable key.
        public static char HotkeyChar(KeyCode k)
        {
            // Letters map to lower case so a stray hotkey char can be compared after
            // ToLowerInvariant.
            if (k >= KeyCode.A && k <= KeyCode.Z) return (char)('a' + (k - KeyCode.A));
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return (char)('0' + (k - KeyCode.Alpha0));
            // Keypad digits yield the same char as the top-row digits, since both type a digit
            // into the field.
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return (char)('0' + (k - KeyCode.Keypad0));
            if (k == KeyCode.Space) return ' ';
            return '\0';
        }

        // ValsaVan opens only from a settled state: not already typing, and >1 frame past the close.
        public static bool CanOpen(int frame, int closedFrame, bool typing, bool textFieldFocused)
            => !typing && !textFieldFocused && frame - closedFrame > 1;

        // Game input stays blocked while typing and for the frame right after chat closed.
        public static bool ShouldBlockGameInput(bool typing, int frame, int closedFrame)
            => typing || !(frame - closedFrame > 1);

        // Detects the hotkey landing as a lone char in a freshly opened field.
        public static bool IsStrayHotkeyText(string text, KeyCode hotkey, int framesSinceOpen)
        {
            // Only the first two frames after opening count; later single chars are treated as
            // real typing.
            if (framesSinceOpen > 2 || string.IsNullOrEmpty(text) || text.Length != 1) return false;
            char h = HotkeyChar(hotkey);
            return h != '\0' && char.ToLowerInvariant(text[0]) == h;
        }

        // Chat box rectangle in canvas units from position percentages, size and height/width ratio.
        public static Rect BoxRect(float xPct, float yPct, float size, float canvasW, float canvasH, float ratioY = 0.5f)
        {
            // Size 10 fills the shorter canvas side; e.g. size 5 on a 1920x1080 canvas gives w =
            // 540, h = 270 at ratio 0.5.
            float w = Mathf.Max(size, 0.01f) / 10f * Mathf.Min(canvasW, canvasH);
            float h = w * ratioY;
            // Percentages place the box within the free space, so 100% puts its far edge on the
            // canvas edge, never past it.
            float px = Mathf.Clamp01(xPct / 100f), py = Mathf.Clamp01(yPct / 100f);
            return new Rect(px * (canvasW - w), py * (canvasH - h), w, h);
        }

        // Inverse of BoxRect: the slider values that put the box exactly on the target rectangle.
        public static void FitToRect(Rect target, float canvasW, float canvasH, out float xPct, out float yPct, out float size, out float ratioY)
        {
            // Widths under 1 are raised to 1 so the ratio and size divisions stay finite.
            float w = Mathf.Max(target.width, 1f), h = Mathf.Max(target.height, 1f);
            size = w / Mathf.Min(canvasW, canvasH) * 10f;
            ratioY = h / w;
            // When the box nearly fills the canvas there is no free space to divide by, so the
            // position falls back to 0.
            xPct = canvasW - w > 0.5f ? Mathf.Clamp(target.x / (canvasW - w) * 100f, 0f, 100f) : 0f;
            yPct = canvasH - h > 0.5f ? Mathf.Clamp(target.y / (canvasH - h) * 100f, 0f, 100f) : 0f;
        }

        // Spacing between message boxes, scaled down for boxes taller than wide.
        public static float VerticalSpacingFor(float ratioY) => 11f * Mathf.Min(ratioY, 1f);

        public static readonly Vector2 InputFieldSize = new Vector2(97f, 12.5f);
        public static readonly Vector2 InputFieldPosition = new Vector2(0f, 18f);
        public static readonly Vector2 InputTextAreaSize = new Vector2(88f, 80f);

        // Visible message window and input box rects for a box of w by h canvas units.
        public static void UcbLayout(float w, float h, out Rect visible, out Rect input)
        {
            // Taller-than-wide boxes get less spacing; ratio 2 still gives 11, ratio 0.5 gives
            // 5.5.
            float spacing = VerticalSpacingFor(h / w);
            float floor = h - Mathf.Max(w, h) * (spacing / 50f);
            // A negative or zero window would collapse the message list, so the full height is
            // used instead.
            if (floor <= 0f) floor = h;
            float centerY = h * 0.5f + (0.34f * h - floor * 0.34f);
            visible = new Rect(0f, centerY - floor * 0.5f, w, floor);
            float ifw = w * InputFieldSize.x / 100f, ifh = h * InputFieldSize.y / 100f;
            float ty = h * (InputFieldPosition.y / 100f) - ifh * (InputFieldPosition.y / 100f);
            input = new Rect((w - ifw) * 0.5f, ty - ifh, ifw, ifh);
        }

        // Game HUD strips (px): player panel bottom-left, squad strip, loadout panel right.
        public const float HudPlayerPanelW = 202f, HudPlayerPanelH = 112f;
        public const float HudSquadStripH = 32f;
        public const float HudLoadoutW = 302f, HudLoadoutH = 72f;

        // Pure: r = bounds in canvas units at pxPerUnit px/unit plus a px margin; nudge the box up past overlapped HUD strips.
        public static Rect ClearHud(Rect r, float canvasW, float canvasH, float pxPerUnit, float marginPx)
        {
            // Converts pixel sizes to canvas units; the floor avoids dividing by zero when
            // pxPerUnit is 0.
            float u = 1f / Mathf.Max(pxPerUnit, 0.0001f);
            // Each entry is minX, maxX and the height the box must clear when it overlaps that
            // column.
            var cols = new[] { new[] { 0f, HudPlayerPanelW * u, (HudPlayerPanelH + marginPx) * u }, new[] { HudPlayerPanelW * u, canvasW, (HudSquadStripH + marginPx) * u }, new[] { canvasW - HudLoadoutW * u, canvasW, (HudLoadoutH + marginPx) * u } };
            float lift = 0f;
            foreach (var c in cols)
                if (r.xMax > c[0] && r.xMin < c[1]) lift = Mathf.Max(lift, c[2]);
            // The lift is capped so the box never goes above the canvas top, and stays at 0 for
            // boxes taller than the canvas.
            if (r.y < lift) r.y = Mathf.Min(lift, Mathf.Max(0f, canvasH - r.height));
            return r;
        }

        // Escape literal chat text for TMP parsing (rich-text markup off); embedded noparse tags are stripped.
        public static string EscapeTmp(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Removing inner noparse tags keeps user text from closing the wrapper early and
            // injecting markup; removal repeats until none is left, since a removal can join the
            // pieces around it into a new tag.
            string prev;
            do { prev = s; s = System.Text.RegularExpressions.Regex.Replace(prev, @"</?\s*noparse\s*>", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase); }
            while (s != prev);
            return "<noparse>" + s + "</noparse>";
        }

        // Compose a rendered chat line as TMP markup: colored sender then escaped text.
        public static string FormatPlayerLine(string sender, string teamHex, string text, bool teamOnly)
            => "<color=" + teamHex + ">" + (teamOnly ? "[TEAM] " : string.Empty) + EscapeTmp(sender) + "</color>: " + EscapeTmp(text);
        public static string FormatSystemLine(string text) => "<color=#FFCC40>" + EscapeTmp(text) + "</color>";

        // Font size for the bottom input relative to its text area height.
        public static float InputSmartFontSize(float fontUnits, float boxHeightUnits)
        {
            // Real text height is the input row share (12.5%) times the text area share (80%) of
            // the box height.
            float realPct = boxHeightUnits * (InputFieldSize.y / 100f) * (InputTextAreaSize.y / 100f);
            return Mathf.Clamp(fontUnits / Mathf.Max(1f, realPct), 0.3f, 0.85f);
        }

        // Keeps a mask padding that is a small inset; anything else is replaced by a fixed inset from the line height.
        public static Vector4 SafeMaskPadding(Vector4 p, float lineHeight)
        {
            float span = Mathf.Clamp(lineHeight, 1f, 200f);
            // Only non-positive values count as an inset, and the first two must also lie within
            // one line height.
            bool inset = p.x <= 0f && p.y <= 0f && p.z <= 0f && p.w <= 0f && p.x >= -span && p.y >= -span;
            return inset ? p : new Vector4(-span / 8f, -span / 4f, 0f, 0f);
        }

        // Timed popup; armed only for player messages.
        public static float PopupUntil(float now, float current, bool playerMessage, int seconds)
        {
            if (!playerMessage || seconds <= 0) return current;
            // A later popup deadline is never shortened by a shorter new one.
            return Mathf.Max(current, now + seconds);
        }

        public static bool IsValidSendKey(KeyCode k)
        {
            // Send keys avoid printable characters so pressing them never inserts text into the
            // field.
            return k == KeyCode.KeypadEnter || k == KeyCode.Return || k == KeyCode.Tab ||
                   k == KeyCode.Insert || k == KeyCode.PageUp || k == KeyCode.PageDown || k == KeyCode.Pause ||
                   (k >= KeyCode.F1 && k <= KeyCode.F15);
        }

        public static float SmartFontSize(float fontUnits, float boxHeightUnits)
        {
            return Mathf.Clamp(fontUnits / Mathf.Max(1f, boxHeightUnits), 0.02f, 0.5f);
        }
    }
}
