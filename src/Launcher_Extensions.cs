using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

internal class NineSliceImage
{
    public static Grid Create(string imagePath, double[] lineArray, bool isFreeze = true)
    {
        BitmapImage bitmapImage = new BitmapImage();
        bitmapImage.BeginInit();
        bitmapImage.UriSource = new Uri(imagePath, UriKind.RelativeOrAbsolute);
        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
        bitmapImage.EndInit();
        BitmapSource bitmapSource = bitmapImage;
        return CalNineSlice(ref bitmapSource, ref lineArray, isFreeze);
    }

    public static Grid Create(Panel rootPanel, ref Image image, double[] lineArray, bool isFreeze = true)
    {
        BitmapSource bitmapSource = image.Source as BitmapSource;
        // The grid goes back at the same child index, so it keeps the image's place in z-order. If
        // the image is not a child of rootPanel, IndexOf returns -1 and RemoveAt throws.
        int childIndex = rootPanel.Children.IndexOf(image);
        rootPanel.Children.RemoveAt(childIndex);
        // The caller's reference is cleared because the image is no longer in the tree.
        image = null;

        Grid nineSliceGrid = CalNineSlice(ref bitmapSource, ref lineArray, isFreeze);
        // The grid is only resized when the panel's size changes; until then it keeps its own
        // measured size.
        rootPanel.SizeChanged += delegate(object s, SizeChangedEventArgs e)
        {
            nineSliceGrid.Width = rootPanel.ActualWidth;
            nineSliceGrid.Height = rootPanel.ActualHeight;
        };
        rootPanel.Children.Insert(childIndex, nineSliceGrid);
        return nineSliceGrid;
    }

    /// <summary>
    /// Background and Foreground must be ImageBrushes holding a BitmapSource when set. Both use the
    /// same lineArray.
    /// </summary>
    public static void Create(ProgressBar progressBar, double[] lineArray, bool isFreeze = true)
    {
        if (progressBar.Background != null)
        {
            BitmapSource backBitmapSource = (progressBar.Background as ImageBrush).ImageSource as BitmapSource;
            progressBar.Background = null;

            Grid backNineSliceGrid = CalNineSlice(ref backBitmapSource, ref lineArray, isFreeze);
            VisualBrush backBrush = new VisualBrush(backNineSliceGrid);
            progressBar.Background = backBrush;
            // Sizing happens once, on Loaded, so later resizes of the bar do not reach the grid.
            progressBar.Loaded += delegate(object s, RoutedEventArgs e)
            {
                backNineSliceGrid.Width = progressBar.ActualWidth;
                backNineSliceGrid.Height = progressBar.ActualHeight;
            };
        }

        if (progressBar.Foreground != null)
        {
            BitmapSource bitmapSource = (progressBar.Foreground as ImageBrush).ImageSource as BitmapSource;
            progressBar.Foreground = null;

            Grid foreNineSliceGrid = CalNineSlice(ref bitmapSource, ref lineArray, isFreeze);
            VisualBrush brush = new VisualBrush(foreNineSliceGrid);
            progressBar.Foreground = brush;
            progressBar.Loaded += delegate(object s, RoutedEventArgs e)
            {
                foreNineSliceGrid.Width = progressBar.ActualWidth;
                foreNineSliceGrid.Height = progressBar.ActualHeight;
            };
        }
    }

