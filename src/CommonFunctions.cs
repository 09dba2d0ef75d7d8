/*
 * Turns a Label's text into an outlined vector shape. The text is laid out with the label's font
 * and converted to flattened glyph geometry, then drawn by a Path whose fill is the label's
 * foreground and whose stroke is white.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using IOPath = System.IO.Path;

public static class CommonFunctions
{
	/// <summary>
	/// 외곽선 표시 라벨
	/// </summary>
	public static Path SetOutlineLabel(Label targetLabel, double pixelsPerDip)
	{
		FormattedText formText = new FormattedText(
			targetLabel.Content.ToString(),
			CultureInfo.GetCultureInfo("en-us"),
			FlowDirection.LeftToRight,
			new Typeface(targetLabel.FontFamily, targetLabel.FontStyle, targetLabel.FontWeight, FontStretches.Normal),
			targetLabel.FontSize,
			Brushes.Black,
			pixelsPerDip);

		PathGeometry pathGeo = formText.BuildGeometry(new Point(0, 0)).GetFlattenedPathGeometry();

		Canvas canvas = new Canvas();
		// The canvas replaces the text content, so only the Path is drawn.
		targetLabel.Content = canvas;
		Path outPath = new Path();
		outPath.Stroke = Brushes.White;
		// Outline width scales with font size: a 20-unit font gets a 1-unit stroke.
		outPath.StrokeThickness = targetLabel.FontSize * 0.05d;
		outPath.Fill = targetLabel.Foreground;
		outPath.Stretch = Stretch.Fill;
		outPath.Data = pathGeo;
		canvas.Children.Add(outPath);
		targetLabel.UpdateLayout();

		return outPath;
	}
}
