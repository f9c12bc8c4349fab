/*
 * Applies the conversation-list filter and refreshes how the open conversation's messages are
 * presented, including the unread divider and attachment states, and keeps the multi-message
 * selection. A message counts as selected if it is in _selectedMessageRefs by reference or if its
 * stable timeline key is in _selectedMessageKeys; a different object with the same key therefore
 * also shows as selected. With toggleWholeGroup, a grouped media item expands to every member of
 * its group; without it, a single member can be selected. _selectionAnchorMessage records the last
 * item acted on, and SelectMessageRangeTo extends a range from it. Each public mutator recomputes
 * _isMessageSelectionMode from the two collections, then calls SyncMessageSelectionStatesOnUi and
 * raises MessageSelectionChanged.
 */
using System.Text.Json;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using System.Collections.Concurrent;
using System.Windows;
using System.Linq;
using System.Collections.Generic;
using System;
namespace EVTAREL.Discuss.Data;

public sealed partial class DiscussSession
{
    public void SetFilter(DialogFilterKind filter, string? searchQuery)
    {
        _activeFilter = filter;
        // A null query becomes empty and surrounding spaces are trimmed before the collections are
        // rebuilt.
        _searchQuery = (searchQuery ?? string.Empty).Trim();
        RebuildFilteredCollectionsOnUi();
    }

    private void RefreshActiveTimelinePresentationOnUi(DiscussMessageItem? singleAppendedMessage = null)
    {
        // Runs only when the divider belongs to the open thread and no eligible message in
        // ActiveMessages still carries the anchor key.
        if (!string.IsNullOrEmpty(_unreadDividerAnchorKey)
            && string.Equals(_unreadDividerThreadId, _selectedThreadId, StringComparison.OrdinalIgnoreCase)
            && !ActiveMessages.Any(m => m is not null && m.IsEligibleForUnreadAnchor
                && string.Equals(m.GetStableTimelineKey(), _unreadDividerAnchorKey, StringComparison.Ordinal)))
        {
            var nextUnreadIncoming = ActiveMessages.FirstOrDefault(m => m is not null && m.IsEligibleForUnreadAnchor && !m.IsIncomingRead);
            // Moves the divider to the first unread incoming message and lowers the count, for
            // example from 3 to 2. With a count of 1, or no unread message left, the divider is
            // cleared.
            if (nextUnreadIncoming is not null && _unreadDividerCount > 1)
            {
                _unreadDividerAnchorKey = nextUnreadIncoming.GetStableTimelineKey();
                _unreadDividerCount--;
            }
            else
            {
                _unreadDividerAnchorKey = string.Empty;
                _unreadDividerCount = 0;
                _unreadDividerConsumedByActiveView = false;
            }
        }

        var isDm = SelectedDialog?.EffectiveIsDirectMessage ?? false;
        var divKey = HasActiveUnreadDivider ? _unreadDividerAnchorKey : string.Empty;
        var divCount = HasActiveUnreadDivider ? _unreadDividerCount : 0;
        // Fast path, taken only when the given message is the last element and at least two
        // messages are shown. Any other case refreshes the whole timeline and the download states
        // of every message.
        if (singleAppendedMessage is not null &&
            ActiveMessages.Count >= 2 &&
            ReferenceEquals(ActiveMessages[^1], singleAppendedMessage))
        {
            DiscussMessageItem.RefreshTailPresentationOnAppend(ActiveMessages, isDm, persistedLocalUserMessageReadAt: null, divKey, divCount);
            if (singleAppendedMessage.IsFileMedia)
            {
                RefreshAttachmentDownloadStates(new[] { singleAppendedMessage }, true);
            }
        }
        else
        {
            DiscussMessageItem.RefreshTimelinePresentation(ActiveMessages, isDm, persistedLocalUserMessageReadAt: null, divKey, divCount);
            RefreshAttachmentDownloadStates(ActiveMessages, true);
        }

        // Runs after the presentation refresh, so row selection states are applied again to the
        // current ActiveMessages.
        SyncMessageSelectionStatesOnUi();
        RefreshActiveThreadMentionsOnUi();
    }

    // Helper to expand a grouped item into selection targets (single view or entire grouped block members)
    private IEnumerable<DiscussMessageItem> EnumerateExpandSelectionTargets(DiscussMessageItem item, bool toggleWholeGroup)
    {
        // Expands only when a whole group is requested and the group has more than one member. A
        // group of one counts as a single item.
        if (toggleWholeGroup && item.IsGroupedMediaMember && item.GroupMediaItems.Count > 1)
        {
            return item.GroupMediaItems;
        }

        return new[] { item };
    }

    private bool IsItemInSelectionState(DiscussMessageItem item)
    {
        if (item == null) return false;
        // Checked by reference first, then by key. An item whose key is empty is selected only by
        // reference.
        if (_selectedMessageRefs.Contains(item)) return true;
        var key = item.GetStableTimelineKey();
        return !string.IsNullOrEmpty(key) && _selectedMessageKeys.Contains(key, StringComparer.Ordinal);
    }

