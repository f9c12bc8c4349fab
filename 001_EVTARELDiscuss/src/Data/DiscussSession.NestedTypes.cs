/*
 * Declares the nested data shapes the session passes around: a pin-sync result and a snapshot of
 * the data the command palette draws from.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using Timer = System.Windows.Threading.DispatcherTimer;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Data;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Windows.Interop;
using System.Security.Cryptography;

namespace EVTAREL.Discuss.Data
{
    public sealed partial class DiscussSession : IDisposable
    {
        /// <summary>
        /// Value equality on this struct compares the Pins list by reference, not by contents, so
        /// two results with equal pins compare unequal unless they share the same list instance.
        /// </summary>
        internal readonly record struct SyncedPinsResolution(bool HasEvent, List<PinnedThreadMessageRecord> Pins);

        /// <summary>
        /// Properties are init-only, but the collections they hold can still be changed after
        /// construction; each defaults to empty, not null.
        /// </summary>
        public sealed class CommandPaletteSnapshot
        {
            public int SessionGeneration { get; init; }
            public string AccountKey { get; init; } = string.Empty;
            public List<DiscussDialogItem> AuthorizedDialogs { get; init; } = new();
            /// <summary>
            /// Keys ignore case, so two keys that differ only by case land on the same entry.
            /// </summary>
            public Dictionary<string, string> ProjectDisplayMap { get; init; } = new(StringComparer.OrdinalIgnoreCase);
            public List<DiscussProjectItem> Projects { get; init; } = new();
            public List<DiscussTeamMember> UniquePeople { get; init; } = new();
        }
    }
}
