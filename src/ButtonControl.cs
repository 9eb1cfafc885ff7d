/*
 * Gives image-faced buttons hover tracking and centred text, and adds a push button that raises
 * mouse and click events. ImageButton keeps the hover flag and draws the text; Button picks a face
 * image from enabled state, press state and hover, then paints an optional colour wash, a centred
 * icon and the text over it. Pressing sets State to EventMouseDown and releasing sets it back to
 * EventUp. Each step raises EventMouse, and a release inside the client area also raises
 * EventButton. While disabled, pressing and releasing change nothing and raise nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ButtonControl
{
    public enum EventTypeButton
    {
        EventUp,
        EventDown,
        EventMouseDown,
        EventMouseUp
    }

    public enum ButtonProperty
    {
        PropertyPaintDisabled
    }

    public class MyEventArgs : EventArgs
    {
        public EventTypeButton Event;

        public MyEventArgs(EventTypeButton ev)
        {
            Event = ev;
        }
    }

    public class MyMouseEventArgs : EventArgs
    {
        public EventTypeButton Event;

        public MyMouseEventArgs(EventTypeButton ev)
        {
            Event = ev;
        }
    }

    public delegate void MyEventHandler(object sender, MyEventArgs e);
    public delegate void MyMouseEventHandler(object sender, MyMouseEventArgs e);

    /// <summary>
    /// The part Button and ButtonToggleControl.ToggleButton share: ButtonText drawn over the face,
    /// and whether the mouse is over the button, which picks the hover image.
    /// </summary>
    public class ImageButton : Control
    {
        /// <summary>
        /// Set by mouse enter and leave and read by derived classes when they pick a face image.
        /// </summary>
        protected bool hover = false;
        private string buttontext = "";

        public ImageButton()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        }

        public string ButtonText
        {
            get { return buttontext; }
            set { buttontext = value; Invalidate(); }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Does nothing for null or empty text. Paint methods call it last, so the text lands on
        /// top of every image.
        /// </summary>
        protected void PaintText(Graphics g)
        {
            if (!string.IsNullOrEmpty(buttontext))
                TextRenderer.DrawText(g, buttontext, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Button painted from four images: up, hover, down and disabled. Pressing raises EventMouse
    /// with EventMouseDown and releasing raises it with EventMouseUp; a release over the button is
    /// a click and raises EventButton with EventDown. State is EventMouseDown while pressed.
    /// </summary>
    public class Button : ImageButton
    {
        private Image[] images = null;
        private bool paintdisabled = false;
        private Image buttonimage = null;
        private Color colorizewith = Color.Empty;
        private ToolTip tooltip = null;

        public event MyEventHandler EventButton;
        public event MyMouseEventHandler EventMouse;

        public Button()
        {
            tooltip = new ToolTip();
            State = EventTypeButton.EventUp;
        }

        /// <summary>
        /// Public setter: code can force the pressed face, and it shows until the next mouse
        /// release.
        /// </summary>
        public EventTypeButton State { get; set; }

        public Image ButtonImage
        {
            get { return buttonimage; }
            set { buttonimage = value; Invalidate(); }
        }

        public Color ColorizeWith
        {
            get { return colorizewith; }
            set { colorizewith = value; Invalidate(); }
        }

        public string Tooltip
        {
            get { return tooltip.GetToolTip(this); }
            set { tooltip.SetToolTip(this, value); }
        }

        /// <summary>
        /// OnPaint reads indexes 0 to 3, so the array needs at least four images.
        /// </summary>
        public void SetImages(Image[] imgs)
        {
            images = imgs;
            Invalidate();
        }

        /// <summary>
        /// Only PropertyPaintDisabled is stored, but any call repaints.
        /// </summary>
        public void SetProperty(ButtonProperty property, bool value)
        {
            if (property == ButtonProperty.PropertyPaintDisabled)
                paintdisabled = value;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A disabled button keeps its State and raises no events.
            if (!Enabled)
                return;

            State = EventTypeButton.EventMouseDown;
            Invalidate();
            if (EventMouse != null)
                EventMouse(this, new MyMouseEventArgs(EventTypeButton.EventMouseDown));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!Enabled)
                return;

            State = EventTypeButton.EventUp;
            Invalidate();
            if (EventMouse != null)
                EventMouse(this, new MyMouseEventArgs(EventTypeButton.EventMouseUp));

            // The click comes on release, and only over the button
            if (ClientRectangle.Contains(e.Location) && EventButton != null)
                EventButton(this, new MyEventArgs(EventTypeButton.EventDown));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Checks run in this order: disabled face, pressed face, hover face, up face. The
            // disabled face is used only when PaintDisabled is set. Otherwise a disabled button
            // falls through, and under the mouse it shows images[1], the hover face.
            if (images != null)
            {
                Image face = images[0];
                if (!Enabled && paintdisabled)
                    face = images[3];
                else if (State == EventTypeButton.EventMouseDown)
                    face = images[2];
                else if (hover)
                    face = images[1];
                e.Graphics.DrawImage(face, ClientRectangle);
            }

            // Color.Empty means no wash. Any other colour is filled over the whole face, so only a
            // translucent colour lets the image show through.
            if (colorizewith != Color.Empty)
            {
                using (SolidBrush brush = new SolidBrush(colorizewith))
                    e.Graphics.FillRectangle(brush, ClientRectangle);
            }

            // Centred with integer division. For example, a 40-wide button and a 24-wide icon give
            // x = (40 - 24) / 2 = 8. An icon larger than the button gets a negative offset and is
            // clipped on both sides.
            if (buttonimage != null)
                e.Graphics.DrawImage(buttonimage, (Width - buttonimage.Width) / 2, (Height - buttonimage.Height) / 2);

            PaintText(e.Graphics);
        }
    }
}