    private void AddItemToSelectionState(DiscussMessageItem item)
    {
        if (item == null) return;
        _selectedMessageRefs.Add(item);
        var key = item.GetStableTimelineKey();
        // The key list stays free of duplicates under ordinal comparison.
        if (!string.IsNullOrEmpty(key) && !_selectedMessageKeys.Contains(key, StringComparer.Ordinal))
        {
            _selectedMessageKeys.Add(key);
        }
    }

    private void RemoveItemFromSelectionState(DiscussMessageItem item)
    {
        if (item == null) return;
        _selectedMessageRefs.Remove(item);
        var key = item.GetStableTimelineKey();
        if (!string.IsNullOrEmpty(key))
        {
            // Removes every copy of the key, which also deselects other instances that share it.
            _selectedMessageKeys.RemoveAll(k => string.Equals(k, key, StringComparison.Ordinal));
        }
    }

    public bool IsMessageSelected(DiscussMessageItem msg)
    {
        if (msg is null) return false;
        return IsItemInSelectionState(msg);
    }

    public bool IsMessageOrGroupSelected(DiscussMessageItem msg, bool isSpecificGroupItem = false)
    {
        if (msg is null) return false;
        // A specific member, or an item not in a real group, reports its own state. Otherwise the
        // group counts as selected when any member is.
        if (isSpecificGroupItem || !msg.IsGroupedMediaMember || msg.GroupMediaItems.Count <= 1)
        {
            return IsItemInSelectionState(msg);
        }
        // For groups, return true if *any* group member is selected
        return msg.GroupMediaItems.Any(IsItemInSelectionState);
    }

    /// <summary>
    /// Gathers selected items from ActiveMessages and their group members, then from
    /// _selectedMessageRefs. An item selected only by key and not present in ActiveMessages is
    /// therefore not returned.
    /// </summary>
    public IReadOnlyList<DiscussMessageItem> GetSelectedMessages()
    {
        var result = new List<DiscussMessageItem>();
        var seenRefs = new HashSet<DiscussMessageItem>();
        var seenIds = new HashSet<long>();

        void TryAdd(DiscussMessageItem item)
        {
            if (item is null || !IsItemInSelectionState(item)) return;
            if (!seenRefs.Add(item)) return;
            // Items with an Id of zero or below are deduplicated only by reference.
            if (item.Id > 0 && !seenIds.Add(item.Id)) return;
            result.Add(item);
        }

        foreach (var item in ActiveMessages)
        {
            TryAdd(item);
            if (item is { GroupMediaItems.Count: > 0 })
            {
                foreach (var media in item.GroupMediaItems)
                    TryAdd(media);
            }
        }

        foreach (var item in _selectedMessageRefs)
        {
            TryAdd(item);
        }

        // Ordered by CreatedAt, with Id breaking ties. For example, two messages with the same
        // time and Ids 7 and 4 come back as 4, then 7.
        result.Sort((a, b) =>
        {
            var cmp = a.CreatedAt.CompareTo(b.CreatedAt);
            return cmp == 0 ? a.Id.CompareTo(b.Id) : cmp;
        });

        return result;
    }

