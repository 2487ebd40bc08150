/*
 * A WPF control that plots an equalizer response on a canvas, with a logarithmic frequency axis
 * from 20 Hz to 20 kHz and a linear gain axis from -30 to +10 dB. It draws a grid, a curve from
 * FilterResponse.ComputeTotalDb over the Bands list and the high- and low-pass settings, one
 * numbered draggable thumb per band, and two filter thumbs labelled H and L. Changes to the
 * collection, to a band or to a filter property queue a dispatcher redraw at Background priority,
 * and a resize rebuilds the grid and thumbs at once. During a drag the curve is computed on the UI
 * thread from live values. Otherwise it is computed on a thread-pool task from snapshots, and the
 * result is applied only if no newer computation has started. Final drag values go out through the
 * command properties, and each filter drag step also goes through the changing callbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Tuner.Core.Models;

namespace Tuner.Core.Controls
{
    public class FrequencyResponseCurve : UserControl
    {
        /// <summary>
        /// FreqTicks and FreqLabels are parallel arrays, because the grid loops take label i for
        /// tick i, so both must keep the same length.
        /// </summary>
        private static readonly double[] FreqTicks = { 20, 30, 40, 50, 70, 100, 200, 300, 500, 700, 1000, 2000, 3000, 4000, 5000, 7000, 10000, 20000 };
        private static readonly string[] FreqLabels = { "20", "30", "40", "50", "70", "100", "200", "300", "500", "700", "1K", "2K", "3K", "4K", "5K", "7K", "10K", "20K" };
        /// <summary>
        /// The order of these ticks matters: UpdateGridPositions walks _gridElements in the same
        /// order DrawGrid added them.
        /// </summary>
        private static readonly double[] GainTicks = { 10, 0, -10, -20, -30 };

        /// <summary>
        /// Shared band thumb templates indexed by band position; null means the next RebuildThumbs
        /// builds them again with the current brushes.
        /// </summary>
        private ControlTemplate[] _thumbTemplates;

        /// <summary>
        /// One dash pattern of 4 on and 2 off, shared by the drag lines and every dashed grid line;
        /// it is frozen so the shared instance can't be changed.
        /// </summary>
        private static readonly DoubleCollection FrozenDash = CreateFrozenDash();

        private static DoubleCollection CreateFrozenDash()
        {
            var dash = new DoubleCollection { 4, 2 };
            dash.Freeze();
            return dash;
        }

        #region Dependency Properties

        /// <summary>
        /// A new curve brush restyles the curve, both drag lines and both filter thumbs, and drops
        /// the band templates because their edge brush comes from it.
        /// </summary>
        public static readonly DependencyProperty CurveColorProperty =
            DependencyProperty.Register(nameof(CurveColor), typeof(Brush), typeof(FrequencyResponseCurve),
                new PropertyMetadata(Brushes.Cyan, OnCurveColorChanged));

        /// <summary>
        /// Thumb brushes are baked into the band templates when they are built, so a change
        /// discards the cache and rebuilds the band thumbs; filter thumbs are not affected.
        /// </summary>
        public static readonly DependencyProperty ThumbBackgroundProperty =
            DependencyProperty.Register(nameof(ThumbBackground), typeof(Brush), typeof(FrequencyResponseCurve),
                new PropertyMetadata(Brushes.White, (d, _) => { var c = (FrequencyResponseCurve)d; c._thumbTemplates = null; c.RebuildThumbs(); }));

        public static readonly DependencyProperty ThumbForegroundProperty =
            DependencyProperty.Register(nameof(ThumbForeground), typeof(Brush), typeof(FrequencyResponseCurve),
                new PropertyMetadata(Brushes.Black, (d, _) => { var c = (FrequencyResponseCurve)d; c._thumbTemplates = null; c.RebuildThumbs(); }));

        public static readonly DependencyProperty BandsProperty =
            DependencyProperty.Register(nameof(Bands), typeof(IList<Band>), typeof(FrequencyResponseCurve),
                new PropertyMetadata(null, OnBandsChanged));

        /// <summary>
        /// All six filter properties share OnFilterChanged; the default high-pass of 20 Hz and
        /// low-pass of 20000 Hz sit on the two edges of the plot.
        /// </summary>
        public static readonly DependencyProperty HighPassFreqProperty =
            DependencyProperty.Register(nameof(HighPassFreq), typeof(double), typeof(FrequencyResponseCurve),
                new PropertyMetadata(20.0, OnFilterChanged));

        public static readonly DependencyProperty HighPassSlopeProperty =
            DependencyProperty.Register(nameof(HighPassSlope), typeof(int), typeof(FrequencyResponseCurve),
                new PropertyMetadata(0, OnFilterChanged));

        public static readonly DependencyProperty LowPassFreqProperty =
            DependencyProperty.Register(nameof(LowPassFreq), typeof(double), typeof(FrequencyResponseCurve),
                new PropertyMetadata(20000.0, OnFilterChanged));

        public static readonly DependencyProperty LowPassSlopeProperty =
            DependencyProperty.Register(nameof(LowPassSlope), typeof(int), typeof(FrequencyResponseCurve),
                new PropertyMetadata(0, OnFilterChanged));

        public static readonly DependencyProperty HighPassTypeProperty =
            DependencyProperty.Register(nameof(HighPassType), typeof(int), typeof(FrequencyResponseCurve),
                new PropertyMetadata(0, OnFilterChanged));

        public static readonly DependencyProperty LowPassTypeProperty =
            DependencyProperty.Register(nameof(LowPassType), typeof(int), typeof(FrequencyResponseCurve),
                new PropertyMetadata(0, OnFilterChanged));

        /// <summary>
        /// The four commands run only when a drag completes: GainCommand and FrequencyCommand get a
        /// Tuple of band index and the band's stored value, and the filter commands get the rounded
        /// frequency in Hz.
        /// </summary>
        public static readonly DependencyProperty GainCommandProperty =
            DependencyProperty.Register(nameof(GainCommand), typeof(ICommand), typeof(FrequencyResponseCurve), new PropertyMetadata(null));
        public static readonly DependencyProperty FrequencyCommandProperty =
            DependencyProperty.Register(nameof(FrequencyCommand), typeof(ICommand), typeof(FrequencyResponseCurve), new PropertyMetadata(null));
        public static readonly DependencyProperty HighPassFreqCommandProperty =
            DependencyProperty.Register(nameof(HighPassFreqCommand), typeof(ICommand), typeof(FrequencyResponseCurve), new PropertyMetadata(null));
        public static readonly DependencyProperty LowPassFreqCommandProperty =
            DependencyProperty.Register(nameof(LowPassFreqCommand), typeof(ICommand), typeof(FrequencyResponseCurve), new PropertyMetadata(null));
        /// <summary>
        /// The changing callbacks run on every drag step of a filter thumb with the rounded
        /// frequency, before the final command.
        /// </summary>
        public static readonly DependencyProperty HighPassFreqChangingCallbackProperty =
            DependencyProperty.Register(nameof(HighPassFreqChangingCallback), typeof(Action<int>), typeof(FrequencyResponseCurve), new PropertyMetadata(null));
        public static readonly DependencyProperty LowPassFreqChangingCallbackProperty =
            DependencyProperty.Register(nameof(LowPassFreqChangingCallback), typeof(Action<int>), typeof(FrequencyResponseCurve), new PropertyMetadata(null));

        /// <summary>
        /// A watermark image drawn faintly behind the curve; its size follows the plot area.
        /// </summary>
        public static readonly DependencyProperty OverlayImageProperty =
            DependencyProperty.Register(nameof(OverlayImage), typeof(ImageSource), typeof(FrequencyResponseCurve), new PropertyMetadata(null, (d, _) => ((FrequencyResponseCurve)d).UpdateOverlayImage()));

        public Brush CurveColor { get => (Brush)GetValue(CurveColorProperty); set => SetValue(CurveColorProperty, value); }
        public Brush ThumbBackground { get => (Brush)GetValue(ThumbBackgroundProperty); set => SetValue(ThumbBackgroundProperty, value); }
        public Brush ThumbForeground { get => (Brush)GetValue(ThumbForegroundProperty); set => SetValue(ThumbForegroundProperty, value); }
        public IList<Band> Bands { get => (IList<Band>)GetValue(BandsProperty); set => SetValue(BandsProperty, value); }
        public double HighPassFreq { get => (double)GetValue(HighPassFreqProperty); set => SetValue(HighPassFreqProperty, value); }
        public int HighPassSlope { get => (int)GetValue(HighPassSlopeProperty); set => SetValue(HighPassSlopeProperty, value); }
        public double LowPassFreq { get => (double)GetValue(LowPassFreqProperty); set => SetValue(LowPassFreqProperty, value); }
        public int LowPassSlope { get => (int)GetValue(LowPassSlopeProperty); set => SetValue(LowPassSlopeProperty, value); }
        public int HighPassType { get => (int)GetValue(HighPassTypeProperty); set => SetValue(HighPassTypeProperty, value); }
        public int LowPassType { get => (int)GetValue(LowPassTypeProperty); set => SetValue(LowPassTypeProperty, value); }
        public ICommand GainCommand { get => (ICommand)GetValue(GainCommandProperty); set => SetValue(GainCommandProperty, value); }
        public ICommand FrequencyCommand { get => (ICommand)GetValue(FrequencyCommandProperty); set => SetValue(FrequencyCommandProperty, value); }
        public ICommand HighPassFreqCommand { get => (ICommand)GetValue(HighPassFreqCommandProperty); set => SetValue(HighPassFreqCommandProperty, value); }
        public ICommand LowPassFreqCommand { get => (ICommand)GetValue(LowPassFreqCommandProperty); set => SetValue(LowPassFreqCommandProperty, value); }
        public Action<int> HighPassFreqChangingCallback { get => (Action<int>)GetValue(HighPassFreqChangingCallbackProperty); set => SetValue(HighPassFreqChangingCallbackProperty, value); }
        public Action<int> LowPassFreqChangingCallback { get => (Action<int>)GetValue(LowPassFreqChangingCallbackProperty); set => SetValue(LowPassFreqChangingCallbackProperty, value); }
        public ImageSource OverlayImage { get => (ImageSource)GetValue(OverlayImageProperty); set => SetValue(OverlayImageProperty, value); }

        #endregion

        private readonly Canvas _canvas;
        private readonly Polyline _curveLine;
        private readonly Image _overlayImage;
        /// <summary>
        /// Band thumbs in band order, so _thumbs[i] belongs to Bands[i] until the next rebuild.
        /// </summary>
        private readonly List<Thumb> _thumbs = new List<Thumb>();
        /// <summary>
        /// Grid lines and labels in the order DrawGrid adds them, one line then one label per tick.
        /// </summary>
        private readonly List<FrameworkElement> _gridElements = new List<FrameworkElement>();
        /// <summary>
        /// Index of the band whose thumb is being dragged, or -1 when no band drag is active.
        /// </summary>
        private int _draggingIndex = -1;
        /// <summary>
        /// False after a resize, so the next DrawGrid creates the grid elements again instead of
        /// moving them.
        /// </summary>
        private bool _gridBuilt;
        /// <summary>
        /// Set during any band or filter drag; it makes DrawCurve compute on the UI thread and
        /// stops band property changes from queuing redraws.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// At most one queued redraw; it is cleared when it runs, so later changes can queue a new
        /// one.
        /// </summary>
        private DispatcherOperation _pendingRedraw;
        /// <summary>
        /// Incremented by each curve computation; a background result is shown only if no newer
        /// one was started meanwhile.
        /// </summary>
        private int _curveVersion;
        private Thumb _hpThumb, _lpThumb;
        private Line _hpDragLine, _lpDragLine;
        /// <summary>
        /// The two filter drags are tracked apart, so ending one leaves _isDragging set while the
        /// other is still running.
        /// </summary>
        private bool _isDraggingHp, _isDraggingLp;

        /// <summary>
        /// Builds every permanent child once; the brushes read here are the property values at
        /// construction, and later changes arrive through OnCurveColorChanged.
        /// </summary>
        public FrequencyResponseCurve()
        {
            _canvas = new Canvas { Background = new SolidColorBrush(Color.FromRgb(26, 26, 26)), ClipToBounds = true };

            // The overlay ignores hit testing, so pointer input reaches what lies beneath it.
            _overlayImage = new Image { Opacity = 0.1, Stretch = Stretch.Uniform, IsHitTestVisible = false };
            Panel.SetZIndex(_overlayImage, 5);
            _canvas.Children.Add(_overlayImage);

            _curveLine = new Polyline { Stroke = CurveColor, StrokeThickness = 2 };
            Panel.SetZIndex(_curveLine, 10);
            _canvas.Children.Add(_curveLine);

            _hpDragLine = new Line { Stroke = CurveColor, StrokeThickness = 1, StrokeDashArray = FrozenDash, Visibility = Visibility.Collapsed };
            Panel.SetZIndex(_hpDragLine, 15);
            _canvas.Children.Add(_hpDragLine);

            _lpDragLine = new Line { Stroke = CurveColor, StrokeThickness = 1, StrokeDashArray = FrozenDash, Visibility = Visibility.Collapsed };
            Panel.SetZIndex(_lpDragLine, 15);
            _canvas.Children.Add(_lpDragLine);

            _hpThumb = BuildFilterThumb("H", CurveColor);
            // Starting a filter drag sets both its own flag and the shared _isDragging and shows
            // its dashed guide line.
            _hpThumb.DragStarted += (s, e) => { _isDraggingHp = true; _isDragging = true; ShowFilterLine(_hpDragLine); };
            _hpThumb.DragDelta += OnHpThumbDragDelta;
            _hpThumb.DragCompleted += OnHpThumbDragCompleted;
            _canvas.Children.Add(_hpThumb);

            _lpThumb = BuildFilterThumb("L", CurveColor);
            _lpThumb.DragStarted += (s, e) => { _isDraggingLp = true; _isDragging = true; ShowFilterLine(_lpDragLine); };
            _lpThumb.DragDelta += OnLpThumbDragDelta;
            _lpThumb.DragCompleted += OnLpThumbDragCompleted;
            _canvas.Children.Add(_lpThumb);

            Content = _canvas;
            SizeChanged += OnSizeChanged;
            // Before layout the size is zero and Redraw returns early, so the first real draw
            // comes from Loaded or from the first SizeChanged.
            Loaded += (_, __) => Redraw();
        }

        /// <summary>
        /// Builds count templates, each a filled circle with the number i + 1 centered in it; the
        /// brushes are captured now, so later color changes need a new set.
        /// </summary>
        private ControlTemplate[] BuildThumbTemplates(int count)
        {
            var edgeBrush = CurveColor ?? Brushes.Cyan;
            var fillBrush = ThumbBackground ?? Brushes.White;
            var templates = new ControlTemplate[count];

            for (int i = 0; i < count; i++)
            {
                var t = new ControlTemplate(typeof(Thumb));
                var factory = new FrameworkElementFactory(typeof(Grid));

                var ellipse = new FrameworkElementFactory(typeof(Ellipse));
                ellipse.SetValue(Shape.FillProperty, fillBrush);
                ellipse.SetValue(Shape.StrokeProperty, edgeBrush);
                ellipse.SetValue(Shape.StrokeThicknessProperty, 0.5);
                factory.AppendChild(ellipse);

                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetValue(TextBlock.TextProperty, (i + 1).ToString());
                text.SetValue(TextBlock.ForegroundProperty, ThumbForeground ?? Brushes.Black);
                text.SetValue(TextBlock.FontSizeProperty, 7.0);
                text.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
                text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
                factory.AppendChild(text);

                t.VisualTree = factory;
                // Sealing makes the template read-only, so one instance can be shared by many
                // thumbs.
                t.Seal();
                templates[i] = t;
            }
            return templates;
        }

        /// <summary>
        /// Positions the image only once the control has a width; a later SizeChanged positions it
        /// otherwise.
        /// </summary>
        private void UpdateOverlayImage()
        {
            _overlayImage.Source = OverlayImage;
            if (OverlayImage != null && W > 1)
            {
                PositionOverlayImage();
            }
        }

        private void PositionOverlayImage()
        {
            // The watermark image fills half the plot in each dimension and is centered in it. A
            // control smaller than its padding has a negative plot size, so the image gets 0.
            var imgW = Math.Max(0, PlotW / 2);
            var imgH = Math.Max(0, PlotH / 2);
            _overlayImage.Width = imgW;
            _overlayImage.Height = imgH;
            Canvas.SetLeft(_overlayImage, PadL + (PlotW - imgW) / 2);
            Canvas.SetTop(_overlayImage, PadT + (PlotH - imgH) / 2);
        }

        /// <summary>
        /// Removing the grid elements and clearing _gridBuilt makes Redraw create a new grid for
        /// the new size. Thumbs are rebuilt before the synchronous Redraw so that
        /// UpdateThumbPositions places the new ones.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            _gridBuilt = false;
            foreach (var el in _gridElements)
            {
                _canvas.Children.Remove(el);
            }

            _gridElements.Clear();
            if (_overlayImage.Source != null)
            {
                PositionOverlayImage();
            }

            RebuildThumbs();
            Redraw();
        }

        /// <summary>
        /// Filter thumbs get new templates because their stroke and label brushes are baked in at
        /// build time.
        /// </summary>
        private static void OnCurveColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (FrequencyResponseCurve)d;
            var brush = (Brush)e.NewValue;
            c._curveLine.Stroke = brush;

            if (c._hpDragLine != null)
            {
                c._hpDragLine.Stroke = brush;
            }

            if (c._lpDragLine != null)
            {
                c._lpDragLine.Stroke = brush;
            }

            if (c._hpThumb != null)
            {
                UpdateFilterThumbColor(c._hpThumb, brush);
            }

            if (c._lpThumb != null)
            {
                UpdateFilterThumbColor(c._lpThumb, brush);
            }

            c._thumbTemplates = null;
            c.RebuildThumbs();
        }

        /// <summary>
        /// Moves the collection handler and the per-band handlers from the old list to the new one.
        /// Thumbs are rebuilt only when the band count changes, and a null list counts as no count,
        /// so null to null only redraws.
        /// </summary>
        private static void OnBandsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (FrequencyResponseCurve)d;
            if (e.OldValue is INotifyCollectionChanged oldColl)
            {
                oldColl.CollectionChanged -= c.OnCollectionChanged;
            }

            if (e.NewValue is INotifyCollectionChanged newColl)
            {
                newColl.CollectionChanged += c.OnCollectionChanged;
            }

            c.SubscribeBands(e.OldValue as IList<Band>, e.NewValue as IList<Band>);
            var oldCount = (e.OldValue as IList<Band>)?.Count;
            var newCount = (e.NewValue as IList<Band>)?.Count;
            if (oldCount != newCount)
            {
                c.DeferRebuildAndRedraw();
            }
            else
            {
                c.DeferRedraw();
            }
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // After any change to the collection, removed bands lose the handler, and every current
            // band is detached before it is attached again, so each keeps exactly one.
            SubscribeBands(e.OldItems?.OfType<Band>().ToList(), null);
            SubscribeBands(Bands, Bands);
            // A collection change can alter the band count, so thumbs are rebuilt and not only
            // moved.
            DeferRebuildAndRedraw();
        }

        /// <summary>
        /// Detaches from every band in oldList, then attaches to every band in newList; with the
        /// same list passed twice, this leaves one handler per band.
        /// </summary>
        private void SubscribeBands(IList<Band> oldList, IList<Band> newList)
        {
            if (oldList != null)
            {
                foreach (var b in oldList)
                {
                    b.PropertyChanged -= OnBandPropertyChanged;
                }
            }

            if (newList != null)
            {
                foreach (var b in newList)
                {
                    b.PropertyChanged += OnBandPropertyChanged;
                }
            }
        }

        /// <summary>
        /// During a drag the drag handler redraws the curve itself, so property changes from its
        /// own writes queue nothing.
        /// </summary>
        private void OnBandPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!_isDragging)
            {
                DeferRedraw();
            }
        }

        private static void OnFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((FrequencyResponseCurve)d).OnFilterChangedInstance();

        /// <summary>
        /// While a filter thumb is dragged, its handler positions the thumb, so positions here are
        /// updated only when no filter drag is active.
        /// </summary>
        private void OnFilterChangedInstance()
        {
            if (!_isDraggingHp && !_isDraggingLp)
            {
                UpdateFilterThumbPositions();
            }

            DeferRedraw();
        }

        /// <summary>
        /// Replaces any queued work with a rebuild plus redraw. The newer request does both, so
        /// aborting a queued redraw loses nothing. Background priority lets a burst of changes
        /// collapse into one run.
        /// </summary>
        private void DeferRebuildAndRedraw()
        {
            _pendingRedraw?.Abort();
            _pendingRedraw = Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => { _pendingRedraw = null; RebuildThumbs(); Redraw(); }));
        }

        /// <summary>
        /// Whatever is already queued, a plain redraw or a rebuild plus redraw, ends in Redraw, so
        /// a second request is dropped.
        /// </summary>
        private void DeferRedraw()
        {
            if (_pendingRedraw != null)
            {
                return;
            }

            _pendingRedraw = Dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => { _pendingRedraw = null; Redraw(); }));
        }

        /// <summary>
        /// Filter thumbs are 18 px wide; the half size converts between a thumb's center and its
        /// Canvas.Left or Canvas.Top.
        /// </summary>
        private static readonly double FilterThumbSize = 18;
        private static readonly double FilterThumbHalf = FilterThumbSize / 2;

        #region Geometry

        /// <summary>
        /// The plot spans 20 Hz to 20 kHz, three decades, and -30 to +10 dB, a 40 dB span.
        /// </summary>
        private const double FreqMin = 20, FreqMax = 20000, GainMin = -30, GainMax = 10;
        /// <summary>
        /// The left padding leaves room for the gain labels, which start at x = 2, and the bottom
        /// padding for the frequency labels.
        /// </summary>
        private const double PadL = 30, PadR = 10, PadT = 10, PadB = 20;

        private double W => ActualWidth;
        private double H => ActualHeight;
        private double PlotW => W - PadL - PadR;
        private double PlotH => H - PadT - PadB;

        private static readonly double LogFreqMin = Math.Log10(FreqMin);
        private static readonly double LogFreqRange = Math.Log10(FreqMax) - Math.Log10(FreqMin);
        /// <summary>
        /// Example: with PlotW = 600, f = 632.5 gives log10 ≈ 2.801, minus 1.301 is 1.5, divided by
        /// the range of 3 is 0.5, so x = 30 + 300 = 330.
        /// </summary>
        private double FreqToX(double f) => PadL + PlotW * (Math.Log10(f) - LogFreqMin) / LogFreqRange;
        /// <summary>
        /// Example: with PlotH = 400, g = 0 gives 10 + 400 × 10 / 40 = 110, and g = 10 maps to
        /// PadT, the top of the plot.
        /// </summary>
        private double GainToY(double g) => PadT + PlotH * (GainMax - g) / (GainMax - GainMin);
        private static readonly double FreqRatio = FreqMax / FreqMin;
        /// <summary>
        /// XToFreq inverts FreqToX: x = PadL + PlotW / 2 gives 20 × 1000^0.5 ≈ 632 Hz.
        /// </summary>
        private double XToFreq(double x) => FreqMin * Math.Pow(FreqRatio, (x - PadL) / PlotW);
        /// <summary>
        /// YToGain inverts GainToY; y = PadT gives +10 dB and y = H - PadB gives -30 dB.
        /// </summary>
        private double YToGain(double y) => GainMax - (y - PadT) / PlotH * (GainMax - GainMin);

        /// <summary>
        /// Draws in layers: grid, then curve, then band thumbs, then filter thumbs; it does nothing
        /// until the control has a size.
        /// </summary>
        private void Redraw()
        {
            if (W < 1 || H < 1)
            {
                return;
            }

            DrawGrid();
            DrawCurve();
            UpdateThumbPositions();
            UpdateFilterThumbPositions();
        }

        /// <summary>
        /// Grid elements are created once per size and only moved after that. Each tick adds its
        /// line and then its label, which is the order UpdateGridPositions depends on.
        /// </summary>
        private void DrawGrid()
        {
            if (_gridBuilt)
            {
                UpdateGridPositions();
                return;
            }

            _gridBuilt = true;
            foreach (var db in GainTicks)
            {
                var y = GainToY(db);
                // The 0 dB line is solid and 1 px; the other gain lines are 0.5 px and dashed.
                var line = new Line { X1 = PadL, Y1 = y, X2 = W - PadR, Y2 = y, Stroke = Brushes.DarkGray, StrokeThickness = db == 0 ? 1 : 0.5 };
                if (db != 0)
                {
                    line.StrokeDashArray = FrozenDash;
                }

                _canvas.Children.Add(line);
                _gridElements.Add(line);

                // A gain label sits 7 px above its line to center it roughly on it; frequency
                // labels are shifted 8 px left of their line.
                var tb = new TextBlock { Text = db.ToString(), Foreground = Brushes.LightGray, FontSize = 9 };
                Canvas.SetLeft(tb, 2);
                Canvas.SetTop(tb, y - 7);
                _canvas.Children.Add(tb);
                _gridElements.Add(tb);
            }

            for (int i = 0; i < FreqTicks.Length; i++)
            {
                var x = FreqToX(FreqTicks[i]);
                var line = new Line { X1 = x, Y1 = PadT, X2 = x, Y2 = H - PadB, Stroke = Brushes.DarkGray, StrokeThickness = 0.5, StrokeDashArray = FrozenDash };
                _canvas.Children.Add(line);
                _gridElements.Add(line);

                var tb = new TextBlock { Text = FreqLabels[i], Foreground = Brushes.LightGray, FontSize = 9 };
                Canvas.SetLeft(tb, x - 8);
                Canvas.SetTop(tb, H - PadB + 2);
                _canvas.Children.Add(tb);
                _gridElements.Add(tb);
            }
        }

        /// <summary>
        /// Walks _gridElements in creation order, a line then its label per tick. idx - 1 refers
        /// back to the line just passed, and idx++ on the label moves on to the next pair.
        /// </summary>
        private void UpdateGridPositions()
        {
            int idx = 0;
            foreach (var db in GainTicks)
            {
                var y = GainToY(db);
                ((Line)_gridElements[idx++]).Y1 = y;
                ((Line)_gridElements[idx - 1]).Y2 = y;
                ((Line)_gridElements[idx - 1]).X2 = W - PadR;
                Canvas.SetTop(_gridElements[idx++], y - 7);
            }
            for (int i = 0; i < FreqTicks.Length; i++)
            {
                var x = FreqToX(FreqTicks[i]);
                ((Line)_gridElements[idx++]).X1 = x;
                ((Line)_gridElements[idx - 1]).X2 = x;
                ((Line)_gridElements[idx - 1]).Y2 = H - PadB;
                // A frequency label is read at idx twice, and only the second access advances past
                // it.
                Canvas.SetLeft(_gridElements[idx], x - 8);
                Canvas.SetTop(_gridElements[idx++], H - PadB + 2);
            }
        }

        /// <summary>
        /// Computes one curve point per pixel column across the plot, synchronously during drags
        /// and on a background task otherwise.
        /// </summary>
        private void DrawCurve()
        {
            if (_isDragging)
            {
                // A background result still on its way is older than this one and is dropped.
                _curveVersion++;
                // At least two points keep a drawable line when the plot is narrower than two
                // pixels.
                int steps = Math.Max(2, (int)PlotW);
                var pts = new PointCollection(steps);
                double h = H, pT = PadT, pB = PadB;
                for (int i = 0; i < steps; i++)
                {
                    double x = PadL + i;
                    double y = GainToY(ComputeTotalDb(XToFreq(x)));
                    // Y is clamped to 2 px beyond the plot edges, so gains outside -30..+10 dB are
                    // drawn just past the border instead of far off the canvas.
                    y = Math.Max(pT - 2, Math.Min(h - pB + 2, y));
                    pts.Add(new Point(x, y));
                }
                _curveLine.Points = pts;
                return;
            }

            // The task can't read dependency properties off the UI thread, so every input is
            // captured here first; Bands is copied into an array so later list edits don't change
            // what the task iterates.
            int steps2 = Math.Max(2, (int)PlotW);
            double w = W, h2 = H, pT2 = PadT, pB2 = PadB;
            Band[] bandsCopy = null;
            if (Bands != null)
            {
                bandsCopy = new Band[Bands.Count];
                for (int i = 0; i < Bands.Count; i++)
                {
                    bandsCopy[i] = Bands[i];
                }
            }

            double hpFreq = HighPassFreq, lpFreq = LowPassFreq;
            int hpSlope = HighPassSlope, lpSlope = LowPassSlope;
            int hpType = HighPassType, lpType = LowPassType;
            var plotW = w - PadL - PadR;
            var plotH = h2 - PadT - PadB;
            // Captured to drop this result if another computation starts before it arrives.
            int version = ++_curveVersion;

            System.Threading.Tasks.Task.Run(() =>
            {
                var pts = new Point[steps2];
                for (int i = 0; i < steps2; i++)
                {
                    var x = PadL + i;
                    // A plot size of zero or less would divide by zero or invert the axes, so the
                    // task falls back to FreqMin and PadT.
                    double freq = plotW > 0 ? FreqMin * Math.Pow(FreqRatio, (x - PadL) / plotW) : FreqMin;
                    var db = ComputeTotalDbStatic(freq, bandsCopy, hpFreq, hpSlope, hpType, lpFreq, lpSlope, lpType);
                    var y = plotH > 0 ? PadT + plotH * (GainMax - db) / (GainMax - GainMin) : PadT;
                    y = Math.Max(pT2 - 2, Math.Min(h2 - pB2 + 2, y));
                    pts[i] = new Point(x, y);
                }
                var pc = new PointCollection(pts);
                // Freezing lets the point collection built on the worker thread be used by the UI
                // thread.
                pc.Freeze();
                // The curve is replaced only when version still equals _curveVersion, so a slower
                // older result can't overwrite a newer one.
                Dispatcher.BeginInvoke(DispatcherPriority.Render,
                    new Action(() => { if (version == _curveVersion) _curveLine.Points = pc; }));
            });
        }

        private static double ComputeTotalDbStatic(double freq, Band[] bands, double hpFreq, int hpSlope, int hpType, double lpFreq, int lpSlope, int lpType) =>
            FilterResponse.ComputeTotalDb(freq, bands, hpFreq, hpSlope, hpType, lpFreq, lpSlope, lpType);

        /// <summary>
        /// Reads live properties, so it must run on the UI thread; it is used only by the drag
        /// path.
        /// </summary>
        private double ComputeTotalDb(double freq) =>
            FilterResponse.ComputeTotalDb(freq, Bands, HighPassFreq, HighPassSlope, HighPassType, LowPassFreq, LowPassSlope, LowPassType);

        /// <summary>
        /// Removes all band thumbs and adds a fresh one per band, each with the template numbered
        /// for its position.
        /// </summary>
        private void RebuildThumbs()
        {
            foreach (var t in _thumbs)
            {
                _canvas.Children.Remove(t);
            }

            _thumbs.Clear();

            if (Bands == null)
            {
                return;
            }

            for (int i = 0; i < Bands.Count; i++)
            {
                // The copy gives each DragStarted lambda its own index; capturing the for loop
                // variable would share one variable across all the lambdas.
                int idx = i;
                if (_thumbTemplates == null || _thumbTemplates.Length < Bands.Count)
                {
                    // A set of numbered templates, 36 or one per band if there are more, is built
                    // once and shared; thumbs index it by band position. Setting the templates to
                    // null forces a rebuild with new colors.
                    _thumbTemplates = BuildThumbTemplates(Math.Max(36, Bands.Count));
                }

                // Band thumbs are 12 px, so the offsets of 6 used elsewhere convert between the
                // thumb's corner and its center.
                var thumb = new Thumb { Width = 12, Height = 12, Template = _thumbTemplates[i], Cursor = Cursors.Hand };
                Panel.SetZIndex(thumb, 20);
                thumb.DragStarted += (s, e) => { _isDragging = true; _draggingIndex = idx; };
                thumb.DragDelta += OnThumbDragDelta;
                thumb.DragCompleted += OnThumbDragCompleted;
                _canvas.Children.Add(thumb);
                _thumbs.Add(thumb);
            }
        }

        /// <summary>
        /// Rebuilds the thumb center from Canvas.Left/Top plus 6 and the drag delta, clamps it to
        /// the plot, and writes it into the band. Frequency is rounded to whole Hz within
        /// 20..20000. Gain is rounded to 0.25 dB and stored in hundredths: 3.13 dB gives
        /// round(12.52) = 13 quarters, 3.25 dB, stored as 325.
        /// </summary>
        private void OnThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_draggingIndex < 0 || Bands == null)
            {
                return;
            }

            var t = (Thumb)sender;
            double newX = Canvas.GetLeft(t) + 6 + e.HorizontalChange;
            double newY = Canvas.GetTop(t) + 6 + e.VerticalChange;

            newX = Math.Max(PadL, Math.Min(W - PadR, newX));
            newY = Math.Max(PadT, Math.Min(H - PadB, newY));

            var band = Bands[_draggingIndex];
            band.Frequency = (int)Math.Max(FreqMin, Math.Min(FreqMax, Math.Round(XToFreq(newX))));
            band.Gain = (int)(Math.Max(GainMin, Math.Min(GainMax, Math.Round(YToGain(newY) / 0.25) * 0.25)) * 100);

            // The thumb follows the clamped pointer position, not the rounded frequency and gain.
            Canvas.SetLeft(t, newX - 6);
            Canvas.SetTop(t, newY - 6);
            DrawCurve();
        }

        /// <summary>
        /// Reports the final stored gain and frequency with the band index, then clears the drag
        /// state. No redraw is queued because the last drag step already drew the curve.
        /// </summary>
        private void OnThumbDragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (_draggingIndex >= 0 && Bands != null)
            {
                var band = Bands[_draggingIndex];
                GainCommand?.Execute(Tuple.Create(_draggingIndex, band.Gain));
                FrequencyCommand?.Execute(Tuple.Create(_draggingIndex, band.Frequency));
            }

            _isDragging = false;
            _draggingIndex = -1;
        }

        /// <summary>
        /// Loops to the smaller count because the band list and the thumbs can differ until a
        /// queued rebuild runs. Gain is converted from hundredths to dB and both values are
        /// clamped, so every thumb stays inside the plot.
        /// </summary>
        private void UpdateThumbPositions()
        {
            if (Bands == null)
            {
                return;
            }

            for (int i = 0; i < _thumbs.Count && i < Bands.Count; i++)
            {
                var b = Bands[i];
                Canvas.SetLeft(_thumbs[i], FreqToX(Math.Max(FreqMin, Math.Min(FreqMax, b.Frequency))) - 6);
                var gain = b.Gain / 100.0;
                Canvas.SetTop(_thumbs[i], GainToY(Math.Max(GainMin, Math.Min(GainMax, gain))) - 6);
            }
        }

        /// <summary>
        /// The label is kept in Tag so UpdateFilterThumbColor can rebuild the template with the
        /// same text.
        /// </summary>
        private Thumb BuildFilterThumb(string label, Brush color)
        {
            var thumb = new Thumb { Width = FilterThumbSize, Height = FilterThumbSize, Template = BuildFilterThumbTemplate(label, color), Cursor = Cursors.SizeWE, Tag = label };
            Panel.SetZIndex(thumb, 25);
            return thumb;
        }

        /// <summary>
        /// A dark, semi-transparent circle with a bold label, both stroked and filled with the
        /// given color.
        /// </summary>
        private static ControlTemplate BuildFilterThumbTemplate(string label, Brush color)
        {
            var t = new ControlTemplate(typeof(Thumb));
            var factory = new FrameworkElementFactory(typeof(Grid));
            var circle = new FrameworkElementFactory(typeof(Ellipse));
            circle.SetValue(Shape.FillProperty, new SolidColorBrush(Color.FromArgb(200, 30, 30, 30)));
            circle.SetValue(Shape.StrokeProperty, color);
            circle.SetValue(Shape.StrokeThicknessProperty, 1.5);
            factory.AppendChild(circle);
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetValue(TextBlock.TextProperty, label);
            text.SetValue(TextBlock.ForegroundProperty, color);
            text.SetValue(TextBlock.FontSizeProperty, 9.0);
            text.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            text.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            factory.AppendChild(text);
            t.VisualTree = factory;
            t.Seal();
            return t;
        }

        /// <summary>
        /// Templates are sealed and their brushes fixed, so a color change builds a new template; a
        /// thumb with no string Tag gets "H".
        /// </summary>
        private static void UpdateFilterThumbColor(Thumb thumb, Brush color)
        {
            string label = thumb.Tag as string ?? "H";
            thumb.Template = BuildFilterThumbTemplate(label, color);
        }

        private void UpdateFilterThumbPositions()
        {
            if (W < 1 || H < 1)
            {
                return;
            }

            // Both filter thumbs sit on the vertical middle of the plot; only their x positions
            // follow the frequencies.
            double cy = PadT + PlotH / 2 - FilterThumbHalf;
            var hpX = FreqToX(Math.Max(FreqMin, Math.Min(FreqMax, HighPassFreq)));
            Canvas.SetLeft(_hpThumb, hpX - FilterThumbHalf);
            Canvas.SetTop(_hpThumb, cy);

            var lpX = FreqToX(Math.Max(FreqMin, Math.Min(FreqMax, LowPassFreq)));
            Canvas.SetLeft(_lpThumb, lpX - FilterThumbHalf);
            Canvas.SetTop(_lpThumb, cy);
        }

        /// <summary>
        /// Only the vertical extent is set here; the x position comes from PositionFilterLine on
        /// each drag step.
        /// </summary>
        private void ShowFilterLine(Line line)
        {
            line.Y1 = PadT;
            line.Y2 = H - PadB;
            line.Visibility = Visibility.Visible;
        }

        private void PositionFilterLine(Line line, double x)
        {
            line.X1 = x; line.X2 = x; line.Y1 = PadT; line.Y2 = H - PadB;
        }

        /// <summary>
        /// Converts the dragged center to whole Hz and caps it at LowPassFreq, so the high-pass
        /// never crosses the low-pass. SetCurrentValue changes the value without replacing a
        /// binding. The thumb and guide line snap to the x of the rounded frequency.
        /// </summary>
        private void OnHpThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            double newX = Canvas.GetLeft(_hpThumb) + FilterThumbHalf + e.HorizontalChange;
            newX = Math.Max(PadL, Math.Min(W - PadR, newX));
            double newFreq = Math.Max(FreqMin, Math.Min(FreqMax, Math.Round(XToFreq(newX))));
            // Because _isDraggingHp is set, the OnFilterChanged that SetCurrentValue raises only
            // queues a redraw and leaves this thumb where this handler puts it.
            newFreq = Math.Min(newFreq, LowPassFreq);
            SetCurrentValue(HighPassFreqProperty, newFreq);
            double snapX = FreqToX(newFreq);
            Canvas.SetLeft(_hpThumb, snapX - FilterThumbHalf);
            PositionFilterLine(_hpDragLine, snapX);
            HighPassFreqChangingCallback?.Invoke((int)Math.Round(newFreq));
            DrawCurve();
        }

        /// <summary>
        /// _isDragging stays true if the low-pass thumb is still being dragged. The queued redraw
        /// runs after the flags are cleared, so it takes the background path and produces the final
        /// curve.
        /// </summary>
        private void OnHpThumbDragCompleted(object sender, DragCompletedEventArgs e)
        {
            _isDraggingHp = false;
            _isDragging = _isDraggingLp;
            _hpDragLine.Visibility = Visibility.Collapsed;
            HighPassFreqCommand?.Execute((int)Math.Round(HighPassFreq));
            DeferRedraw();
        }

        /// <summary>
        /// Mirrors the high-pass drag, but the frequency has a floor of HighPassFreq, so the
        /// low-pass never drops below the high-pass.
        /// </summary>
        private void OnLpThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            double newX = Canvas.GetLeft(_lpThumb) + FilterThumbHalf + e.HorizontalChange;
            newX = Math.Max(PadL, Math.Min(W - PadR, newX));
            double newFreq = Math.Max(FreqMin, Math.Min(FreqMax, Math.Round(XToFreq(newX))));
            newFreq = Math.Max(newFreq, HighPassFreq);
            SetCurrentValue(LowPassFreqProperty, newFreq);
            double snapX = FreqToX(newFreq);
            Canvas.SetLeft(_lpThumb, snapX - FilterThumbHalf);
            PositionFilterLine(_lpDragLine, snapX);
            LowPassFreqChangingCallback?.Invoke((int)Math.Round(newFreq));
            DrawCurve();
        }

        /// <summary>
        /// _isDragging stays true if the high-pass thumb is still being dragged; the deferred
        /// redraw draws the final curve on the background path.
        /// </summary>
        private void OnLpThumbDragCompleted(object sender, DragCompletedEventArgs e)
        {
            _isDraggingLp = false;
            _isDragging = _isDraggingHp;
            _lpDragLine.Visibility = Visibility.Collapsed;
            LowPassFreqCommand?.Execute((int)Math.Round(LowPassFreq));
            DeferRedraw();
        }

        #endregion
    }
}
