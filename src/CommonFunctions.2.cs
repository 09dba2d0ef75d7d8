using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;


/// <summary>
/// WPF UI 공통 함수.
/// </summary>
public static class CommonFunctions
{
    public static Path SetOutlineLabel(Label targetLabel, double pixelsPerDip)
    {
        FormattedText formattedText = new FormattedText
            (targetLabel.Content.ToString(),
            CultureInfo.GetCultureInfo("en-us"),
            System.Windows.FlowDirection.LeftToRight,
            new Typeface(targetLabel.FontFamily, targetLabel.FontStyle, targetLabel.FontWeight, FontStretches.Normal),
            targetLabel.FontSize,
            Brushes.Black,
            pixelsPerDip);
        Geometry geometry = formattedText.BuildGeometry
            (new System.Windows.Point(0, 0)).GetFlattenedPathGeometry();

        Canvas canvas = new Canvas();
        targetLabel.Content = canvas;
        Path path = new Path();
        path.Stroke = Brushes.White;
        path.StrokeThickness = targetLabel.FontSize * 0.05f;
        path.Fill = targetLabel.Foreground;  //fill
        path.Stretch = Stretch.Fill; //Stretch
        path.Data = geometry;

        canvas.Children.Add(path);
        targetLabel.UpdateLayout();
        return path;
    }
}
