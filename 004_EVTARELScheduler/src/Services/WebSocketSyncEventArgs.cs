/*
 * Holds data for event subscribers in three plain classes: messages with their text and a parsed
 * form, call events, and connection state changes. They have no logic, and every property can be
 * set, so the code that raises an event fills in only the fields that apply.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ClosedXML.Excel;

namespace EVTAREL.Scheduler.Services
{
    public class WebSocketMessageEventArgs : EventArgs
    {
        public string Type { get; set; }
        public string RawJson { get; set; }
        /// <summary>
        /// Because this is typed as object, handlers must cast it to whatever type the raiser
        /// stored.
        /// </summary>
        public object Parsed { get; set; }
    }

    public class CallEventArgs : EventArgs
    {
        public string Type { get; set; }
        public string CallId { get; set; }
        public string CallerUsername { get; set; }
        public string CalleeUsername { get; set; }
        public string ProjectFile { get; set; }
        public string TaskId { get; set; }
        public string TaskName { get; set; }
        public string Wbs { get; set; }
        public bool IsVideo { get; set; }
        public string Reason { get; set; }
        public int DurationSeconds { get; set; }
        public bool IsGroupCall { get; set; }
        public string FromUsername { get; set; }
        /// <summary>
        /// This starts as an empty list, so handlers can loop over it without checking for null
        /// unless a caller assigns null.
        /// </summary>
        public List<string> Participants { get; set; } = new List<string>();
        public bool IsSharing { get; set; }
        public string RawJson { get; set; }
        public object Parsed { get; set; }
    }

    public class WebSocketStateEventArgs : EventArgs
    {
        public WebSocketSyncState State { get; set; }
        public string Message { get; set; }
    }
}
