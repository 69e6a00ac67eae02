using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.DocObjects;
using Selectinator.Selection;

namespace Selectinator.UI;

// A docked panel that grows/shrinks the current control-point or mesh/SubD
// sub-object selection, updates live, and re-arms itself whenever the selection changes.
[Guid("1276eb0e-34a2-4dc0-94a8-2d868350f281")]
public class SelectinatorPanel : Panel
{
  public static Guid PanelId => typeof(SelectinatorPanel).GUID;

  // ---- controls ----
  DropDown _mode;
  readonly List<PatternType> _patternValues = new()
  {
    PatternType.None, PatternType.EveryNth, PatternType.Random,
    PatternType.Gradient, PatternType.Tile,
  };
  readonly List<GrowthMode> _modeValues = new();
  const string GroupSep = "────────────────────";
  /// <summary>
  /// -1 is never a real kind, so the first Rearm always sees a change and builds the mode list.
  /// </summary>
  private SelectionKind _lastKind = (SelectionKind)(-1);
  Button _reset;
  Button _grow;
  Button _shrink;
  CenterSlider _radius;
  CheckBox _fromCenter;
  CheckBox _subObjSel;
  Label _status;
  Label _sliderLabel;
  NumericStepper _amount;
  DropDown _pattern;
  Label _nthLabel;
  NumericStepper _nth;
  Label _densityLabel;
  NumericStepper _density;
  Label _offsetLabel;
  NumericStepper _offset;
  Button _reseed;
  int _reseedCounter;
  CheckBox _creaseGate;
  // Force crease gating on for mesh/SubD selections (used by every settings handler).
  bool ForceCreaseGate => _creaseGate is { Visible: true } && _creaseGate.Checked == true;
  // Status-bar maximized/minimized: hide its text and both dividers, keep a thin bar
  // that can be clicked to show it again. Persisted in the plugin settings.
  Drawable _divTop, _divBottom;
  Label _collapsedBar;
  bool _statusCollapsed;
  int _lastModeIndex, _lastPatternIndex;   // restored when a disabled group header is picked

  // ---- state ----
  GrowthSelection _selection;
  GrowthMode _currentMode = GrowthMode.Spherical;
  bool _subscribed, _applying, _dirty;
  bool _suppress;                         // guard against feedback while we set widgets
  bool _suppressMode;                     // guard while rebuilding the mode list
  bool _suppressPattern;                  // guard while rebuilding the pattern list
  int _lastPollTick;
  long _lastGripSig;
  // Per-selection-kind remembered mode, so your last explicit pick sticks.
  static readonly Dictionary<SelectionKind, GrowthMode> StickyMode = new();

