/*
 * Hosts at most one element built from SlotTemplate, and only while IsActive is true; otherwise
 * the slot stays collapsed. Any change to IsActive, SlotTemplate or DetachWhenInactive runs
 * SyncChild. SyncChild drops content built from a different template, then takes new content from
 * the shared pool or the template and attaches it as both logical and visual child. When inactive,
 * it collapses and, if DetachWhenInactive is set, hands the child back to the pool. EnablePooling
 * has no change callback, so a new value only takes effect at the next sync.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Media;

namespace EVTAREL.Discuss.Controls;

/// <summary>
/// Owns at most one realized visual for an off-screen hidden host.
/// Detached content is pooled per DataTemplate and sealed before LoadContent.
/// </summary>
public sealed class LazyTemplateSlot : FrameworkElement {
	public static readonly DependencyProperty IsActiveProperty =
		DependencyProperty.Register(
			nameof(IsActive), typeof(bool), typeof(LazyTemplateSlot),
			new FrameworkPropertyMetadata(false, OnSlotStateChanged));

	public static readonly DependencyProperty SlotTemplateProperty =
		DependencyProperty.Register(
			nameof(SlotTemplate), typeof(DataTemplate), typeof(LazyTemplateSlot),
			new FrameworkPropertyMetadata(null, OnSlotStateChanged));

	public static readonly DependencyProperty DetachWhenInactiveProperty =
		DependencyProperty.Register(
			nameof(DetachWhenInactive), typeof(bool), typeof(LazyTemplateSlot),
			new FrameworkPropertyMetadata(true, OnSlotStateChanged));

	public static readonly DependencyProperty EnablePoolingProperty =
		DependencyProperty.Register(
			nameof(EnablePooling), typeof(bool), typeof(LazyTemplateSlot),
			new FrameworkPropertyMetadata(true));

	private FrameworkElement _child;
	private DataTemplate _materializedTemplate;
	/// <summary>
	/// Set when pooled content could not be seeded with a usable DataContext at acquire time. The
	/// next usable slot DataContext then clears the flag and re-inherits the child's context.
	/// </summary>
	private bool _needsDataContextReinherit;

	public bool IsActive {
		get => (bool)GetValue(IsActiveProperty);
		set => SetValue(IsActiveProperty, value);
	}

	public DataTemplate SlotTemplate {
		get => (DataTemplate)GetValue(SlotTemplateProperty);
		set => SetValue(SlotTemplateProperty, value);
	}

	public bool DetachWhenInactive {
		get => (bool)GetValue(DetachWhenInactiveProperty);
		set => SetValue(DetachWhenInactiveProperty, value);
	}

	public bool EnablePooling {
		get => (bool)GetValue(EnablePoolingProperty);
		set => SetValue(EnablePoolingProperty, value);
	}

	public LazyTemplateSlot() {
		// Starts collapsed, so nothing is shown until a sync finds the slot active with a
		// template.
		Visibility = Visibility.Collapsed;
		Focusable = false;
		DataContextChanged += OnSlotDataContextChanged;
	}

	private void OnSlotDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
		if (!_needsDataContextReinherit || _child == null) {
			return;
		}
		if (LazySlotHelper.IsUsableDataContext(e.NewValue)) {
			_needsDataContextReinherit = false;
			LazySlotHelper.ReinheritPooledDataContext(_child, e.NewValue);
		}
	}

	protected override int VisualChildrenCount => _child != null ? 1 : 0;

	protected override Visual GetVisualChild(int index) {
		if (index != 0 || _child == null) {
			throw new ArgumentOutOfRangeException(nameof(index));
		}
		return _child;
	}

	protected override IEnumerator LogicalChildren => LazySlotHelper.CreateLogicalEnumerator(_child);

	private static void OnSlotStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
		if (d is LazyTemplateSlot slot) {
			slot.SyncChild();
		}
	}

	private void SyncChild() {
		var tpl = SlotTemplate;
		var pool = EnablePooling;
		var seedDataContext = DataContext;

		if (IsActive && tpl != null) {
			if (_child != null && !ReferenceEquals(_materializedTemplate, tpl)) {
				DetachChild(releaseToPool: pool);
			}
			if (_child == null) {
				var fe = LazySlotPool.Acquire(tpl, pool, out var fromPool);
				if (fe != null) {
					_child = fe;
					_materializedTemplate = tpl;
					// Pooled content gets the slot's DataContext as a local value before it joins
					// the tree. Once it is attached and can inherit, the local value is cleared.
					// Freshly loaded content skips this step and simply inherits.
					var seeded = fromPool && LazySlotHelper.TrySeedDataContext(fe, seedDataContext);
					AddLogicalChild(fe);
					AddVisualChild(fe);
					if (seeded) {
						fe.ClearValue(FrameworkElement.DataContextProperty);
					}
					// Only pooled content that could not be seeded waits for
					// OnSlotDataContextChanged.
					_needsDataContextReinherit = fromPool && !seeded;
				}
			}
			if (Visibility != Visibility.Visible) {
				Visibility = Visibility.Visible;
			}
			InvalidateMeasure();
			return;
		}

		if (Visibility != Visibility.Collapsed) {
			Visibility = Visibility.Collapsed;
		}
		// With DetachWhenInactive false, the child stays attached while collapsed, so reactivating
		// the slot reuses it without going through the pool.
		if (DetachWhenInactive && _child != null) {
			DetachChild(releaseToPool: pool);
			InvalidateMeasure();
		}
	}

	private void DetachChild(bool releaseToPool) {
		var child = _child;
		var tpl = _materializedTemplate;
		// The fields are cleared before removal, so VisualChildrenCount already reports zero.
		// Release then pools the child only if removal really left it without a parent.
		_child = null;
		_materializedTemplate = null;
		_needsDataContextReinherit = false;
		RemoveLogicalChild(child);
		RemoveVisualChild(child);
		LazySlotPool.Release(tpl, child, releaseToPool);
	}

	protected override Size MeasureOverride(Size availableSize) {
		if (!IsActive || _child == null) {
			// An inactive or empty slot measures as zero size, even though it may still hold a
			// child.
			return default;
		}
		_child.Measure(availableSize);
		return _child.DesiredSize;
	}

	protected override Size ArrangeOverride(Size finalSize) {
		if (IsActive && _child != null) {
			_child.Arrange(new Rect(new Point(0, 0), finalSize));
		}
		return finalSize;
	}
}
