/*
 * Checks the mod's pure rule classes by calling them directly with hand-picked inputs, so each
 * expected value is a number traced from the rules rather than read from live game state. The
 * areas covered are chat layout and escaping, killcam choices and camera maths, spawning,
 * mode-option clamping and read-back, ballistics, voice routing and wire frames, ready counting,
 * map-cycle files and hotkey conflicts. Stateful helpers such as timelines, slots, budgets, key
 * latches, gates and countdowns are driven through a fixed order of calls, and later asserts
 * depend on the earlier ones. Three facts change process-wide state: the current culture, a
 * private static config directory together with the mod manager instance, and the mutable static
 * fields of Cfg. Each of them puts that state back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using ValsaVan.Net;
using Xunit;
using C = ValsaVan.ChatRules;
using K = ValsaVan.KillcamCore;
using M = ValsaVan.ModeOptionsCore;
using VC = ValsaVan.VoiceCore;
using VR = ValsaVan.VoiceRoute;

namespace ValsaVan.Tests;

// Rules of the pure classes: chat layout, killcam, spawning, mode options, voice, ready, map cycles, hotkeys.
public class CoreRulesTests
{
    /// <summary>
    /// Compares floats within an absolute tolerance, 1e-3 by default, because many results here
    /// come from trig, powers and divisions; the message carries both numbers so a failure shows
    /// how far off it was.
    /// </summary>
    static void Near(float want, float got, float tol = 1e-3f) => Assert.True(Math.Abs(want - got) <= tol, "want " + want + ", got " + got);
    /// <summary>
    /// Checks each axis separately with the default tolerance, so a camera position passes only if
    /// x, y and z are all within 1e-3.
    /// </summary>
    static void Near(Vector3 want, Vector3 got) { Near(want.x, got.x); Near(want.y, got.y); Near(want.z, got.z); }

    // ---- Chat ----

    [Fact]
    public void ChatKeyboardHandoff()
    {
        // With the first flag false, game input stays blocked while the second count is one past
        // the third (11 against 10) and is released at two past (12); with the flag true it is
        // blocked however far apart the counts are.
        Assert.True(C.ShouldBlockGameInput(false, 11, 10)); Assert.False(C.ShouldBlockGameInput(false, 12, 10)); Assert.True(C.ShouldBlockGameInput(true, 50, 10));
        // Opening is refused at the same one-step gap that still blocks game input, and allowed
        // from a gap of two.
        Assert.False(C.CanOpen(11, 10, false, false)); Assert.True(C.CanOpen(12, 10, false, false));
        // Either trailing flag on its own refuses opening, even with a large gap.
        Assert.False(C.CanOpen(50, 10, true, false)); Assert.False(C.CanOpen(50, 10, false, true));
        // The hotkey's own char, alone, in the first two frames after opening; letters in either case.
        foreach (var (text, key, frames, stray) in new[] { ("U", KeyCode.U, 2, true), ("7", KeyCode.Alpha7, 0, true), ("5", KeyCode.Keypad5, 0, true),
            (" ", KeyCode.Space, 0, true), ("u", KeyCode.U, 3, false), ("uu", KeyCode.U, 0, false), ("", KeyCode.U, 0, false), ("\0", KeyCode.F1, 0, false) })
            Assert.True(stray == C.IsStrayHotkeyText(text, key, frames), text + " " + key);
        // Send keys must be keys that type no text: both Enter keys, Tab, Insert, the page keys,
        // Pause and the function keys all pass.
        foreach (var k in new[] { KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Tab, KeyCode.Insert, KeyCode.PageUp, KeyCode.PageDown, KeyCode.Pause, KeyCode.F1, KeyCode.F15 })
            Assert.True(C.IsValidSendKey(k), k.ToString());
        // None, letters, Space, top-row and keypad digits, Backspace, Escape and Numlock are
        // refused as send keys.
        foreach (var k in new[] { KeyCode.None, KeyCode.A, KeyCode.Space, KeyCode.Alpha1, KeyCode.Keypad5, KeyCode.Backspace, KeyCode.Escape, KeyCode.Numlock })
            Assert.False(C.IsValidSendKey(k), k.ToString());
    }

    /// <summary>
    /// Box geometry works in screen pixels on a 1920x1080 screen, and position is given as
    /// percentages of the space left over once the box is placed.
    /// </summary>
    [Fact]
    public void ChatBoxLayoutAndFitting()
    {
        // Size 5 gives a 540-wide box, which is size times a tenth of the 1080 height, and a
        // default height of half the width, 270.
        Assert.Equal(new Rect(0, 0, 540, 270), C.BoxRect(0, 0, 5, 1920, 1080));
        // 100% on both axes puts the box against the far edges: 1920 - 540 = 1380 and 1080 - 270 =
        // 810.
        Assert.Equal(new Rect(1380, 810, 540, 270), C.BoxRect(100, 100, 5, 1920, 1080));
        // Percentages outside 0 to 100 are clamped, so 150 acts as 100 and -20 acts as 0.
        Assert.Equal(new Rect(1380, 0, 540, 270), C.BoxRect(150, -20, 5, 1920, 1080));
        // Size 0 still yields a 1.08-pixel-wide box, the width that size 0.01 would give, so the
        // box never collapses to nothing.
        Near(1.08f, C.BoxRect(0, 0, 0, 1920, 1080).width);
        // FitToRect inverts BoxRect: a box built from 30%, 70%, size 4 and ratio 0.75 reads back
        // as those same four numbers.
        C.FitToRect(C.BoxRect(30, 70, 4, 1920, 1080, 0.75f), 1920, 1080, out float x, out float y, out float size, out float ratio);
        Near(30, x); Near(70, y); Near(4, size); Near(0.75f, ratio);
        // A full-screen box leaves no free space, and its position reads back as 0%,0%.
        C.FitToRect(new Rect(5, 5, 1920, 1080), 1920, 1080, out x, out y, out size, out ratio);
        Assert.Equal((0f, 0f), (x, y));
        // A zero-sized rect far off screen reads back as x 100%, y 0% and ratio 1, with size
        // 10/1080, whose width is 10/1080 * 108 = 1 pixel.
        C.FitToRect(new Rect(5000, -50, 0, 0), 1920, 1080, out x, out y, out size, out ratio);
        Assert.Equal((100f, 0f, 1f), (x, y, ratio)); Near(10f / 1080f, size);

        // Spacing at size 0.5 is 5.5, already half the 11 at size 2, so it does not shrink in step
        // with the size.
        Near(5.5f, C.VerticalSpacingFor(0.5f)); Assert.Equal(11f, C.VerticalSpacingFor(2f));
        // Runs one wide box and one tall box through the same layout rules.
        foreach (var (w, h) in new[] { (400f, 200f), (100f, 300f) })
        {
            // Splits a box of w by h into the area for visible lines and the input row.
            C.UcbLayout(w, h, out Rect visible, out Rect input);
            Assert.Equal((0f, w), (visible.x, visible.width));
            Assert.True(visible.height > 0 && visible.yMax <= h, "visible " + visible);
            // For w = 400 and h = 200 the input row is 388 wide, 25 high and starts at x = 6,
            // which centres it.
            Near(w * 0.97f, input.width); Near(h * 0.125f, input.height); Near((w - input.width) / 2, input.x);
            // The input row lies wholly at lower y than the visible lines and inside the box, so
            // the two never overlap.
            Assert.True(input.y >= 0 && input.yMax <= visible.yMin, input + " under " + visible);
        }

        // Returns only the new y after ClearHud moves a rect out of the HUD on a 1920x1080 screen;
        // the trailing 10 is passed the same way in every case.
        float Lift(float lx, float ly, float w2, float h2, float pxPerUnit = 1) => C.ClearHud(new Rect(lx, ly, w2, h2), 1920, 1080, pxPerUnit, 10).y;
        Assert.Equal(122f, Lift(0, 0, 300, 100));                    // player panel and squad strip: the taller wins
        // A box in the middle band is lifted to 42 and one at the right to 82, so the lift depends
        // on which horizontal band the box covers.
        Assert.Equal(42f, Lift(800, 0, 200, 100)); Assert.Equal(82f, Lift(1700, 0, 200, 100));
        // Doubling pixels per unit halves the lift from 122 to 61, so the result is in the rect's
        // own units; a box already at y 500 is left where it is.
        Assert.Equal(61f, Lift(0, 0, 100, 100, 2)); Assert.Equal(500f, Lift(0, 500, 300, 100));
        // The lift is capped so the box stays on screen: 1080 - 1000 = 80, and a 1200-high box
        // cannot fit, so it stays at 0.
        Assert.Equal(80f, Lift(0, 0, 300, 1000)); Assert.Equal(0f, Lift(0, 0, 300, 1200));   // never past the top

        // 50%,50% is the CENTER preset and 98%,82% is preset 8; moving CENTER by one percent finds
        // no preset (-1), and the label falls back to CUSTOM with both percentages.
        Assert.Equal("CENTER", C.PresetLabel(50, 50)); Assert.Equal(8, C.PresetIndex(98, 82));
        Assert.Equal(-1, C.PresetIndex(51, 50)); Assert.Equal("CUSTOM (51%, 50%)", C.PresetLabel(51, 50));
    }

    [Fact]
    public void ChatLinesFontSizesAndPopup()
    {
        // Null text escapes to an empty string, not to an empty noparse pair.
        Assert.Equal("", C.EscapeTmp(null));
        // A closing noparse tag inside the text is removed, so the text cannot end the wrapper
        // early and let the following bold tag through.
        Assert.Equal("<noparse>a<b>x</noparse>", C.EscapeTmp("a</noparse><b>x"));
        // Spaced and mixed-case closing tags, and stray opening tags, are removed as well.
        Assert.Equal("<noparse>ab</noparse>", C.EscapeTmp("a</ NoParse >b<noparse>"));
        // Removing the inner tag from the split one would leave a new closing tag behind; both
        // disappear, so removal repeats until none is left.
        Assert.Equal("<noparse><b>x</noparse>", C.EscapeTmp("</nopa<noparse>rse><b>x"));
        // The same splice trick with nested bold tags in a player name: taking out the inner tag
        // leaves a tag that is removed in turn, leaving only the plain name.
        Assert.Equal("Bob", NetSession.Sanitize("<<b>b>Bob", 32));
        // A team line colours the team prefix and the escaped name, then adds a colon and the
        // escaped message, each wrapped in its own noparse pair.
        Assert.Equal("<color=#FF0000>[TEAM] <noparse>Bob</noparse></color>: <noparse>hi</noparse>", C.FormatPlayerLine("Bob", "#FF0000", "hi", true));
        // Without the team flag the prefix is dropped, and closing noparse tags inside the name or
        // the message are stripped before wrapping.
        Assert.Equal("<color=#0F0><noparse>B<i></noparse></color>: <noparse></noparse>", C.FormatPlayerLine("B<i></noparse>", "#0F0", "</noparse>", false));
        // System lines carry a fixed colour around an escaped body with no name part.
        Assert.Equal("<color=#FFCC40><noparse>x</noparse></color>", C.FormatSystemLine("x"));

        // The font size is the first argument over the second, kept within 0.02 to 0.5: 20/100 =
        // 0.2, 20/10 is capped at 0.5, and a zero second argument also gives 0.5.
        Near(0.2f, C.SmartFontSize(20, 100)); Assert.Equal(0.5f, C.SmartFontSize(20, 10));
        // 1/1000 = 0.001 rises to the 0.02 floor.
        Assert.Equal(0.02f, C.SmartFontSize(1, 1000)); Assert.Equal(0.5f, C.SmartFontSize(20, 0));
        Near(0.5f, C.InputSmartFontSize(5, 100));                     // the text area is 10% of the box height
        // With the same second argument of 100, a large box caps the input font at 0.85 and a
        // small one floors it at 0.3.
        Assert.Equal(0.85f, C.InputSmartFontSize(20, 100)); Assert.Equal(0.3f, C.InputSmartFontSize(1, 100));
        Near(0.5f, C.InputSmartFontSize(0.5f, 5));
        // Clamps the mask padding against the line height; only x and y are kept, and z and w
        // always come back as zero.
        Vector4 Pad(float x, float y, float z, float w, float line) => C.SafeMaskPadding(new Vector4(x, y, z, w), line);
        // For line height 20, an x of -2 and a y of -4 lie between zero and the defaults of -20/8
        // = -2.5 and -20/4 = -5, so they are kept.
        Assert.Equal(new Vector4(-2, -4, 0, 0), Pad(-2, -4, 0, 0, 20));
        // A positive x, or one more negative than -2.5, is replaced by the defaults of -2.5 and
        // -5.
        Assert.Equal(new Vector4(-2.5f, -5, 0, 0), Pad(1, 0, 0, 0, 20)); Assert.Equal(new Vector4(-2.5f, -5, 0, 0), Pad(-30, 0, 0, 0, 20));
        // A line height of 0 acts like 1 (-1/8, -1/4), and 1000 acts like 200 (-25, -50).
        Assert.Equal(new Vector4(-0.125f, -0.25f, 0, 0), Pad(1, 1, 1, 1, 0)); Assert.Equal(new Vector4(-25, -50, 0, 0), Pad(1, 1, 1, 1, 1000));

        // A popup lasts until now plus the duration (10 + 5 = 15), unless a later deadline is
        // already set, and 20 is kept.
        Assert.Equal(15f, C.PopupUntil(10, 0, true, 5)); Assert.Equal(20f, C.PopupUntil(10, 20, true, 5));
        // With the flag off, or with a zero duration, the existing deadline of 3 is returned
        // unchanged.
        Assert.Equal(3f, C.PopupUntil(10, 3, false, 5)); Assert.Equal(3f, C.PopupUntil(10, 3, true, 0));
    }

    // ---- Killcam, last stand, spawning ----

    [Fact]
    public void KillcamDecisionsTimingAndView()
    {
        // The defaults describe a case that shows: a personal killcam with a recording, where the
        // victim was not killed by self, a bot or a vehicle.
        bool Show(KillcamRules r, bool personal = true, bool has = true, bool self = false, bool bot = false, bool veh = false, bool rec = true)
            => K.ShouldShow(r, personal, has, self, bot, veh, rec);
        // The default rules have bots and vehicles turned on, since a bot vehicle kill still shows
        // with them.
        var on = new KillcamRules();
        var noBots = new KillcamRules { Bots = false, Vehicles = false };
        Assert.True(Show(on, bot: true, veh: true)); Assert.True(Show(noBots));
        // Killcam off, the personal setting off, or no killer each suppress the replay.
        Assert.False(Show(new KillcamRules { On = false })); Assert.False(Show(on, personal: false)); Assert.False(Show(on, has: false));
        // A self kill or a missing recording always suppresses it; bot and vehicle kills are
        // suppressed only when their rule is off.
        Assert.False(Show(on, self: true)); Assert.False(Show(on, rec: false)); Assert.False(Show(noBots, bot: true)); Assert.False(Show(noBots, veh: true));

        // Dropping Delay from the default to 0 shortens the recording buffer by exactly one
        // second, from 7.5 to 6.5.
        Assert.Equal(7.5f, K.BufferSeconds(on)); Assert.Equal(6.5f, K.BufferSeconds(new KillcamRules { Delay = 0 }));
        // With the kill marked at 5.5, slow motion at the default 0.35 starts one second before
        // the kill: 4.4 plays at normal speed and 4.5 is slowed.
        Assert.Equal(1f, K.TimeScale(on, 4.4f, 5.5f)); Assert.Equal(0.35f, K.TimeScale(on, 4.5f, 5.5f));
        // The slow window still holds at 5.8 and has ended by 6, so it closes between 0.3 and 0.5
        // s after the kill.
        Assert.Equal(0.35f, K.TimeScale(on, 5.8f, 5.5f)); Assert.Equal(1f, K.TimeScale(on, 6f, 5.5f));
        // A Slowmo of 0 turns the slowdown off, even right at the kill.
        Assert.Equal(1f, K.TimeScale(new KillcamRules { Slowmo = 0 }, 5.5f, 5.5f));

        // The first argument is the server's view and the second the player's; when both leave it
        // to the player, the result falls back to the killer's eyes.
        Assert.Equal(KillcamView.KillersEyes, K.Resolve(KillcamView.PlayersChoice, KillcamView.PlayersChoice));
        Assert.Equal(KillcamView.Shoulder, K.Resolve(KillcamView.PlayersChoice, KillcamView.Shoulder));
        // A fixed server view overrides the player's choice.
        Assert.Equal(KillcamView.Cinematic, K.Resolve(KillcamView.Cinematic, KillcamView.Shoulder));
        // With the flag set, the killer's-eyes view becomes cinematic, while the shoulder view is
        // left alone.
        Assert.Equal(KillcamView.Cinematic, K.EffectiveView(KillcamView.KillersEyes, true));
        Assert.Equal(KillcamView.KillersEyes, K.EffectiveView(KillcamView.KillersEyes, false));
        Assert.Equal(KillcamView.Shoulder, K.EffectiveView(KillcamView.Shoulder, true));
    }

    [Fact]
    public void KillcamCameraPositions()
    {
        // The head is at y 2, aiming along +z.
        var head = new Vector3(0, 2, 0); var ahead = new Vector3(0, 0, 5);
        // The camera sits 0.55 to the right and 0.45 above the head, and is pulled back along the
        // aim by 0.8 for a last argument of 1.
        Near(new Vector3(0.55f, 2.45f, -0.8f), K.ShoulderPosition(head, ahead, 1));
        // The pull-back grows with the last argument, reaching 2.6 at 10.
        Near(new Vector3(0.55f, 2.45f, -2.6f), K.ShoulderPosition(head, ahead, 10));
        // A zero aim direction still gives a pull-back along -z, here 0.3 for a last argument of
        // 0, so the camera is never placed inside the head.
        Near(new Vector3(0.55f, 2.45f, -0.3f), K.ShoulderPosition(head, Vector3.zero, 0));
        // Aiming straight down puts the pull-back on +y: 2 + 0.45 + 0.8 = 3.25, with z at 0.
        Near(new Vector3(0.55f, 3.25f, 0), K.ShoulderPosition(head, new Vector3(0, -5, 0), 1));   // aim straight down
        var victim = new Vector3(10, 0, 0);
        // Sine and cosine of 25 degrees, the widest swing the cinematic camera takes either way.
        float s = (float)Math.Sin(25 * Math.PI / 180), c = (float)Math.Cos(25 * Math.PI / 180);
        // Killer at the origin and victim 10 m along x: the camera looks at the midpoint x 5 from
        // 2.7 up and 9 back when the last argument is 0.5.
        Near(new Vector3(5, 2.7f, -9), K.CinematicPosition(Vector3.zero, victim, 0.5f));
        // -3 and 7 both hit the 25-degree limit, swinging the 9 m offset around the midpoint to
        // either side.
        Near(new Vector3(5 - 9 * s, 2.7f, -9 * c), K.CinematicPosition(Vector3.zero, victim, -3));
        Near(new Vector3(5 + 9 * s, 2.7f, -9 * c), K.CinematicPosition(Vector3.zero, victim, 7));
        // When killer and victim are at the same spot, the camera uses a fixed offset of 4
        // sideways and 1.5 up.
        Near(new Vector3(4, 1.5f, 0), K.CinematicPosition(Vector3.zero, Vector3.zero, 0.5f));
        // At 100 m apart, the height and distance grow to 12 and 40.
        Near(new Vector3(50, 12, -40), K.CinematicPosition(Vector3.zero, new Vector3(100, 0, 0), 0.5f));
    }

    [Fact]
    public void KillcamBonesPartsAndEffects()
    {
        // 0 root, 1 hips, 2 spine, 3 head, 4 leg; 5 detached; 6 and 7 a cycle.
        int[] parent = { -1, 0, 1, 2, 1, -1, 7, 6 };
        // From root 0, the listed bones keep only 3 and 4 and gain their ancestors 1 and 2 up to
        // the root; the root itself, the detached 5, the cycle member 6, out-of-range indices and
        // repeats are left out, and the result is sorted.
        Assert.Equal(new[] { 1, 2, 3, 4 }, K.SkeletonSet(parent, 0, new[] { 3, 4, 5, 6, 9, -1, 3, 0 }));
        // Parents come before children: 1 has no parent and 4 has an out-of-range parent, so both
        // act as roots; then come 1's children 2 and 3, and finally 0 under 2.
        Assert.Equal(new[] { 1, 4, 2, 3, 0 }, K.ParentFirstOrder(new[] { 2, -1, 1, 1, 9 }));
        // Two bones that are each other's parent are still both returned, in index order, with no
        // endless loop.
        Assert.Equal(new[] { 0, 1 }, K.ParentFirstOrder(new[] { 1, 0 }));

        // Compares a part's position and rotation with a reference at (1,1,1) with no rotation.
        bool Moved(float dx, float yaw) => KillcamParts.PartMoved(new Vector3(1 + dx, 1, 1), Vector3.one, Quaternion.Euler(0, yaw, 0), Quaternion.identity);
        // A 0.002 shift or a 1-degree turn counts as moved; 0.0005 or 0.1 degrees does not.
        Assert.False(Moved(0, 0)); Assert.True(Moved(0.002f, 0)); Assert.False(Moved(0.0005f, 0)); Assert.True(Moved(0, 1)); Assert.False(Moved(0, 0.1f));
        // Wraps each UV component into 0 to 1: 1.25 becomes 0.25 and -0.25 becomes 0.75.
        Assert.Equal(new Vector2(0.25f, 0.75f), KillcamParts.Wrap01(new Vector2(1.25f, -0.25f)));
        // Whole numbers wrap to 0, so -3 gives 0 and 2.5 gives 0.5.
        Assert.Equal(new Vector2(0, 0.5f), KillcamParts.Wrap01(new Vector2(-3, 2.5f)));
        // The age is the first argument divided by the second and capped by the third: 2/0.5 = 4
        // stays under 5, while 2/1 = 2 is cut to 0.5.
        Assert.Equal(4f, KillcamParts.EffectAge(2, 0.5f, 5)); Assert.Equal(0.5f, KillcamParts.EffectAge(2, 1, 0.5f));
        // A zero divisor gives the cap, and a negative time gives 0.
        Assert.Equal(100f, KillcamParts.EffectAge(2, 0, 100)); Assert.Equal(0f, KillcamParts.EffectAge(-1, 1, 5));
    }

    [Fact]
    public void PresenceTimelineIsHalfOpenAndTrimsOnlyEndedIntervals()
    {
        // Tracks when something is present as a list of start and end times.
        var t = new PresenceTimeline();
        // A second Begin while an interval is open is ignored, so the interval starts at 1, not 2.
        t.Begin(1); t.Begin(2);
        // An open interval counts from its start onward with no end.
        Assert.False(t.PresentAt(0.5f)); Assert.True(t.PresentAt(1)); Assert.True(t.PresentAt(1e6f));
        // Only the first End closes the interval, at 3; the second End at 4 finds nothing open.
        t.End(3); t.End(4);
        // The end time is excluded: present at 2.9, absent from 3.
        Assert.True(t.PresentAt(2.9f)); Assert.False(t.PresentAt(3)); Assert.False(t.PresentAt(3.5f));
        t.Begin(5); t.End(4);                                        // an end before the start leaves an empty interval
        // The empty interval still counts toward Intervals.
        Assert.False(t.PresentAt(5)); Assert.Equal(2, t.Intervals);
        // An interval ending exactly at the trim time survives.
        t.Trim(3); Assert.Equal(2, t.Intervals);
        // Trimming past 3 drops [1,3); the empty interval ending at 4 remains.
        t.Trim(3.5f); Assert.Equal(1, t.Intervals); Assert.False(t.PresentAt(2));
        // Trimming far ahead drops every closed interval but keeps the open one from 6, so 500 is
        // still present.
        t.Begin(6); t.Trim(1000);
        Assert.Equal(1, t.Intervals); Assert.True(t.PresentAt(500));
    }

    [Fact]
    public void PositionHistoryInterpolatesAndHoldsItsEnds()
    {
        // Stores timestamped positions and answers where the actor was at a given time.
        var a = new ValsaVan.Sync.NetActor();
        a.Record(1, Vector3.zero); a.Record(2, new Vector3(10, 0, 0));
        // Halfway between samples at times 1 and 2 gives the linear midpoint, 5.
        Assert.Equal(5f, a.PositionAt(1.5f).x, 3);
        // Times before the first sample hold the first position, and times after the last hold the
        // last position.
        Assert.Equal(0f, a.PositionAt(0.5f).x);
        Assert.Equal(10f, a.PositionAt(3f).x);
    }

    [Fact]
    public void LastStandAndSpawning()
    {
        // The defaults describe the one case that ends the round: the rule applies, this side is
        // host, the side has had players, none are alive out of 4, and the round has neither ended
        // nor been marked over.
        bool End(bool applies = true, bool host = true, bool ever = true, int alive = 0, int total = 4, bool ended = false, bool over = false)
            => LastStandCore.ShouldEnd(applies, host, ever, alive, total, ended, over);
        Assert.True(End()); Assert.False(End(applies: false)); Assert.False(End(host: false)); Assert.False(End(ever: false));
        // Any living player, a total of zero, or an earlier end or over flag keeps the round
        // going.
        Assert.False(End(alive: 1)); Assert.False(End(total: 0)); Assert.False(End(ended: true)); Assert.False(End(over: true));
        // Turning off the second flag is enough to make the result false.
        Assert.True(KillcamParts.UseLastPlayerDeath(true, true, true)); Assert.False(KillcamParts.UseLastPlayerDeath(true, false, true));

        // Point 0 belongs to team 1 and points 1 to 3 to team 0; points 2 and 3 are marked front.
        int[] owner = { 1, 0, 0, 0 };
        bool[] front = { false, false, true, true };
        float[] dist = { 1, 5, 9, 2 };
        // The first argument is the preferred point and the last is the team; point 1 belongs to
        // team 0, so it is kept.
        Assert.Equal(1, AutoSpawnCore.ChooseSpawnPoint(1, owner, front, dist, 0));
        // A preferred point owned by the other team, or out of range, falls back to 2; among the
        // front points, 2 is chosen over 3 even though 3 is nearer.
        Assert.Equal(2, AutoSpawnCore.ChooseSpawnPoint(0, owner, front, dist, 0)); Assert.Equal(2, AutoSpawnCore.ChooseSpawnPoint(99, owner, front, dist, 0));
        // With no front points, the nearest team point is chosen: point 3 at distance 2.
        Assert.Equal(3, AutoSpawnCore.ChooseSpawnPoint(-1, owner, new bool[4], dist, 0));
        Assert.Equal(1, AutoSpawnCore.ChooseSpawnPoint(-1, owner, new bool[4], new float[] { 0, 4, 9, 4 }, 0));   // a tie keeps the lower index
        // Team 2 owns no point, so the result is -1.
        Assert.Equal(-1, AutoSpawnCore.ChooseSpawnPoint(0, owner, front, dist, 2));

        // With the fourth flag off, the wave is due once the time passes a point between 6 and
        // 6.5.
        Assert.True(AutoSpawnCore.ClientWaveDue(0, 0, true, false, 6.5f, true)); Assert.False(AutoSpawnCore.ClientWaveDue(0, 0, true, false, 6f, true));
        // With the fourth flag on it is due at once, unless the first two arguments differ.
        Assert.True(AutoSpawnCore.ClientWaveDue(0, 0, true, true, 0f, true)); Assert.False(AutoSpawnCore.ClientWaveDue(1, 0, true, true, 9f, true));
        // The third or the last flag being off means no wave.
        Assert.False(AutoSpawnCore.ClientWaveDue(0, 0, false, true, 9f, true)); Assert.False(AutoSpawnCore.ClientWaveDue(0, 0, true, true, 9f, false));

        var r = new SpawnRules { Auto = true, Delay = 3 };
        var quick = new SpawnRules { Auto = true, Delay = 0 };
        bool Deploy(SpawnRules x, float dead, bool personal = true, bool kc = false, bool opened = true, bool accepted = false, bool over = false)
            => AutoSpawnCore.ShouldDeploy(x, personal, dead, kc, opened, accepted, over);
        // Deployment waits until the dead time reaches Delay (3 but not 2.9); a Delay of 0 still
        // waits a full second.
        Assert.True(Deploy(r, 3)); Assert.False(Deploy(r, 2.9f)); Assert.True(Deploy(quick, 1)); Assert.False(Deploy(quick, 0.9f));
        // A playing killcam holds deployment back, unless AfterKillcam is off.
        Assert.False(Deploy(r, 9, kc: true)); Assert.True(Deploy(new SpawnRules { Auto = true, AfterKillcam = false }, 9, kc: true));
        // Default rules have auto-deploy off, and a personal setting that is off, or a screen that
        // is not opened, also blocks it.
        Assert.False(Deploy(new SpawnRules(), 9)); Assert.False(Deploy(r, 9, personal: false)); Assert.False(Deploy(r, 9, opened: false));
        // An accepted deployment or a round marked over blocks it too.
        Assert.False(Deploy(r, 9, accepted: true)); Assert.False(Deploy(r, 9, over: true));
    }

    // ---- Mode options and ballistics ----

    static List<ModeOpt> Answer(params (RmOpt o, float v)[] values)
    {
        // Builds the option list a client would receive: each entry starts with only its Id, Put
        // fills in the value, and the assert checks that Put also set the declared Type.
        var list = new List<ModeOpt>();
        foreach (var (o, v) in values) { var m = new ModeOpt { Id = o.Id }; M.Put(m, o, v); Assert.Equal(o.Type, m.Type); list.Add(m); }
        return list;
    }

    [Fact]
    public void ModeOptionBoundsStepsAndText()
    {
        // Kill-cam length is kept within 3 to 12 seconds.
        Assert.Equal(12f, M.Clamp(M.KcLength, 99)); Assert.Equal(3f, M.Clamp(M.KcLength, 2));
        // Values are rounded to whole seconds with ties to even, so 6.5 becomes 6 and 7.5 becomes
        // 8.
        Assert.Equal(6f, M.Clamp(M.KcLength, 6.5f)); Assert.Equal(8f, M.Clamp(M.KcLength, 7.5f));   // halves to even
        // Values that are not finite take the default instead of a bound: NaN length gives 6, and
        // infinite delay gives 1.5 even though the delay's upper bound is 3.
        Assert.Equal(6f, M.Clamp(M.KcLength, float.NaN)); Assert.Equal(1.5f, M.Clamp(M.KcDelay, float.PositiveInfinity));
        // Delay keeps quarter values such as 1.25, and the view index is capped at 3.
        Assert.Equal(1.25f, M.Clamp(M.KcDelay, 1.25f)); Assert.Equal(3f, M.Clamp(M.KcView, 9));
        // Every option id passes the id test, and every default survives its own clamp unchanged.
        foreach (var x in M.All) { Assert.True(M.IsValsaVan(x.Id), x.Id); Assert.Equal(x.Def, M.Clamp(x, x.Def)); }
        // No two options share an id.
        Assert.Equal(M.All.Length, M.All.Select(x => x.Id).Distinct().Count());
        // The id test is case-sensitive, needs its word at the very start, and rejects null.
        Assert.False(M.IsValsaVan("ValsaVan.killcam.on")); Assert.False(M.IsValsaVan("x.valsavan.")); Assert.False(M.IsValsaVan(null));

        // On/off options flip in either direction, and a step of 0 still clamps 99 down to 12.
        Assert.Equal(0f, M.Step(M.KcOn, 1, -1)); Assert.Equal(1f, M.Step(M.KcOn, 0, -1)); Assert.Equal(12f, M.Step(M.KcLength, 99, 0));
        // The view index wraps around both ends, and a step of 5 moves only one place, so only the
        // sign of the step counts.
        Assert.Equal(0f, M.Step(M.KcView, 3, 1)); Assert.Equal(3f, M.Step(M.KcView, 0, -1)); Assert.Equal(2f, M.Step(M.KcView, 1, 5));
        // Wind direction does not wrap: it stays at 345 when stepped up and at 0 when stepped
        // down.
        Assert.Equal(345f, M.Step(M.BWindDir, 345, 1)); Assert.Equal(0f, M.Step(M.BWindDir, 0, -1));
        // A drag step of 2 still moves a single step, to 1, and delay moves in half-second steps,
        // from 1.5 to 2.
        Assert.Equal(1f, M.Step(M.BDrag, 0, 2)); Assert.Equal(2f, M.Step(M.KcDelay, 1.5f, 1));

        // The current culture is global to the thread, so it is saved here and restored in
        // finally.
        var was = CultureInfo.CurrentCulture;
        try
        {
            // German formatting uses a decimal comma, so the "2.5 s" asserts show that Show
            // ignores the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // 0.2 on an on/off option shows OFF, and view 1 is the over-the-shoulder label.
            Assert.Equal("ON", M.Show(M.KcOn, 1)); Assert.Equal("OFF", M.Show(M.KcOn, 0.2f)); Assert.Equal("OVER THE SHOULDER", M.Show(M.KcView, 1));
            // Delay keeps one decimal even at 0, and a negative drag shows OFF.
            Assert.Equal("2.5 s", M.Show(M.KcDelay, 2.5f)); Assert.Equal("0.0 s", M.Show(M.KcDelay, 0)); Assert.Equal("OFF", M.Show(M.BDrag, -3));
            // Show clamps before formatting: 99 seconds shows as 12 s, and 400 degrees as 345 deg.
            Assert.Equal("12 s", M.Show(M.KcLength, 99)); Assert.Equal("345 deg", M.Show(M.BWindDir, 400)); Assert.Equal("0 m/s", M.Show(M.BDragSpeed, 0));
        }
        finally { CultureInfo.CurrentCulture = was; }
    }

    [Fact]
    public void ModeOptionAnswersReadBackIntoTypedRules()
    {
        // A null list returns the option's default.
        Assert.Equal(6f, M.Get(null, M.KcLength));
        // Null entries and entries with other ids are skipped, and the default is returned.
        Assert.Equal(6f, M.Get(new List<ModeOpt> { null, new ModeOpt { Id = "other", I = 1 } }, M.KcLength));
        var opts = Answer((M.KcLength, 99), (M.KcDelay, 2.5f), (M.KcOn, 0), (M.KcView, 2));
        // Length is stored in the integer field already clamped: 99 becomes 12.
        Assert.Equal(12, opts[0].I);
        Assert.Equal((12f, 2.5f, 0f, 2f), (M.Get(opts, M.KcLength), M.Get(opts, M.KcDelay), M.Get(opts, M.KcOn), M.Get(opts, M.KcView)));
        // A wire value out of bounds is clamped on read, whatever field the sender filled.
        Assert.Equal(3f, M.Get(new[] { new ModeOpt { Id = M.KcDelay.Id, F = 50, I = 1 } }, M.KcDelay));

        // With no options, each typed rules object matches a freshly built one field for field.
        KillcamRules kc = M.Killcam(null), kd = new KillcamRules();
        Assert.Equal((kd.On, kd.Bots, kd.Vehicles, kd.Skip, kd.Final, kd.Health, kd.Tracers, kd.Length, kd.SlowPercent, kd.Delay, kd.Slowmo, kd.View),
            (kc.On, kc.Bots, kc.Vehicles, kc.Skip, kc.Final, kc.Health, kc.Tracers, kc.Length, kc.SlowPercent, kc.Delay, kc.Slowmo, kc.View));
        SpawnRules sp = M.Spawn(null), sd = new SpawnRules();
        Assert.Equal((sd.Auto, sd.Delay, sd.AfterKillcam), (sp.Auto, sp.Delay, sp.AfterKillcam));
        BallisticsRules b = M.Ballistics(null), bd = new BallisticsRules();
        Assert.Equal((bd.On, bd.BotAim, bd.BotLeading, bd.DragMinSpeed, bd.WindStrength, bd.WindDirection), (b.On, b.BotAim, b.BotLeading, b.DragMinSpeed, b.WindStrength, b.WindDirection));
        // Drag is compared at a much tighter tolerance than the other floats.
        Near(bd.Drag, b.Drag, 1e-9f); Near(bd.Gustiness, b.Gustiness); Near(bd.BotSkill, b.BotSkill);
        // Without options the seasonal flag is off.
        Assert.False(M.Halloween(null));

        // Mixes killcam, spawn, seasonal and ballistics answers in one list, the way a full set of
        // answers arrives.
        opts = Answer((M.KcBots, 0), (M.KcLength, 99), (M.KcView, 1), (M.KcSlowSpeed, 50), (M.SpAuto, 1), (M.SpDelay, 0), (M.MHalloween, 1),
            (M.BDrag, 2), (M.BGusts, 50), (M.BBotSkill, 100), (M.BWindDir, 90));
        kc = M.Killcam(opts); sp = M.Spawn(opts); b = M.Ballistics(opts);
        // Length 99 reads back as 12, view 1 as Shoulder, and slow speed 50 as a slow percent of
        // 50.
        Assert.Equal((false, 12, KillcamView.Shoulder, 50), (kc.Bots, kc.Length, kc.View, kc.SlowPercent));
        // A spawn delay answered as 0 reads back as 1, so the one-second floor also holds after a
        // round trip.
        Assert.Equal((true, 1f), (sp.Auto, sp.Delay)); Assert.True(M.Halloween(opts));
        // Drag 2 is a multiple of BaseDrag, gusts and bot skill are percentages turned into
        // fractions (50 to 0.5, 100 to 1), and wind direction stays in degrees.
        Near(2 * BallisticsCore.BaseDrag, b.Drag, 1e-9f); Near(0.5f, b.Gustiness); Near(1f, b.BotSkill); Assert.Equal(90f, b.WindDirection);
    }

    [Fact]
    public void DragFactorAndWind()
    {
        // The factor is one minus the product of the three inputs: 1 - 0.00012 * 800 * 0.02 =
        // 0.99808.
        Near(0.99808f, BallisticsCore.DragFactor(0.00012f, 800, 0.02f), 1e-6f);
        // A zero coefficient or a zero time step leaves speed unchanged.
        Assert.Equal(1f, BallisticsCore.DragFactor(0, 800, 0.02f)); Assert.Equal(1f, BallisticsCore.DragFactor(0.00012f, 800, 0));
        // A huge product would go negative (1 - 800), so the factor is floored at 0.2.
        Assert.Equal(0.2f, BallisticsCore.DragFactor(1, 800, 1));
        // Direction 0 blows along +z and 90 along +x, scaled by strength, and no gust means no
        // change with phase.
        Near(new Vector3(0, 0, 1), BallisticsCore.Wind(0, 1, 0, 0.5f)); Near(new Vector3(2, 0, 0), BallisticsCore.Wind(90, 2, 0, 0.9f));
        // A gust of 0.35 swings strength from 0.65 at phase 0 to 1.35 at phase 1.
        Near(new Vector3(0, 0, 0.65f), BallisticsCore.Wind(0, 1, 0.35f, 0)); Near(new Vector3(0, 0, 1.35f), BallisticsCore.Wind(0, 1, 0.35f, 1));
    }

    // ---- Voice ----

    [Fact]
    public void VoiceRouteRules()
    {
        // Speaker and listener are on the same team (0), alive and in the match, 30 m apart.
        var sp = new VoicePeer { Conn = 1, InMatch = true, Alive = true };
        var li = new VoicePeer { Conn = 2, InMatch = true, Alive = true, Pos = new Vector3(30, 0, 0) };
        // Every voice rule is on, with a 30 m range, and dead players may talk nearby.
        var ru = new VoiceRules { On = true, Radio = true, EnemiesHear = true, Lobby = true, Range = 30, Dead = DeadVoice.Nearby };
        const VoiceChannel P = VoiceChannel.Proximity, R = VoiceChannel.Radio;
        VR Rt(VoicePeer s, VoicePeer l, VoiceRules r, VoiceChannel ch = P, bool lobby = false) => VC.Route(ch, s, l, r, lobby);
        var enemy = li with { Team = 1 };
        // 30.5 m is just past the range; the 30 m case above is heard, so the range is inclusive.
        var far = li with { Pos = new Vector3(30.5f, 0, 0) };
        var dead = sp with { Alive = false };
        Assert.Equal(VR.Proximity, Rt(sp, li, ru)); Assert.Equal(VR.None, Rt(sp, far, ru));
        // Voice off, or a muted speaker, routes nothing.
        Assert.Equal(VR.None, Rt(sp, li, ru with { On = false })); Assert.Equal(VR.None, Rt(sp with { Muted = true }, li, ru));
        // A listener with the speaker's own connection gets no route.
        Assert.Equal(VR.None, Rt(sp, li with { Conn = 1 }, ru));
        // In the lobby, a listener outside the match gets the Lobby route even on radio, and the
        // Lobby rule turned off blocks it.
        Assert.Equal(VR.Lobby, Rt(sp, li with { InMatch = false }, ru, R, true)); Assert.Equal(VR.None, Rt(sp, li, ru with { Lobby = false }, P, true));
        // Outside the lobby, a listener who is not in the match hears nothing.
        Assert.Equal(VR.None, Rt(sp, li with { InMatch = false }, ru));
        // Radio: the team at any distance.
        Assert.Equal(VR.Radio, Rt(sp, far with { Alive = false }, ru, R));
        // Radio needs the Radio rule and the same team.
        Assert.Equal(VR.None, Rt(sp, li, ru with { Radio = false }, R)); Assert.Equal(VR.None, Rt(sp, enemy, ru, R));
        // A shared vehicle pre-empts team and range, for the living only.
        Assert.Equal(VR.Intercom, Rt(sp with { Vehicle = 5 }, far with { Team = 1, Vehicle = 5 }, ru with { EnemiesHear = false }));
        // Different vehicles fall back to the usual rules, and 30.5 m is out of range.
        Assert.Equal(VR.None, Rt(sp with { Vehicle = 5 }, far with { Vehicle = 6 }, ru));
        // A dead speaker in the same vehicle gets plain proximity, not Intercom.
        Assert.Equal(VR.Proximity, Rt(dead with { Vehicle = 5 }, li with { Vehicle = 5 }, ru));
        // An enemy is heard nearby only while EnemiesHear is on.
        Assert.Equal(VR.None, Rt(sp, enemy, ru with { EnemiesHear = false })); Assert.Equal(VR.Proximity, Rt(sp, enemy, ru));
        Assert.Equal(VR.None, Rt(dead, li, ru with { Dead = DeadVoice.Silent }));
        // Under DeadOnly, dead players hear each other at any distance and across teams.
        Assert.Equal(VR.Dead, Rt(dead, far with { Alive = false, Team = 1 }, ru with { Dead = DeadVoice.DeadOnly }));
        // Under DeadOnly, the living do not hear the dead.
        Assert.Equal(VR.None, Rt(dead, li, ru with { Dead = DeadVoice.DeadOnly }));
        // The dead cannot use radio; under Nearby they are heard only within range.
        Assert.Equal(VR.None, Rt(dead, li, ru, R)); Assert.Equal(VR.Proximity, Rt(dead, li, ru)); Assert.Equal(VR.None, Rt(dead, far, ru));
    }

    [Fact]
    public void VoiceAcceptGateInOrder()
    {
        var all = new VoiceListenPrefs { HearEnemies = true, HearDead = true };
        // The literal 0 is the listener's own team, compared with the team argument to tell
        // enemies apart.
        bool Acc(VR r, VoiceListenPrefs p, bool inMatch = true, byte team = 0, bool dead = false, bool friend = true, bool blocked = false)
            => VC.Accept(r, inMatch, team, 0, dead, friend, blocked, p);
        // The Self route is always accepted, whatever the preferences or the speaker's state.
        Assert.True(Acc(VR.Self, new VoiceListenPrefs { MuteBlocked = true, FriendsOnly = true }, team: 1, dead: true, friend: false, blocked: true));
        // With only HearEnemies and HearDead set, blocked players, strangers, enemies and the dead
        // are all accepted.
        Assert.True(Acc(VR.Proximity, all, team: 1, dead: true, friend: false, blocked: true));
        // MuteBlocked drops a blocked speaker, and FriendsOnly drops a stranger even in the lobby.
        Assert.False(Acc(VR.Proximity, all with { MuteBlocked = true }, blocked: true));
        Assert.False(Acc(VR.Lobby, all with { FriendsOnly = true }, friend: false));
        var noDead = all with { HearDead = false };
        // Without HearDead, the Dead route is dropped even outside the match, and so is radio from
        // a dead speaker.
        Assert.False(Acc(VR.Dead, noDead, inMatch: false)); Assert.False(Acc(VR.Radio, noDead, dead: true));
        // Lobby chat from a dead speaker is still accepted.
        Assert.True(Acc(VR.Lobby, noDead, inMatch: false, dead: true));
        var noEnemies = all with { HearEnemies = false };
        // Without HearEnemies, other-team proximity and dead-route voice are dropped.
        Assert.False(Acc(VR.Proximity, noEnemies, team: 1)); Assert.False(Acc(VR.Dead, noEnemies, team: 1));
        // Intercom from the other team is kept, and so is proximity while not in the match.
        Assert.True(Acc(VR.Intercom, noEnemies, team: 1)); Assert.True(Acc(VR.Proximity, noEnemies, inMatch: false, team: 1));
        Assert.True(Acc(VR.Proximity, noEnemies));
    }

    [Fact]
    public void VoiceShapePerRoute()
    {
        // One over the square root of two: the gain on each side when a voice is centred.
        const float H = 0.70710677f;
        VoiceShape Sh(VR r, float x, float z, float occl = 0, bool fx = true, bool dir3D = true, float range = 30)
            => VC.Shape(r, new Vector3(x, 0, z), range, occl, fx, dir3D);
        // A voice 1 m straight ahead plays centred, with the filters wide open at 80 and 18000 Hz.
        var v = Sh(VR.Proximity, 0, 1);
        Assert.Equal((H, H, 18000f, 80f), (v.GainL, v.GainR, v.LowPassHz, v.HighPassHz));
        // A voice 2 m to +x plays only on the right.
        v = Sh(VR.Proximity, 2, 0); Near(0, v.GainL); Near(1, v.GainR);
        // A voice behind is cut to 0.75 of the gain and low-passed to 9900 Hz.
        v = Sh(VR.Proximity, 0, -2); Near(H * 0.75f, v.GainL); Near(H * 0.75f, v.GainR); Near(9900, v.LowPassHz, 0.1f);
        // An occlusion of 2 cuts the gain to 0.45 of its value and the low-pass to 700 Hz.
        v = Sh(VR.Proximity, 0, 1, occl: 2); Near(H * 0.45f, v.GainL); Near(700, v.LowPassHz, 0.1f);
        // At 16.5 m of a 30 m range, the gain factor is 0.5 raised to 1.6 and the low-pass drops
        // to 12000 Hz.
        v = Sh(VR.Proximity, 0, 16.5f); Near(H * (float)Math.Pow(0.5, 1.6), v.GainL); Near(12000, v.LowPassHz, 0.1f);
        // At or past the range, the gain is zero, whatever range is given.
        Assert.Equal(0f, Sh(VR.Proximity, 0, 40).GainR); Assert.Equal(0f, Sh(VR.Proximity, 0, 5, range: 2).GainL);
        // With 3D direction off, a voice behind and to the right still plays centred and
        // unfiltered.
        v = Sh(VR.Proximity, 2, -1, dir3D: false); Assert.Equal((H, H, 18000f), (v.GainL, v.GainR, v.LowPassHz));
        // Radio is a narrow 350 to 3200 Hz band with drive 1.8 and a little noise.
        v = Sh(VR.Radio, 0, 0); Assert.Equal((350f, 3200f, 1.8f, 0.012f), (v.HighPassHz, v.LowPassHz, v.Drive, v.Noise));
        // With effects off, radio is flat from 0 to 20000 Hz, without drive or noise, and centred.
        v = Sh(VR.Radio, 0, 0, fx: false); Assert.Equal((0f, 20000f, 0f, 0f, H), (v.HighPassHz, v.LowPassHz, v.Drive, v.Noise, v.GainL));
        // Intercom is a wider band with light drive and no noise.
        v = Sh(VR.Intercom, 0, 0); Assert.Equal((180f, 6500f, 0.6f, 0f), (v.HighPassHz, v.LowPassHz, v.Drive, v.Noise));
        // The Dead route keeps a fixed gain and a 120 to 9000 Hz band even at 100 m with effects
        // off, so it does not fade with distance.
        v = Sh(VR.Dead, 0, 100, fx: false); Assert.Equal((0.6010408f, 0.6010408f, 120f, 9000f), (v.GainL, v.GainR, v.HighPassHz, v.LowPassHz));
        // Lobby voice is centred and unfiltered wherever the speaker stands.
        v = Sh(VR.Lobby, 100, 0); Assert.Equal((H, H, 20000f, 0f), (v.GainL, v.GainR, v.LowPassHz, v.HighPassHz));
    }

    [Fact]
    public void VoiceCommandsVolumeArgumentsAndLines()
    {
        // Commands start with a slash or an exclamation mark, are matched without regard to case
        // and trimmed, and the vol alias becomes volume; inner spaces in the argument are kept.
        foreach (var (text, ok, cmd, arg) in new[] { ("/mute Bob", true, "mute", "Bob"), ("  !VOL   Big Bob 50 ", true, "volume", "Big Bob 50"),
            ("/Unsilence", true, "unsilence", ""), ("/help me", false, "", ""), ("mute Bob", false, "", ""), ("/", false, "", ""), (null, false, "", "") })
        {
            // An unknown command, text with no prefix, a bare slash or null all fail and leave
            // both outputs empty.
            Assert.True(ok == VC.ParseCommand(text, out string c, out string a), text);
            Assert.Equal((cmd, arg), (c, a));
        }
        // A lone number is a name.
        foreach (var (arg, name, percent) in new[] { ("Bob 50", "Bob", 50), ("  Big Bob   75% ", "Big Bob", 75), ("Bob 250", "Bob", 200),
            ("Bob -5", "Bob", 0), ("Big Bob", "Big Bob", -1), ("50", "50", -1), (null, "", -1) })
        {
            // A trailing number, with or without a percent sign, becomes the percent, clamped to 0
            // to 200; without one the percent is -1 and the whole text is the name.
            VC.ParseVolumeArg(arg, out string n, out int p);
            Assert.Equal((name, percent), (n, p));
        }
        // Each line is an id, a tab and a percent, read as a factor (150 becomes 1.5) and clamped
        // to 0 to 2.
        foreach (var (line, ok, id, vol) in new[] { ("76561198000000001\t150", true, 76561198000000001UL, 1.5f), ("42\t 250% ", true, 42UL, 2f),
            ("42\t-5", true, 42UL, 0f), ("  # 42\t50", false, 0UL, 1f), ("   ", false, 0UL, 1f), ("0\t50", false, 0UL, 1f),
            ("abc\t50", false, 0UL, 1f), ("42\tloud", false, 0UL, 1f), ("42 50", false, 0UL, 1f) })
        {
            // Comment lines, blank lines, a zero id, text where a number belongs and a space
            // instead of a tab all fail, with id 0 and volume 1.
            Assert.True(ok == VC.ParseVolumeLine(line, out ulong i, out float v), line);
            Assert.Equal((id, vol), (i, v));
        }
    }

    [Fact]
    public void FindPlayerPrefersExactThenUniquePrefixThenUniqueSubstring()
    {
        // The null entry checks that the search skips missing names.
        var names = new List<string> { "Alex", "alexander", "Sally", "Bob", null };
        string err;
        // The search text is trimmed and matched without regard to case; an exact match wins even
        // though a longer name also starts with it.
        Assert.Equal(0, VC.FindPlayer(names, " ALEX ", out err)); Assert.Null(err);
        // A unique prefix picks its name, and when no prefix matches, a unique substring is used.
        Assert.Equal(1, VC.FindPlayer(names, "alexa", out err)); Assert.Equal(3, VC.FindPlayer(names, "ob", out err));
        Assert.Equal(-1, VC.FindPlayer(names, "al", out err));   // an ambiguous prefix does not fall to substrings
        // The error lists the matching names in list order.
        Assert.Equal("'al' matches 2 players: Alex, alexander. Type more of the name.", err);
        Assert.Equal(-1, VC.FindPlayer(names, "zed", out err)); Assert.Equal("No player named 'zed'.", err);
        // Blank input gets a usage hint instead of a match.
        Assert.Equal(-1, VC.FindPlayer(names, "  ", out err)); Assert.Equal("Name a player, for example /mute Alex.", err);
        // Six names match the prefix.
        Assert.Equal(-1, VC.FindPlayer(Enumerable.Range(1, 6).Select(i => "xP" + i).ToList(), "p", out err));
        // The message gives the full count but lists only the first five names.
        Assert.Equal("'p' matches 6 players: xP1, xP2, xP3, xP4, xP5. Type more of the name.", err);
    }

    [Fact]
    public void VoiceRelaySlotsAndBudget()
    {
        // Each Admit names a listener, a speaker, a distance, the current time and a slot count;
        // in order, these calls trace how slots fill and free up.
        var s = new VoiceSlots();
        // Listener 1 has two slots, for 10 at 5 m and 11 at 8 m; 12 at 9 m is farther than both
        // and is refused.
        Assert.True(s.Admit(1, 10, 5, 0, 2)); Assert.True(s.Admit(1, 11, 8, 0, 2)); Assert.False(s.Admit(1, 12, 9, 0, 2));
        // 12 at 6 m is nearer than 11, the farther holder, and replaces it.
        Assert.True(s.Admit(1, 12, 6, 0.1f, 2));                      // takes 11's place
        // Now 10 at 5 m and 12 at 6 m are both nearer than 11 at 8 m, so 11 is refused.
        Assert.False(s.Admit(1, 11, 8, 0.2f, 2));
        Assert.True(s.Admit(1, 10, 50, 0.3f, 2));                     // a holder stays whatever its distance
        // 10 now reports 50 m, so 11 at 8 m displaces it.
        Assert.True(s.Admit(1, 11, 8, 0.3f, 2));                      // now 10 is the farthest
        // Listener 2 has separate slots.
        Assert.True(s.Admit(2, 13, 99, 0.3f, 1));
        Assert.True(s.Admit(1, 20, 100, 1f, 2) && s.Admit(1, 21, 100, 1f, 2));   // the old slots lapsed
        // A slot count of 0 still admits one speaker.
        Assert.True(s.Admit(3, 10, 5, 0, 0)); Assert.False(s.Admit(3, 11, 9, 0, 0));
        // Forgetting speaker 10 frees listener 3's slot.
        s.Forget(10);
        Assert.True(s.Admit(3, 11, 9, 0, 0));
        // At time 1, speakers 20 and 21 hold both of listener 1's slots, so the next admits
        // succeed only because forgetting 1 cleared that listener's slots.
        s.Forget(1);
        Assert.True(s.Admit(1, 30, 100, 1f, 2) && s.Admit(1, 31, 100, 1f, 2));

        // Each id spends a byte allowance of up to 16384 at a time.
        var b = new VoiceBudget();
        // A full allowance goes in one go, after which even one byte is refused, while id 2 has
        // its own allowance.
        Assert.True(b.Take(1, 16384, 0)); Assert.False(b.Take(1, 1, 0)); Assert.True(b.Take(2, 16384, 0));
        // One second later, 12288 bytes have come back.
        Assert.False(b.Take(1, 12289, 1)); Assert.True(b.Take(1, 12288, 1));   // a refusal costs nothing
        // The allowance never refills past 16384, however long the wait.
        Assert.False(b.Take(1, 16385, 100)); Assert.True(b.Take(1, 16384, 100));
        // Forgetting an id restores its full allowance at once.
        b.Forget(1);
        Assert.True(b.Take(1, 16384, 100));
    }

    [Fact]
    public void VoiceKeysAndGate()
    {
        var k = new VoiceKeys();
        VoiceChannel ch;
        // The arguments are: mode, proximity and radio held, proximity and radio pressed, typing,
        // radio allowed, hang-over delay and time; the channel used comes back through ch.
        bool U(VoiceTalkMode m, float now, bool ph = false, bool rh = false, bool pd = false, bool rd = false, bool typing = false, bool radio = true, float delay = 0.3f)
            => k.Update(m, ph, rh, pd, rd, typing, radio, delay, now, out ch);
        var H = VoiceTalkMode.Hold; var T = VoiceTalkMode.Toggle;
        Assert.True(U(H, 0, ph: true)); Assert.Equal(VoiceChannel.Proximity, ch);
        // Holding both keys talks on radio.
        Assert.True(U(H, 0.1f, ph: true, rh: true)); Assert.Equal(VoiceChannel.Radio, ch);
        // After release, talking goes on for the 0.3 s delay: at 0.3, 0.2 s after the last hold,
        // it is still on radio.
        Assert.True(U(H, 0.3f)); Assert.Equal(VoiceChannel.Radio, ch);   // hangover keeps the last channel
        // At 0.45 the hang-over has ended; typing blocks a held key, and so does a radio key while
        // radio is not allowed.
        Assert.False(U(H, 0.45f)); Assert.False(U(H, 1, ph: true, typing: true)); Assert.False(U(H, 2, rh: true, radio: false));
        k.Reset();
        // Reset drops any hang-over and returns the channel to proximity.
        Assert.False(U(H, 2)); Assert.Equal(VoiceChannel.Proximity, ch);
        // In toggle mode, a proximity press latches talking on, and it stays on with no key held.
        Assert.True(U(T, 3, pd: true, delay: 0)); Assert.True(U(T, 4, delay: 0));
        // A radio press switches the latch to radio and clears the proximity latch.
        Assert.True(U(T, 5, rd: true, delay: 0)); Assert.Equal(VoiceChannel.Radio, ch); Assert.False(k.ProxOn);
        // Disallowing radio ends talking and clears the radio latch.
        Assert.False(U(T, 6, radio: false, delay: 0)); Assert.False(k.RadioOn);
        // Presses made while typing are ignored, so the latch stays on at 8.
        Assert.True(U(T, 7, pd: true, delay: 0)); Assert.True(U(T, 8, pd: true, typing: true, delay: 0));
        // The next proximity press unlatches, and the one after latches again.
        Assert.False(U(T, 9, pd: true, delay: 0)); Assert.True(U(T, 10, pd: true, delay: 0));
        Assert.False(U(H, 11, delay: 0)); Assert.False(k.ProxOn);     // leaving toggle mode drops the latch

        var g = new VoiceGate();
        // Levels are in dB; -50 is below the -40 threshold and -40 equals it, so the threshold is
        // inclusive.
        Assert.False(g.Update(-50, -40, 0)); Assert.True(g.Update(-40, -40, 1));
        // Quiet input keeps the gate open 0.3 s later but not 0.5 s later.
        Assert.True(g.Update(-90, -40, 1.3f)); Assert.False(g.Update(-90, -40, 1.5f));
        // Reset shuts the gate at once, so quiet input right after stays closed.
        Assert.True(g.Update(-10, -40, 2)); g.Reset(); Assert.False(g.Update(-90, -40, 2.1f));
    }

    [Fact]
    public void VoiceWireRoundTripsAndRefusals()
    {
        byte[] data = { 1, 2, 3, 4, 5 };
        var w = new PWriter();
        // Only the first 3 of the 5 bytes are written.
        VC.WriteUp(w, VoiceChannel.Radio, 65535, data, 3);
        var r = new PReader(w.Segment);
        // The channel, the largest sequence number and the 3 bytes all read back.
        Assert.True(VC.ReadUp(ref r, out var ch, out ushort seq, out var got));
        Assert.Equal((VoiceChannel.Radio, (ushort)65535), (ch, seq)); Assert.Equal(new byte[] { 1, 2, 3 }, got.ToArray());
        // Builds an upstream frame by hand: a channel byte, a 16-bit sequence number, then n
        // payload bytes.
        bool Up(byte c, int n) { var x = new PWriter(); x.U8(c); x.U16(1); x.Raw(new ArraySegment<byte>(new byte[n])); var rr = new PReader(x.Segment); return VC.ReadUp(ref rr, out _, out _, out _); }
        // Payloads must be 1 to MaxChunkBytes long, and a channel byte of 2 is refused.
        Assert.True(Up(0, VC.MaxChunkBytes)); Assert.False(Up(0, VC.MaxChunkBytes + 1)); Assert.False(Up(0, 0)); Assert.False(Up(2, 10));

        // Reset lets the writer be reused.
        w.Reset();
        // A negative speaker id is carried through, and the segment's offset is kept, so bytes 2
        // to 4 are sent.
        VC.WriteDown(w, -7, VR.Dead, 513, new ArraySegment<byte>(data, 1, 3));
        r = new PReader(w.Segment);
        Assert.True(VC.ReadDown(ref r, out int spk, out var route, out seq, out got));
        Assert.Equal((-7, VR.Dead, (ushort)513), (spk, route, seq)); Assert.Equal(new byte[] { 2, 3, 4 }, got.ToArray());
        bool Down(VR rt, int n) { var x = new PWriter(); VC.WriteDown(x, 1, rt, 1, new ArraySegment<byte>(new byte[n])); var rr = new PReader(x.Segment); return VC.ReadDown(ref rr, out _, out _, out _, out _); }
        // The Self route is valid on the wire.
        Assert.True(Down(VR.Self, 1)); Assert.True(Down(VR.Proximity, VC.MaxChunkBytes));
        // None, an undefined route value, an empty payload and an oversized payload are all
        // refused.
        Assert.False(Down(VR.None, 10)); Assert.False(Down((VR)7, 10)); Assert.False(Down(VR.Radio, 0)); Assert.False(Down(VR.Radio, VC.MaxChunkBytes + 1));
    }

    [Fact]
    public void OpenMicCalibrationAndDecodeRate()
    {
        // Takes a list of level readings in dB and returns an open-mic threshold, or NaN.
        float Cal(IEnumerable<float> v) => VC.CalibrateOpenMic(v.ToList());
        // Nine readings at -50 and five at -95 yield no threshold.
        Assert.True(float.IsNaN(Cal(Enumerable.Repeat(-50f, 9).Concat(Enumerable.Repeat(-95f, 5)))));
        Assert.Equal(-44f, Cal(Enumerable.Range(30, 11).Select(i => (float)-i).Append(-100f)));   // 20th percentile -38, less 6 dB
        // The result is rounded to whole dB: -40.4 - 6 = -46.4 becomes -46.
        Assert.Equal(-46f, Cal(Enumerable.Repeat(-40.4f, 10)));
        // Thresholds are kept within -70 to -10, so 0 gives -10 and -85 gives -70.
        Assert.Equal(-10f, Cal(Enumerable.Repeat(0f, 10))); Assert.Equal(-70f, Cal(Enumerable.Repeat(-85f, 10)));
        // Decode rates are kept within 11025 to 48000.
        Assert.Equal(11025, VC.DecodeRate(8000)); Assert.Equal(44100, VC.DecodeRate(44100)); Assert.Equal(48000, VC.DecodeRate(96000));
    }

    // ---- Ready ----

    [Fact]
    public void ReadyCountSummaryAndToggleLimit()
    {
        RvPlayer P(int conn, string name, bool ready) => new RvPlayer { Conn = conn, Name = name, Ready = ready };
        // Connection 0 is the host here, and a null entry is in the list.
        var players = new List<RvPlayer> { P(0, "Host", false), P(1, "A", true), P(2, "B", false), null, P(3, "C", false) };
        var waiting = new List<string> { "stale" };
        // The host and the null entry are left out: 1 ready of 3, and the waiting list is cleared
        // of its old entry before the unready names are added.
        Assert.Equal(1, ReadyCore.Count(players, 0, out int total, waiting));
        Assert.Equal(3, total); Assert.Equal(new[] { "B", "C" }, waiting);
        Assert.False(ReadyCore.AllReady(players, 0));
        // The host's own state is ignored, so a not-ready host with everyone else ready counts as
        // all ready, and so does a host alone.
        Assert.True(ReadyCore.AllReady(new List<RvPlayer> { P(0, "Host", false), P(1, "A", true) }, 0));
        Assert.True(ReadyCore.AllReady(new List<RvPlayer> { P(0, "Host", false) }, 0));
        Assert.Equal("No other players yet", ReadyCore.Summary(0, 0, null, 3));
        Assert.Equal("READY 2/2", ReadyCore.Summary(2, 2, new List<string>(), 3));
        // The last argument limits how many waiting names are listed, and the rest are counted
        // after a plus sign.
        Assert.Equal("READY 1/4\nWaiting: B, C +1", ReadyCore.Summary(1, 4, new[] { "B", "C", "D" }, 2));
        // A limit of 0 still lists one name.
        Assert.Equal("READY 0/2\nWaiting: B +1", ReadyCore.Summary(0, 2, new[] { "B", "C" }, 0));
        Assert.Equal("READY 1/3\nWaiting: B, C", ReadyCore.Summary(1, 3, new[] { "B", "C" }, 3));

        // Starting at -100 puts the first toggle in a new window.
        float start = -100f; int count = 0;
        // Six toggles fit in one window, at times 0 to 5.
        for (int i = 0; i < 6; i++) Assert.True(ReadyCore.AllowToggle(ref start, ref count, i));
        // The seventh is refused anywhere before 10 s after the window began.
        Assert.False(ReadyCore.AllowToggle(ref start, ref count, 6)); Assert.False(ReadyCore.AllowToggle(ref start, ref count, 9.9f));
        // At 10 a new window opens, with start 10 and count 1.
        Assert.True(ReadyCore.AllowToggle(ref start, ref count, 10)); Assert.Equal((10f, 1), (start, count));
    }

    [Fact]
    public void MatchChangedCoversMapModeRulesOptionsAndCycle()
    {
        MatchSettings Base(bool cycle = false)
        {
            // Every asserted change below is made to a clone of this base, so the two differ only
            // by that edit.
            var m = new MatchSettings { MapName = "Island", ModeName = "Point Match", UseCycle = cycle };
            m.ModeOptions["Point Match"] = new List<ModeOpt> { new ModeOpt { Id = "a", Type = 1, I = 1 } };
            m.Cycle.Add(new CycleEntry { Map = "River", Mode = "Point Match" });
            return m;
        }
        bool Changed(Action<MatchSettings> edit, bool cycle = false) { var a = Base(cycle); var b = a.Clone(); edit(b); return ReadyCore.MatchChanged(a, b); }
        // Both null counts as no change and one null as a change; two separately built equal
        // settings count as unchanged, so values are compared rather than references.
        Assert.False(ReadyCore.MatchChanged(null, null)); Assert.True(ReadyCore.MatchChanged(Base(), null)); Assert.False(ReadyCore.MatchChanged(Base(), Base()));
        // Lobby name, player cap, voice range and cycle entries, while the cycle is off, do not
        // count as changes.
        Assert.False(Changed(m => { m.LobbyName = "x"; m.MaxPlayers = 3; m.VoiceRange = 99; m.Cycle[0].Map = "Island"; }));
        // Options for a mode other than the current one are ignored.
        Assert.False(Changed(m => m.ModeOptions["Other"] = new List<ModeOpt> { new ModeOpt { Id = "b" } }));
        Assert.True(Changed(m => m.MapName = "River")); Assert.True(Changed(m => m.Bots1 = 3));
        Assert.True(Changed(m => m.Night = true)); Assert.True(Changed(m => m.AllWeapons = true));
        // Editing an option of the current mode, or turning the cycle on, counts as a change.
        Assert.True(Changed(m => m.ModeOptions["Point Match"][0].I = 2)); Assert.True(Changed(m => m.UseCycle = true));
        // Once the cycle is on, its entries and its index count too.
        Assert.True(Changed(m => m.Cycle[0].Night = true, true)); Assert.True(Changed(m => m.CycleIndex = 1, true));
    }

    [Fact]
    public void ReadyCountdownCountsWholeSecondsAndFiresOnce()
    {
        var c = new ReadyCountdown();
        bool fire;
        // The arguments are: all ready, time and length; the result is whole seconds left, or -1
        // when idle.
        Assert.Equal(-1, c.Update(false, 0, 5, out fire)); Assert.False(fire);
        // Seconds round up, so 4.5 s left still shows 5.
        Assert.Equal(5, c.Update(true, 10, 5, out fire)); Assert.Equal(5, c.Update(true, 10.5f, 5, out fire));
        // At 14.2, 0.8 s is left, which rounds up to 1 without firing.
        Assert.Equal(1, c.Update(true, 14.2f, 5, out fire)); Assert.False(fire);
        // Time out shows 0 and fires once.
        Assert.Equal(0, c.Update(true, 15, 5, out fire)); Assert.True(fire);
        // After firing it stays idle while everyone remains ready.
        Assert.Equal(-1, c.Update(true, 16, 5, out fire)); Assert.False(fire);
        // Losing readiness stops the count, and regaining it starts a full count.
        Assert.Equal(-1, c.Update(false, 17, 5, out fire)); Assert.Equal(5, c.Update(true, 18, 5, out fire));
        Assert.Equal(-1, c.Update(false, 19, 5, out fire)); Assert.Equal(5, c.Update(true, 20, 5, out fire));   // an interruption restarts the full count
        // A negative length fires at once.
        c.Reset(); Assert.Equal(0, c.Update(true, 21, -3, out fire)); Assert.True(fire);
        c.Reset(); Assert.Equal(3, c.Update(true, 22, 3, out fire));
    }

    // ---- Map cycles and hotkeys ----

    [Fact]
    public void MapCyclesSafeNamesSaveListAndLoadBack()
    {
        // Characters other than letters, digits, spaces, hyphens and underscores are dropped, path
        // separators and dots included; the name is then trimmed, empty names become Default, and
        // names are cut to 48 characters.
        foreach (var (name, safe) in new[] { ("My Cycle!", "My Cycle"), ("../etc/pass.wd", "etcpasswd"), ("  Ünï-co_de 2 ", "Ünï-co_de 2"),
            (" .. ", "Default"), (null, "Default"), (new string('x', 60), new string('x', 48)),
            (new string('x', 47) + " y", new string('x', 47)) })   // no trailing space after the cut: Load finds what Save wrote
            Assert.Equal(safe, MapCycleStore.SafeName(name));

        // Redirects the private static config folder to a temporary folder, so files are written
        // only there.
        FieldInfo dirField = typeof(ValsaVanPlugin).GetField("ConfigDir", BindingFlags.Static | BindingFlags.NonPublic);
        object oldDir = dirField.GetValue(null);
        ModManager oldMods = ModManager.instance;
        // A fresh folder each run keeps runs apart.
        string dir = Path.Combine(Path.GetTempPath(), "valsavan-cycles-" + Guid.NewGuid().ToString("N"));
        // Flattens an entry to one string so whole cycles compare in a single assert.
        string Row(CycleEntry e) => e.Map + "|" + e.Mode + "|" + e.Night + "|" + e.Workshop + "|" + e.ModTitle;
        try
        {
            dirField.SetValue(null, dir);
            ModManager.instance = new ModManager();                 // an empty library: no map is re-resolved
            // Before anything is saved there are no names, and loading an unknown cycle gives an
            // empty list.
            Assert.Empty(MapCycleStore.Names()); Assert.Empty(MapCycleStore.Load("Nothing"));
            var cycle = new List<CycleEntry>
            {
                new CycleEntry { Map = "Tab\tMap", Mode = "Line\r\nMode", Night = true, Workshop = 2871134023UL, ModTitle = "Pack\tOne" },
                new CycleEntry { Map = "River", Mode = "Battalion", ModTitle = null },
            };
            // The slash is dropped from the name, so the cycle is stored as Weekend; an empty
            // cycle saves too.
            Assert.True(MapCycleStore.Save("Week/end", cycle)); Assert.True(MapCycleStore.Save("alpha", new List<CycleEntry>()));
            // Names are sorted without regard to case, so alpha comes before Weekend.
            Assert.Equal(new[] { "alpha", "Weekend" }, MapCycleStore.Names());
            // Tabs, carriage returns and line feeds inside fields each become one space, and a
            // null title reads back as empty.
            Assert.Equal(new[] { "Tab Map|Line  Mode|True|2871134023|Pack One", "River|Battalion|False|0|" }, MapCycleStore.Load("Weekend").Select(Row));
            Assert.Empty(MapCycleStore.Load("alpha"));
            // A hand-written file tests the reader on its own: comment lines, blank lines and a
            // line with a single field are skipped.
            File.WriteAllLines(Path.Combine(MapCycleStore.Dir, "Hand.txt"), new[]
                { "# comment\tx", "", "OnlyMap", "Map\tMode", "Map2\tMode2\t1\tnotanumber\tTitle", "Map3\tMode3\tyes\t7" });
            // The Night field is true for 1 but not for yes, a workshop field that is not a number
            // reads as 0, and the title may be left off.
            Assert.Equal(new[] { "Map|Mode|False|0|", "Map2|Mode2|True|0|Title", "Map3|Mode3|False|7|" }, MapCycleStore.Load("Hand").Select(Row));
        }
        finally
        {
            // Restores the folder and the mod manager before deleting the temporary files.
            dirField.SetValue(null, oldDir);
            ModManager.instance = oldMods;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void KeyConflictsAndResolution()
    {
        // The text expected for keys that are held back from use.
        const string Reserved = "reserved for menus, chat or the Steam overlay";
        // Game bindings seen in this test: G, U and Return.
        var game = new Dictionary<KeyCode, string> { [KeyCode.G] = "Call", [KeyCode.U] = "Use", [KeyCode.Return] = "OpenLoadout" };
        // None is reported as no key at all.
        Assert.Equal("no key", GameKeyMap.Conflict(KeyCode.None, game));
        // Return and F12 are held back even with no binding map.
        Assert.Equal(Reserved, GameKeyMap.Conflict(KeyCode.Return, game)); Assert.Equal(Reserved, GameKeyMap.Conflict(KeyCode.F12, null));
        // A key bound in the game reports the action bound to it.
        Assert.Equal("Ravenfield control (Call)", GameKeyMap.Conflict(KeyCode.G, game));
        // A is flagged as a built-in shortcut even without a map.
        Assert.Equal("Ravenfield built-in shortcut", GameKeyMap.Conflict(KeyCode.A, null));
        // Without a map, G has no conflict, and J is free in either case.
        Assert.Null(GameKeyMap.Conflict(KeyCode.G, null)); Assert.Null(GameKeyMap.Conflict(KeyCode.J, game));

        string[] labels = { "a", "b", "c", "d", "e" };
        var changes = new List<string>();
        // The first J is kept, and the second J is a duplicate and moves to H; G becomes P rather
        // than J, because J is already wanted by another slot.
        Assert.Equal(new[] { KeyCode.P, KeyCode.J, KeyCode.H, KeyCode.Insert, KeyCode.K },
            GameKeyMap.Resolve(new[] { KeyCode.G, KeyCode.J, KeyCode.J, KeyCode.Insert, KeyCode.F12 }, game, labels, changes));
        // Each change is logged as label, old key, new key and the reason.
        Assert.Equal(new[] { "a: G -> P (Ravenfield control (Call))", "c: J -> H (same key as another ValsaVan hotkey)", "e: F12 -> K (" + Reserved + ")" }, changes);
        // On its own, G moves to J, and a null change list is allowed.
        Assert.Equal(new[] { KeyCode.J }, GameKeyMap.Resolve(new[] { KeyCode.G }, game, labels, null));
        // Binds every candidate key, so no replacement is free.
        var full = GameKeyMap.Candidates.ToDictionary(k => k, k => "x");
        full[KeyCode.G] = "Call";
        changes.Clear();
        // G keeps its key and a message says so, while F5 keeps its place and adds no entry.
        Assert.Equal(new[] { KeyCode.G, KeyCode.F5 }, GameKeyMap.Resolve(new[] { KeyCode.G, KeyCode.F5 }, full, labels, changes));
        Assert.Equal(new[] { "a: no free key available for G (Ravenfield control (Call))" }, changes);
    }

    [Fact]
    public void UsedByOtherValsaVanKeySkipsItself()
    {
        // Snapshots every mutable public static field of Cfg, since Bind replaces them, and puts
        // them back in finally.
        var fields = typeof(Cfg).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => !f.IsLiteral && !f.IsInitOnly).ToArray();
        var saved = fields.Select(f => f.GetValue(null)).ToArray();
        string dir = Path.Combine(Path.GetTempPath(), "valsavan-keys-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Binds to a new config file in the temporary folder.
            Cfg.Bind(new ConfigFile(Path.Combine(dir, "keys.cfg"), false));
            Cfg.ChatKey.Value = KeyCode.O;
            // A key is not reported as clashing with the entry it belongs to.
            Assert.Null(GameKeyMap.UsedByOtherValsaVanKey(KeyCode.O, Cfg.ChatKey));
            // The same key checked for another entry names the entry that already holds it.
            Assert.Equal("already ValsaVan's chat key", GameKeyMap.UsedByOtherValsaVanKey(KeyCode.O, Cfg.TeamChatKey));
            // With no entry to skip, every entry is checked, and the radio key's own value is
            // reported.
            Assert.Equal("already ValsaVan's team radio key", GameKeyMap.UsedByOtherValsaVanKey(Cfg.VoiceRadioKey.Value, null));
            Assert.Null(GameKeyMap.UsedByOtherValsaVanKey(KeyCode.F5, Cfg.ChatKey));
        }
        finally
        {
            // Restores each field to its saved value, then removes the temporary folder.
            for (int i = 0; i < fields.Length; i++) fields[i].SetValue(null, saved[i]);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
