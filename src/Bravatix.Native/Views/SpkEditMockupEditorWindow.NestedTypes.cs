/*
 * Nested helper classes for the mockup editor window: each one holds the controls and values for a
 * single editing widget and carries that widget's event handlers. Most handlers change fields on
 * the selected annotation, placement or window, call window.DrawLogos to redraw, and often call
 * RefreshNamaStyleBar with force so the style bar shows the new values. The curve slider turns
 * vertical drags into a bend between -100 and 100 and commits the value when the mouse is
 * released. The font picker replaces the combo box's own dropdown with a popup list that previews
 * fonts live and closes on a click outside it. The scope classes keep a job, logo or picker so
 * that predicates and callbacks can use them later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using System.Windows.Threading;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Views;

internal sealed partial class SpkEditMockupEditorWindow : Window
{
	private sealed partial class FreeTextStyleBar
	{
		/// <summary>
		/// Reads the text from the window's content box and keeps the current text if that box is
		/// null. A selected string item sets the font first, then trimmed typed text; if both are
		/// empty the old font stays. After the redraw it refreshes the object list and the status
		/// line.
		/// </summary>
		internal void ApplyFreeText()
		{
			ann.Text = window._propTextContent?.Text ?? ann.Text;
			if (fontCombo.SelectedItem is string text)
			{
				ann.Font = text;
			}
			else if (!string.IsNullOrWhiteSpace(fontCombo.Text))
			{
				ann.Font = fontCombo.Text.Trim();
			}
			// IsChecked is a nullable bool, so an indeterminate state counts as not bold here.
			ann.Bold = boldBtn.IsChecked == true;
			ann.Italic = italicBtn.IsChecked == true;
			window.DrawLogos();
			window.RefreshCorelObjectList();
			window.SetCorelStatus("Teks bebas diperbarui");
		}

		/// <summary>
		/// Only string items change the font; this path redraws but does not refresh the object
		/// list or set a status message.
		/// </summary>
		internal void OnFontComboSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (fontCombo.SelectedItem is not string text)
			{
				return;
			}
			ann.Font = text;
			window.DrawLogos();
		}

		/// <summary>
		/// Starts curve history once per gesture and stores the value at once. A value within 0.5
		/// of zero, such as 0.3, resets the mode to a plain arc and drops any bezier points.
		/// CommitCurve is passed to ScheduleCurveCommit as the callback for the later redraw.
		/// </summary>
		internal void OnCurveChanged(double c)
		{
			window.BeginCurveHistoryOnce();
			ann.Curve = c;
			if (Math.Abs(c) < 0.5)
			{
				ann.CurveMode = "arc";
				ann.PathPoints = null;
			}
			window.ScheduleCurveCommit(c, CommitCurve);
		}

		/// <summary>
		/// Returns a completed Task so it fits the Func&lt;double, Task&gt; shape that
		/// ScheduleCurveCommit and CurveSlider.onCommit expect.
		/// </summary>
		internal Task CommitCurve(double value)
		{
			window.DrawLogos();
			return Task.CompletedTask;
		}

		/// <summary>
		/// History is pushed before the change so undo brings back the previous mode; "bezier"
		/// makes sure a path exists, and every other mode clears the path points.
		/// </summary>
		internal void SetCurveMode(string m)
		{
			window.PushDesignHistory();
			ann.CurveMode = m;
			if (m == "bezier")
			{
				window.EnsureBezierPath(ann);
			}
			else
			{
				ann.PathPoints = null;
			}
			window.DrawLogos();
		}

		/// <summary>
		/// A null spacing is stored as given.
		/// </summary>
		internal void SetLetterSpacing(double? s)
		{
			window.PushDesignHistory();
			ann.LetterSpacing = s;
			window.DrawLogos();
		}

		internal void SetPathOffset(double o)
		{
			window.PushDesignHistory();
			ann.PathOffset = o;
			window.DrawLogos();
		}

		/// <summary>
		/// Resets curve, mode, path points and offset under one history entry, then forces a style
		/// bar refresh so its controls show the straight values.
		/// </summary>
		internal void StraightenText()
		{
			window.PushDesignHistory();
			ann.Curve = 0.0;
			ann.CurveMode = "arc";
			ann.PathPoints = null;
			ann.PathOffset = 0.0;
			window.DrawLogos();
			window.RefreshNamaStyleBar(window.SelectedLogo(), force: true);
			window.SetCorelStatus("Teks lurus");
		}

		/// <summary>
		/// Wraps ApplyFreeText in a completed Task for callers that take an async delegate.
		/// </summary>
		internal Task ApplyFreeTextTask()
		{
			ApplyFreeText();
			return Task.CompletedTask;
		}

		/// <summary>
		/// Only Return applies the text; marking the key handled stops it from routing on to other
		/// handlers.
		/// </summary>
		internal void OnTextKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
			{
				return;
			}
			e.Handled = true;
			ApplyFreeText();
		}
	}

	/// <summary>
	/// Gives a toggle button a solid blue, borderless look while checked and restores theme colours
	/// with a 1 px border when unchecked.
	/// </summary>
	private sealed class ToggleButtonStyler
	{
		public ToggleButton button;

		public FreeTextStyleBar owner;

		internal void OnChecked(object sender, RoutedEventArgs e)
		{
			button.Background = SpkEditMockupEditorWindow.Hex("#2563EB");
			button.Foreground = Brushes.White;
			button.BorderThickness = new Thickness(0.0);
		}

		internal void OnUnchecked(object sender, RoutedEventArgs e)
		{
			// The unchecked background follows window._lightTheme: white in the light theme, dark
			// slate otherwise.
			button.Background = ((!owner.window._lightTheme) ? SpkEditMockupEditorWindow.Hex("#334155") : Brushes.White);
			button.Foreground = owner.window.ThemeText();
			button.BorderThickness = new Thickness(1.0);
		}
	}

	/// <summary>
	/// Holds one alignment value per button; a click writes it to the annotation, redraws and
	/// forces a style bar refresh.
	/// </summary>
	private sealed class AlignOption
	{
		public string align;

		public FreeTextStyleBar owner;

		internal void OnAlignClick(object sender, RoutedEventArgs e)
		{
			owner.ann.Align = align;
			owner.window.DrawLogos();
			owner.window.RefreshNamaStyleBar(owner.window.SelectedLogo(), force: true);
		}
	}

	private sealed class ColorSwatch
	{
		public string hex;

		public FreeTextStyleBar owner;

		/// <summary>
		/// The event is handled first so the press does not reach parent elements, and the popup
		/// closes before the colour is applied.
		/// </summary>
		internal void OnSwatchMouseDown(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
			owner.warnaPopup.IsOpen = false;
			owner.ann.Color = hex;
			owner.window.DrawLogos();
			owner.window.RefreshNamaStyleBar(owner.window.SelectedLogo(), force: true);
		}
	}

	/// <summary>
	/// curveLive is the bend from -100 to 100, and midY is the vertical centre of the small preview
	/// canvas.
	/// </summary>
	private sealed class CurveSlider
	{
		public double curveLive;

		public double midY;

		public Path path;

		public Ellipse endL;

		public Ellipse endR;

		public Ellipse knob;

		public Point? dragStart;

		public Canvas canvas;

		public double dragStartCurve;

		public Func<double, Task> onCommit;

		/// <summary>
		/// Draws a quadratic curve from x 12 to x 128 with its control point at x 70. With
		/// curveLive 50, bend is 0.5, so the ends sit at midY+7 and the control point at midY-7;
		/// the curve's midpoint is their average, so it stays on midY for any bend. The ellipses
		/// are placed by their top-left corners, offset by 3 and 6 to sit around the ends and the
		/// control point.
		/// </summary>
		internal void UpdateCurveVisual()
		{
			double bend = curveLive / 100.0;
			double peakY = midY - bend * 14.0;
			double endY = midY + bend * 14.0;
			Point start = new Point(12.0, endY);
			Point end = new Point(128.0, endY);
			PathGeometry pathGeometry = new PathGeometry();
			PathFigure pathFigure = new PathFigure
			{
				StartPoint = start,
				IsClosed = false
			};
			pathFigure.Segments.Add(new QuadraticBezierSegment(new Point(70.0, peakY), end, isStroked: true));
			pathGeometry.Figures.Add(pathFigure);
			path.Data = pathGeometry;
			Canvas.SetLeft(endL, start.X - 3.0);
			Canvas.SetTop(endL, start.Y - 3.0);
			Canvas.SetLeft(endR, end.X - 3.0);
			Canvas.SetTop(endR, end.Y - 3.0);
			Canvas.SetLeft(knob, 64.0);
			Canvas.SetTop(knob, peakY - 6.0);
		}

		/// <summary>
		/// Saves the start point and curve, then captures the mouse so move and up events still
		/// arrive when the pointer leaves the canvas.
		/// </summary>
		internal void OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			dragStart = e.GetPosition(canvas);
			dragStartCurve = curveLive;
			canvas.CaptureMouse();
			e.Handled = true;
		}

		/// <summary>
		/// Dragging up raises the curve: 28 px of travel is 100 units. Starting at 0 and moving up
		/// 14 px gives deltaY -14 and curveLive 50; the result is clamped to ±100.
		/// </summary>
		internal void OnMouseMove(object sender, MouseEventArgs e)
		{
			if (dragStart.HasValue && e.LeftButton == MouseButtonState.Pressed)
			{
				Point position = e.GetPosition(canvas);
				double deltaY = position.Y - dragStart.Value.Y;
				curveLive = Math.Clamp(dragStartCurve - deltaY / 28.0 * 100.0, -100.0, 100.0);
				UpdateCurveVisual();
				e.Handled = true;
			}
		}

		/// <summary>
		/// Mouse capture is released in every case, but a commit only follows a press that began
		/// here. dragStart is cleared before the await so a second mouse-up cannot commit the same
		/// drag twice.
		/// </summary>
		internal async void OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			if (canvas.IsMouseCaptured)
			{
				canvas.ReleaseMouseCapture();
			}
			if (!dragStart.HasValue)
			{
				return;
			}
			dragStart = null;
			e.Handled = true;
			await onCommit(curveLive);
		}
	}

	private sealed class ShapeStyleEditor
	{
		public SpkEditMockupEditorWindow window;

		public SpkMockupAnnotation ann;

		public TextBox outlineBox;

		public string kind;

		/// <summary>
		/// Clearing Style drops the implicit style so the explicit theme brushes and the compact 24
		/// px height take effect. Values use the invariant "0.##" format, so 1.8 shows as "1.8", 2
		/// as "2" and 1.256 as "1.26". The box is disabled when window._canEdit is false.
		/// </summary>
		internal TextBox CreateNumberBox(double value, string tip, double width = 52.0)
		{
			TextBox textBox = new TextBox();
			textBox.Style = null;
			textBox.Width = width;
			textBox.Height = 24.0;
			textBox.MinHeight = 0.0;
			textBox.Padding = new Thickness(4.0, 0.0, 4.0, 0.0);
			textBox.VerticalContentAlignment = VerticalAlignment.Center;
			textBox.FontSize = 11.0;
			textBox.Text = value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
			textBox.Background = window.ThemeInputBg();
			textBox.Foreground = window.ThemeText();
			textBox.BorderBrush = window.ThemeInputBorder();
			textBox.CaretBrush = window.ThemeText();
			textBox.ToolTip = tip;
			textBox.IsEnabled = window._canEdit;
			return textBox;
		}

		/// <summary>
		/// Clears the window's stored style bar key, then redraws and rebuilds the style bar with
		/// force.
		/// </summary>
		internal void Refresh()
		{
			window._namaStyleBarKey = null;
			window.DrawLogos();
			window.RefreshNamaStyleBar(window.SelectedLogo(), force: true);
		}

		internal void SetFill(string hex)
		{
			ann.FillColor = hex;
			Refresh();
			window.SetCorelStatus("Isi: " + hex);
		}

		internal void OnNoFillClick(object sender, RoutedEventArgs e)
		{
			// Fill is set to the string "none" rather than to a hex colour.
			ann.FillColor = "none";
			Refresh();
			window.SetCorelStatus("Tanpa isi");
		}

		internal void SetStroke(string hex)
		{
			ann.StrokeColor = hex;
			Refresh();
			window.SetCorelStatus("Outline: " + hex);
		}

		/// <summary>
		/// Unparseable text puts back the current width, or 1.8 when none is set. Valid input is
		/// clamped to 0–24 and written back in normal form, so "30" becomes 24. Only a redraw
		/// follows, with no style bar refresh.
		/// </summary>
		internal void CommitOutlineWidth()
		{
			if (!SpkEditMockupEditorWindow.TryParseNum(outlineBox.Text, out var value))
			{
				outlineBox.Text = (ann.StrokeWidth ?? 1.8).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
				return;
			}
			ann.StrokeWidth = Math.Clamp(value, 0.0, 24.0);
			outlineBox.Text = ann.StrokeWidth.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
			window.DrawLogos();
		}

		internal void OnOutlineLostFocus(object sender, RoutedEventArgs e)
		{
			CommitOutlineWidth();
		}

		/// <summary>
		/// Enter and focus loss both go through CommitOutlineWidth, so both follow the same parse
		/// and clamp rules.
		/// </summary>
		internal void OnOutlineKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				CommitOutlineWidth();
				e.Handled = true;
			}
		}
	}

	private sealed class CornerRadiusEditor
	{
		public TextBox cornerBox;

		public ShapeStyleEditor editor;

		/// <summary>
		/// Unparseable text puts back the stored radius, or 0 when none is set. Valid input is
		/// clamped to 0–50. The kind switch uses editor.kind: with "rect" or "rectangle", a radius
		/// of 12 turns the annotation into "roundrect"; with "roundrect" or "rounded_rect", a
		/// radius of 0 turns it into "rect". The 0.05 threshold treats tiny radii as square
		/// corners.
		/// </summary>
		internal void CommitCornerRadius()
		{
			if (!SpkEditMockupEditorWindow.TryParseNum(cornerBox.Text, out var value))
			{
				cornerBox.Text = editor.ann.CornerRadius.GetValueOrDefault().ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
				return;
			}
			editor.ann.CornerRadius = Math.Clamp(value, 0.0, 50.0);
			double radius = editor.ann.CornerRadius.GetValueOrDefault();
			bool isRect = editor.kind == "rect" || editor.kind == "rectangle";
			bool isRounded = editor.kind == "roundrect" || editor.kind == "rounded_rect";
			if (isRect && radius > 0.05)
			{
				editor.ann.Kind = "roundrect";
			}
			else if (isRounded && radius < 0.05)
			{
				editor.ann.Kind = "rect";
			}
			cornerBox.Text = editor.ann.CornerRadius.GetValueOrDefault().ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
			editor.Refresh();
		}

		internal void OnCornerLostFocus(object sender, RoutedEventArgs e)
		{
			CommitCornerRadius();
		}

		internal void OnCornerKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				CommitCornerRadius();
				e.Handled = true;
			}
		}
	}

	/// <summary>
	/// Ties logo predicates to one job; selectedPlacedFilter holds a delegate built from these
	/// methods.
	/// </summary>
	private sealed class JobLogoScope
	{
		public SpkJobItem job;

		public SpkEditMockupEditorWindow window;

		public Func<SpkEditLogoEntry, bool> selectedPlacedFilter;

		/// <summary>
		/// True only for a placed logo of this job whose key matches the window's selected key when
		/// the call runs.
		/// </summary>
		internal bool IsSelectedPlacedLogo(SpkEditLogoEntry l)
		{
			if (l.JobId == job.Id && l.Placed)
			{
				return l.Key == window._selectedLogoKey;
			}
			return false;
		}

		internal bool IsPlacedLogo(SpkEditLogoEntry l)
		{
			if (l.JobId == job.Id)
			{
				return l.Placed;
			}
			return false;
		}

		/// <summary>
		/// Works on a clone so the source line stays unchanged. It trims the text and takes the
		/// job's preview font, or else the first Corel font. Size defaults to 100 and is clamped to
		/// 20–160, so 200 becomes 160. Bold defaults to true and italic to false.
		/// </summary>
		internal NamaPreviewLine NormalizePreviewLine(NamaPreviewLine l)
		{
			NamaPreviewLine line = l.Clone();
			line.Text = line.Text.Trim();
			if (line.Font == null)
			{
				line.Font = job.NamaPreviewFont ?? SpkEditMockupEditorWindow.CorelNamaFonts()[0];
			}
			line.Size = Math.Clamp(line.Size ?? 100, 20, 160);
			if (!line.Bold.HasValue)
			{
				line.Bold = true;
			}
			if (!line.Italic.HasValue)
			{
				line.Italic = false;
			}
			return line;
		}

		internal bool IsJobLogo(SpkEditLogoEntry l)
		{
			return l.JobId == job.Id;
		}
	}

	private sealed class NamaResizeScope
	{
		public SpkEditLogoEntry logoEntry;

		public double oldMeasure;

		public double newMeasure;

		public double? topPx;

		public double oldH;

		public JobLogoScope scope;

		/// <summary>
		/// Scales only when both measures exceed 0.05, and ignores ratios within 3% of 1. With old
		/// 100 and new 120, a scale of 50 becomes 60, rounded to a whole number. The aspect comes
		/// from the job's design bitmap loaded at 512 px and falls back to 1.0. If the height
		/// changes by more than 1.5 px and a top is known, Y is recomputed as a percentage of the
		/// artboard so the top edge stays put. For example, artboard Y 0 and height 400 with top
		/// 100 and new height 60 gives centre 130 and Y 32.5, clamped to 1–99.
		/// </summary>
		internal void ApplyResize()
		{
			if (logoEntry != null && oldMeasure > 0.05 && newMeasure > 0.05)
			{
				SpkDesignPlacement spkDesignPlacement = scope.window.EnsurePlacement(logoEntry);
				double ratio = newMeasure / oldMeasure;
				if (Math.Abs(ratio - 1.0) > 0.03)
				{
					spkDesignPlacement.SetScaleX(Math.Round(spkDesignPlacement.EffectiveScaleX * ratio, 0), spkDesignPlacement.IsAspectLocked);
				}
				string url = scope.job.DesignFileUrl ?? scope.job.DesignerFileUrl;
				double aspect = 1.0;
				BitmapSource bitmapSource = (string.IsNullOrWhiteSpace(url) ? null : NativeImageLoader.LoadLogoBitmap(url, 512, scope.window._logoCacheBust));
				if (bitmapSource != null)
				{
					aspect = NativeImageLoader.BitmapAspectWh(bitmapSource);
				}
				double newH = scope.window.NamaPlacementSize(spkDesignPlacement, aspect).Item2;
				if (topPx.HasValue)
				{
					double top = topPx.GetValueOrDefault();
					if (Math.Abs(newH - oldH) > 1.5)
					{
						double centerY = top + newH / 2.0;
						spkDesignPlacement.Y = Math.Clamp((centerY - scope.window._artboard.Y) / Math.Max(1.0, scope.window._artboard.Height) * 100.0, 1.0, 99.0);
					}
				}
			}
			// Redraw and the scale label run even when the resize was skipped; the style bar
			// refreshes only if this logo is still selected.
			scope.window.DrawLogos();
			scope.window.UpdateScaleLabel();
			if (logoEntry != null && logoEntry.Key == scope.window._selectedLogoKey)
			{
				scope.window.RefreshNamaStyleBar(logoEntry, force: true);
			}
		}
	}

	private sealed class JobIdMatch
	{
		public SpkJobItem fj;

		internal bool Matches(SpkJobItem j)
		{
			return j.Id == fj.Id;
		}
	}

	private sealed class FontPickerState
	{
		/// <summary>
		/// outsideClick is the handler currently attached to the window, or null when detached;
		/// outsideClickHandler keeps one delegate instance so the same one can be removed.
		/// </summary>
		public MouseButtonEventHandler outsideClick;

		public ComboBox combo;

		public SpkEditMockupEditorWindow window;

		public Popup picker;

		public Func<string> sampleText;

		public TextBlock previewMain;

		public TextBlock previewSub;

		public TextBlock previewName;

		public ListBox list;

		public Border shell;

		public Action wheelPreviewAction;

		public MouseButtonEventHandler outsideClickHandler;

		public Action attachOutsideClickAction;

		internal void DetachOutsideClick()
		{
			// Looks up the window the same way AttachOutsideClick does, so the removal targets the
			// window the handler was added to.
			if (outsideClick != null)
			{
				(Window.GetWindow(combo) ?? window).PreviewMouseLeftButtonDown -= outsideClick;
				outsideClick = null;
			}
		}

		internal void ClosePicker()
		{
			if (picker.IsOpen)
			{
				picker.IsOpen = false;
				DetachOutsideClick();
			}
		}

		/// <summary>
		/// The sample falls back to "Aa Bb" when empty and is cut to 28 characters; the font name
		/// label shows the trimmed name.
		/// </summary>
		internal void ShowPreview(string font)
		{
			if (string.IsNullOrWhiteSpace(font))
			{
				return;
			}
			font = font.Trim();
			string text = (sampleText() ?? "").Trim();
			if (text.Length == 0)
			{
				text = "Aa Bb";
			}
			if (text.Length > 28)
			{
				text = text.Substring(0, 28);
			}
			FontFamily fontFamily = new FontFamily(font);
			previewMain.Text = text;
			previewMain.FontFamily = fontFamily;
			previewSub.FontFamily = fontFamily;
			previewName.Text = font;
		}

		internal void PreviewAtMouse(MouseEventArgs e)
		{
			Point position = e.GetPosition(list);
			// Hit-tests under the pointer to find the item's text; the selection only changes when
			// it differs, which avoids a redundant SelectionChanged and a second preview.
			string text = SpkEditMockupEditorWindow.FindListBoxItemText(VisualTreeHelper.HitTest(list, position)?.VisualHit);
			if (!string.IsNullOrWhiteSpace(text))
			{
				ShowPreview(text);
				if (!object.Equals(list.SelectedItem, text))
				{
					list.SelectedItem = text;
				}
			}
		}

		internal void OnListMouseMove(object sender, MouseEventArgs e)
		{
			PreviewAtMouse(e);
		}

		/// <summary>
		/// A wheel scroll moves items under a still cursor, so the preview waits until the scroll
		/// has been processed at Background priority and reads the live mouse position. The
		/// delegate is made once and reused.
		/// </summary>
		internal void OnListMouseWheel(object sender, MouseWheelEventArgs e)
		{
			Dispatcher dispatcher = list.Dispatcher;
			Action pending;
			if ((pending = wheelPreviewAction) == null)
			{
				pending = (wheelPreviewAction = PreviewAtCursor);
			}
			dispatcher.BeginInvoke(pending, DispatcherPriority.Background);
		}

		internal void PreviewAtCursor()
		{
			Point point = Mouse.GetPosition(list);
			string text = SpkEditMockupEditorWindow.FindListBoxItemText(VisualTreeHelper.HitTest(list, point)?.VisualHit);
			if (!string.IsNullOrWhiteSpace(text))
			{
				ShowPreview(text);
				if (!object.Equals(list.SelectedItem, text))
				{
					list.SelectedItem = text;
				}
			}
		}

		internal void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (list.SelectedItem is string font)
			{
				ShowPreview(font);
			}
		}

		internal void ChooseFont(string font)
		{
			ShowPreview(font);
			// The combo is updated only when the value differs, so picking the current font raises
			// no selection change.
			if (!object.Equals(combo.SelectedItem, font))
			{
				combo.SelectedItem = font;
			}
			ClosePicker();
		}

		internal void OnListItemClick(object sender, MouseButtonEventArgs e)
		{
			string text = SpkEditMockupEditorWindow.FindListBoxItemText(e.OriginalSource as DependencyObject);
			if (!string.IsNullOrWhiteSpace(text))
			{
				ChooseFont(text);
				e.Handled = true;
			}
		}

		internal void OnListKeyDown(object sender, KeyEventArgs e)
		{
			Key key = e.Key;
			bool flag;
			// Return or Space commits the highlighted font.
			if (key == Key.Return || key == Key.Space)
			{
				flag = true;
			}
			else
			{
				flag = false;
			}
			if (!flag)
			{
				return;
			}
			if (list.SelectedItem is not string font)
			{
				return;
			}
			ChooseFont(font);
			e.Handled = true;
		}

		/// <summary>
		/// The list is rebuilt from the combo's items on every open. If nothing is selected the
		/// first Corel font is used, and a font missing from the list is inserted at the top. Focus
		/// and scrolling wait until Input priority, after the popup has opened.
		/// </summary>
		internal void OpenPicker()
		{
			list.Items.Clear();
			foreach (object item in (IEnumerable)combo.Items)
			{
				list.Items.Add(item);
			}
			string text = combo.SelectedItem as string;
			if (text == null)
			{
				string[] array = SpkEditMockupEditorWindow.CorelNamaFonts();
				text = array[0];
			}
			if (!list.Items.Contains(text) && !string.IsNullOrWhiteSpace(text))
			{
				list.Items.Insert(0, text);
			}
			list.SelectedItem = text;
			ShowPreview(text);
			picker.IsOpen = true;
			list.Dispatcher.BeginInvoke(new Action(() =>
			{
				list.Focus();
				if (list.SelectedItem != null)
				{
					list.ScrollIntoView(list.SelectedItem);
				}
			}), DispatcherPriority.Input);
		}

		/// <summary>
		/// Any earlier handler is removed first so it is never attached twice. Attaching waits
		/// until ApplicationIdle, after the input that opened the popup has been processed.
		/// </summary>
		internal void OnPickerOpened(object sender, EventArgs e)
		{
			DetachOutsideClick();
			outsideClick = outsideClickHandler ?? (outsideClickHandler = OnOutsideMouseDown);
			Dispatcher dispatcher = combo.Dispatcher;
			Action pending;
			if ((pending = attachOutsideClickAction) == null)
			{
				pending = (attachOutsideClickAction = AttachOutsideClick);
			}
			dispatcher.BeginInvoke(pending, DispatcherPriority.ApplicationIdle);
		}

		internal void OnOutsideMouseDown(object sender, MouseButtonEventArgs e)
		{
			DependencyObject src = e.OriginalSource as DependencyObject;
			// Clicks inside the popup shell or on the combo are ignored; the combo's own handler
			// toggles the picker.
			if (!SpkEditMockupEditorWindow.IsDescendantOf(src, shell) && !SpkEditMockupEditorWindow.IsDescendantOf(src, combo))
			{
				ClosePicker();
			}
		}

		internal void AttachOutsideClick()
		{
			// The popup may have closed before idle time, so attaching happens only while it is
			// still open and a handler is pending.
			if (picker.IsOpen && outsideClick != null)
			{
				(Window.GetWindow(combo) ?? window).PreviewMouseLeftButtonDown += outsideClick;
			}
		}

		internal void OnPickerClosed(object sender, EventArgs e)
		{
			DetachOutsideClick();
		}

		/// <summary>
		/// The event is handled either way so the built-in dropdown never opens from a click.
		/// </summary>
		internal void OnComboMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (picker.IsOpen)
			{
				ClosePicker();
				e.Handled = true;
			}
			else
			{
				e.Handled = true;
				OpenPicker();
			}
		}

		internal void OnComboKeyDown(object sender, KeyEventArgs e)
		{
			Key key = e.Key;
			// Down, Space and F4 open the custom picker instead of the built-in dropdown; Escape
			// closes it.
			if (key == Key.Down || key == Key.Space || key == Key.F4)
			{
				e.Handled = true;
				if (!picker.IsOpen)
				{
					OpenPicker();
				}
			}
			else if (e.Key == Key.Escape && picker.IsOpen)
			{
				ClosePicker();
				e.Handled = true;
			}
		}

		internal void OnComboDropDownOpened(object sender, EventArgs e)
		{
			// If the built-in dropdown opens some other way, it is shut at once and the custom
			// picker is shown in its place.
			combo.IsDropDownOpen = false;
			if (!picker.IsOpen)
			{
				OpenPicker();
			}
		}
	}

	/// <summary>
	/// Channel values run from 0 to 255; result is set only when OK is clicked.
	/// </summary>
	private sealed class RgbPickerState
	{
		public int rr;

		public int gg;

		public int bb;

		public Border preview;

		public TextBlock hexLabel;

		public string result;

		public Window dlg;

		internal string CurrentHex()
		{
			// X2 gives two uppercase hex digits per channel, so 37, 99 and 235 give "#2563EB".
			return $"#{rr:X2}{gg:X2}{bb:X2}";
		}

		internal void UpdatePreview()
		{
			preview.Background = SpkEditMockupEditorWindow.Hex(CurrentHex());
			hexLabel.Text = CurrentHex();
		}

		/// <summary>
		/// Each row gets its own scope that holds its channel setter. Value is set in the
		/// initializer before the handler is attached, so the initial value raises no update; rr,
		/// gg and bb must already hold the starting colour.
		/// </summary>
		internal UIElement CreateChannelRow(string label, int initial, Action<int> set)
		{
			ChannelSliderScope sliderScope = new ChannelSliderScope();
			sliderScope.picker = this;
			sliderScope.set = set;
			StackPanel stackPanel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
			};
			stackPanel.Children.Add(new TextBlock
			{
				Text = label,
				Width = 18.0,
				Foreground = Brushes.White,
				VerticalAlignment = VerticalAlignment.Center,
				FontWeight = FontWeights.Bold
			});
			sliderScope.s = new Slider
			{
				Minimum = 0.0,
				Maximum = 255.0,
				Value = initial,
				Width = 200.0,
				Margin = new Thickness(8.0, 0.0, 0.0, 0.0)
			};
			sliderScope.s.ValueChanged += sliderScope.OnValueChanged;
			stackPanel.Children.Add(sliderScope.s);
			return stackPanel;
		}

		internal void SetRed(int v)
		{
			rr = v;
		}

		internal void SetGreen(int v)
		{
			gg = v;
		}

		internal void SetBlue(int v)
		{
			bb = v;
		}

		internal void OnOkClick(object sender, RoutedEventArgs e)
		{
			result = CurrentHex();
			// Setting DialogResult on a window shown with ShowDialog closes it and makes
			// ShowDialog return true.
			dlg.DialogResult = true;
		}
	}

	private sealed class ChannelSliderScope
	{
		public Action<int> set;

		public Slider s;

		public RgbPickerState picker;

		internal void OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			set((int)Math.Round(s.Value));
			picker.UpdatePreview();
		}
	}

	private sealed class ArtboardScope
	{
		public SpkEditMockupEditorWindow window;

		public double aw;

		public double ah;

		public int? activeMockupId;
	}

	private sealed class LogoScope
	{
		public SpkEditLogoEntry logo;

		public ArtboardScope artboard;

		internal bool IsLogoJob(SpkJobItem j)
		{
			return j.Id == logo.JobId;
		}
	}

	private sealed partial class LogoDrag
	{
		public Grid wrap;

		public List<Border> handles;

		public SpkJobItem job;

		public FrameworkElement mark;

		public double lastPlX;

		public double lastPlY;

		public Point? dragStart;

		public bool didDrag;

		public LogoScope logoScope;
	}
}
