/*
 * OxyPlot annotation that draws possibly multi-line text at a fixed screen offset from the plot
 * area's top-left corner, not at data coordinates, using the text color and font settings
 * inherited from Annotation.
 */
using OxyPlot;
using OxyPlot.Annotations;

namespace RecordingService
{
    public class DisplayTextAnnotation : Annotation
    {
        public string Text { get; set; } = "";
        /// <summary>
        /// X and Y are screen offsets, not axis values: with PlotArea.Left at 50 and X at 10, the
        /// text starts at 60.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }

        public override void Render(IRenderContext rc)
        {
            base.Render(rc);

            double horizontalPosition = base.PlotModel.PlotArea.Left + this.X;
            // 表示位置プロットエリアの最左端
            double verticalPosition = base.PlotModel.PlotArea.Top + this.Y;
            // 表示位置プロットエリアの最上端

            rc.DrawMultilineText(                       // テキストの描画
                new ScreenPoint(horizontalPosition, verticalPosition),
                                                        // テキストの表示位置
                Text,                                   // テキスト
                base.TextColor,                         // 表示色
                base.Font,                              // フォント
                base.FontSize,                          // フォントサイズ
                base.FontWeight,                        // フォントの太さ
                12);                                    // テキストの行間(12px)
        }
    }
}