  public SelectinatorPanel()
  {
    _mode   = new DropDown { ToolTip = "Growth mode (only modes valid for the current selection are listed)." };
    _mode.SelectedIndexChanged += (s, e) => { if (!_suppressMode) OnModeChanged(); };

    _reset = new Button { Text = "Reset", Enabled = false, Width = 70 };
    _reset.ToolTip = "Back to the original selection";
    _reset.Click += (s, e) => ResetToBaseline();

    _shrink = new Button { Text = "–", Width = 32, Enabled = false };
    _shrink.ToolTip = "Shrink one step";
    _shrink.Click += (s, e) => Step(-1);

    _grow = new Button { Text = "+", Width = 32, Enabled = false };
    _grow.ToolTip = "Grow one step";
    _grow.Click += (s, e) => Step(1);

    _radius = new CenterSlider { Enabled = false };
    _radius.ValueChanged += (s, e) => { if (!_suppress) ApplyFromSlider(); };

    _fromCenter = new CheckBox { Text = "From center", Checked = false, Enabled = false };
    _fromCenter.ToolTip = "On: grow outward both ways from the seed. Off: slider centered — grow one direction (U/V and Along/Across).";
    _fromCenter.CheckedChanged += (s, e) => { if (!_suppress) OnFromCenterChanged(); };

    // "Sub-object selection" checkbox. Bound to Rhino's
    // SelectionFilterSettings.SubObjectSelect (the same switch the Selection
    // Filter toolbar has), so toggling it here updates the filter and vice versa.
    _subObjSel = new CheckBox { Text = "Sub-object selection" };
    _subObjSel.ToolTip = "Rhino's sub-object selection mode — same switch as the Selection Filter toolbar.";
    // Reading the filter setting can throw; the checkbox then keeps its default.
    try { _subObjSel.Checked = SelectionFilterSettings.SubObjectSelect; } catch { }
    _subObjSel.CheckedChanged += (s, e) =>
    {
      if (_suppress) return;
      try { SelectionFilterSettings.SubObjectSelect = _subObjSel.Checked == true; } catch { }
    };

    _status = new Label { Text = "Select control points or mesh/SubD sub-objects.", Cursor = Cursors.Pointer };
    _status.ToolTip = "Click to hide / show this message.";
    _status.MouseDown += (s, e) => ToggleStatus();

    _divTop = MakeDivider();
    _divBottom = MakeDivider();
    _collapsedBar = new Label
    {
      Text = new string('═', 60), Wrap = WrapMode.None, Cursor = Cursors.Pointer,
      Visible = false, ToolTip = "Click to show the message."
    };
    _collapsedBar.MouseDown += (s, e) => ToggleStatus();

    // Amount stepper and pattern sub-controls.
    _sliderLabel = new Label { Text = "Amount" };
    _amount = new NumericStepper { Enabled = false, DecimalPlaces = 0, Increment = 1, Width = 80 };
    _amount.ToolTip = "Type the exact amount (steps, or radius in Spherical mode).";
    _amount.ValueChanged += (s, e) => { if (!_suppress) OnAmountEdited(); };
    _pattern = new DropDown { ToolTip = "Thin the grown selection into a pattern." };
    _pattern.SelectedIndexChanged += (s, e) =>
    {
      if (_suppressPattern) return;
      int p = _pattern.SelectedIndex;
      // Picking a header (value < 0) snaps back to the previous index under the suppress flag, so
      // this handler does not fire a second time.
      if (p >= 0 && p < _patternValues.Count && (int)_patternValues[p] < 0)
      { _suppressPattern = true; _pattern.SelectedIndex = _lastPatternIndex; _suppressPattern = false; return; }
      _lastPatternIndex = p;
      UpdatePatternControls();
      ApplyFromSlider();   // re-run the grow + pattern so the change is immediate
    };
    _nthLabel = new Label { Text = "", Visible = false };
    _nth = new NumericStepper { MinValue = 0, MaxValue = 999, Value = 2, DecimalPlaces = 0, Increment = 1, Width = 60, Visible = false };
    _nth.ToolTip = "Keep every Nth band; Tile spacing; Stripes keep; Spokes count; Spiral arms.";
    // These handlers have no _suppress check; they re-run ApplyFromSlider on every value change.
    _nth.ValueChanged += (s, e) => ApplyFromSlider();
    _offsetLabel = new Label { Text = "Offset", Visible = false };
    _offset = new NumericStepper { MinValue = -99, MaxValue = 99, Value = 0, DecimalPlaces = 0, Increment = 1, Width = 60, Visible = false };
    _offset.ToolTip = "Tile: row stagger; Stripes: skip count; Spiral: pitch (bands per turn).";
    _offset.ValueChanged += (s, e) => ApplyFromSlider();
    _densityLabel = new Label { Text = "", Visible = false };
    _density = new NumericStepper { MinValue = 1, MaxValue = 100, Value = 50, DecimalPlaces = 0, Increment = 5, Width = 60, Visible = false };
    _density.ToolTip = "Random/Gradient percentage; Spokes/Spiral width %.";
    _density.ValueChanged += (s, e) => ApplyFromSlider();
    _reseed = new Button { Text = "Reseed", Visible = false };
    _reseed.ToolTip = "New random arrangement";
    _reseed.Click += (s, e) =>
    {
      if (_selection == null) return;
      // A pre-incremented counter gives every click a different seed from the one before.
      _selection.Reseed(++_reseedCounter);
      ApplyFromSlider();
    };
    // "Crease gating" (default OFF): gates the Tile/fractal patterns to creases.
    _creaseGate = new CheckBox { Text = "Crease gating", Checked = false, Visible = false };
    _creaseGate.ToolTip = "Confine the pattern at SubD creases even when the seed isn't on one.";
    // Crease gating is decided at capture time, so toggling it needs a full recapture, not just a
    // reapply.
    _creaseGate.CheckedChanged += (s, e) => Recapture();

    RebuildPatternList();
    // ---- UI organisation (grouped by intent) ----
    // Adjust: − slider + with Amount + stepper directly beneath.
    var adjustRow = new StackLayout
    {
      Orientation = Orientation.Horizontal,
      Spacing = 4,
      VerticalContentAlignment = VerticalAlignment.Center,
      Items = { _shrink, new StackLayoutItem(_radius, expand: true), _grow }
    };
    var amountAdjust = new StackLayout
    {
      Orientation = Orientation.Horizontal,
      Spacing = 6,
      VerticalContentAlignment = VerticalAlignment.Center,
      Items = { _sliderLabel, _amount }
    };
    // Pattern parameters: hidden controls leave no extra space.
    var patternParams = new StackLayout
    {
      Orientation = Orientation.Horizontal,
      Spacing = 4,
      VerticalContentAlignment = VerticalAlignment.Center,
      Items = { _nthLabel, _nth, _densityLabel, _density, _offsetLabel, _offset, _reseed, _creaseGate }
    };
    var modePickers = new StackLayout
    {
      Orientation = Orientation.Horizontal,
      Spacing = 8,
      Items =
      {
        new StackLayoutItem(new StackLayout { Orientation = Orientation.Vertical, Spacing = 2, HorizontalContentAlignment = HorizontalAlignment.Stretch,
          Items = { new Label { Text = "Grow mode" }, _mode } }, expand: true),
        new StackLayoutItem(new StackLayout { Orientation = Orientation.Vertical, Spacing = 2, HorizontalContentAlignment = HorizontalAlignment.Stretch,
          Items = { new Label { Text = "Pattern" }, _pattern } }, expand: true),
      },
    };
    var resetRow = new StackLayout
    {
      Orientation = Orientation.Horizontal,
      Items = { _reset }
    };
    var statusBlock = new StackLayout
    {
      Orientation = Orientation.Vertical,
      Spacing = 0,
      Padding = new Padding(0),
      HorizontalContentAlignment = HorizontalAlignment.Stretch,
      Items = { _divTop, _status, _divBottom, _collapsedBar }
    };
    var layout = new DynamicLayout { Padding = new Padding(6, 5), DefaultSpacing = new Size(6, 5) };
    layout.AddRow(statusBlock);
    layout.AddRow(null);                // small vertical separator
    layout.AddRow(modePickers);
    layout.AddRow(patternParams);
    layout.AddRow(null);                // small vertical separator
    layout.AddRow(_fromCenter);
    layout.AddRow(_subObjSel);
    layout.AddRow(adjustRow);
    layout.AddRow(amountAdjust);
    layout.AddRow(null);                // nudge Reset down
    layout.AddRow(resetRow);
    layout.Add(null);

    Content = layout;
    UpdatePatternControls();
    // Restore the last-used status-bar maximized/minimized state.
    try { _statusCollapsed = SelectinatorPlugin.Instance?.Settings.GetBool("StatusCollapsed", false) ?? false; } catch { }
    ApplyStatusCollapsed();
  }

