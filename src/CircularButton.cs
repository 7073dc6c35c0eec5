/*
 * Makes a button round: each paint clips the button to the ellipse inscribed in its client area,
 * so clicks and drawing outside that ellipse are cut away.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace LuciaWindowsApplication
{
    public class CircularButton : Button
    {
        protected override void OnPaint(PaintEventArgs pevent)
        {
            using (GraphicsPath buttonPath = new GraphicsPath())
            {
                Rectangle newRectangle = new Rectangle(0, 0, this.ClientSize.Width, this.ClientSize.Height);
                buttonPath.AddEllipse(newRectangle);
                // A non-square button becomes an oval, since the ellipse fills the whole client
                // rectangle.
                this.Region = new Region(buttonPath);
            }
            base.OnPaint(pevent);
        }
    }
}
