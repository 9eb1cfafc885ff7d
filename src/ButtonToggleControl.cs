using System;
using System.Drawing;
using System.Windows.Forms;

namespace ButtonToggleControl
{
    public enum EventTypeButton
    {
        EventUp,
        EventDown
    }

    public class MyEventArgs : EventArgs
    {
        public EventTypeButton Event;

        public MyEventArgs(EventTypeButton ev)
        {
            Event = ev;
        }
    }

    public delegate void MyEventHandler(object sender, MyEventArgs e);

    /// <summary>
    /// Two-state button painted from eight images: up, hover, down and disabled for the
    /// RecordForbidden state, then the same four for the Record state. A click while enabled flips
    /// State and raises EventButton, with EventDown on going to Record and EventUp on going back.
    /// Setting State from code raises nothing.
    /// </summary>
    public class ToggleButton : ButtonControl.ImageButton
    {
        public enum ToggleState
        {
            Record,
            RecordForbidden
        }

        private Image[] images = null;
        private ToggleState state = ToggleState.RecordForbidden;
        private bool pressed = false;

        public event MyEventHandler EventButton;

        public ToggleState State
        {
            get { return state; }
            set { state = value; Invalidate(); }
        }

        public void SetButtonImage(Image[] imgs)
        {
            images = imgs;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            pressed = Enabled;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!pressed || !Enabled)
                return;

            pressed = false;
            Invalidate();

            // The click comes on release, and only over the button
            if (!ClientRectangle.Contains(e.Location))
                return;

            State = (state == ToggleState.Record) ? ToggleState.RecordForbidden : ToggleState.Record;
            if (EventButton != null)
                EventButton(this, new MyEventArgs((state == ToggleState.Record) ? EventTypeButton.EventDown : EventTypeButton.EventUp));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (images != null)
            {
                int i = (state == ToggleState.Record) ? 4 : 0;
                if (!Enabled)
                    i += 3;
                else if (pressed)
                    i += 2;
                else if (hover)
                    i += 1;
                e.Graphics.DrawImage(images[i], ClientRectangle);
            }

            PaintText(e.Graphics);
        }
    }
}