  // Thin horizontal divider that toggles the status block. Doubles as the
  // toggle surface itself: LMB toggles, and the cursor is a hand pointer.
  Drawable MakeDivider()
  {
    var div = new Drawable { Height = 3, Cursor = Cursors.Pointer, ToolTip = "Click to hide / show the message." };
    div.Paint += (s, e) =>
    {
      // 35% alpha draws a faint line in the theme's text colour.
      var c = SystemColors.ControlText; c.A = 0.35f;
      float mid = div.Height / 2f;
      e.Graphics.FillRectangle(c, new Eto.Drawing.RectangleF(0, mid, div.Width, 1f));
    };
    div.MouseDown += (s, e) => ToggleStatus();
    return div;
  }

  void ToggleStatus()
  {
    _statusCollapsed = !_statusCollapsed;
    ApplyStatusCollapsed();
    // The collapsed state is saved on each toggle and restored in the constructor.
    try { SelectinatorPlugin.Instance?.Settings.SetBool("StatusCollapsed", _statusCollapsed); } catch { }
  }

  // Collapsed → show ONLY the collapsed bar. Expanded → show status + dividers.
  void ApplyStatusCollapsed()
  {
    _status.Visible       = !_statusCollapsed;
    _divTop.Visible       = !_statusCollapsed;
    _divBottom.Visible    = !_statusCollapsed;
    _collapsedBar.Visible = _statusCollapsed;
  }

  static RhinoDoc Doc => RhinoDoc.ActiveDoc;

  // ---- lifecycle ----
  protected override void OnLoad(EventArgs e)
  {
    base.OnLoad(e);
    Subscribe();
    Rearm();
  }

  protected override void OnUnLoad(EventArgs e)
  {
    Unsubscribe();
    base.OnUnLoad(e);
  }

  // ---- selection detection ----
  void Subscribe()
  {
    if (_subscribed) return;
    _subscribed = true;
    RhinoDoc.SelectObjects += OnSelectionEvent;
    RhinoDoc.DeselectObjects += OnSelectionEvent;
    RhinoDoc.DeselectAllObjects += OnDeselectAll;
    RhinoApp.Idle += OnIdle;
  }

