/*
 * Counts nested divider drags across the whole process and raises ResizeEnded only when the
 * outermost drag ends, so every Begin needs a matching End.
 */
using System;

namespace EVTAREL.Discuss.Controls;

/// <summary>Process-wide sash drag state (nested resize safe).</summary>
public static class InteractiveResizeSession {
	private static int _activeCount;

	public static bool IsActive => _activeCount > 0;

	public static event EventHandler ResizeEnded;

	public static void Begin() {
		_activeCount++;
	}

	public static void End() {
		// An End without a matching Begin leaves the count at zero and raises no event.
		if (_activeCount <= 0) {
			_activeCount = 0;
			return;
		}
		_activeCount--;
		if (_activeCount == 0) {
			ResizeEnded?.Invoke(null, EventArgs.Empty);
		}
	}

	internal static void ResetForTests() => _activeCount = 0;
}
