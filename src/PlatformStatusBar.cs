/*
 * Draws a thin status strip that shows whether the shared PlatformClient is signed in, as a
 * colored dot with a faint halo and a label. The bar reads SignedIn only inside SessionChanged, so
 * its owner must call that after every sign-in or sign-out to repaint.
 */
using System.Windows.Forms;

namespace CloudDesktop.Client;

internal sealed class PlatformStatusBar : Control
{
    private readonly PlatformClient platform; private readonly ToolTip tip=new();private string summary="未登录";private Color indicator=Color.Gray;
    internal PlatformStatusBar(PlatformClient platform){this.platform=platform;Height=42;BackColor=Ui.Side;DoubleBuffered=true;AccessibleRole=AccessibleRole.StatusBar;SessionChanged();}
    /// <summary>
    /// Returns early after disposal, since the tooltip is disposed and the control can no longer
    /// repaint.
    /// </summary>
    internal void SessionChanged(){if(IsDisposed)return;summary=platform.SignedIn?"已登录":"未登录";indicator=platform.SignedIn?Color.FromArgb(47,193,166):Color.Gray;AccessibleName=summary;tip.SetToolTip(this,"账号登录状态。顶部网速仅统计当前连接的实际流量，不额外测速。");Invalidate();}
    /// <summary>
    /// Sizes scale with the screen DPI/96. Rings 10 to 6 are painted at alpha 7 and stack into a soft
    /// halo, and ring 5 is the solid dot. The text starts 38 scaled pixels from the left, and its
    /// width never goes negative.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;using var pen=new Pen(Ui.Border);e.Graphics.DrawLine(pen,0,0,Width,0);float scale=this.ScreenDpi/96f,size=20f*scale,y=Height/2f;for(int ring=10;ring>=5;ring--){using var brush=new SolidBrush(ring==5?indicator:Color.FromArgb(7,indicator));float radius=ring*scale;e.Graphics.FillEllipse(brush,size-radius,y-radius,2*radius,2*radius);}int left=(int)(38*scale);TextRenderer.DrawText(e.Graphics,summary,Font,new Rectangle(left,0,Math.Max(0,Width-left-8),Height),Ui.Muted,TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine);}
    protected override void Dispose(bool disposing){if(disposing)tip.Dispose();base.Dispose(disposing);}
}