    public static Grid CalNineSlice(ref BitmapSource bitmapSource, ref double[] lineArray, bool isFreeze)
    {
        Grid grid = new Grid();
        grid.UseLayoutRounding = true;
        grid.SnapsToDevicePixels = true;
        // lineArray holds edge fractions of the source image as [left, right, top, bottom]. Corner
        // rows and columns keep a fixed size and only the centre stretches. Example: a 100 px wide
        // image with left 0.2 and right 0.1 gives columns of 20, *, 10.
        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(bitmapSource.PixelWidth * lineArray[0]) });
        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(bitmapSource.PixelWidth * lineArray[1]) });
        grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(bitmapSource.PixelHeight * lineArray[2]) });
        grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(bitmapSource.PixelHeight * lineArray[3]) });

        // Viewbox origins for each slice, relative to the image. With left 0.2 and right 0.1 these
        // are 0, 0.2 and 0.9, and the widths are 0.2, 0.7 and 0.1.
        double[] columnRelativeMarginArray = { 0, lineArray[0], 1 - lineArray[1] };
        double[] rowRelativeMarginArray = { 0, lineArray[2], 1 - lineArray[3] };
        var columnCenterSideSize = 1 - (lineArray[0] + lineArray[1]);
        var rowCenterSideSize = 1 - (lineArray[2] + lineArray[3]);

        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                var rect = new Rectangle();
                rect.SnapsToDevicePixels = true;

                Grid.SetRow(rect, row);
                Grid.SetColumn(rect, col);

                var x = columnRelativeMarginArray[col];
                var y = rowRelativeMarginArray[row];
                var width = 0.0;
                var height = 0.0;
                switch (col)
                {
                    case 0: width = lineArray[0]; break;
                    case 1: width = columnCenterSideSize; break;
                    case 2: width = lineArray[1]; break;
                }
                switch (row)
                {
                    case 0: height = lineArray[2]; break;
                    case 1: height = rowCenterSideSize; break;
                    case 2: height = lineArray[3]; break;
                }

                ImageBrush imageBrush = new ImageBrush()
                {
                    ImageSource = bitmapSource,
                    Viewbox = new Rect(x, y, width, height),
                    ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                    Stretch = Stretch.Fill
                };
                // A frozen brush can no longer be modified, but it can be shared across threads.
                if (isFreeze)
                {
                    imageBrush.Freeze();
                }
                rect.Fill = imageBrush;

                grid.Children.Add(rect);
            }
        }

        grid.Margin = new Thickness(0);
        return grid;
    }
}

/// <summary>
/// Replaces a Label's text with a stroked Path in the same Grid cell. The label stays in place but
/// is emptied.
/// </summary>
public class OutlineText
{
    System.Windows.Shapes.Path Path;
    Label TextLabel;
    double PixelPerDip;
    string ContentsText = string.Empty;

    public OutlineText(Label textLabel, double pixelPerDip, SolidColorBrush outlineColor)
    {
        TextLabel = textLabel;
        PixelPerDip = pixelPerDip;

        // Content is read once here; later changes go through Text.
        ContentsText = textLabel.Content.ToString();
        var formattedText = new FormattedText(
            ContentsText,
            System.Globalization.CultureInfo.GetCultureInfo("en-us"),
            FlowDirection.LeftToRight,
            new Typeface(textLabel.FontFamily, textLabel.FontStyle, textLabel.FontWeight, FontStretches.Normal),
            textLabel.FontSize,
            textLabel.Foreground,
            pixelPerDip);
        var geometry = formattedText.BuildGeometry(new Point(0, 0)).GetFlattenedPathGeometry();

        Path = new System.Windows.Shapes.Path();
        Path.Stroke = outlineColor;
        // Example: the outline is 5% of the font size, so 20 gives a 1.0 stroke.
        Path.StrokeThickness = textLabel.FontSize * 0.05f;
        Path.Fill = textLabel.Foreground;
        // Uniform scales the glyph geometry to the Path's layout bounds, keeping its aspect ratio.
        Path.Stretch = Stretch.Uniform;
        Path.Data = geometry;
        Path.HorizontalAlignment = textLabel.HorizontalAlignment;
        Path.VerticalAlignment = textLabel.VerticalAlignment;
        Path.Margin = textLabel.Padding;
        textLabel.UpdateLayout();

        (textLabel.Parent as Grid).Children.Add(Path);
        var column = Grid.GetColumn(textLabel);
        var row = Grid.GetRow(textLabel);
        Grid.SetColumn(Path, column);
        Grid.SetRow(Path, row);

        textLabel.Content = string.Empty;
    }

    public string Text
    {
        get { return ContentsText; }
        set
        {
            // The geometry is rebuilt only when the text actually changes.
            if (ContentsText != value)
            {
                ContentsText = value;
                Change();
            }
        }
    }

