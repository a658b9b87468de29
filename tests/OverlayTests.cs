/*
 * Exercises MpvOverlay directly without showing it: label lookup with a number filled in, when the
 * next-episode card shows, when the sleep timer fires, and how taps turn into actions or are
 * swallowed while locked. Probe paints into an offscreen bitmap to lay out the controls, then taps
 * a control's centre by id through the overlay's own mouse handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

// The player overlay's own rules, on the real class (its window is never shown).
public class OverlayTests
{
    // Clicks go through the overlay's own mouse handlers, at the places its last paint laid out.
    sealed class Probe : MpvOverlay
    {
        /// <summary>
        /// Each action string OnAction receives, in order.
        /// </summary>
        public readonly List<string> Acts = new List<string>();

        public Probe() : base("web")
        {
            OnAction = a => Acts.Add(a);
            // Fixed size and scale with controls shown, so the layout does not depend on any
            // screen.
            Bounds = new Rectangle(0, 0, 1280, 720);
            UiScale = 1f;
            ShowCtl = true;
        }

        /// <summary>
        /// Place only knows what this paint laid out, so call it before tapping and again after
        /// anything that changes the controls.
        /// </summary>
        public void Lay()
        {
            using (var bmp = new Bitmap(Width, Height))
            using (var g = Graphics.FromImage(bmp))
                Draw(g);
        }

        public void Tap(string id)
        {
            Rectangle r = Place(id);
            Assert.False(r.IsEmpty, id + " is not laid out");
            // A press and release at the centre of the control counts as one tap.
            var e = new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0);
            OnMouseDown(e);
            OnMouseUp(e);
        }
    }

    [Fact]
    public void LabelsTranslateAndFillInTheNumber()
    {
        using (var o = new MpvOverlay("web"))
        {
            Assert.Equal("Legendas", o.L("Legendas"));
            Assert.Equal("Faixa 2", o.L("Faixa %d", 2));
            // Labels maps each built-in text to its replacement, and %d still takes the number
            // afterwards.
            o.Labels["Legendas"] = "Subtitles";
            o.Labels["Faixa %d"] = "Track %d";
            Assert.Equal("Subtitles", o.L("Legendas"));
            Assert.Equal("Track 3", o.L("Faixa %d", 3));
        }
    }

    [Fact]
    public void CardShowsOnlyNearTheEndOfAnEpisodeWithANext()
    {
        // At 500 of 600 there are 100 seconds left and no card; at 590, with 10 left, the card
        // shows.
        using (var o = new MpvOverlay("web") { NextLabel = "E3", Dur = 600, Pos = 500 })
        {
            Assert.False(o.CardOn);
            o.Pos = 590;
            Assert.True(o.CardOn);
            // Live playback, a switched-off next, or an empty next label each hide the card.
            o.Live = true;
            Assert.False(o.CardOn);
            o.Live = false;
            o.NextOff = true;
            Assert.False(o.CardOn);
            o.NextOff = false;
            o.NextLabel = "";
            Assert.False(o.CardOn);
        }
    }

    [Fact]
    public void SleepIsDueOnceAtItsTimeOrAtTheEpisodeEnd()
    {
        using (var o = new MpvOverlay("web") { Dur = 600, Pos = 100 })
        {
            // No SleepAt set means nothing is due.
            Assert.False(o.SleepDue());
            o.SleepAt = DateTime.Now.AddMinutes(15);
            Assert.False(o.SleepDue());
            o.SleepAt = DateTime.Now.AddSeconds(-1);
            Assert.True(o.SleepDue());
            // Once reported, a passed time is not due again.
            Assert.False(o.SleepDue());

            o.SleepEnd = true;
            Assert.False(o.SleepDue());
            o.Pos = 599.5;
            // Half a second before the end of a 600-second episode, the end-of-episode sleep is
            // due once.
            Assert.True(o.SleepDue());
            Assert.False(o.SleepDue());
        }
    }

    [Fact]
    public void ButtonsGiveTheirActionsAndNothingWhileLocked()
    {
        using (var o = new Probe())
        {
            o.Lay();
            o.Tap("pp");
            o.Tap("fs");
            // Opening the speed menu gives no action of its own; it is laid out again so its
            // choices get places.
            o.Tap("m:spd");
            o.Lay();
            o.Tap("spd:1.5");
            Assert.Equal(new[] { "pp", "fs", "spd:1.5" }, o.Acts);

            o.Acts.Clear();
            o.Tap("lock");
            Assert.True(o.Locked);
            o.Tap("pp");
            o.Tap("fs");
            Assert.Empty(o.Acts);
            // Laid out again in its locked state so the lock button can be tapped to unlock.
            o.Lay();
            o.Tap("lock");
            Assert.False(o.Locked);
        }
    }
}
