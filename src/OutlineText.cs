/*
 * Draws a Label's text as an outlined glyph Path placed over the label. The constructor builds the
 * geometry with the label's font and foreground, adds the Path to the label's parent Grid in the
 * same row and column, and empties the label. Setting Text afterwards rebuilds only the geometry,
 * so colours, alignment and stroke keep the values set at construction.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

using IOPath = System.IO.Path;

public class OutlineText
{
	private Path Path;
	private Label TextLabel;
	private double PixelPerDip;
	private string ContentsText = string.Empty;

	public OutlineText(Label textLabel, double pixelPerDip, SolidColorBrush outlineColor)
	{
		this.TextLabel = textLabel;
		this.PixelPerDip = pixelPerDip;

		this.ContentsText = textLabel.Content.ToString();

		FormattedText forText = new FormattedText(
			this.ContentsText,
			CultureInfo.GetCultureInfo("en-us"),
			FlowDirection.LeftToRight,
			new Typeface(textLabel.FontFamily, textLabel.FontStyle, textLabel.FontWeight, FontStretches.Normal),
			textLabel.FontSize,
			textLabel.Foreground,
			pixelPerDip);

		PathGeometry pathGeo = forText.BuildGeometry(new Point(0, 0)).GetFlattenedPathGeometry();

		this.Path = new Path
		{
			Stroke = outlineColor,
			StrokeThickness = textLabel.FontSize * 0.05d,
			Fill = textLabel.Foreground,
			Stretch = Stretch.Uniform,
			Data = pathGeo,
			HorizontalAlignment = textLabel.HorizontalAlignment,
			VerticalAlignment = textLabel.VerticalAlignment,
			Margin = textLabel.Padding,
		};

		textLabel.UpdateLayout();

		// The label must sit directly in a Grid, and the Path is added beside it rather than
		// replacing it.
		Grid parentGrid = this.TextLabel.Parent as Grid;
		parentGrid.Children.Add(Path);

		int column = Grid.GetColumn(textLabel);
		int row = Grid.GetRow(textLabel);

		Grid.SetColumn(this.Path, column);
		Grid.SetRow(this.Path, row);

		textLabel.Content = string.Empty;
	}

	public string Text
	{
		get
		{
			return ContentsText;
		}
		set
		{
			if (ContentsText != value)
			{
				ContentsText = value;

				Change();
			}
		}
	}
	private void Change()
	{
		// This brush never shows, because only the geometry is kept and the Path supplies the fill
		// and stroke.
		FormattedText forText = new FormattedText(
			ContentsText,
			CultureInfo.GetCultureInfo("en-us"),
			FlowDirection.LeftToRight,
			new Typeface(TextLabel.FontFamily, TextLabel.FontStyle, TextLabel.FontWeight, FontStretches.Normal),
			TextLabel.FontSize,
			Brushes.Black,
			PixelPerDip);

		PathGeometry pathGeo = forText.BuildGeometry(new Point(0, 0)).GetFlattenedPathGeometry();
        Path.Data = pathGeo;
	}
}