  void Unsubscribe()
  {
    if (!_subscribed) return;
    _subscribed = false;
    RhinoDoc.SelectObjects -= OnSelectionEvent;
    RhinoDoc.DeselectObjects -= OnSelectionEvent;
    RhinoDoc.DeselectAllObjects -= OnDeselectAll;
    RhinoApp.Idle -= OnIdle;
  }

  void OnSelectionEvent(object sender, RhinoObjectSelectionEventArgs e)
  { if (!_applying) _dirty = true; }

  void OnDeselectAll(object sender, RhinoDeselectAllObjectsEventArgs e)
  { if (!_applying) _dirty = true; }

  // Poll grip selection on Idle (throttled to ~6 Hz), so grip selection changes
  // that raise no selection event are still picked up.
  void OnIdle(object sender, EventArgs e)
  {
    int now = Environment.TickCount;
    int elapsed = now - _lastPollTick;
    // TickCount wraps to negative after about 24.9 days; a negative elapsed is let through so
    // polling resumes instead of stalling until the difference climbs back to 150.
    if (elapsed >= 0 && elapsed < 150) return;
    _lastPollTick = now;
    if (_applying) return;
    var doc = Doc;
    if (doc == null) return;

    // Cheap signature of the grip selection: re-arm only when it really changed,
    // or when a selection event set the dirty bit.
    long sig = GripSignature(doc);
    if (sig != _lastGripSig) { _lastGripSig = sig; _dirty = true; }

    // The dirty bit is cleared before Rearm so an event raised during Rearm is not lost.
    if (_dirty) { _dirty = false; Rearm(); }

    // Follow the Selection Filter toolbar live — when the sub-object switch
    // changes from the toolbar, flip our checkbox to match (no Rhino event fires
    // for the toggle, so we poll on the same Idle tick).
    try
    {
      bool sub = SelectionFilterSettings.SubObjectSelect;
      // An indeterminate checkbox reads as false, so it is resynced to the filter state.
      if (_subObjSel.Checked.GetValueOrDefault() != sub)
      {
        // Set under _suppress so the CheckedChanged handler does not write the value back to the
        // filter.
        _suppress = true; _subObjSel.Checked = sub; _suppress = false;
      }
    }
    catch { }
  }

  // Cheap fingerprint of the current grip selection: every selected grip mixes in
  // its object's runtime serial number and its own index.
  static long GripSignature(RhinoDoc doc)
  {
    unchecked
    {
      // 64-bit FNV-1a offset basis, with 1099511628211 as the FNV prime; unchecked lets the
      // multiply wrap instead of throwing.
      long h = 1469598103934665603L;
      foreach (var ro in doc.Objects.GetObjectList(new ObjectEnumeratorSettings()))
      {
        if (ro?.GripsOn != true) continue;
        var grips = ro.GetGrips();
        if (grips == null) continue;
        foreach (var g in grips)
          if (g.IsSelected(false) > 0)
          {
            // Serial and index are folded separately, so the same grip index on two different
            // objects gives different signatures.
            h = (h ^ ro.RuntimeSerialNumber) * 1099511628211L;            // per-OBJECT serial
            // Index + 1 keeps grip 0 from XOR-ing in zero, so selecting only the first grip still
            // changes the hash.
            h = (h ^ (uint)(g.Index + 1)) * 1099511628211L;     // and the grip
          }
      }
      return h;
    }
  }

  static List<GrowthMode> ModesFor(SelectionKind kind) => kind switch
  {
    SelectionKind.NurbsControlPoints => new() { GrowthMode.Spherical, GrowthMode.Box, GrowthMode.U, GrowthMode.V, GrowthMode.UV },
    SelectionKind.CurveControlPoints => new() { GrowthMode.Spherical, GrowthMode.Box, GrowthMode.Curve },
    SelectionKind.Edges => new() { GrowthMode.Spherical, GrowthMode.Box, GrowthMode.EdgeLoop, GrowthMode.EdgeRing },
    SelectionKind.Faces => new() { GrowthMode.Spherical, GrowthMode.Box, GrowthMode.FaceLoopAlong, GrowthMode.FaceLoopAcross, GrowthMode.FaceLoop },
    // Plain Vertices and SubD control points offer the same modes.
    SelectionKind.SubDControlPoints or SelectionKind.Vertices
        => new() { GrowthMode.Spherical, GrowthMode.Box, GrowthMode.VertexLoopAlong, GrowthMode.VertexLoopAcross, GrowthMode.VertexLoop },
    SelectionKind.ControlPoints => new() { GrowthMode.Spherical, GrowthMode.Box },
    _ => new List<GrowthMode>(),
  };

