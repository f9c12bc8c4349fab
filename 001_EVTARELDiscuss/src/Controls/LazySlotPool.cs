/*
 * Keeps up to 16 detached elements per DataTemplate for reuse. The table holds its template keys
 * weakly, so the pool does not keep a template alive. Acquire pops elements until it finds one
 * that belongs to the calling thread and has no logical or visual parent, then makes it visible,
 * opaque and due for relayout. If none qualifies, it seals the template and loads new content.
 * Release pools only detached elements on their own thread, after clearing any local DataContext.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace EVTAREL.Discuss.Controls;

/// <summary>
/// ConditionalWeakTable keyed by <see cref="DataTemplate"/> reference,
/// with visual-parent guards and stale-parent recovery.
/// </summary>
internal static class LazySlotPool {
	private const int MaxPerTemplate = 16;

	private static readonly ConditionalWeakTable<DataTemplate, Stack<FrameworkElement>> Pools = new();

	internal static int TemplateLoadCountForTests { get; private set; }
	internal static int PoolHitCountForTests { get; private set; }

	internal static void ResetCountersForTests() {
		TemplateLoadCountForTests = 0;
		PoolHitCountForTests = 0;
	}

	internal static void ClearForTests() {
		Pools.Clear();
		ResetCountersForTests();
	}

	public static FrameworkElement Acquire(DataTemplate tpl, bool enablePooling) =>
		Acquire(tpl, enablePooling, out _);

	/// <summary>Acquires content; <paramref name="fromPool"/> when reused from pool.</summary>
	public static FrameworkElement Acquire(DataTemplate tpl, bool enablePooling, out bool fromPool) {
		if (enablePooling && Pools.TryGetValue(tpl, out var stack)) {
			// Popped elements that fail the checks are not pushed back, so a stale entry leaves
			// the pool for good.
			while (stack.Count > 0) {
				var recycled = stack.Pop();
				if (recycled.Dispatcher.CheckAccess()
					&& recycled.Parent == null
					&& VisualTreeHelper.GetParent(recycled) == null) {
					if (recycled.Visibility != Visibility.Visible) {
						recycled.Visibility = Visibility.Visible;
					}
					if (Math.Abs(recycled.Opacity - 1.0) > 0.001) {
						recycled.Opacity = 1.0;
					}
					recycled.InvalidateMeasure();
					recycled.InvalidateArrange();
					recycled.InvalidateVisual();
					PoolHitCountForTests++;
					fromPool = true;
					return recycled;
				}
			}
		}

		if (!tpl.IsSealed) {
			tpl.Seal();
		}
		TemplateLoadCountForTests++;
		fromPool = false;
		// Content whose root is not a FrameworkElement comes back as null, and the caller must
		// handle that.
		return tpl.LoadContent() as FrameworkElement;
	}

	public static void Release(DataTemplate tpl, FrameworkElement fe, bool enablePooling) {
		if (!enablePooling || tpl == null || fe == null) {
			return;
		}
		if (!fe.Dispatcher.CheckAccess()) {
			return;
		}
		if (fe.Parent != null || VisualTreeHelper.GetParent(fe) != null) {
			return;
		}
		// Clearing the local DataContext keeps a pooled element from holding the old data, so it
		// inherits from its next host.
		if (fe.ReadLocalValue(FrameworkElement.DataContextProperty) != DependencyProperty.UnsetValue) {
			fe.ClearValue(FrameworkElement.DataContextProperty);
		}
		var stack = Pools.GetOrCreateValue(tpl);
		// When the stack already holds 16 elements, the released element is simply not kept.
		if (stack.Count < MaxPerTemplate) {
			stack.Push(fe);
		}
	}
}
