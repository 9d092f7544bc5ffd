/*
 * Shows a dialog over a blurred, tinted copy of its owner's screen area. The copy sits in a
 * borderless backdrop form that owns the dialog. If the owner is not a visible, undisposed Form,
 * the dialog is shown plainly. While the dialog is open the owner is disabled; afterwards its
 * earlier enabled state is restored and it is reactivated.
 */
using System; using System.Drawing; using System.Windows.Forms;
namespace Zalnetra.DoorWindowSchedules.ViewCreator;
internal static class ModalBackdrop
{
 internal static DialogResult ShowDialog(IWin32Window ownerWindow,Form dialog)
 {
  Form owner=ownerWindow as Form;if(owner==null||owner.IsDisposed||!owner.Visible)return dialog.ShowDialog(ownerWindow);
  // The capture copies screen pixels at the owner's bounds, so it includes whatever is drawn on
  // screen there at that moment.
  Rectangle bounds=owner.Bounds;using(Bitmap captured=Capture(bounds))using(Bitmap overlay=BlurAndTint(captured,owner.BackColor)){
  using(Form backdrop=new Form()){
   // The backdrop gets its own clone of the bitmap, because `overlay` is disposed when its using
   // block ends. `ownerWasEnabled` is recorded so the finally block can restore it.
   backdrop.Name="modalBackdrop";backdrop.FormBorderStyle=FormBorderStyle.None;backdrop.StartPosition=FormStartPosition.Manual;backdrop.Bounds=bounds;backdrop.ShowInTaskbar=false;backdrop.ControlBox=false;backdrop.BackgroundImage=(Bitmap)overlay.Clone();backdrop.BackgroundImageLayout=ImageLayout.Stretch;backdrop.TopMost=owner.TopMost;bool ownerWasEnabled=owner.Enabled;
   // `Update` paints the backdrop before the modal loop starts. Showing the dialog with the
   // backdrop as owner centers it over the blurred image.
   try{owner.Enabled=false;backdrop.Show(owner);backdrop.Update();dialog.StartPosition=FormStartPosition.CenterParent;return dialog.ShowDialog(backdrop);}
   finally{if(!backdrop.IsDisposed)backdrop.Close();if(!owner.IsDisposed){owner.Enabled=ownerWasEnabled;owner.Activate();}}
  }}
 }
 private static Bitmap Capture(Rectangle bounds)
 {Bitmap bitmap=new Bitmap(Math.Max(1,bounds.Width),Math.Max(1,bounds.Height));using(Graphics graphics=Graphics.FromImage(bitmap))graphics.CopyFromScreen(bounds.Location,Point.Empty,bounds.Size,CopyPixelOperation.SourceCopy);return bitmap;}
 private static Bitmap BlurAndTint(Bitmap source,Color background)
 {
  // The blur is a downscale by 12 followed by a smooth upscale: 1200×800 becomes 100×66, then is
  // stretched back to 1200×800. The Max calls keep the small bitmap at least 1×1.
  int divisor=12;using(Bitmap small=new Bitmap(Math.Max(1,source.Width/divisor),Math.Max(1,source.Height/divisor))){using(Graphics graphics=Graphics.FromImage(small)){graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;graphics.DrawImage(source,new Rectangle(0,0,small.Width,small.Height));}
   // The background counts as dark when R+G+B is under 360 (average below 120). Dark backgrounds
   // get a black overlay at alpha 92, light ones a white overlay at alpha 112.
   Bitmap blurred=new Bitmap(source.Width,source.Height);using(Graphics graphics=Graphics.FromImage(blurred)){graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;graphics.PixelOffsetMode=System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;graphics.DrawImage(small,new Rectangle(0,0,blurred.Width,blurred.Height));bool dark=background.R+background.G+background.B<360;using(SolidBrush tint=new SolidBrush(Color.FromArgb(dark?92:112,dark?Color.Black:Color.White)))graphics.FillRectangle(tint,0,0,blurred.Width,blurred.Height);}return blurred;
  }
 }
}