  static string ModeLabel(GrowthMode m) => m switch
  {
    GrowthMode.Spherical => "Spherical", GrowthMode.Box => "Box", GrowthMode.U => "U", GrowthMode.V => "V",
    GrowthMode.UV => "U + V", GrowthMode.Curve => "Curve", GrowthMode.EdgeLoop => "Edge Loop",
    GrowthMode.EdgeRing => "Edge Ring", GrowthMode.FaceLoopAlong => "Face Loop (Along)",
    GrowthMode.FaceLoopAcross => "Face Loop (Across)", GrowthMode.FaceLoop => "Face Loop (Both)",
    GrowthMode.VertexLoopAlong => "Along", GrowthMode.VertexLoopAcross => "Across", GrowthMode.VertexLoop => "Both", _ => "Spherical",
  };

  void RebuildModeList(SelectionKind kind)
  {
    var modes = ModesFor(kind);
    // Prefer the remembered mode for this selection kind over the blanket default.
    if (StickyMode.TryGetValue(kind, out var remembered) && modes.Contains(remembered))
      _currentMode = remembered;
    else if (kind == SelectionKind.CurveControlPoints)
      _currentMode = GrowthMode.Curve;             // curve CPs default to Curve mode
    else if (!modes.Contains(_currentMode))
      _currentMode = modes.Count > 0 ? modes[0] : GrowthMode.Spherical;

    _suppressMode = true;
    _mode.Items.Clear();
    _modeValues.Clear();
    int prevCat = int.MinValue, sel = 0;
    foreach (var m in modes)
    {
      int cat = ModeCat(m);
      // A separator goes in only between two categories, never first, so the list never opens with
      // a header; its -1 slot keeps _modeValues index-aligned with _mode.Items.
      if (prevCat != int.MinValue && cat != prevCat) { _mode.Items.Add(GroupSep); _modeValues.Add((GrowthMode)(-1)); }
      // sel is taken before the add, so it is the index the mode is about to occupy, counting
      // separators.
      if (m == _currentMode) sel = _modeValues.Count;
      _mode.Items.Add(ModeLabel(m)); _modeValues.Add(m);
      prevCat = cat;
    }
    // With no modes the dropdown is left unselected (-1), which OnModeChanged rejects through its
    // range check.
    _mode.SelectedIndex = modes.Count > 0 ? sel : -1;
    _lastModeIndex = _mode.SelectedIndex;
    // With one mode or none there is nothing to choose, so the dropdown is disabled.
    _mode.Enabled = modes.Count > 1;     // single-mode selections have nothing to choose
    _suppressMode = false;
    RebuildPatternList();
  }

  // Volumetric (Spherical / Box) vs row-based modes, for the menu group separators.
  static int ModeCat(GrowthMode m) => m == GrowthMode.Spherical || m == GrowthMode.Box ? 0 : 1;

  // The patterns a mode allows: Gradient only for modes with a row-magnitude field;
  // fractals only on modes whose region is volumetric (Spherical / Box).
  static List<PatternType> PatternsFor(GrowthMode m)
  {
    var l = new List<PatternType> { PatternType.None, PatternType.EveryNth, PatternType.Random };
    if (m == GrowthMode.EdgeLoop || m == GrowthMode.EdgeRing ||
        m == GrowthMode.U || m == GrowthMode.V || m == GrowthMode.Curve)
      l.Add(PatternType.Gradient);                                 // row-magnitude fields only
    if (m != GrowthMode.Curve)
      l.Add(PatternType.Tile);
    if (m == GrowthMode.Spherical || m == GrowthMode.Box)          // local-metric fractals
    {
      l.Add(PatternType.Hilbert); l.Add(PatternType.Peano); l.Add(PatternType.Moore); l.Add(PatternType.Dragon);
      l.Add(PatternType.SierpinskiCarpet); l.Add(PatternType.SierpinskiTriangle); l.Add(PatternType.Vicsek); l.Add(PatternType.CantorDust);
    }
    return l;
  }

  void RebuildPatternList()
  {
    var allowed = PatternsFor(_currentMode);
    var keep = CurrentPattern();
    // A pattern no longer allowed by the new mode falls back to None instead of leaving an invalid
    // index.
    if (!allowed.Contains(keep)) keep = PatternType.None;          // mode change invalidated it
    _suppressPattern = true;
    _pattern.Items.Clear();
    _patternValues.Clear();
    int prevCat = int.MinValue, sel = 0;
    foreach (var p in allowed)
    {
      int cat = PatCat(p);
      // Same index alignment as the mode list: a -1 entry marks each group header.
      if (prevCat != int.MinValue && cat != prevCat) { _pattern.Items.Add(GroupSep); _patternValues.Add((PatternType)(-1)); }
      if (p == keep) sel = _patternValues.Count;
      _pattern.Items.Add(PatternName(p)); _patternValues.Add(p);
      prevCat = cat;
    }
    _pattern.SelectedIndex = sel;
    _lastPatternIndex = sel;
    _suppressPattern = false;
    UpdatePatternControls();
  }