    void Change()
    {
        // The brush here does not affect the built geometry; the fill still comes from Path.Fill.
        var formattedText = new FormattedText(
            ContentsText,
            System.Globalization.CultureInfo.GetCultureInfo("en-us"),
            FlowDirection.LeftToRight,
            new Typeface(TextLabel.FontFamily, TextLabel.FontStyle, TextLabel.FontWeight, FontStretches.Normal),
            TextLabel.FontSize,
            Brushes.Black,
            PixelPerDip);
        var geometry = formattedText.BuildGeometry(new Point(0, 0)).GetFlattenedPathGeometry();
        Path.Data = geometry;
    }
}

public class PatchManifest
{
    public string BaseVersion;
    public Dictionary<string, string> ToVersionFolderMap = new Dictionary<string, string>();
}

/// <summary>
/// Scans text by position rather than fully parsing JSON. Keys are matched case-insensitively, and
/// only their first occurrence counts.
/// </summary>
public static class PatchManifestParser
{
    public static PatchManifest ParseFromFile(string path)
    {
        // A missing file, a read error or a parse error all yield null.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return null;

        try
        {
            string json = File.ReadAllText(path);
            return ParseFromJson(json);
        }
        catch
        {
            return null;
        }
    }

    public static PatchManifest ParseFromJson(string json)
    {
        if (string.IsNullOrEmpty(json))
            return null;

        try
        {
            var manifest = new PatchManifest();

            int baseVersionIndex = json.IndexOf("\"baseVersion\"", StringComparison.OrdinalIgnoreCase);
            if (baseVersionIndex >= 0)
            {
                // 13 is the length of "baseVersion" including its quotes. The value is read up to
                // the next quote, so it must be a string without quotes.
                int firstQuote = json.IndexOf('"', baseVersionIndex + 13);
                if (firstQuote >= 0)
                {
                    int secondQuote = json.IndexOf('"', firstQuote + 1);
                    if (secondQuote > firstQuote)
                        manifest.BaseVersion = json.Substring(firstQuote + 1, secondQuote - firstQuote - 1).Trim();
                }
            }

            int patchesIndex = json.IndexOf("\"patches\"", StringComparison.OrdinalIgnoreCase);
            if (patchesIndex >= 0)
            {
                int arrayStart = json.IndexOf('[', patchesIndex);
                // The section ends at the first ']', and each object at its first '}', so patch
                // objects cannot nest brackets or braces.
                int arrayEnd = arrayStart >= 0 ? json.IndexOf(']', arrayStart + 1) : -1;
                if (arrayStart >= 0 && arrayEnd > arrayStart)
                {
                    string patchesSection = json.Substring(arrayStart + 1, arrayEnd - arrayStart - 1);
                    int searchPos = 0;
                    while (searchPos < patchesSection.Length)
                    {
                        int objStart = patchesSection.IndexOf('{', searchPos);
                        if (objStart < 0)
                            break;
                        int objEnd = patchesSection.IndexOf('}', objStart + 1);
                        if (objEnd < 0)
                            break;
                        string objSection = patchesSection.Substring(objStart + 1, objEnd - objStart - 1);
                        string toVer = ExtractJsonValue(objSection, "toVersion");
                        string folder = ExtractJsonValue(objSection, "patchFolder");
                        // Entries without toVersion are skipped. For a duplicate toVersion, the
                        // first entry wins, and a missing patchFolder maps to an empty string.
                        if (!string.IsNullOrEmpty(toVer) && !manifest.ToVersionFolderMap.ContainsKey(toVer))
                            manifest.ToVersionFolderMap.Add(toVer, folder ?? string.Empty);
                        searchPos = objEnd + 1;
                    }
                }
            }

            return manifest;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the trimmed text between the first two quotes after the key's colon, or null if any
    /// of them is missing.
    /// </summary>
    public static string ExtractJsonValue(string source, string key)
    {
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(key))
            return null;

        int keyIndex = source.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase);
        if (keyIndex < 0)
            return null;

        int colonIndex = source.IndexOf(':', keyIndex);
        if (colonIndex < 0)
            return null;

        int startQuote = source.IndexOf('"', colonIndex + 1);
        if (startQuote < 0)
            return null;

        int endQuote = source.IndexOf('"', startQuote + 1);
        if (endQuote < 0)
            return null;

        return source.Substring(startQuote + 1, endQuote - startQuote - 1).Trim();
    }
}
