/*
 * Builds an annotation toolbar control whose tool buttons, submenus and color palette are kept in
 * step with private fields. It only reports the user's choices outward through events and never
 * edits an image itself. Setting Variant, ActiveTool, ActiveFill or Busy stores the value and
 * calls RefreshAll, which updates button visibility, highlights and enabled state and then calls
 * RefreshSubMenu. A tool button goes through ToggleSubMenu, which records the open menu in
 * _openSubMenu, selects a tool and has RefreshSubMenu rebuild the row and color popup. A deferred
 * RelayoutPanels call then places those panels under their anchor button and raises LayoutChanged
 * so the host can resize. Sliders and swatches change the four per-tool style objects in place and
 * then raise StyleChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;

namespace PelreLin.Desktop.Capture;

/// <summary>
/// Annotation toolbar, shared by the Capture and Pin windows via <see cref="Variant"/>.
/// </summary>
public partial class CaptureToolbar : UserControl
{
    /// <summary>
    /// ActiveFg and InactiveFg color the foreground of buttons and icons. They are parsed once and
    /// shared by every button that is built.
    /// </summary>
    private static readonly Color ActiveFg = CaptureAnnotationConstants.ParseColor("#2563EB");
    private static readonly Color InactiveFg = CaptureAnnotationConstants.ParseColor("#3F3F46");
    /// <summary>
    /// ActiveBg is a translucent blue tint placed behind the highlighted tool, and DividerColor is
    /// a faint black used by the vertical separators in submenu rows.
    /// </summary>
    private static readonly Color ActiveBg = Color.FromArgb(0x1F, 0x2B, 0x7D, 0xE9);
    private static readonly Color DividerColor = Color.FromArgb(0x14, 0x00, 0x00, 0x00);

    /// <summary>
    /// The Pin variant hides the long capture, pin, mosaic and redo buttons and also removes some
    /// options from the shape and text menus.
    /// </summary>
    private CaptureToolbarVariant _variant = CaptureToolbarVariant.Capture;
    private CaptureTool _activeTool = CaptureTool.Select;
    private bool _filled;
    private bool _busy;
    private bool _canUndo;
    private bool _canRedo;
    private MosaicStyle _mosaicStyle = MosaicStyle.Pixel;
    /// <summary>
    /// Holds the open submenu as exactly "shapes", "arrow", "brush", "text" or "mosaic", or null
    /// when none is open. RefreshAll, RefreshSubMenu, CurrentStyleForSubMenu and RelayoutPanels all
    /// branch on these literal strings, so any new kind must be added in each place.
    /// </summary>
    private string? _openSubMenu;
    /// <summary>
    /// True only while the color popup should show. Every RefreshSubMenu call resets it from its
    /// argument, so a plain refresh closes the palette.
    /// </summary>
    private bool _openColorPalette;
    /// <summary>
    /// The color trigger button in the row currently built. RelayoutPanels uses it to line up the
    /// popup. It is null when no standard row exists.
    /// </summary>
    private FrameworkElement? _colorTrigger;
    private int _mosaicPixel = CaptureAnnotationConstants.MosaicPixelDefault;
    private int _mosaicBrushSize = CaptureAnnotationConstants.MosaicBrushDefault;

    /// <summary>
    /// The toolbar only raises these events. Drawing, undo history, saving and closing are handled
    /// by subscribers.
    /// </summary>
    public event Action<CaptureTool>? ToolChanged;
    public event Action<bool>? FillChanged;
    public event Action? UndoRequested;
    public event Action? RedoRequested;
    public event Action? PinRequested;
    public event Action? LongCaptureRequested;
    public event Action? OcrRequested;
    public event Action? SaveRequested;
    public event Action? CompleteRequested;
    public event Action? CancelRequested;
    public event Action? MosaicAutoScanRequested;
    public event Action? MosaicClearRequested;
    public event Action? StyleChanged;
    public event Action? LayoutChanged;

    /// <summary>
    /// Each tool family keeps its own style object, so its stroke and color survive switching to
    /// another tool. CurrentStyle and CurrentStyleForSubMenu pick among them.
    /// </summary>
    public CaptureToolStyleState ShapeStyle { get; } = new();
    public CaptureToolStyleState ArrowStyle { get; } = new();
    public CaptureToolStyleState BrushStyle { get; } = new();
    public CaptureToolStyleState TextStyle { get; } = new();

    public CaptureToolbar()
    {
        InitializeComponent();
        // Refreshes once the control has loaded, so the visuals match the field defaults even if
        // no property setter ever ran.
        Loaded += (_, _) => RefreshAll();
        // On every size change the panels are repositioned and the host is told, so it can follow
        // the new extent.
        SizeChanged += (_, _) =>
        {
            RelayoutPanels();
            LayoutChanged?.Invoke();
        };
    }

    /// <summary>
    /// Only the main bar, without the submenu panels below it, counts as the part to dock.
    /// </summary>
    public FrameworkElement DockElement => MainBar;

    public FrameworkElement? DragHandle => DragGrip;

    /// <summary>
    /// Forces a layout pass and an unconstrained measure. The actual size is used once it exceeds 1
    /// and the desired size is used before that, with floors of 40×36. For example, before the
    /// first layout ActualWidth is 0, so a desired width of 30 is read and then raised to 40.
    /// </summary>
    public (double Width, double Height) GetDockSize()
    {
        MainBar.UpdateLayout();
        MainBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var width = MainBar.ActualWidth > 1 ? MainBar.ActualWidth : MainBar.DesiredSize.Width;
        var height = MainBar.ActualHeight > 1 ? MainBar.ActualHeight : MainBar.DesiredSize.Height;
        if (width < 40) width = 40;
        if (height < 36) height = 36;
        return (width, height);
    }

    public CaptureToolbarVariant Variant
    {
        get => _variant;
        // Each of these setters stores its value and runs a full RefreshAll, which also rebuilds
        // any open submenu. They do not skip unchanged values.
        set { _variant = value; RefreshAll(); }
    }

    public CaptureTool ActiveTool
    {
        get => _activeTool;
        set { _activeTool = value; RefreshAll(); }
    }

    public bool ActiveFill
    {
        get => _filled;
        set { _filled = value; RefreshAll(); }
    }

    public bool Busy
    {
        get => _busy;
        set { _busy = value; RefreshAll(); }
    }

    public bool CanUndo
    {
        get => _canUndo;
        // Updates only the undo button's enabled state, with Busy taking priority. It does not run
        // a full refresh.
        set { _canUndo = value; UndoButton.IsEnabled = !_busy && value; }
    }

    public bool CanRedo
    {
        get => _canRedo;
        // Redo also requires the Capture variant, matching the rule in RefreshAll.
        set { _canRedo = value; RedoButton.IsEnabled = !_busy && value && _variant == CaptureToolbarVariant.Capture; }
    }

    public MosaicStyle MosaicStyle
    {
        get => _mosaicStyle;
        // Raises StyleChanged and rebuilds the submenu so the pixel and blur highlight follows the
        // new value.
        set { _mosaicStyle = value; StyleChanged?.Invoke(); RefreshSubMenu(); }
    }

    public int MosaicPixel
    {
        get => _mosaicPixel;
        // Clamped to the allowed pixel range. MosaicBrushSize below is not clamped, so a size
        // missing from MosaicBrushSizes leaves no brush button highlighted.
        set { _mosaicPixel = Math.Clamp(value, CaptureAnnotationConstants.MosaicPixelMin, CaptureAnnotationConstants.MosaicPixelMax); StyleChanged?.Invoke(); RefreshSubMenu(); }
    }

    public int MosaicBrushSize
    {
        get => _mosaicBrushSize;
        set { _mosaicBrushSize = value; StyleChanged?.Invoke(); RefreshSubMenu(); }
    }

    /// <summary>
    /// Text and Sequence share TextStyle. Every other tool, including Mosaic and Select, falls
    /// through to ShapeStyle.
    /// </summary>
    public CaptureToolStyleState CurrentStyle => _activeTool switch
    {
        CaptureTool.Arrow => ArrowStyle,
        CaptureTool.Brush => BrushStyle,
        CaptureTool.Text or CaptureTool.Sequence => TextStyle,
        _ => ShapeStyle,
    };

    private bool IsPin => _variant == CaptureToolbarVariant.Pin;

    private void RefreshAll()
    {
        // In Pin mode these four buttons are collapsed rather than just disabled, so they take no
        // space in the bar.
        LongCaptureButton.Visibility = IsPin ? Visibility.Collapsed : Visibility.Visible;
        PinButton.Visibility = IsPin ? Visibility.Collapsed : Visibility.Visible;
        MosaicButton.Visibility = IsPin ? Visibility.Collapsed : Visibility.Visible;
        RedoButton.Visibility = IsPin ? Visibility.Collapsed : Visibility.Visible;

        // ShapeButton lights up for Rect, Ellipse or Line, and TextButton for either Text or
        // Sequence, because each of them opens a menu that holds several tools.
        SetToolVisual(ShapeButton, IsShapeTool(_activeTool));
        SetToolVisual(ArrowButton, _activeTool == CaptureTool.Arrow);
        SetToolVisual(BrushButton, _activeTool == CaptureTool.Brush);
        SetToolVisual(TextButton, _activeTool == CaptureTool.Text || _activeTool == CaptureTool.Sequence);
        SetToolVisual(MosaicButton, _activeTool == CaptureTool.Mosaic);

        // These are the two entries of the text kind menu, and they are highlighted separately
        // from the main text button.
        SetToolVisual(TextKindTextBtn, _activeTool == CaptureTool.Text);
        SetToolVisual(TextKindSeqBtn, _activeTool == CaptureTool.Sequence);
        // The main text button swaps its tooltip and path glyph between the sequence and text
        // forms. The text glyph is cleared so that only the path shows.
        TextButton.ToolTip = _activeTool == CaptureTool.Sequence ? "序号" : "文字";
        TextButtonGlyphPath.Data = Geometry.Parse(_activeTool == CaptureTool.Sequence
            ? "M12,4 A6,6 0 1 1 12,16 A6,6 0 1 1 12,4 Z M10.5,9.5 H13.5 M12,9.5 V14.5"
            : "M4,7 V5 H20 V7 M12,5 V19 M9,19 H15");
        TextButtonGlyph.Text = string.Empty;

        SetChevronOpen(ShapeChevron, _openSubMenu == "shapes");
        SetChevronOpen(ArrowChevron, _openSubMenu == "arrow");
        SetChevronOpen(BrushChevron, _openSubMenu == "brush");
        SetChevronOpen(TextChevron, _openSubMenu == "text");
        SetChevronOpen(MosaicChevron, _openSubMenu == "mosaic");

        UndoButton.IsEnabled = !_busy && _canUndo;
        RedoButton.IsEnabled = !_busy && _canRedo && !IsPin;

        // Busy disables every main action button. Undo and redo are handled above because they
        // also depend on the history flags.
        foreach (var button in new[] { ShapeButton, ArrowButton, BrushButton, TextButton, MosaicButton,
            PinButton, LongCaptureButton, OcrButton, SaveButton, CancelButton, CompleteButton })
            button.IsEnabled = !_busy;

        // Runs last, so a rebuilt submenu sees the tool and flags that were just applied.
        RefreshSubMenu();
    }

    private static void SetChevronOpen(Path chevron, bool open)
    {
        // Rotates the chevron 180 degrees about its center when its menu is open and raises its
        // opacity from 0.42 to 0.62.
        chevron.RenderTransformOrigin = new Point(0.5, 0.5);
        chevron.RenderTransform = new RotateTransform(open ? 180 : 0);
        chevron.Opacity = open ? 0.62 : 0.42;
    }

    private static bool IsShapeTool(CaptureTool tool) =>
        tool is CaptureTool.Rect or CaptureTool.Ellipse or CaptureTool.Line;

    private static void SetToolVisual(Button button, bool active)
    {
        // Makes new brushes on each call rather than sharing instances between buttons.
        button.Background = active ? new SolidColorBrush(ActiveBg) : Brushes.Transparent;
        button.Foreground = active ? new SolidColorBrush(ActiveFg) : new SolidColorBrush(InactiveFg);
    }

    /// <summary>
    /// Resets all submenu and palette state, hides all three panels and resets the chevrons.
    /// Dropping RootStack.MinHeight to 0 lets the control shrink back to the bar before
    /// LayoutChanged tells the host. It does not rebuild the submenu content.
    /// </summary>
    private void ClosePanels()
    {
        _openSubMenu = null;
        _openColorPalette = false;
        _colorTrigger = null;
        SubMenuHost.Visibility = Visibility.Collapsed;
        ColorPopupHost.Visibility = Visibility.Collapsed;
        TextKindMenu.Visibility = Visibility.Collapsed;
        SetChevronOpen(ShapeChevron, false);
        SetChevronOpen(ArrowChevron, false);
        SetChevronOpen(BrushChevron, false);
        SetChevronOpen(TextChevron, false);
        SetChevronOpen(MosaicChevron, false);
        RootStack.MinHeight = 0;
        LayoutChanged?.Invoke();
    }

    /// <summary>
    /// Clicking the button whose menu is already open closes everything. Any other click switches
    /// menus, closes the palette and selects the given tool; SetTool's RefreshAll then rebuilds the
    /// row for the new kind.
    /// </summary>
    private void ToggleSubMenu(string kind, CaptureTool tool)
    {
        if (_openSubMenu == kind)
        {
            ClosePanels();
            return;
        }

        _openSubMenu = kind;
        _openColorPalette = false;
        SetTool(tool);
        RefreshSubMenu();
    }

    private void SetTool(CaptureTool tool)
    {
        // Raises ToolChanged before refreshing, so subscribers receive the new tool while the
        // toolbar visuals update afterwards. Open panels stay open.
        _activeTool = tool;
        ToolChanged?.Invoke(tool);
        RefreshAll();
    }

    /// <summary>
    /// With no menu open, hides every panel and returns. Otherwise it clears and rebuilds the row
    /// from current state on each call, so handlers that change state just call it again to redraw.
    /// </summary>
    private void RefreshSubMenu(bool openColorPalette = false)
    {
        if (_openSubMenu == null)
        {
            SubMenuHost.Visibility = Visibility.Collapsed;
            ColorPopupHost.Visibility = Visibility.Collapsed;
            TextKindMenu.Visibility = Visibility.Collapsed;
            return;
        }

        SubMenuContent.Children.Clear();
        SubMenuContent.Orientation = Orientation.Horizontal;
        _colorTrigger = null;
        // Any rebuild closes the palette, except the one a trigger click asks for with the flipped
        // value, which AddColorTrigger and RefreshColorPopup then read.
        _openColorPalette = openColorPalette;

        // The text menu uses the fixed TextKindMenu instead of the rebuilt row. It stays hidden in
        // Pin mode, so there the text button only selects a tool.
        if (_openSubMenu == "text")
        {
            SubMenuHost.Visibility = Visibility.Collapsed;
            ColorPopupHost.Visibility = Visibility.Collapsed;
            TextKindMenu.Visibility = IsPin ? Visibility.Collapsed : Visibility.Visible;
            // Deferred to Loaded priority so that RelayoutPanels measures and translates points
            // after the new panel content has been laid out.
            Dispatcher.BeginInvoke(() =>
            {
                RelayoutPanels();
                LayoutChanged?.Invoke();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }

        if (_openSubMenu == "mosaic")
            BuildMosaicRow();
        else
            BuildStandardRow();

        SubMenuHost.Visibility = Visibility.Visible;
        TextKindMenu.Visibility = Visibility.Collapsed;
        // Must run after the row build, because it relies on the _colorTrigger and palette flag
        // that AddColorTrigger has just set.
        RefreshColorPopup();
        Dispatcher.BeginInvoke(() =>
        {
            RelayoutPanels();
            LayoutChanged?.Invoke();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Chooses by the open menu rather than by the active tool. "shapes", "mosaic" and null all map
    /// to ShapeStyle.
    /// </summary>
    private CaptureToolStyleState CurrentStyleForSubMenu() => _openSubMenu switch
    {
        "arrow" => ArrowStyle,
        "brush" => BrushStyle,
        "text" => TextStyle,
        _ => ShapeStyle,
    };

    /// <summary>
    /// The shapes menu adds the shape pickers and, in Capture mode only, the line tool and the fill
    /// toggle. Every standard row then ends with the stroke slider and the color trigger.
    /// </summary>
    private void BuildStandardRow()
    {
        var row = SubMenuContent;
        var style = CurrentStyleForSubMenu();
        if (_openSubMenu == "shapes")
        {
            row.Children.Add(MakeMiniTool("矩形", CaptureTool.Rect, CreateRectIcon(_activeTool == CaptureTool.Rect)));
            row.Children.Add(MakeMiniTool("椭圆", CaptureTool.Ellipse, CreateEllipseIcon(_activeTool == CaptureTool.Ellipse)));
            if (!IsPin)
            {
                row.Children.Add(MakeMiniTool("直线", CaptureTool.Line, CreateLineIcon(_activeTool == CaptureTool.Line)));
                row.Children.Add(MakeVDivider());
                row.Children.Add(MakeIconButton(_filled ? "填充" : "描边", () =>
                {
                    // Flips the fill mode, reports it, and rebuilds the row so the toggle's label
                    // and icon switch between filled and outline.
                    _filled = !_filled;
                    FillChanged?.Invoke(_filled);
                    RefreshSubMenu();
                }, _filled, _filled ? CreateFillIcon(true) : CreateFillOutlineIcon(false)));
            }
            row.Children.Add(MakeVDivider());
        }

        AddStrokeSlider(row, style);
        row.Children.Add(MakeVDivider());
        AddColorTrigger(row, style);
    }

    /// <summary>
    /// Adds one button per entry in MosaicBrushSizes, each drawn as a dot 35% of the size with a 6
    /// px minimum. For example, 40 gives a 14 px dot, and 10 gives 3.5, raised to 6.
    /// </summary>
    private void BuildMosaicRow()
    {
        var row = SubMenuContent;
        row.Children.Add(MakeLabel("笔刷"));
        foreach (var size in CaptureAnnotationConstants.MosaicBrushSizes)
        {
            var active = size == _mosaicBrushSize;
            row.Children.Add(MakeIconButton($"笔刷 {size}", () =>
            {
                // Sets the field directly and then does what the MosaicBrushSize setter would do:
                // raise StyleChanged and rebuild the row.
                _mosaicBrushSize = size;
                StyleChanged?.Invoke();
                RefreshSubMenu();
            }, active, new Ellipse
            {
                Width = Math.Max(6, size * 0.35),
                Height = Math.Max(6, size * 0.35),
                Fill = new SolidColorBrush(active ? ActiveFg : InactiveFg),
            }));
        }

        row.Children.Add(MakeVDivider());
        // Goes through the MosaicStyle setter, which raises StyleChanged and rebuilds the row so
        // the highlight moves.
        row.Children.Add(MakeIconButton("像素", () => MosaicStyle = MosaicStyle.Pixel,
            _mosaicStyle == MosaicStyle.Pixel, CreateMosaicPixelIcon(_mosaicStyle == MosaicStyle.Pixel)));
        row.Children.Add(MakeIconButton("模糊", () => MosaicStyle = MosaicStyle.Blur,
            _mosaicStyle == MosaicStyle.Blur, CreateMosaicBlurIcon(_mosaicStyle == MosaicStyle.Blur)));
        // Only raises MosaicAutoScanRequested. Neither the button nor the toolbar state changes.
        row.Children.Add(MakeIconButton("智能识别", () => MosaicAutoScanRequested?.Invoke(), false, CreateAutoIcon(false)));
        row.Children.Add(MakeVDivider());

        row.Children.Add(MakeLabel("像素"));
        var valueText = MakeValueText(_mosaicPixel.ToString());
        // Not snapped, so the handler rounds to an integer. It does not clamp, because the
        // slider's own bounds already fit the allowed range.
        var pixelSlider = MakeCompactSlider(CaptureAnnotationConstants.MosaicPixelMin, CaptureAnnotationConstants.MosaicPixelMax, _mosaicPixel, snap: false);
        pixelSlider.ValueChanged += (_, e) =>
        {
            // Math.Round uses banker's rounding by default, so 7.5 becomes 8, 6.5 becomes 6, and
            // 7.6 becomes 8.
            _mosaicPixel = (int)Math.Round(e.NewValue);
            valueText.Text = _mosaicPixel.ToString();
            // Only the value label updates, without a row rebuild, so the slider being dragged
            // stays the same control.
            StyleChanged?.Invoke();
        };
        row.Children.Add(pixelSlider);
        row.Children.Add(valueText);

        var clear = new Button
        {
            Content = "清除",
            Height = 28,
            MinWidth = 44,
            Padding = new Thickness(8, 0, 8, 0),
            Margin = new Thickness(6, 0, 0, 0),
            BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Color.FromArgb(0x0A, 0, 0, 0)),
            Foreground = new SolidColorBrush(InactiveFg),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 11,
            FocusVisualStyle = null,
        };
        // Only raises MosaicClearRequested and changes no toolbar state.
        clear.Click += (_, _) => MosaicClearRequested?.Invoke();
        row.Children.Add(clear);
    }

    private void AddStrokeSlider(Panel row, CaptureToolStyleState style)
    {
        // Normalizes the stored stroke to a whole number within range and writes it back without
        // raising StyleChanged, so the style and the slider agree. For example, 2.6 becomes 3.
        var stroke = Math.Clamp(Math.Round(style.Stroke), CaptureAnnotationConstants.StrokeMin, CaptureAnnotationConstants.StrokeMax);
        style.Stroke = stroke;
        row.Children.Add(MakeLabel("粗细"));
        var valueText = MakeValueText(stroke.ToString("0"));
        var slider = MakeCompactSlider(CaptureAnnotationConstants.StrokeMin, CaptureAnnotationConstants.StrokeMax, stroke, snap: true);
        slider.ValueChanged += (_, e) =>
        {
            // Clamps again and raises StyleChanged without rebuilding the row, so the slider being
            // dragged is not replaced.
            var value = Math.Clamp(Math.Round(e.NewValue), CaptureAnnotationConstants.StrokeMin, CaptureAnnotationConstants.StrokeMax);
            style.Stroke = value;
            valueText.Text = value.ToString("0");
            StyleChanged?.Invoke();
        };
        row.Children.Add(slider);
        row.Children.Add(valueText);
    }

    /// <summary>
    /// Shows the current color in a swatch, with a chevron whose rotation and opacity mirror the
    /// palette flag. The trigger is kept in _colorTrigger for popup placement.
    /// </summary>
    private void AddColorTrigger(Panel row, CaptureToolStyleState style)
    {
        var chevron = new Path
        {
            Width = 6,
            Height = 3.5,
            Stretch = Stretch.Fill,
            Opacity = _openColorPalette ? 0.62 : 0.42,
            Stroke = new SolidColorBrush(InactiveFg),
            StrokeThickness = 1.2,
            Data = Geometry.Parse("M0,0 L3,3 L6,0"),
            Fill = Brushes.Transparent,
            Margin = new Thickness(2, 0, 0, 0),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(_openColorPalette ? 180 : 0),
        };

        var swatch = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(style.Color),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x1F, 0, 0, 0)),
            BorderThickness = new Thickness(1),
        };

        var trigger = new Button
        {
            Height = 30,
            Padding = new Thickness(5, 3, 5, 3),
            Margin = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = _openColorPalette ? new SolidColorBrush(Color.FromArgb(0x0F, 0, 0, 0)) : Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "选择颜色",
            FocusVisualStyle = null,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { swatch, chevron },
            },
        };
        trigger.Click += (_, _) =>
        {
            // Compare the comment in RefreshSubMenu: the rebuild takes the flipped flag. A later
            // refresh from any other source leaves the palette closed.
            RefreshSubMenu(!_openColorPalette);
        };
        _colorTrigger = trigger;
        row.Children.Add(trigger);
    }

    /// <summary>
    /// Always clears the old swatches first. The popup appears only when the palette flag is set
    /// under a non-mosaic menu; the text menu never gets here because RefreshSubMenu returns early
    /// for it.
    /// </summary>
    private void RefreshColorPopup()
    {
        ColorPopupContent.Children.Clear();
        if (!_openColorPalette || _openSubMenu == null || _openSubMenu == "mosaic")
        {
            ColorPopupHost.Visibility = Visibility.Collapsed;
            return;
        }

        var style = CurrentStyleForSubMenu();
        foreach (var hex in CaptureAnnotationConstants.Colors)
        {
            var color = CaptureAnnotationConstants.ParseColor(hex);
            // The comparison ignores alpha, so a style color that differs from a palette entry
            // only in transparency still shows as selected.
            var active = ColorsEqual(color, style.Color);
            var inner = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(color),
                BorderBrush = hex.Equals("#ffffff", StringComparison.OrdinalIgnoreCase)
                    ? new SolidColorBrush(Color.FromArgb(0x55, 0, 0, 0))
                    : new SolidColorBrush(Color.FromArgb(0x40, 255, 255, 255)),
                BorderThickness = new Thickness(1.5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var button = new Button
            {
                Width = 28,
                Height = 28,
                Margin = new Thickness(2, 0, 2, 0),
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = hex,
                FocusVisualStyle = null,
                Content = active
                    ? new Border
                    {
                        Width = 26,
                        Height = 26,
                        CornerRadius = new CornerRadius(13),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x2B, 0x7D, 0xE9)),
                        BorderThickness = new Thickness(2),
                        Background = new SolidColorBrush(Color.FromArgb(0x18, 0x2B, 0x7D, 0xE9)),
                        Child = inner,
                    }
                    : inner,
            };
            // Writes the color into the shared style object, closes the palette, reports the
            // change and rebuilds. The default false argument keeps the popup hidden.
            button.Click += (_, _) =>
            {
                style.Color = color;
                _openColorPalette = false;
                StyleChanged?.Invoke();
                RefreshSubMenu();
            };
            ColorPopupContent.Children.Add(button);
        }

        ColorPopupHost.Visibility = Visibility.Visible;
    }

    private void RelayoutPanels()
    {
        MainBar.UpdateLayout();
        MainBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The bar counts as at least 40 high. basicHeight also stands in for the row height when
        // the color popup is placed below.
        const double basicHeight = 40.0;
        var baseHeight = Math.Max(basicHeight, MainBar.DesiredSize.Height);
        var baseWidth = Math.Max(1.0, MainBar.DesiredSize.Width);
        var colorOpen = _openColorPalette && ColorPopupHost.Visibility == Visibility.Visible;
        var textMenuOpen = _openSubMenu == "text" && TextKindMenu.Visibility == Visibility.Visible;
        // Fixed extra heights: 44 for the text menu, 100 with the palette open, and 52 otherwise.
        // MinHeight adds this to the bar so the host sizes itself to fit the panels; for example,
        // a 40-high bar with the palette open gives 140.
        var subMenuH = _openSubMenu == null ? 0 : textMenuOpen ? 44 : colorOpen ? 100 : 52;

        RootStack.MinWidth = Math.Max(baseWidth, 1);
        RootStack.MinHeight = _openSubMenu == null ? baseHeight : baseHeight + subMenuH;

        if (_openSubMenu == null)
        {
            SubMenuHost.Visibility = Visibility.Collapsed;
            ColorPopupHost.Visibility = Visibility.Collapsed;
            return;
        }

        // The panel is centered under the button that owns the open menu.
        var anchor = _openSubMenu switch
        {
            "shapes" => ShapeButton,
            "arrow" => ArrowButton,
            "brush" => BrushButton,
            "text" => TextButton,
            "mosaic" => MosaicButton,
            _ => ShapeButton,
        };

        // Top center of the anchor button in RootStack coordinates, used for both the menu and its
        // arrow.
        var anchorCenter = anchor.TranslatePoint(
            new Point(anchor.ActualWidth / 2, 0),
            RootStack);
        var menuTop = baseHeight + 8;

        if (textMenuOpen)
        {
            TextKindMenu.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var menuWidth = TextKindMenu.DesiredSize.Width;
            // Centers the menu on the anchor and clamps only its left edge into 0..baseWidth. For
            // example, an anchor center of 20 with a 120-wide menu gives -40, which becomes 0. The
            // right edge may still extend past the bar.
            var menuLeft = Math.Clamp(
                anchorCenter.X - menuWidth / 2, 0, Math.Max(0, baseWidth));
            TextKindMenu.Margin = new Thickness(menuLeft, menuTop, 0, 0);
        }
        else
        {
            SubMenuHost.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var menuWidth = Math.Max(SubMenuHost.DesiredSize.Width, 80);
            var subLeft = Math.Clamp(
                anchorCenter.X - menuWidth / 2, 0, Math.Max(0, baseWidth));
            SubMenuHost.Margin = new Thickness(subLeft, menuTop, 0, 0);
            // The arrow follows the anchor but stays between 12 and menuWidth-18 from the panel's
            // left edge. For example, an anchor center of 60 with subLeft 0 gives 55.
            SubMenuArrow.Margin = new Thickness(
                Math.Clamp(anchorCenter.X - subLeft - 5, 12, Math.Max(12, menuWidth - 18)), -5, 0, 0);
            SubMenuArrow.RenderTransform = new RotateTransform(45);

            if (colorOpen && _colorTrigger != null)
            {
                ColorPopupHost.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var popupWidth = Math.Max(ColorPopupHost.DesiredSize.Width, 80);
                var triggerRight = _colorTrigger.TranslatePoint(
                    new Point(_colorTrigger.ActualWidth, _colorTrigger.ActualHeight / 2), RootStack);
                // Aligns the popup's right edge with the trigger's right edge, never further left
                // than 0. It sits basicHeight+6 below the submenu's top.
                var popupLeft = Math.Max(0, triggerRight.X - popupWidth);
                var popupTop = menuTop + basicHeight + 6;
                ColorPopupHost.Margin = new Thickness(popupLeft, popupTop, 0, 0);
                var triggerCenter = _colorTrigger.TranslatePoint(
                    new Point(_colorTrigger.ActualWidth / 2, 0), RootStack);
                ColorPopupArrow.Margin = new Thickness(
                    Math.Clamp(triggerCenter.X - popupLeft - 5, 12, Math.Max(12, popupWidth - 18)), -5, 0, 0);
                ColorPopupArrow.RenderTransform = new RotateTransform(45);
            }
            else
                ColorPopupHost.Visibility = Visibility.Collapsed;
        }
    }

    private static TextBlock MakeLabel(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x66, 0x66, 0x66)),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 6, 0),
    };

    private static TextBlock MakeValueText(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x66, 0x66, 0x66)),
        MinWidth = 14,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(4, 0, 0, 0),
    };

    /// <summary>
    /// Stroke sliders snap to whole steps, and the mosaic slider moves freely. If the named style
    /// resource is missing, the cast yields null and the default slider style applies.
    /// </summary>
    private Slider MakeCompactSlider(double min, double max, double value, bool snap) => new()
    {
        Minimum = min,
        Maximum = max,
        Value = value,
        IsSnapToTickEnabled = snap,
        TickFrequency = snap ? 1 : 0,
        Style = TryFindResource("CaptureStrokeSlider") as Style,
    };

    /// <summary>
    /// A submenu button that switches tools through SetTool and is highlighted while its tool is
    /// active.
    /// </summary>
    private Button MakeMiniTool(string tip, CaptureTool tool, UIElement icon) =>
        MakeIconButton(tip, () => SetTool(tool), _activeTool == tool, icon);

    /// <summary>
    /// Builds a 30×30 button whose fill and foreground reflect the active flag at build time. A
    /// later state change needs a rebuild to update it.
    /// </summary>
    private Button MakeIconButton(string tip, Action onClick, bool active, UIElement? content = null)
    {
        var button = new Button
        {
            Width = 30,
            Height = 30,
            Margin = new Thickness(1, 0, 1, 0),
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = tip,
            Background = active ? new SolidColorBrush(ActiveBg) : Brushes.Transparent,
            Foreground = active ? new SolidColorBrush(ActiveFg) : new SolidColorBrush(InactiveFg),
            Content = content,
            FocusVisualStyle = null,
            Padding = new Thickness(0),
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    private static Border MakeVDivider() => new()
    {
        Width = 1,
        Height = 18,
        Background = new SolidColorBrush(DividerColor),
        Margin = new Thickness(5, 0, 5, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static bool ColorsEqual(Color a, Color b) =>
        a.R == b.R && a.G == b.G && a.B == b.B;

    /// <summary>
    /// Marks mouse-down on the toolbar as handled, so ancestor handlers further along the routed
    /// event do not receive it.
    /// </summary>
    private void OnRootMouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>
    /// Keeps the current shape if one is already active and otherwise starts with Rect. The text
    /// button does the same with Text and Sequence.
    /// </summary>
    private void OnShapeClick(object sender, RoutedEventArgs e) =>
        ToggleSubMenu("shapes", IsShapeTool(_activeTool) ? _activeTool : CaptureTool.Rect);

    private void OnArrowClick(object sender, RoutedEventArgs e) => ToggleSubMenu("arrow", CaptureTool.Arrow);

    private void OnBrushClick(object sender, RoutedEventArgs e) => ToggleSubMenu("brush", CaptureTool.Brush);

    private void OnTextClick(object sender, RoutedEventArgs e) =>
        ToggleSubMenu("text", _activeTool is CaptureTool.Text or CaptureTool.Sequence ? _activeTool : CaptureTool.Text);

    private void OnMosaicClick(object sender, RoutedEventArgs e) => ToggleSubMenu("mosaic", CaptureTool.Mosaic);

    /// <summary>
    /// A Tag of "sequence" selects Sequence, and any other string selects Text. A non-string Tag is
    /// ignored. The text menu stays open.
    /// </summary>
    private void OnPickTextKind(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string kind })
            SetTool(kind == "sequence" ? CaptureTool.Sequence : CaptureTool.Text);
    }

    private void OnPinClick(object sender, RoutedEventArgs e)
    {
        // Each action button closes the panels first, so the toolbar shrinks back before the
        // subscriber reacts.
        ClosePanels();
        PinRequested?.Invoke();
    }

    private void OnLongCaptureClick(object sender, RoutedEventArgs e)
    {
        ClosePanels();
        LongCaptureRequested?.Invoke();
    }

    private void OnOcrClick(object sender, RoutedEventArgs e)
    {
        ClosePanels();
        OcrRequested?.Invoke();
    }

    private void OnUndoClick(object sender, RoutedEventArgs e)
    {
        ClosePanels();
        UndoRequested?.Invoke();
    }

    private void OnRedoClick(object sender, RoutedEventArgs e)
    {
        ClosePanels();
        RedoRequested?.Invoke();
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        ClosePanels();
        SaveRequested?.Invoke();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        ClosePanels();
        CancelRequested?.Invoke();
    }

    private void OnCompleteClick(object sender, RoutedEventArgs e)
    {
        ClosePanels();
        CompleteRequested?.Invoke();
    }

    /// <summary>
    /// Icon geometries are drawn in a 24-unit square that IconPath scales down to fit 18 px.
    /// </summary>
    private static UIElement CreateRectIcon(bool active) => IconPath("M6,6 H18 V18 H6 Z", active);
    private static UIElement CreateEllipseIcon(bool active) => IconPath("M12,6 A6,6 0 1 1 12,18 A6,6 0 1 1 12,6 Z", active);
    private static UIElement CreateLineIcon(bool active) => IconPath("M6,18 L18,6", active);
    /// <summary>
    /// The fill toggle uses plain bordered squares instead of paths, filled or outlined.
    /// </summary>
    private static UIElement CreateFillIcon(bool active) => new Border
    {
        Width = 12,
        Height = 12,
        Background = new SolidColorBrush(active ? ActiveFg : InactiveFg),
        CornerRadius = new CornerRadius(2.5),
    };
    private static UIElement CreateFillOutlineIcon(bool active) => new Border
    {
        Width = 12,
        Height = 12,
        BorderBrush = new SolidColorBrush(active ? ActiveFg : InactiveFg),
        BorderThickness = new Thickness(1.5),
        CornerRadius = new CornerRadius(2.5),
        Background = Brushes.Transparent,
    };
    private static UIElement CreateMosaicPixelIcon(bool active) =>
        IconPath("M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z", active);
    private static UIElement CreateMosaicBlurIcon(bool active) =>
        IconPath("M12,5 A7,7 0 1 1 12,19 A7,7 0 1 1 12,5 Z M9,12 H15", active);
    private static UIElement CreateAutoIcon(bool active) =>
        IconPath("M12,3 L13.5,9 L20,10 L13.5,11 L12,17 L10.5,11 L4,10 L10.5,9 Z", active);

    /// <summary>
    /// Wraps a 24×24 uniformly stretched path in an 18×18 Viewbox, with a 1.5 stroke and round caps
    /// and joins. No caller passes fill, so every icon here is drawn as an outline.
    /// </summary>
    private static UIElement IconPath(string? data, bool active, bool fill = false)
    {
        var brush = new SolidColorBrush(active ? ActiveFg : InactiveFg);
        return new Viewbox
        {
            Width = 18,
            Height = 18,
            Child = new Path
            {
                Data = Geometry.Parse(data),
                Stroke = brush,
                StrokeThickness = 1.5,
                Fill = fill ? brush : Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.Uniform,
                Width = 24,
                Height = 24,
                SnapsToDevicePixels = true,
            },
        };
    }
}