  // Pattern menu groups: row-generic patterns, curve fractals, then the Sierpinski family.
  static int PatCat(PatternType p) => p switch
  {
    PatternType.Hilbert or PatternType.Peano or PatternType.Moore or PatternType.Dragon => 1,
    PatternType.SierpinskiCarpet or PatternType.SierpinskiTriangle or PatternType.Vicsek or PatternType.CantorDust => 2,
    _ => 0,
  };

  // Group separators are not selectable: picking one restores the previous choice.
  void OnModeChanged()
  {
    int idx = _mode.SelectedIndex;
    if (idx < 0 || idx >= _modeValues.Count) return;
    if ((int)_modeValues[idx] < 0)                                   // disabled group header
    {
      _suppressMode = true;
      _mode.SelectedIndex = _lastModeIndex;
      _suppressMode = false;
      return;
    }
    _lastModeIndex = idx;
    _currentMode = _modeValues[idx];
    // Only remembered once a kind has been detected; before the first Rearm there is no kind to
    // key on.
    if (_lastKind != (SelectionKind)(-1)) StickyMode[_lastKind] = _currentMode;
    RebuildPatternList();
    var doc = Doc;
    // Back to the seed first, as Recapture does, so the grown set is not captured as a new seed.
    if (_selection != null && doc != null) { _applying = true; _selection.SelectSeedOnly(doc); _applying = false; }
    // Capture runs after RebuildPatternList so it sees the new mode; the grip signature is then
    // re-baselined so this panel's own capture is not read as a user change on the next Idle tick.
    _selection = SelectionCapture.Capture(doc, _currentMode, ForceCreaseGate);   // re-capture for the new mode
    if (doc != null) _lastGripSig = GripSignature(doc);                           // arm grip detector
    UpdateStatus();
  }

  void Recapture()
  {
    var doc = Doc;
    if (_selection != null && doc != null)
    {
      // Drop the panel's own over-grown selection before re-capturing, else the
      // fresh capture would treat those objects as the new original seed.
      _applying = true;
      _selection.SelectSeedOnly(doc);
      _applying = false;
    }
    _selection = SelectionCapture.Capture(doc, _currentMode, ForceCreaseGate);
    if (doc != null) _lastGripSig = GripSignature(doc);   // re-arm the grip detector to the captured state
    ApplyFromSlider();
  }

  // ---- control state ----
  void Rearm()
  {
    var doc = Doc;
    var kind = SelectionCapture.Detect(doc);
    if (kind != _lastKind) { _lastKind = kind; RebuildModeList(kind); }  // per-kind sticky mode
    _selection = SelectionCapture.Capture(doc, _currentMode, ForceCreaseGate);
    if (doc != null) _lastGripSig = GripSignature(doc);       // re-arm the grip detector to the new state
    UpdateStatus();
  }

  // ---- slider/amount facade ----
  // The slider runs 0..1; the amount stepper maps it through the mode's
  // cost range. Directional modes have signed steps around center.
  bool DirectionalActive => _selection is { Directional: true } && _fromCenter.Checked == false;
  /// <summary>
  /// A centered slider at 0.5 means zero steps either way; otherwise zero is at the left end.
  /// </summary>
  double BaselineT01() => DirectionalActive ? 0.5 : 0.0;   // directional modes baseline at center

  void UpdateStatus()
  {
    bool ok = _selection != null && _selection.IsValid;
    SetControlsEnabled(ok);
    // The From-center toggle means something only for directional selections.
    _fromCenter.Enabled = ok && _selection.Directional;   // directional modes only
    if (!ok)
    {
      _status.Text = "Select control points or mesh/SubD sub-objects.";
      _sliderLabel.Text = "Amount";
      _suppress = true;
      // Min, Max and Value are set under _suppress so collapsing the range does not fire
      // OnAmountEdited.
      _amount.MinValue = 0; _amount.MaxValue = 0; _amount.Value = 0;
      _radius.Centered = false;
      _radius.SetValueSilent(0);
      _suppress = false;
      return;
    }
    _status.Text = "Growing from " + _selection.Describe();
    _radius.Centered = DirectionalActive;     // ± centered slider
    _suppress = true;
    if (!_selection.IsStepMode)
    {
      _sliderLabel.Text = "Radius";
      _amount.DecimalPlaces = 3;
      _amount.MinValue = 0;
      _amount.MaxValue = _selection.MaxCost;
      // Twenty increments span the radius range, with a floor of 0.001 so a zero MaxCost still
      // gives a usable increment.
      _amount.Increment = Math.Max(0.001, _selection.MaxCost / 20.0);
    }
    else if (DirectionalActive)
    {
      _sliderLabel.Text = "Steps (± direction)";
      _amount.DecimalPlaces = 0;
      _amount.MinValue = -_selection.LeftMax;
      _amount.MaxValue = _selection.RightMax;
      _amount.Increment = 1;
    }
    else
    {
      _sliderLabel.Text = "Steps";
      _amount.DecimalPlaces = 0;
      _amount.MinValue = 0;
      _amount.MaxValue = _selection.MaxCost;
      _amount.Increment = 1;
    }
    // Every status rebuild returns the slider and amount to the baseline for the new capture.
    _radius.SetValueSilent(BaselineT01());
    _amount.Value = 0;
    _suppress = false;
  }

