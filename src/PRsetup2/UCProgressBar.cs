/*
 * Draws a horizontal progress bar and a centered percentage label itself, instead of leaving the
 * painting to the native control. With visual styles it uses the themed renderer; without them it
 * uses a plain frame and a highlight fill.
 */
namespace PRsetup2 {
internal class UCProgressBar : System.Windows.Forms.ProgressBar
{
    public UCProgressBar()
    {
     
        // UserPaint makes WinForms call OnPaint for this control; without it the native bar is
        // drawn and this override never runs.
        this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        // 绘制进度条背景
        System.Drawing.Rectangle rect = this.ClientRectangle;
        var g = e.Graphics;
        // Without visual styles (as under Mono) the renderer throws: a plain frame and fill instead.
        if (System.Windows.Forms.ProgressBarRenderer.IsSupported) System.Windows.Forms.ProgressBarRenderer.DrawHorizontalBar(g, rect);
        else g.DrawRectangle(System.Drawing.SystemPens.ControlDark, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);

        // 绘制进度条
        rect.Inflate(-1, -1);
        if (this.Value > 0)
        {
            // The fill width is Value over Maximum times the inner width; Value 50, Maximum 100
            // and width 200 give a 100-pixel fill.
            System.Drawing.Rectangle clip = new System.Drawing.Rectangle(rect.X, rect.Y, (int)System.Math.Round(((double)this.Value / this.Maximum) * rect.Width), rect.Height);
            if (System.Windows.Forms.ProgressBarRenderer.IsSupported) System.Windows.Forms.ProgressBarRenderer.DrawHorizontalChunks(g, clip);
            else g.FillRectangle(System.Drawing.SystemBrushes.Highlight, clip);

            // 绘制进度百分比文本
            float currentPercentage = (float)this.Value / this.Maximum * 100.0f;
            // F1 keeps one decimal; Value 1 of Maximum 3 gives "33.3%".
            string s = string.Format("{0:F1}%", currentPercentage);

            // 文字居中显示
            using (System.Drawing.Font font = new System.Drawing.Font("Arial", 10))
            {
                System.Drawing.SizeF size = g.MeasureString(s, font);
                System.Drawing.Point location = new System.Drawing.Point((int)((rect.Width / 2) - (size.Width / 2)), (int)((rect.Height / 2) - (size.Height / 2)));
                // These flags center the text inside rect on one line, so the text is drawn
                // centered in the bar.
                var fmt1 = System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.VerticalCenter;
                System.Windows.Forms.TextRenderer.DrawText(g, s, font, rect, System.Drawing.Color.Black, fmt1);
            }
        }
    }}
}
