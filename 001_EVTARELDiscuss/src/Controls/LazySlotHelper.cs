/*
 * Supplies the slot control with a logical-children enumerator over zero or one child and a
 * DataContext test that rejects null and the disconnected-binding placeholder. It also offers two
 * ways to pass a host's DataContext into a pooled child.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Data;

namespace EVTAREL.Discuss.Controls;

internal static class LazySlotHelper {
	/// <summary>
	/// An empty array's enumerator never yields, so one instance is returned for every slot without
	/// a child.
	/// </summary>
	private static readonly IEnumerator EmptyEnumerator = Array.Empty<object>().GetEnumerator();

	/// <summary>Logical children walk for lazy template slots (zero or one materialized child).</summary>
	public static IEnumerator CreateLogicalEnumerator(object child) {
		if (child == null) {
			return EmptyEnumerator;
		}
		return new SingleChildEnumerator(child);
	}

	public static bool IsUsableDataContext(object dc) =>
		dc != null && dc != BindingOperations.DisconnectedSource;

	public static bool TrySeedDataContext(FrameworkElement element, object hostDataContext) {
		if (!IsUsableDataContext(hostDataContext)) {
			return false;
		}
		element.SetValue(FrameworkElement.DataContextProperty, hostDataContext);
		return true;
	}

	/// <summary>Re-inherit DataContext on a pooled child after the slot has one.</summary>
	public static void ReinheritPooledDataContext(FrameworkElement fe, object hostDataContext) {
		if (IsUsableDataContext(hostDataContext)) {
			// Setting null before clearing forces two DataContext changes, so the child's bindings
			// re-evaluate even when the inherited value equals the old one. After that the child
			// inherits from the host again.
			fe.SetValue(FrameworkElement.DataContextProperty, null);
			fe.ClearValue(FrameworkElement.DataContextProperty);
		} else if (fe.ReadLocalValue(FrameworkElement.DataContextProperty) != DependencyProperty.UnsetValue) {
			fe.ClearValue(FrameworkElement.DataContextProperty);
		}
	}

	private sealed class SingleChildEnumerator : IEnumerator {
		private readonly object _child;
		private int _index;

		public SingleChildEnumerator(object child) {
			_child = child;
			_index = -1;
		}

		public object Current {
			get {
				if (_index != 0) {
					throw new InvalidOperationException();
				}
				return _child;
			}
		}

		/// <summary>
		/// The first call moves the index from -1 to 0 and returns true. Every later call returns
		/// false, after which Current throws.
		/// </summary>
		public bool MoveNext() => ++_index == 0;

		public void Reset() => _index = -1;
	}
}