  void SetControlsEnabled(bool on)
  {
    _radius.Enabled = on;
    _reset.Enabled = on; _grow.Enabled = on; _shrink.Enabled = on;
    _amount.Enabled = on; _pattern.Enabled = on; _nth.Enabled = on;
    _density.Enabled = on; _offset.Enabled = on; _reseed.Enabled = on;
  }

  // amount ↔ t01 per mode family (steps map ± for the directional modes)
  double AmountFromT01(double t01)
  {
    if (_selection == null) return 0;
    if (!_selection.IsStepMode) return t01 * _selection.MaxCost;
    if (DirectionalActive)
      return t01 < 0.5
        ? -Math.Round((0.5 - t01) * 2 * _selection.LeftMax)
        : Math.Round((t01 - 0.5) * 2 * _selection.RightMax);
    // The epsilon keeps float error from flooring just under an integer; e.g. t01 0.3 with MaxCost
    // 10 gives 3 rather than 2.
    return Math.Floor(t01 * _selection.MaxCost + 1e-9);
  }

  double T01FromAmount(double amt)
  {
    if (_selection == null) return 0;
    double t;
    // A zero MaxCost maps to 0 instead of dividing by zero.
    if (!_selection.IsStepMode) t = _selection.MaxCost > 0 ? amt / _selection.MaxCost : 0;
    else if (DirectionalActive)
      t = amt >= 0 ? 0.5 + amt / (2.0 * _selection.RightMax) : 0.5 - (-amt) / (2.0 * _selection.LeftMax);
    else t = _selection.MaxCost > 0 ? amt / _selection.MaxCost : 0;
    // Clamped to 0..1 because a typed amount can exceed the range the current selection maps to.
    return t < 0 ? 0 : (t > 1 ? 1 : t);
  }

  // ---- selection manipulation ----

  void ApplyFromSlider()
  {
    if (_selection == null) return;
    double t01 = _radius.Value01;
    // An indeterminate (null) checkbox counts as from-center; only an explicit false means
    // one-directional.
    bool fromCenter = _fromCenter.Checked != false;
    // Apply changes the document selection; _applying keeps those events from marking the panel
    // dirty and re-arming mid-change.
    _applying = true;
    _selection.Apply(t01, fromCenter, CurrentFilter(), Doc);
    _applying = false;
    var doc = Doc;
    // The re-baseline must follow Apply, or the next Idle poll would see a new signature and
    // recapture the grown selection as a seed.
    if (doc != null) _lastGripSig = GripSignature(doc);          // re-baseline AFTER our own change so it isn't a "new" selection
    // Mirror the slider into the manual amount stepper.
    _suppress = true;
    // Clamped because the rounded slider amount can fall outside the stepper's current Min/Max.
    _amount.Value = ClampToStepper(AmountFromT01(t01));
    _suppress = false;
  }

  void OnAmountEdited()
  {
    if (_selection == null) return;
    double t01 = T01FromAmount(_amount.Value);
    _suppress = true;
    _radius.SetValueSilent(t01);
    _suppress = false;
    ApplyFromSlider();
  }

  // "From center" toggled by hand: re-ground the grow/shrink direction in place.
  void OnFromCenterChanged()
  {
    // UpdateStatus runs first because the stepper range and slider centering depend on
    // DirectionalActive, which this toggle just changed.
    UpdateStatus();               // baseline (slider + ± state) re-grounds to the new mode
    ApplyFromSlider();
  }

  void ResetToBaseline()
  {
    _suppress = true;
    _radius.SetValueSilent(BaselineT01());
    _suppress = false;
    ApplyFromSlider();
  }