    public void EnterMessageSelectionMode(DiscussMessageItem initialMessage, bool toggleWholeGroup = true)
    {
        if (initialMessage is null || _disposed)
        {
            return;
        }

        var targets = EnumerateExpandSelectionTargets(initialMessage, toggleWholeGroup);
        foreach (var item in targets)
        {
            AddItemToSelectionState(item);
        }

        // The anchor is the clicked message itself, not the group members it expanded to.
        _selectionAnchorMessage = initialMessage;
        _isMessageSelectionMode = _selectedMessageKeys.Count > 0 || _selectedMessageRefs.Count > 0;

        SyncMessageSelectionStatesOnUi();
        MessageSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void DeselectMessage(DiscussMessageItem target, bool toggleWholeGroup = true)
    {
        if (target is null || _disposed)
        {
            return;
        }

        var items = EnumerateExpandSelectionTargets(target, toggleWholeGroup);
        foreach (var item in items)
        {
            RemoveItemFromSelectionState(item);
        }

        _isMessageSelectionMode = _selectedMessageKeys.Count > 0 || _selectedMessageRefs.Count > 0;
        // The anchor is reassigned when nothing is left selected or the anchor was the item just
        // removed. The new anchor is the latest selected message by CreatedAt, or null.
        if (!_isMessageSelectionMode || _selectionAnchorMessage == target)
        {
            _selectionAnchorMessage = _isMessageSelectionMode ? GetSelectedMessages().LastOrDefault() : null;
        }

        SyncMessageSelectionStatesOnUi();
        MessageSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ToggleMessageSelection(DiscussMessageItem target, bool toggleWholeGroup = true)
    {
        if (target is null || _disposed)
        {
            return;
        }

        var items = EnumerateExpandSelectionTargets(target, toggleWholeGroup).ToList();
        if (items.Count == 0)
        {
            return;
        }

        // Toggle logic: if all target members are selected, deselect them all; otherwise, select all.
        bool allSelected = items.All(IsItemInSelectionState);
        // Example: a group of 3 with 2 members selected becomes fully selected; toggling again
        // removes all 3.
        if (allSelected)
        {
            foreach (var item in items)
            {
                RemoveItemFromSelectionState(item);
            }
        }
        else
        {
            foreach (var item in items)
            {
                AddItemToSelectionState(item);
            }
        }

        _selectionAnchorMessage = target;
        _isMessageSelectionMode = _selectedMessageKeys.Count > 0 || _selectedMessageRefs.Count > 0;

        // Emptying the selection also clears the anchor, so the next range selection starts fresh.
        if (!_isMessageSelectionMode)
        {
            _selectionAnchorMessage = null;
        }

        SyncMessageSelectionStatesOnUi();
        MessageSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SelectMessageRangeTo(DiscussMessageItem target, bool toggleWholeGroup = true)
    {
        if (target is null || _disposed)
        {
            return;
        }

        // With no anchor, or the anchor clicked again, this behaves as a fresh single selection.
        if (_selectionAnchorMessage is null || ReferenceEquals(_selectionAnchorMessage, target))
        {
            EnterMessageSelectionMode(target, toggleWholeGroup);
            return;
        }

        // Find rows in ActiveMessages collection
        var visibleRows = ActiveMessages.Where(m => m is not null && !m.IsHiddenFromTimeline).ToList();

        // Matches by reference, by positive Id, or by membership in a row's group, so a group
        // member maps to its container row.
        int FindRowIndex(DiscussMessageItem item)
        {
            for (int i = 0; i < visibleRows.Count; i++)
            {
                var row = visibleRows[i];
                if (ReferenceEquals(row, item) ||
                    (item.Id > 0 && row.Id == item.Id) ||
                    row.GroupMediaItems.Any(sub => ReferenceEquals(sub, item) || (item.Id > 0 && sub.Id == item.Id)))
                {
                    return i;
                }
            }
            return -1;
        }

        var startIdx = FindRowIndex(_selectionAnchorMessage);
        var endIdx = FindRowIndex(target);

        // If either end is not among the visible rows, only the target is selected.
        if (startIdx < 0 || endIdx < 0)
        {
            EnterMessageSelectionMode(target, toggleWholeGroup);
            return;
        }

        // Anchor and target in the same group in per-member mode: selects the members between
        // them. For example, positions 3 and 1 select members 1, 2 and 3.
        if (startIdx == endIdx && visibleRows[startIdx].GroupMediaItems.Count > 1 && !toggleWholeGroup)
        {
            // Selecting members within the exact same grouped container
            var group = visibleRows[startIdx].GroupMediaItems;
            int fromPos = -1, toPos = -1;
            for (int i = 0; i < group.Count; i++)
            {
                if (ReferenceEquals(group[i], _selectionAnchorMessage) || (_selectionAnchorMessage.Id > 0 && group[i].Id == _selectionAnchorMessage.Id)) fromPos = i;
                if (ReferenceEquals(group[i], target) || (target.Id > 0 && group[i].Id == target.Id)) toPos = i;
            }

            if (fromPos >= 0 && toPos >= 0)
            {
                int minP = Math.Min(fromPos, toPos);
                int maxP = Math.Max(fromPos, toPos);
                for (int i = minP; i <= maxP; i++)
                {
                    AddItemToSelectionState(group[i]);
                }
            }
            else
            {
                AddItemToSelectionState(target);
            }
        }
        else
        {
            var minIdx = Math.Min(startIdx, endIdx);
            var maxIdx = Math.Max(startIdx, endIdx);

            for (int i = minIdx; i <= maxIdx; i++)
            {
                var rowMsg = visibleRows[i];
                // The target's row, when it is a group in per-member mode, adds only the target.
                // The anchor's row gets no such exception and is added whole if it is a group
                // leader.
                if (i == endIdx && !toggleWholeGroup && rowMsg.GroupMediaItems.Count > 1)
                {
                    AddItemToSelectionState(target);
                    continue;
                }

                // Group leader rows expand to all their members; every other row adds only itself.
                if (rowMsg.IsGroupedMediaLeader && rowMsg.GroupMediaItems.Count > 1)
                {
                    foreach (var m in rowMsg.GroupMediaItems)
                    {
                        AddItemToSelectionState(m);
                    }
                }
                else
                {
                    AddItemToSelectionState(rowMsg);
                }
            }
        }

        // A range only adds to the selection, never removes from it. The target becomes the
        // anchor, so the next range starts from here.
        _selectionAnchorMessage = target;
        _isMessageSelectionMode = _selectedMessageKeys.Count > 0 || _selectedMessageRefs.Count > 0;

        SyncMessageSelectionStatesOnUi();
        MessageSelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}
