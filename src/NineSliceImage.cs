/*
 * Builds a nine-slice stretch of a bitmap. It is a 3 by 3 Grid whose border cells keep the image's
 * edge strips at their pixel size while the middle row and column stretch. Each cell is a
 * Rectangle filled with the matching part of the bitmap. The Create overloads take the bitmap from
 * a file, from an Image already in a panel, or from a ProgressBar's image brushes, and all pass it
 * to CalNineSlice.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using IOPath = System.IO.Path;
using static System.IO.Path;

/// <summary>
/// 이미지를 NineSliceMode로 늘려서 표시합니다
/// 이미지 왜곡 없이 부드러운 스트레치 이미지
/// </summary>
class NineSliceImage
{
	/// <summary>
	/// 이미지를 NineSliceMode로 늘려서 표시
	/// </summary>
	static public Grid Create(string imagePath, double[] lineArray, bool isFreeze = true)
	{
		BitmapImage bi = new BitmapImage();
		bi.BeginInit();
		bi.UriSource = new Uri(imagePath, UriKind.RelativeOrAbsolute);
		// OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
		bi.CacheOption = BitmapCacheOption.OnLoad;
		bi.EndInit();

		BitmapSource bitmapSource = bi;
		return CalNineSlice(ref bitmapSource, ref lineArray, isFreeze);
	}
    /// <summary>
    /// 이미지를 NineSliceMode로 늘려서 표시
    /// </summary>
    static public Grid Create(Panel rootPanel, ref Image image, double[] lineArray, bool isFreeze = true)
	{
		BitmapSource bitmapSource = image.Source as BitmapSource;

		// The image must be a direct child of rootPanel. The grid takes its slot at the same
		// index, and the caller's reference is cleared.
		int imageIndex = rootPanel.Children.IndexOf(image);
		rootPanel.Children.RemoveAt(imageIndex);
		image = null;

		Grid nineSliceGrid = CalNineSlice(ref bitmapSource, ref lineArray, isFreeze);
		// The grid follows the panel's size on every resize.
		rootPanel.SizeChanged += (s, e) =>
		{
			nineSliceGrid.Width = rootPanel.ActualWidth;
			nineSliceGrid.Height = rootPanel.ActualHeight;
		};

		rootPanel.Children.Insert(imageIndex, nineSliceGrid);

		return nineSliceGrid;
	}
	/// <summary>
	/// 이미지를 NineSliceMode로 늘려서 표시
	/// </summary>
	static public void Create(ProgressBar progressBar, double[] lineArray, bool isFreeze = true)
	{
		if (progressBar.Background != null)
		{
			// Background and Foreground must each be null or an ImageBrush over a BitmapSource.
			// Each becomes a VisualBrush of its own nine-slice grid, and both are cut with the
			// same lineArray.
			BitmapSource bitmapSource = (progressBar.Background as ImageBrush).ImageSource as BitmapSource;
			progressBar.Background = null;
			Grid backNineSliceGrid = CalNineSlice(ref bitmapSource, ref lineArray, isFreeze);
			VisualBrush visualBrush = new VisualBrush(backNineSliceGrid);
			progressBar.Background = visualBrush;
			// Each grid is sized to the bar when the bar loads.
			progressBar.Loaded += (s, e) =>
			{
				backNineSliceGrid.Width = progressBar.ActualWidth;
				backNineSliceGrid.Height = progressBar.ActualHeight;
			};
		}

		if(progressBar.Foreground != null)
		{
			BitmapSource bitmapSource = (progressBar.Foreground as ImageBrush).ImageSource as BitmapSource;
			progressBar.Foreground = null;
			Grid foreNineSliceGrid = CalNineSlice(ref bitmapSource, ref lineArray, isFreeze);
			VisualBrush visualBrush = new VisualBrush(foreNineSliceGrid);
			progressBar.Foreground = visualBrush;
			progressBar.Loaded += (s, e) =>
			{
				foreNineSliceGrid.Width = progressBar.ActualWidth;
				foreNineSliceGrid.Height = progressBar.ActualHeight;
			};
		}
	}
	/// <summary>
	/// Grid로 배경 이미지 늘림
	/// </summary>
	static public Grid CalNineSlice(ref BitmapSource bitmapSource, ref double[] lineArray, bool isFreeze)
	{
		// lineArray holds fractions of the image: [0] left, [1] right, [2] top and [3] bottom
		// border. For example, a 100-pixel-wide image with 0.2 and 0.1 gives columns of 20 pixels,
		// star and 10 pixels, with viewboxes starting at 0, 0.2 and 0.9 and widths of 0.2, 0.7 and
		// 0.1.
		Grid nineSliceGrid = new Grid();
		// Whole-pixel layout keeps neighbouring slices from showing seams.
		nineSliceGrid.UseLayoutRounding = true;
		nineSliceGrid.SnapsToDevicePixels = true;

		nineSliceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(bitmapSource.PixelWidth * lineArray[0]) });
		nineSliceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		nineSliceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(bitmapSource.PixelWidth * lineArray[1]) });

		nineSliceGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(bitmapSource.PixelHeight * lineArray[2]) });
		nineSliceGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		nineSliceGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(bitmapSource.PixelHeight * lineArray[3]) });

		double[] columnLineArray = { 0, lineArray[0], 1 - lineArray[1] };
		double[] rowLineArray = { 0, lineArray[2], 1 - lineArray[3] };

		double viewboxMidWidth = 1 - (lineArray[0] + lineArray[1]);
		double viewboxMidHeight = 1 - (lineArray[2] + lineArray[3]);
		for (int row = 0; row < 3; row++)
		{
			for (int col = 0; col < 3; col++)
			{
				Rectangle rect = new Rectangle();
				rect.SnapsToDevicePixels = true;
				Grid.SetRow(rect, row);
				Grid.SetColumn(rect, col);

				double viewboxX = columnLineArray[col];
				double viewboxY = rowLineArray[row];

				double viewboxW = 0;
				double viewboxH = 0;

				switch (col)
				{
					case 0:
						viewboxW = lineArray[0];
						break;

					case 1:
						viewboxW = viewboxMidWidth;
						break;

					case 2:
						viewboxW = lineArray[1];
						break;
				}
				switch (row)
				{
					case 0:
						viewboxH = lineArray[2];
						break;

					case 1:
						viewboxH = viewboxMidHeight;
						break;

					case 2:
						viewboxH = lineArray[3];
						break;
				}

				ImageBrush imageBrush = new ImageBrush
				{
					ImageSource = bitmapSource,
					Viewbox = new Rect(viewboxX, viewboxY, viewboxW, viewboxH),
					ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
					Stretch = Stretch.Fill
				};

				// A frozen brush cannot be changed afterwards, which lets WPF skip change
				// tracking. Pass false if the brushes must be edited later.
				if(isFreeze)
					imageBrush.Freeze();

				rect.Fill = imageBrush;

				nineSliceGrid.Children.Add(rect);
			}
		}

		nineSliceGrid.Margin = new Thickness(0);

		return nineSliceGrid;
	}
}