  // ---- step buttons: one grow step / one shrink step ----
  void Step(int direction)
  {
    if (_selection == null) return;
    double step;
    // Radius modes have no discrete steps, so each click moves 5% of the slider range.
    if (!_selection.IsStepMode) step = 0.05;
    // Directional: one step of the side the slider moves on (plus above the centre, minus below).
    else if (DirectionalActive) step = 1.0 / (2.0 * (_radius.Value01 + direction * 1e-9 > 0.5 ? _selection.RightMax : _selection.LeftMax));
    else step = 1.0 / _selection.MaxCost;
    _radius.Value01 += direction * step;
  }

  double ClampToStepper(double v)
  {
    if (v < _amount.MinValue) v = _amount.MinValue;
    if (v > _amount.MaxValue) v = _amount.MaxValue;
    return v;
  }

  static string PatternName(PatternType p) => p switch
  {
    PatternType.EveryNth => "Every Nth", PatternType.Random => "Random",
    PatternType.Gradient => "Gradient", PatternType.Tile => "Tile",
    PatternType.Hilbert => "Hilbert", PatternType.Peano => "Peano",
    PatternType.Moore => "Moore", PatternType.SierpinskiCarpet => "Sierpinski Carpet",
    PatternType.SierpinskiTriangle => "Sierpinski Triangle", PatternType.Vicsek => "Vicsek",
    PatternType.Dragon => "Dragon", PatternType.CantorDust => "Cantor Dust", _ => "None",
  };

  // ---- pattern thinning ----
  PatternType CurrentPattern()
  {
    int i = _pattern.SelectedIndex;
    if (i < 0 || i >= _patternValues.Count) return PatternType.None;
    var v = _patternValues[i];
    return (int)v < 0 ? PatternType.None : v;        // group header (disabled) → None
  }

  PatternFilter CurrentFilter() => new()
  {
    Type = CurrentPattern(),
    Nth = (int)_nth.Value,
    KeepFraction = _density.Value / 100.0,   // percent → fraction
    Offset = (int)_offset.Value,
  };

  void UpdatePatternControls()
  {
    var p = CurrentPattern();
    // Labels in every pattern branch — the grid is labeled, not tooltip-only.
    string nthLabel = null, densityLabel = null, offsetLabel = null;
    bool reseed = false;
    // The Tile offset stepper is shown only for Spherical and Box.
    bool planar = _currentMode == GrowthMode.Spherical || _currentMode == GrowthMode.Box; // Tile offset only for volumetric modes
    switch (p)
    {
      case PatternType.EveryNth: nthLabel = "Keep every"; break;
      case PatternType.Random: densityLabel = "Keep %"; reseed = true; break;
      case PatternType.Gradient:
        densityLabel = "Falloff %";
        break;
      case PatternType.Tile:
        nthLabel = "Spacing";
        if (planar) offsetLabel = "Offset";
        break;
      // Fractal patterns: Nth = ORDER.
      case PatternType.Hilbert: case PatternType.Peano: case PatternType.Moore:
      case PatternType.SierpinskiCarpet: case PatternType.SierpinskiTriangle:
      case PatternType.Vicsek: case PatternType.Dragon: case PatternType.CantorDust:
        nthLabel = "Order"; break;
    }
    // Empty label + hidden control ⇒ self-collapsing pattern grid entry.
    _nth.Visible = nthLabel != null; _nthLabel.Visible = nthLabel != null; _nthLabel.Text = nthLabel ?? "";
    _density.Visible = densityLabel != null; _densityLabel.Visible = densityLabel != null; _densityLabel.Text = densityLabel ?? "";
    _offset.Visible = offsetLabel != null; _offsetLabel.Visible = offsetLabel != null; _offsetLabel.Text = offsetLabel ?? "";
    _reseed.Visible = reseed;
    // Crease gating applies to Tile and the fractal patterns on mesh/SubD-type selections.
    bool creaseKind = _lastKind == SelectionKind.Vertices || _lastKind == SelectionKind.Edges
      || _lastKind == SelectionKind.Faces || _lastKind == SelectionKind.SubDControlPoints
      || _lastKind == SelectionKind.ControlPoints;
    // The gate checkbox is hidden for other patterns and kinds, and ForceCreaseGate then reads
    // false whatever its checked state.
    bool gateRelevant = creaseKind && (p == PatternType.Tile || IsFractalPattern(p));
    _creaseGate.Visible = gateRelevant;
  }

  static bool IsFractalPattern(PatternType p) =>
    p == PatternType.Hilbert || p == PatternType.Peano || p == PatternType.Moore
    || p == PatternType.SierpinskiCarpet || p == PatternType.SierpinskiTriangle || p == PatternType.Vicsek
    || p == PatternType.Dragon || p == PatternType.CantorDust;
}
