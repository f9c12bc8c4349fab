/*
 * Builds a preview from AI-proposed schedule actions, then writes the rows the user leaves
 * selected into a live Project document through COM. BuildSnapshotInfos flattens a cached
 * ProjectSnapshot into task and link snapshots. BuildPreviewPlan checks each action against those
 * snapshots: UID and WBS match, progress, formula-locked fields, duplicate links and cycles. It
 * emits one preview row per action, with a risk level, before/after text and sanitized field
 * values. ApplyApprovedActions runs the confirmed rows in a fixed priority order, finds each task
 * again by UID and WBS in the live project, and writes only the sanitized fields, recording
 * counts, warnings and errors. Tasks added in the batch carry placeholder IDs that are mapped to
 * real UIDs during apply, so links and parents can point at tasks created in the same run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Utilities;
using MSProject = Microsoft.Office.Interop.MSProject;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Applies user-confirmed AI actions into MS Project by invoking Microsoft.Office.Interop.MSProject.Project APIs.
    /// </summary>
    public static class AiScheduleActionApplier
    {
        #region TaskUID & WBS 校验策略

        /// <summary>同时校验 UID 与可选 WBS，防止 UID 冲突或走错行。</summary>
        public static bool ValidateTaskUidAndWbs(int liveUid, string liveWbs, int expectedUid, string expectedWbs)
        {
            // Both UIDs must be positive and equal. FindTaskByUid leaves liveUid at 0 when reading
            // UniqueID fails, so a failed read can never pass this check.
            if (liveUid <= 0 || expectedUid <= 0 || liveUid != expectedUid)
            {
                return false;
            }
            // An empty or "N/A" expected WBS means there is nothing to compare, so the UID match
            // alone decides. For example, an expected value of " n/a " passes whatever the live
            // WBS is.
            if (string.IsNullOrWhiteSpace(expectedWbs)
                || string.Equals(expectedWbs.Trim(), "N/A", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Otherwise the trimmed strings must match case-insensitively, and a null live WBS
            // counts as empty. For example, a live "1.2 " against an expected "1.2" passes, while
            // a live "1.3" fails.
            return string.Equals((liveWbs ?? string.Empty).Trim(), expectedWbs.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 统一解析外部行为的目标任务：必须能从字符串解析为 TaskUID（int），
        /// 并且存在于缓存快照中，且 WBS 一致性校验通过。
        /// </summary>
        public static bool TryResolveTaskByUidAndWbs(
            string rawId,
            string actionExpectedWbs,
            IReadOnlyDictionary<int, AiTaskSnapshotInfo> snapshotByUid,
            out AiTaskSnapshotInfo matched,
            out string rejectReason)
        {
            // Both outs are reset first, so every failing path leaves matched null and sets a
            // reason. Callers show that reason on the preview row and copy it into GuardNotes.
            matched = null;
            rejectReason = string.Empty;
            if (string.IsNullOrWhiteSpace(rawId))
            {
                rejectReason = "动作记录缺少 TaskUID";
                return false;
            }

            int tid;
            // Only plain integers parsed with the invariant culture are accepted. "12.0", "#12",
            // "0" and negative numbers are all rejected, so a name or WBS code sent in the id slot
            // never resolves to a task.
            if (!int.TryParse(rawId.Trim(), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out tid) || tid <= 0)
            {
                rejectReason = "动作的 TaskUID 无法按整数解析（收到：'" + rawId.Trim() + "'）";
                return false;
            }
            // The dictionary is the cached snapshot keyed by UID. A UID that exists in the live
            // project but not in the snapshot is still reported as not present.
            if (snapshotByUid == null || !snapshotByUid.TryGetValue(tid, out matched) || matched == null)
            {
                rejectReason = $"TaskUID {tid} 在项目中不存在";
                return false;
            }

            string expectedWbs = (actionExpectedWbs ?? string.Empty).Trim();
            // The WBS check runs only when the action supplies a WBS. Remove-link resolution
            // passes null here, so for it the UID alone decides.
            if (!string.IsNullOrWhiteSpace(expectedWbs))
            {
                if (!ValidateTaskUidAndWbs(matched.Uid, matched.EffectiveWbs, tid, expectedWbs))
                {
                    rejectReason = $"TaskUID {tid} 对应任务与动作要求的 expectedWBS '{expectedWbs}' 不一致（当前：'{matched.EffectiveWbs}'）";
                    // matched is cleared on a WBS mismatch, so a caller that ignores the return
                    // value still cannot act on the wrong row through the out value.
                    matched = null;
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region 公式保护字段判定（依赖 InspectFormulaProtectedFields）

        /// <summary>
        /// 字段是否被公式/列公式锁定。
        /// 优先使用 InspectFormulaProtectedFields 返回的动态锁定状态；
        /// 若该字典中缺失，则退回到 StandardEvtarelFormulaFields 静态白名单。
        /// </summary>
        public static bool IsFieldWriteBlockedByFormula(
            string fieldName,
            IReadOnlyDictionary<string, bool> formulaProtectedFields)
        {
            // A blank field name is never treated as locked, so callers need no separate null
            // check.
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return false;
            }
            string key = fieldName.Trim();

            // An exact key hit is tried first. The loop below is a case-insensitive fallback for
            // maps built with an ordinal comparer. A found entry decides both ways: an explicit
            // false unlocks even a name that is in the static list.
            if (formulaProtectedFields != null)
            {
                bool locked;
                if (formulaProtectedFields.TryGetValue(key, out locked))
                {
                    return locked;
                }

                foreach (KeyValuePair<string, bool> kv in formulaProtectedFields)
                {
                    if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                    {
                        return kv.Value;
                    }
                }
            }

            // Used when no dynamic map is given or the field is not in it. With no map, Text1 and
            // Number9 are blocked while Text4 and Number5 are writable.
            return StandardEvtarelFormulaFields.Contains(key);
        }

        #endregion

        #region 通用换算与解析

        /// <summary>任务尚无实际进度时才允许改动排期类字段。</summary>
        internal static bool HasNoActualProgress(int percentComplete)
        {
            // Zero or negative counts as not started. Any value of 1 or more blocks duration,
            // start, milestone and constraint edits, both in the preview and again at apply.
            return percentComplete <= 0;
        }

        /// <summary>按日历每日分钟数把天数换算为分钟；日历值无效时依次退回默认值与 480。</summary>
        internal static double ConvertDaysToMinutes(double days, double calendarMinutesPerDay, double fallbackMinutesPerDay)
        {
            // The first positive value wins: the calendar's, then the fallback, then 480. For
            // example, 2.5 days with calendar 0 and fallback 450 gives 1125 minutes. A negative
            // days value clamps to 0 minutes.
            double perDay = calendarMinutesPerDay > 0 ? calendarMinutesPerDay
                : fallbackMinutesPerDay > 0 ? fallbackMinutesPerDay
                : 480.0;
            return Math.Max(0, days * perDay);
        }

        /// <summary>把进度值归一到 0–100；不带 % 的 (0,1] 小数按比例处理。</summary>
        public static int? NormalizeProgressPercent(object rawProgress)
        {
            // Booleans are rejected up front, so true or false is never read as a progress value.
            if (rawProgress == null || rawProgress is bool)
            {
                return null;
            }

            string text = rawProgress as string;
            // Only a string can carry the percent sign, and it is checked on the raw text before
            // parsing. When present, the parsed value is kept as given and is not treated as a
            // fraction.
            bool hasPercentSign = text != null && text.Trim().EndsWith("%", StringComparison.Ordinal);
            double? parsed = AiValueParser.ToNullableDouble(rawProgress);
            if (!parsed.HasValue)
            {
                return null;
            }

            double value = parsed.Value;
            // A value in (0,1] without a percent sign is read as a fraction: 0.75 becomes 75 and 1
            // becomes 100. A value of 1.5 is outside that range, so it stays 1.5 and later rounds
            // to 2.
            if (!hasPercentSign && value > 0 && value <= 1)
            {
                value *= 100;
            }
            // The value is clamped to 0–100 and then rounded half away from zero. For example,
            // 42.5 gives 43, 130 gives 100 and -5 gives 0.
            return (int)Math.Round(Math.Max(0, Math.Min(100, value)), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Maps a link-type spelling to FS, SS, FF or SF through LinkTypeNormalizer, trimmed and
        /// case-insensitive. A blank input defaults to FS. An unknown spelling returns null: the
        /// preview then blocks the link, while snapshot building and the existing-link scan fall
        /// back to FS.
        /// </summary>
        public static string NormalizeLinkTypeCode(string rawType)
        {
            if (string.IsNullOrWhiteSpace(rawType))
            {
                return "FS";
            }
            string code;
            if (!LinkTypeNormalizer.TryGetValue(rawType.Trim(), out code))
            {
                return null;
            }
            return code;
        }

        /// <summary>
        /// Builds the preview label for a code. The comparison is case-sensitive after trimming, so
        /// anything other than exactly SS, FF or SF, including null or "ss", is labelled
        /// finish-to-start.
        /// </summary>
        public static string FormatLinkTypeLabel(string linkTypeCode)
        {
            string code = (linkTypeCode ?? "FS").Trim();
            if (code == "SS")
            {
                return "开始到开始 (SS)";
            }
            if (code == "FF")
            {
                return "完成到完成 (FF)";
            }
            if (code == "SF")
            {
                return "开始到完成 (SF)";
            }
            return "完成到开始 (FS)";
        }

        /// <summary>解析日期，只接受 1980–2090 年之间的值。</summary>
        public static bool TryParseIsoDate(string rawDate, out DateTime parsedDate)
        {
            // The out value is reset first, so a failed parse never leaves a usable date behind.
            parsedDate = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(rawDate))
            {
                return false;
            }

            string text = rawDate.Trim();
            // The fixed formats are tried first, so a dashed or slashed numeric date is always
            // read year-month-day whatever the culture. Optional time parts are accepted only in
            // the listed shapes.
            string[] formats =
            {
                "yyyy-MM-dd",
                "yyyy-MM-ddTHH:mm:ss",
                "yyyy-MM-ddTHH:mm",
                "yyyy-MM-dd HH:mm:ss",
                "yyyy-MM-dd HH:mm",
                "yyyy/MM/dd"
            };
            if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
            {
                // Text that matches a fixed format but falls outside 1980–2090 is rejected here.
                // It does not fall through to the lenient parse below.
                return parsedDate.Year >= 1980 && parsedDate.Year <= 2090;
            }
            // The lenient fallback accepts any other form the invariant culture can parse, with
            // the same year window.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate)
                && parsedDate.Year >= 1980 && parsedDate.Year <= 2090;
        }

        /// <summary>新增 source → target 后，若 target 已可到达 source 则会成环。</summary>
        public static bool WouldCreateCycle(
            IDictionary<string, HashSet<string>> adjacency,
            string sourceKey,
            string targetKey)
        {
            // Blank endpoints are reported as a cycle, so the caller blocks the link instead of
            // adding an edge with an empty key.
            if (string.IsNullOrWhiteSpace(sourceKey) || string.IsNullOrWhiteSpace(targetKey))
            {
                return true;
            }
            // A link from a task to itself is always a cycle. Keys compare case-insensitively,
            // which matters for placeholder keys.
            if (string.Equals(sourceKey, targetKey, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A depth-first walk starts at the target and follows existing edges. Reaching the
            // source means the source already comes after the target, so adding source → target
            // would close a loop. For example, with edges 2→3 and 3→1, adding 1→2 walks 2, 3, 1
            // and returns true.
            Stack<string> pending = new Stack<string>();
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            pending.Push(targetKey);
            while (pending.Count > 0)
            {
                string current = pending.Pop();
                if (string.Equals(current, sourceKey, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                HashSet<string> next;
                // visited stops nodes reachable by several paths from being expanded twice. Nodes
                // without outgoing edges are simply dead ends, and a null adjacency means no
                // existing edges.
                if (visited.Add(current) && adjacency != null && adjacency.TryGetValue(current, out next) && next != null)
                {
                    foreach (string n in next)
                    {
                        pending.Push(n);
                    }
                }
            }
            return false;
        }

        /// <summary>所有待写字段都与快照一致时返回 true（即更新无实际变化）。</summary>
        public static bool ShouldSkipRedundantTaskUpdate(
            AiTaskSnapshotInfo cached,
            IDictionary<string, object> sanitizedFields,
            double defaultMinutesPerDay = 480.0)
        {
            // A null snapshot or an empty field set counts as redundant, so nothing is treated as
            // a change.
            if (cached == null || sanitizedFields == null || sanitizedFields.Count == 0)
            {
                return true;
            }

            // Uses the same first-positive rule as ConvertDaysToMinutes to express the cached
            // duration in days.
            double perDay = cached.MinutesPerDay > 0 ? cached.MinutesPerDay
                : defaultMinutesPerDay > 0 ? defaultMinutesPerDay
                : 480.0;

            // The loop returns false on the first field that differs. Only when every field
            // matches does the whole update count as a no-op.
            foreach (KeyValuePair<string, object> kv in sanitizedFields)
            {
                string key = kv.Key;
                object value = kv.Value;

                if (string.Equals(key, "TaskName", StringComparison.OrdinalIgnoreCase))
                {
                    // Names compare exactly after trimming both sides, so a change of letter case
                    // alone counts as a real change.
                    if (!string.Equals((cached.Name ?? string.Empty).Trim(), Convert.ToString(value, CultureInfo.InvariantCulture).Trim(), StringComparison.Ordinal))
                    {
                        return false;
                    }
                    continue;
                }
                if (string.Equals(key, "DurationDays", StringComparison.OrdinalIgnoreCase))
                {
                    double wantDays = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    // A milestone counts as 0 days. Otherwise cached minutes are divided by the
                    // task's minutes per day: 1200 minutes at 480 is 2.5 days, and a requested
                    // 2.505 days lies within the 0.01 tolerance, so it counts as equal.
                    double curDays = cached.IsMilestone ? 0.0 : cached.DurationMinutes / perDay;
                    if (Math.Abs(wantDays - curDays) > 0.01)
                    {
                        return false;
                    }
                    continue;
                }
                if (string.Equals(key, "Start", StringComparison.OrdinalIgnoreCase))
                {
                    // The preview always stores Start as a DateTime, so the cast holds. Only the
                    // calendar day is compared, and a cached task with no start always differs.
                    DateTime wantStart = (DateTime)value;
                    if (!cached.Start.HasValue || cached.Start.Value.Date != wantStart.Date)
                    {
                        return false;
                    }
                    continue;
                }
                if (string.Equals(key, "PercentComplete", StringComparison.OrdinalIgnoreCase))
                {
                    // Both sides are whole percentages. The requested value was already normalized
                    // by NormalizeProgressPercent.
                    if (cached.PercentComplete != Convert.ToInt32(value, CultureInfo.InvariantCulture))
                    {
                        return false;
                    }
                    continue;
                }
                if (string.Equals(key, "ResourceNames", StringComparison.OrdinalIgnoreCase))
                {
                    // Resource, calendar and predecessor texts are compared trimmed and
                    // case-insensitively, so "Alice, Bob" and "alice, bob" count as equal.
                    if (!string.Equals((cached.ResourceNames ?? string.Empty).Trim(), Convert.ToString(value, CultureInfo.InvariantCulture).Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    continue;
                }
                if (string.Equals(key, "CalendarName", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.Equals((cached.CalendarName ?? string.Empty).Trim(), Convert.ToString(value, CultureInfo.InvariantCulture).Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    continue;
                }
                if (string.Equals(key, "Predecessors", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.Equals((cached.Predecessors ?? string.Empty).Trim(), Convert.ToString(value, CultureInfo.InvariantCulture).Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    continue;
                }
                if (string.Equals(key, "milestone", StringComparison.OrdinalIgnoreCase))
                {
                    // The preview stores milestone as a bool, and the cached milestone flag must
                    // equal it exactly.
                    if (cached.IsMilestone != Convert.ToBoolean(value, CultureInfo.InvariantCulture))
                    {
                        return false;
                    }
                    continue;
                }
                // Custom fields compare against the snapshot's string form. A field the snapshot
                // does not hold reads as null from TryGetValue and compares as empty, so any
                // non-empty requested value counts as a change.
                if (KnownCustomFieldNames.Contains(key))
                {
                    string current = string.Empty;
                    if (cached.CustomFields != null)
                    {
                        cached.CustomFields.TryGetValue(key, out current);
                    }
                    if (!string.Equals((current ?? string.Empty).Trim(), (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Trim(), StringComparison.Ordinal))
                    {
                        return false;
                    }
                    continue;
                }
                // Any other key, such as ConstraintType or ConstraintDate, has no cached
                // counterpart. Its presence always marks the update as a real change.
                return false;
            }
            return true;
        }

        #endregion

        /// <summary>公式保留字段（EVTAREL 模板内置 Formula，写入会被拦截）。</summary>
        private static readonly HashSet<string> StandardEvtarelFormulaFields = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "Number1", "Number2", "Number3", "Number4", "Number8", "Number9",
            "Text1", "Text2", "Text3", "Text9", "Text10"
        };

        /// <summary>已知自定义字段白名单。</summary>
        private static readonly HashSet<string> KnownCustomFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Text1", "Text2", "Text3", "Text4", "Text5", "Text6", "Text7", "Text8", "Text9", "Text10",
            "Number1", "Number2", "Number3", "Number4", "Number5", "Number6", "Number7", "Number8", "Number9", "Number10"
        };

        /// <summary>Link type 归一化映射。</summary>
        private static readonly Dictionary<string, string> LinkTypeNormalizer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "FS", "FS" }, { "完成到开始", "FS" }, { "finishstart", "FS" },
            { "SS", "SS" }, { "开始到开始", "SS" }, { "startstart", "SS" },
            { "FF", "FF" }, { "完成到完成", "FF" }, { "finishfinish", "FF" },
            { "SF", "SF" }, { "开始到完成", "SF" }, { "startfinish", "SF" }
        };

        /// <summary>只读/信息查询类 Action：直接跳过，不进入预览/应用。</summary>
        private static readonly HashSet<string> NonMutatingInfoActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ScheduleActionNames.Info,
            ScheduleActionNames.GetTask,
            ScheduleActionNames.QueryTasks,
            ScheduleActionNames.GetProjectInfo
        };

        /// <summary>WebOnly 动作：项目处于离线 COM 状态时无法执行，预览阶段直接拦截。</summary>
        private static readonly HashSet<string> WebOnlyUnsupportedComActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ScheduleActionNames.UpdateResource,
            ScheduleActionNames.AssignResource,
            ScheduleActionNames.AssignMaterial,
            ScheduleActionNames.UpdateProjectProperties,
            ScheduleActionNames.BaselineTask,
            ScheduleActionNames.UpdateBaselineResource
        };

        /// <summary>
        /// Parses one predecessor token as it appears in the snapshot text: a row ID, an optional
        /// link type and an optional lag introduced by L. For example, "12SS" gives ID 12, type SS
        /// and no lag, and "7FSL-1.5d" gives ID 7, type FS and lag -1.5. Tokens in any other shape,
        /// including ones with spaces or other lag units, do not match and are skipped.
        /// </summary>
        private static readonly Regex PredParseRegex = new Regex(
            @"^(?<id>\d+)(?<type>FS|SS|FF|SF)?(?<lag>L(?<lagsign>[+-])?(?<lagdays>\d+(?:\.\d+)?)(?:d)?)?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// EVTAREL 自定义字段正式名 → PjCustomField 枚举值。
        /// </summary>
        private static readonly Dictionary<string, MSProject.PjCustomField> CustomFieldEnumMap =
            new Dictionary<string, MSProject.PjCustomField>(StringComparer.OrdinalIgnoreCase)
        {
            { "Text1", MSProject.PjCustomField.pjCustomTaskText1 },
            { "Text2", MSProject.PjCustomField.pjCustomTaskText2 },
            { "Text3", MSProject.PjCustomField.pjCustomTaskText3 },
            { "Text4", MSProject.PjCustomField.pjCustomTaskText4 },
            { "Text5", MSProject.PjCustomField.pjCustomTaskText5 },
            { "Text6", MSProject.PjCustomField.pjCustomTaskText6 },
            { "Text7", MSProject.PjCustomField.pjCustomTaskText7 },
            { "Text8", MSProject.PjCustomField.pjCustomTaskText8 },
            { "Text9", MSProject.PjCustomField.pjCustomTaskText9 },
            { "Text10", MSProject.PjCustomField.pjCustomTaskText10 },
            { "Number1", MSProject.PjCustomField.pjCustomTaskNumber1 },
            { "Number2", MSProject.PjCustomField.pjCustomTaskNumber2 },
            { "Number3", MSProject.PjCustomField.pjCustomTaskNumber3 },
            { "Number4", MSProject.PjCustomField.pjCustomTaskNumber4 },
            { "Number5", MSProject.PjCustomField.pjCustomTaskNumber5 },
            { "Number6", MSProject.PjCustomField.pjCustomTaskNumber6 },
            { "Number7", MSProject.PjCustomField.pjCustomTaskNumber7 },
            { "Number8", MSProject.PjCustomField.pjCustomTaskNumber8 },
            { "Number9", MSProject.PjCustomField.pjCustomTaskNumber9 },
            { "Number10", MSProject.PjCustomField.pjCustomTaskNumber10 }
        };

        #region 预览计划构建

        /// <summary>
        /// 根据 DTO 构建预览计划。
        /// </summary>
        /// <param name="actions">一组来自 AI 的动作 DTO。</param>
        /// <param name="cachedTasks">当前项目任务的只读快照（由上层在预览前构建）。</param>
        /// <param name="cachedLinks">当前项目逻辑链接快照。</param>
        /// <param name="currentStatusDate">当前项目状态日期（未设置时为 null）。</param>
        /// <param name="defaultMinutesPerDay">默认日历每日分钟数。</param>
        /// <param name="formulaProtectedFields">字段→是否被列公式锁定，来自 InspectFormulaProtectedFields。</param>
        public static AiActionPreviewPlan BuildPreviewPlan(
            IEnumerable<AiScheduleActionDto> actions,
            IEnumerable<AiTaskSnapshotInfo> cachedTasks,
            IEnumerable<AiLinkSnapshotInfo> cachedLinks = null,
            DateTime? currentStatusDate = null,
            double defaultMinutesPerDay = 480.0,
            IReadOnlyDictionary<string, bool> formulaProtectedFields = null)
        {
            // Each call builds a fresh plan. A null action list returns it empty, with no rows and
            // no notes.
            AiActionPreviewPlan plan = new AiActionPreviewPlan();
            if (actions == null)
            {
                return plan;
            }

            // 建立 Uid -> 任务快照
            Dictionary<int, AiTaskSnapshotInfo> uidMap = new Dictionary<int, AiTaskSnapshotInfo>();
            // Snapshots without a positive UID are ignored. When a UID repeats, only the first
            // task with it is kept.
            if (cachedTasks != null)
            {
                foreach (AiTaskSnapshotInfo task in cachedTasks)
                {
                    if (task == null || task.Uid <= 0 || uidMap.ContainsKey(task.Uid))
                    {
                        continue;
                    }
                    uidMap[task.Uid] = task;
                }
            }

            // 现有依赖关系（src -> {tgt}），用于 DAG 校验
            Dictionary<string, HashSet<string>> adjacency = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // Link keys take the form "source|target|type", for example "5|9|FS". They drive
            // duplicate detection in add-link and existence checks in remove-link, and they grow
            // as links are accepted within the batch.
            HashSet<string> existingLinkKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (cachedLinks != null)
            {
                foreach (AiLinkSnapshotInfo link in cachedLinks)
                {
                    // Links with a non-positive end, or pointing from a task to itself, are
                    // dropped before they can enter the cycle graph.
                    if (link == null || link.SourceUid <= 0 || link.TargetUid <= 0)
                    {
                        continue;
                    }
                    if (link.SourceUid == link.TargetUid)
                    {
                        continue;
                    }

                    string src = link.SourceUid.ToString(CultureInfo.InvariantCulture);
                    string tgt = link.TargetUid.ToString(CultureInfo.InvariantCulture);
                    // An unrecognized snapshot link type is recorded as FS, so the key can still
                    // be built.
                    string lt = NormalizeLinkTypeCode(link.LinkType) ?? "FS";

                    AddAdjacency(adjacency, src, tgt);
                    existingLinkKeys.Add(src + "|" + tgt + "|" + lt);
                }
            }

            // Maps the placeholder IDs of tasks added earlier in this batch to their names. Later
            // add-task parents and link endpoints can only refer to placeholders already seen, so
            // the order of actions in the input matters.
            Dictionary<string, string> placeholderToName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // index numbers every action that produces a row, starting at 1. Blank and read-only
            // query actions consume no number. Apply later uses it as the tie-breaker within one
            // priority.
            int index = 0;
            foreach (AiScheduleActionDto dto in actions)
            {
                if (dto == null || string.IsNullOrWhiteSpace(dto.Action))
                {
                    continue;
                }

                // Action names are trimmed and lower-cased once. Every comparison below checks
                // this form with == against the ScheduleActionNames values.
                string action = dto.Action.Trim().ToLowerInvariant();

                // Read-only query actions produce no row and no note at all.
                if (NonMutatingInfoActions.Contains(action))
                {
                    continue;
                }

                // Resource, project-property and baseline actions always get a blocked, unselected
                // row and a guard note. ApplyApprovedActions has no branch for them, so they could
                // not be written anyway.
                if (WebOnlyUnsupportedComActions.Contains(action))
                {
                    plan.Items.Add(new AiActionPreviewItem
                    {
                        Index = ++index,
                        ActionType = action,
                        ActionLabel = GetActionLabel(action),
                        TaskDisplayName = GetTaskName(dto),
                        BeforeSummary = "—",
                        AfterSummary = "—",
                        RiskLevel = AiActionRiskLevel.Blocked,
                        CanApply = false,
                        IsSelected = false,
                        StatusNote = "当前处于离线 COM 模式，资源/项目属性/基线相关写入暂未开启",
                        OriginalAction = dto
                    });

                    plan.GuardNotes.Add($"Action '{action}' 依赖 Web 模式接口或当前 COM 构建尚未支持，已在安全护栏中拦截。");
                    continue;
                }

                // Each handler receives the pre-incremented index and appends exactly one row to
                // plan.Items. Some handlers also add guard notes.
                if (action == ScheduleActionNames.AddTask)
                {
                    ProcessAddTask(++index, dto, uidMap, placeholderToName, plan);
                }
                else if (action == ScheduleActionNames.UpdateTask)
                {
                    ProcessUpdateTask(++index, dto, uidMap, defaultMinutesPerDay, formulaProtectedFields, plan);
                }
                else if (action == ScheduleActionNames.DeleteTask)
                {
                    ProcessDeleteTask(++index, dto, uidMap, plan);
                }
                else if (action == ScheduleActionNames.AddLink)
                {
                    // Add-link changes adjacency and existingLinkKeys, so each accepted link is
                    // seen by the duplicate and cycle checks of later links in the same batch.
                    ProcessAddLink(++index, dto, uidMap, placeholderToName, adjacency, existingLinkKeys, plan);
                }
                else if (action == ScheduleActionNames.RemoveLink)
                {
                    ProcessRemoveLink(++index, dto, uidMap, existingLinkKeys, plan);
                }
                else if (action == ScheduleActionNames.IndentTask || action == ScheduleActionNames.OutdentTask)
                {
                    ProcessIndentOutdent(++index, action, dto, uidMap, plan);
                }
                else if (action == ScheduleActionNames.SetStatusDate)
                {
                    ProcessSetStatusDate(++index, dto, currentStatusDate, plan);
                }
                else if (action == ScheduleActionNames.ShiftSchedule)
                {
                    ProcessShiftSchedule(++index, dto, plan);
                }
                else
                {
                    // Any other action name is shown as an unsupported, blocked row instead of
                    // being dropped without a trace.
                    plan.Items.Add(new AiActionPreviewItem
                    {
                        Index = ++index,
                        ActionType = action,
                        ActionLabel = $"不支持的动作 ({action})",
                        TaskDisplayName = "—",
                        BeforeSummary = "—",
                        AfterSummary = "—",
                        RiskLevel = AiActionRiskLevel.Blocked,
                        CanApply = false,
                        IsSelected = false,
                        StatusNote = $"未知的动作类型 '{action}'，已在安全护栏中拦截",
                        OriginalAction = dto
                    });
                    plan.GuardNotes.Add($"未知动作 '{action}'，已在安全护栏中拦截");
                }
            }

            return plan;
        }

        /// <summary>
        /// Validates an add-task action and records its sanitized fields. The name comes from
        /// TaskName or name, and the placeholder from id or, when absent, "new_&lt;index&gt;".
        /// Duration defaults to 1 day and is 0 for milestones; a negative or unreadable value
        /// becomes 0 with a guard note. Start, progress, resources, parent, constraint and calendar
        /// are copied only when present and parseable. The placeholder is registered only on
        /// success, so a blocked add cannot be referenced later.
        /// </summary>
        private static void ProcessAddTask(
            int index,
            AiScheduleActionDto dto,
            IReadOnlyDictionary<int, AiTaskSnapshotInfo> uidMap,
            Dictionary<string, string> placeholderToName,
            AiActionPreviewPlan plan)
        {
            string taskName = dto.GetString(new[] { "TaskName", "name" });
            // Without an explicit id, the third row's placeholder is "new_3". A later link can
            // only reach it by using exactly that text.
            string placeholderId = dto.GetString(new[] { "id" })
                ?? string.Format(CultureInfo.InvariantCulture, "new_{0}", index);

            // A nameless add is blocked, and its placeholder is never registered in
            // placeholderToName.
            if (string.IsNullOrWhiteSpace(taskName))
            {
                plan.Items.Add(new AiActionPreviewItem
                {
                    Index = index,
                    ActionType = ScheduleActionNames.AddTask,
                    ActionLabel = "新增任务",
                    PlaceholderId = placeholderId,
                    TaskDisplayName = "(未命名任务)",
                    BeforeSummary = "—",
                    AfterSummary = "—",
                    RiskLevel = AiActionRiskLevel.Blocked,
                    CanApply = false,
                    IsSelected = false,
                    StatusNote = "缺少任务名称，无法新增",
                    OriginalAction = dto
                });
                plan.GuardNotes.Add("新增任务动作缺少任务名称，已拦截。");
                return;
            }

            Dictionary<string, object> fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            fields["TaskName"] = taskName;

            // Only a type of "milestone", in any letter case, marks a milestone. A missing type
            // counts as a normal task.
            bool isMilestone = (dto.GetString(new[] { "type" }) ?? "task").ToLowerInvariant() == "milestone";
            fields["milestone"] = isMilestone;

            double durationDays = 1.0;
            if (isMilestone)
            {
                durationDays = 0.0;
            }
            else if (dto.HasKey("duration"))
            {
                double? duration = dto.GetDouble(new[] { "duration" });
                if (!duration.HasValue || duration.Value < 0)
                {
                    durationDays = 0.0;
                    plan.GuardNotes.Add("任务 '" + taskName + "' 的工期无效，已按 0 处理。");
                }
                else
                {
                    // Durations are rounded to two decimals, for example 1.234 becomes 1.23. When
                    // duration is absent, the 1-day default set above stays.
                    durationDays = Math.Round(duration.Value, 2);
                }
            }
            fields["DurationDays"] = durationDays;

            List<string> summary = new List<string>
            {
                isMilestone ? "里程碑" : string.Format(CultureInfo.InvariantCulture, "工期 {0} 天", durationDays)
            };

            string startRaw = dto.GetString(new[] { "Start" });
            DateTime start;
            // A start that cannot be parsed or lies outside the year window is dropped without a
            // note, so apply sets no start for the new task.
            if (!string.IsNullOrWhiteSpace(startRaw) && TryParseIsoDate(startRaw, out start))
            {
                fields["Start"] = start;
                summary.Add("开始 " + start.ToString(AppDateFormats.Date, CultureInfo.InvariantCulture));
            }

            // Progress is stored only when it normalizes. Apply writes it only when it is above
            // zero, so 0% here has no effect.
            if (dto.HasKey("progress"))
            {
                int? progress = NormalizeProgressPercent(dto.GetRaw(new[] { "progress" }));
                if (progress.HasValue)
                {
                    fields["PercentComplete"] = progress.Value;
                    summary.Add(progress.Value.ToString(CultureInfo.InvariantCulture) + "%");
                }
            }

            string resources = dto.GetString(new[] { "ResourceNames", "resources" });
            if (!string.IsNullOrWhiteSpace(resources))
            {
                fields["ResourceNames"] = resources;
                summary.Add("资源: " + resources);
            }

            string parentRef = dto.GetString(new[] { "parent" });
            // A parent of "0" or blank means top level. A numeric parent must exist in the
            // snapshot. Otherwise the reference may name the placeholder of an earlier add in this
            // batch. A parent matching neither is ignored without a note, and the task is created
            // at top level.
            if (!string.IsNullOrWhiteSpace(parentRef) && parentRef != "0")
            {
                int parentUid;
                AiTaskSnapshotInfo parent;
                if (int.TryParse(parentRef, NumberStyles.Integer, CultureInfo.InvariantCulture, out parentUid)
                    && uidMap.TryGetValue(parentUid, out parent))
                {
                    fields["ParentUid"] = parentUid;
                    summary.Add("父任务 (WBS " + parent.EffectiveWbs + ")");
                }
                else if (placeholderToName.ContainsKey(parentRef))
                {
                    fields["ParentPlaceholderId"] = parentRef;
                    summary.Add("父任务: " + placeholderToName[parentRef]);
                }
            }

            string constraintType = dto.GetString(new[] { "ConstraintType" });
            string constraintDateRaw = dto.GetString(new[] { "ConstraintDate" });
            DateTime constraintDate;
            // For a new task, a constraint is kept only when both the type and a valid date are
            // present. So ASAP or ALAP without a date is dropped here, unlike in update-task.
            if (!string.IsNullOrWhiteSpace(constraintType) && TryParseIsoDate(constraintDateRaw, out constraintDate))
            {
                fields["ConstraintType"] = constraintType.ToLowerInvariant();
                fields["ConstraintDate"] = constraintDate;
            }

            string calendarName = dto.GetString(new[] { "CalendarName" });
            if (!string.IsNullOrWhiteSpace(calendarName))
            {
                fields["CalendarName"] = calendarName;
            }

            // Registered only after validation. A repeated placeholder overwrites the earlier
            // name, so later references resolve to the later add.
            placeholderToName[placeholderId] = taskName;
            // Adds are Low risk and pre-selected. SanitizedFields carries everything ApplyAddTask
            // will write.
            plan.Items.Add(new AiActionPreviewItem
            {
                Index = index,
                ActionType = ScheduleActionNames.AddTask,
                ActionLabel = "新增任务",
                PlaceholderId = placeholderId,
                TaskDisplayName = taskName,
                BeforeSummary = "(不存在)",
                AfterSummary = string.Join("; ", summary),
                RiskLevel = AiActionRiskLevel.Low,
                CanApply = true,
                IsSelected = true,
                StatusNote = "将新增任务",
                SanitizedFields = fields,
                OriginalAction = dto
            });
        }

        /// <summary>
        /// Turns an update-task action into a row carrying only the fields that may be written. The
        /// target must resolve by UID and optional WBS. Schedule fields are refused for summary
        /// tasks and started tasks, which also raises risk to Medium. Formula-locked custom fields
        /// are skipped with a note. The row ends Blocked when nothing remains, NoOp when every kept
        /// field equals the snapshot, or selectable at the highest risk reached.
        /// </summary>
        private static void ProcessUpdateTask(
            int index,
            AiScheduleActionDto dto,
            IReadOnlyDictionary<int, AiTaskSnapshotInfo> uidMap,
            double defaultMinutesPerDay,
            IReadOnlyDictionary<string, bool> formulaProtectedFields,
            AiActionPreviewPlan plan)
        {
            // The UID is read under several alternative key names, since actions may spell the
            // field differently.
            string rawUid = dto.GetString(new[] { "id", "uid", "task_uid", "TaskUID" });
            string expectedWbs = dto.GetString(new[] { "expectedWBS", "wbs" });
            AiTaskSnapshotInfo task;
            string rejectReason;
            if (!TryResolveTaskByUidAndWbs(rawUid, expectedWbs, uidMap, out task, out rejectReason))
            {
                plan.Items.Add(new AiActionPreviewItem
                {
                    Index = index,
                    ActionType = ScheduleActionNames.UpdateTask,
                    ActionLabel = "更新任务",
                    TaskDisplayName = dto.GetString(new[] { "TaskName", "name" }) ?? ("UID " + (rawUid ?? "?")),
                    ExpectedWbs = expectedWbs ?? string.Empty,
                    BeforeSummary = "(无法定位)",
                    AfterSummary = "—",
                    RiskLevel = AiActionRiskLevel.Blocked,
                    CanApply = false,
                    IsSelected = false,
                    StatusNote = rejectReason,
                    OriginalAction = dto
                });
                // The rejection reason appears both on the blocked row and in the plan-wide guard
                // notes.
                plan.GuardNotes.Add(rejectReason);
                return;
            }

            Dictionary<string, object> fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            List<string> before = new List<string>();
            List<string> after = new List<string>();
            List<string> notes = new List<string>();
            // In this method risk only ever moves from Low to Medium. Deletes are the only
            // High-risk rows.
            AiActionRiskLevel risk = AiActionRiskLevel.Low;

            string newName = dto.GetString(new[] { "TaskName", "name" });
            if (!string.IsNullOrWhiteSpace(newName))
            {
                // The name is always kept in fields, even when unchanged. Before/after text is
                // added only when the trimmed current name differs.
                fields["TaskName"] = newName;
                if (!string.Equals((task.Name ?? string.Empty).Trim(), newName, StringComparison.Ordinal))
                {
                    before.Add("名称: " + task.Name);
                    after.Add("名称: " + newName);
                }
            }

            if (dto.HasKey("duration"))
            {
                // A summary task's duration comes from its subtasks, so the request is dropped
                // with a note but no change in risk.
                if (task.IsSummary)
                {
                    notes.Add("摘要任务的工期由子任务汇总，已忽略工期修改");
                }
                else if (!HasNoActualProgress(task.PercentComplete))
                {
                    risk = AiActionRiskLevel.Medium;
                    notes.Add("任务已有实际进度，已跳过工期修改");
                }
                else
                {
                    double? duration = dto.GetDouble(new[] { "duration" });
                    if (!duration.HasValue || duration.Value < 0)
                    {
                        notes.Add("工期数值无效，已忽略");
                    }
                    else
                    {
                        // Rounded to two decimals, as in add-task. The before text shows the
                        // snapshot's own DurationDays value.
                        double days = Math.Round(duration.Value, 2);
                        fields["DurationDays"] = days;
                        before.Add(string.Format(CultureInfo.InvariantCulture, "工期: {0} 天", task.DurationDays));
                        after.Add(string.Format(CultureInfo.InvariantCulture, "工期: {0} 天", days));
                    }
                }
            }

            string startRaw = dto.GetString(new[] { "Start" });
            if (!string.IsNullOrWhiteSpace(startRaw))
            {
                if (task.IsSummary)
                {
                    notes.Add("摘要任务的开始日期由子任务决定，已忽略");
                }
                else if (!HasNoActualProgress(task.PercentComplete))
                {
                    risk = AiActionRiskLevel.Medium;
                    notes.Add("任务已有实际进度，已跳过开始日期修改");
                }
                else
                {
                    DateTime start;
                    // A start that cannot be parsed only adds a note. The other fields of the
                    // update still proceed.
                    if (TryParseIsoDate(startRaw, out start))
                    {
                        fields["Start"] = start;
                        before.Add("开始: " + (task.Start.HasValue ? task.Start.Value.ToString(AppDateFormats.Date, CultureInfo.InvariantCulture) : "—"));
                        after.Add("开始: " + start.ToString(AppDateFormats.Date, CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        notes.Add("开始日期无法解析: '" + startRaw + "'");
                    }
                }
            }

            if (dto.HasKey("progress"))
            {
                // Progress on a non-summary task is accepted even after work has started. Only a
                // decrease raises the risk.
                if (task.IsSummary)
                {
                    notes.Add("摘要任务的进度由子任务汇总，已忽略");
                }
                else
                {
                    int? progress = NormalizeProgressPercent(dto.GetRaw(new[] { "progress" }));
                    if (progress.HasValue)
                    {
                        fields["PercentComplete"] = progress.Value;
                        before.Add(string.Format(CultureInfo.InvariantCulture, "进度: {0}%", task.PercentComplete));
                        after.Add(string.Format(CultureInfo.InvariantCulture, "进度: {0}%", progress.Value));
                        // For example, a task at 60% asked for 40% becomes Medium with a note
                        // about the rollback.
                        if (progress.Value < task.PercentComplete)
                        {
                            risk = AiActionRiskLevel.Medium;
                            notes.Add(string.Format(CultureInfo.InvariantCulture, "进度将从 {0}% 回退到 {1}%", task.PercentComplete, progress.Value));
                        }
                    }
                    else
                    {
                        notes.Add("进度值无效，已忽略");
                    }
                }
            }

            string resources = dto.GetString(new[] { "ResourceNames", "resources" });
            if (!string.IsNullOrWhiteSpace(resources))
            {
                fields["ResourceNames"] = resources;
                before.Add("资源: " + (string.IsNullOrWhiteSpace(task.ResourceNames) ? "—" : task.ResourceNames));
                after.Add("资源: " + resources);
            }

            string calendarName = dto.GetString(new[] { "CalendarName" });
            if (!string.IsNullOrWhiteSpace(calendarName))
            {
                fields["CalendarName"] = calendarName;
                before.Add("日历: " + (string.IsNullOrWhiteSpace(task.CalendarName) ? "(项目默认)" : task.CalendarName));
                after.Add("日历: " + calendarName);
                // A calendar change is allowed on a started task but flagged Medium.
                // ApplyUpdateTask then saves and restores duration, actual start and progress
                // around the switch.
                if (task.PercentComplete > 0)
                {
                    risk = AiActionRiskLevel.Medium;
                    notes.Add("任务已有进度，更换日历会影响剩余工期");
                }
            }

            string constraintType = dto.GetString(new[] { "ConstraintType" });
            string constraintDateRaw = dto.GetString(new[] { "ConstraintDate" });
            // Constraints are refused on started tasks. ASAP and ALAP need no date. Any other type
            // needs a parseable ConstraintDate, and without one the constraint is dropped without
            // a note.
            if (!string.IsNullOrWhiteSpace(constraintType))
            {
                if (!HasNoActualProgress(task.PercentComplete))
                {
                    risk = AiActionRiskLevel.Medium;
                    notes.Add("任务已有实际进度，已跳过约束修改");
                }
                else if (string.Equals(constraintType, ConstraintTypeNames.Asap, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(constraintType, ConstraintTypeNames.Alap, StringComparison.OrdinalIgnoreCase))
                {
                    fields["ConstraintType"] = constraintType.ToLowerInvariant();
                    after.Add("约束: " + constraintType.ToUpperInvariant());
                }
                else
                {
                    DateTime constraintDate;
                    if (TryParseIsoDate(constraintDateRaw, out constraintDate))
                    {
                        fields["ConstraintType"] = constraintType.ToLowerInvariant();
                        fields["ConstraintDate"] = constraintDate;
                        after.Add("约束: " + constraintType.ToUpperInvariant() + " | " + constraintDate.ToString(AppDateFormats.Date, CultureInfo.InvariantCulture));
                    }
                }
            }

            string typeValue = dto.GetString(new[] { "type" });
            // Only a switch to milestone is handled here, and only for non-summary tasks; other
            // type values do nothing. DurationDays is forced to 0, overriding any duration set
            // above.
            if (!string.IsNullOrWhiteSpace(typeValue)
                && string.Equals(typeValue, "milestone", StringComparison.OrdinalIgnoreCase)
                && !task.IsSummary)
            {
                if (!HasNoActualProgress(task.PercentComplete))
                {
                    risk = AiActionRiskLevel.Medium;
                    notes.Add("任务已有实际进度，已跳过里程碑修改");
                }
                else
                {
                    fields["milestone"] = true;
                    fields["DurationDays"] = 0.0;
                    before.Add(task.IsMilestone
                        ? "已是里程碑"
                        : string.Format(CultureInfo.InvariantCulture, "普通任务（工期 {0} 天）", task.DurationDays));
                    after.Add("里程碑");
                }
            }

            // Custom fields come from dto.Data. Only the known Text1–10 and Number1–10 names with
            // a non-null value are considered, matched case-insensitively.
            if (dto.Data != null)
            {
                foreach (KeyValuePair<string, object> entry in dto.Data)
                {
                    if (!KnownCustomFieldNames.Contains(entry.Key) || entry.Value == null)
                    {
                        continue;
                    }

                    // Formula-locked fields are skipped here and checked again at apply against
                    // the live formula map.
                    if (IsFieldWriteBlockedByFormula(entry.Key, formulaProtectedFields))
                    {
                        string note = string.Format(CultureInfo.InvariantCulture, "已跳过 {0}（受公式列保护）任务 UID {1}。", entry.Key, task.Uid);
                        notes.Add(note);
                        plan.GuardNotes.Add(note);
                        continue;
                    }

                    // Values are stored as invariant-culture strings, for example 3.5 becomes
                    // "3.5". TryApplyCustomField parses them back for NumberN fields.
                    string newValue = Convert.ToString(entry.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    fields[entry.Key] = newValue;
                    string oldValue = string.Empty;
                    if (task.CustomFields != null)
                    {
                        // A field that the snapshot does not hold shows as "—" in the before text.
                        task.CustomFields.TryGetValue(entry.Key, out oldValue);
                    }
                    before.Add(entry.Key + ": " + (string.IsNullOrEmpty(oldValue) ? "—" : oldValue));
                    after.Add(entry.Key + ": " + newValue);
                }
            }

            // Notes that were already added directly, such as formula skips, are not repeated in
            // GuardNotes.
            foreach (string note in notes)
            {
                if (!plan.GuardNotes.Contains(note))
                {
                    plan.GuardNotes.Add(note);
                }
            }

            // Nothing writable survived the checks, so the row is blocked and its status shows all
            // collected notes.
            if (fields.Count == 0)
            {
                plan.Items.Add(new AiActionPreviewItem
                {
                    Index = index,
                    ActionType = ScheduleActionNames.UpdateTask,
                    ActionLabel = "更新任务",
                    TargetUid = task.Uid,
                    ExpectedWbs = task.EffectiveWbs,
                    TaskDisplayName = task.Name,
                    BeforeSummary = "(无可写入字段)",
                    AfterSummary = "—",
                    RiskLevel = AiActionRiskLevel.Blocked,
                    CanApply = false,
                    IsSelected = false,
                    StatusNote = notes.Count > 0 ? string.Join(" | ", notes) : "没有可应用的字段",
                    OriginalAction = dto
                });
                return;
            }

            // When every kept field already matches the snapshot, the row is NoOp and cannot be
            // applied. It still carries its fields for display.
            if (ShouldSkipRedundantTaskUpdate(task, fields, defaultMinutesPerDay))
            {
                plan.Items.Add(new AiActionPreviewItem
                {
                    Index = index,
                    ActionType = ScheduleActionNames.UpdateTask,
                    ActionLabel = "更新任务",
                    TargetUid = task.Uid,
                    ExpectedWbs = task.EffectiveWbs,
                    TaskDisplayName = task.Name,
                    BeforeSummary = before.Count > 0 ? string.Join("; ", before) : "(与当前一致)",
                    AfterSummary = "无变化",
                    RiskLevel = AiActionRiskLevel.NoOp,
                    CanApply = false,
                    IsSelected = false,
                    IsNoOp = true,
                    StatusNote = "字段值与当前一致，无需应用",
                    SanitizedFields = fields,
                    OriginalAction = dto
                });
                return;
            }

            // Otherwise the row is pre-selected at the highest risk reached, with the notes, or a
            // pending text, as its status.
            plan.Items.Add(new AiActionPreviewItem
            {
                Index = index,
                ActionType = ScheduleActionNames.UpdateTask,
                ActionLabel = "更新任务",
                TargetUid = task.Uid,
                ExpectedWbs = task.EffectiveWbs,
                TaskDisplayName = task.Name,
                BeforeSummary = before.Count > 0 ? string.Join("; ", before) : "—",
                AfterSummary = after.Count > 0 ? string.Join("; ", after) : "(写入相同值)",
                RiskLevel = risk,
                CanApply = true,
                IsSelected = true,
                StatusNote = notes.Count > 0 ? string.Join(" | ", notes) : "待确认",
                SanitizedFields = fields,
                OriginalAction = dto
            });
        }

        /// <summary>
        /// Resolves the task by UID and optional WBS and offers a delete row. Deletion is always
        /// High risk and starts unselected, so the user must tick it. A summary task is described
        /// as including its subtasks instead of showing duration and progress.
        /// </summary>
        private static void ProcessDeleteTask(
            int index,
            AiScheduleActionDto dto,
            IReadOnlyDictionary<int, AiTaskSnapshotInfo> uidMap,
            AiActionPreviewPlan plan)
        {
            string rawUid = dto.GetString(new[] { "id", "uid", "task_uid", "TaskUID" });
            string expectedWbs = dto.GetString(new[] { "expectedWBS", "wbs" });
            AiTaskSnapshotInfo task;
            string rejectReason;
            if (!TryResolveTaskByUidAndWbs(rawUid, expectedWbs, uidMap, out task, out rejectReason))
            {
                plan.Items.Add(new AiActionPreviewItem
                {
                    Index = index,
                    ActionType = ScheduleActionNames.DeleteTask,
                    ActionLabel = "删除任务",
                    TaskDisplayName = "UID " + (rawUid ?? "?"),
                    BeforeSummary = "(无法定位)",
                    AfterSummary = "—",
                    RiskLevel = AiActionRiskLevel.Blocked,
                    CanApply = false,
                    IsSelected = false,
                    StatusNote = rejectReason,
                    OriginalAction = dto
                });
                plan.GuardNotes.Add(rejectReason);
                return;
            }

            plan.Items.Add(new AiActionPreviewItem
            {
                Index = index,
                ActionType = ScheduleActionNames.DeleteTask,
                ActionLabel = "删除任务",
                TargetUid = task.Uid,
                ExpectedWbs = task.EffectiveWbs,
                TaskDisplayName = task.Name,
                BeforeSummary = task.IsSummary
                    ? "摘要任务（含子任务）"
                    : string.Format(CultureInfo.InvariantCulture, "工期 {0} 天，进度 {1}%", task.DurationDays, task.PercentComplete),
                AfterSummary = "(删除)",
                RiskLevel = AiActionRiskLevel.High,
                CanApply = true,
                IsSelected = false,
                StatusNote = "删除风险较高，请确认后手动勾选",
                OriginalAction = dto
            });
        }

        /// <summary>
        /// Validates an add-link action and keeps the batch-wide link state current. Endpoints may
        /// be snapshot UIDs or placeholders of earlier adds. It blocks on a missing endpoint, an
        /// unknown type, an unresolved endpoint, a self link or a cycle, and an identical
        /// source/target/type pair yields a NoOp row. An accepted link is added to adjacency and
        /// existingLinkKeys before its row is created.
        /// </summary>
        private static void ProcessAddLink(
            int index,
            AiScheduleActionDto dto,
            IReadOnlyDictionary<int, AiTaskSnapshotInfo> uidMap,
            IReadOnlyDictionary<string, string> placeholderToName,
            Dictionary<string, HashSet<string>> adjacency,
            HashSet<string> existingLinkKeys,
            AiActionPreviewPlan plan)
        {
            string sourceRef = dto.GetString(new[] { "source" });
            string targetRef = dto.GetString(new[] { "target" });
            // A missing type becomes FS. An unrecognized one makes linkType null, which blocks the
            // link below.
            string rawType = dto.GetString(new[] { "type" }) ?? "FS";
            string linkType = NormalizeLinkTypeCode(rawType);
            // A missing or unreadable lag becomes 0 days. Negative values are kept as a lead.
            double lagDays = dto.GetDouble(new[] { "lagdays" }).GetValueOrDefault();

            if (string.IsNullOrWhiteSpace(sourceRef) || string.IsNullOrWhiteSpace(targetRef))
            {
                AddBlockedLinkItem(index, ScheduleActionNames.AddLink, "新增关联", "关联缺少源任务或目标任务", dto, plan);
                return;
            }
            if (linkType == null)
            {
                AddBlockedLinkItem(index, ScheduleActionNames.AddLink, "新增关联", "不支持的关联类型: '" + rawType + "'", dto, plan);
                return;
            }

            int? sourceUid;
            string sourceWbs;
            string sourceName;
            if (!TryResolveLinkEndpoint(sourceRef, uidMap, placeholderToName, out sourceUid, out sourceWbs, out sourceName))
            {
                AddBlockedLinkItem(index, ScheduleActionNames.AddLink, "新增关联", "源任务 '" + sourceRef + "' 既不是已有 UID，也不是本批新增任务", dto, plan);
                return;
            }

            int? targetUid;
            string targetWbs;
            string targetName;
            if (!TryResolveLinkEndpoint(targetRef, uidMap, placeholderToName, out targetUid, out targetWbs, out targetName))
            {
                AddBlockedLinkItem(index, ScheduleActionNames.AddLink, "新增关联", "目标任务 '" + targetRef + "' 既不是已有 UID，也不是本批新增任务", dto, plan);
                return;
            }

            // Keys are the UID text for existing tasks and the trimmed placeholder text for new
            // ones. The same keys feed the duplicate check, the cycle graph and apply's
            // placeholder lookup.
            string sourceKey = sourceUid.HasValue ? sourceUid.Value.ToString(CultureInfo.InvariantCulture) : sourceRef.Trim();
            string targetKey = targetUid.HasValue ? targetUid.Value.ToString(CultureInfo.InvariantCulture) : targetRef.Trim();
            // Keys are compared, not raw references, so "5" and " 5 " naming the same UID are
            // caught as a self link.
            if (string.Equals(sourceKey, targetKey, StringComparison.OrdinalIgnoreCase))
            {
                AddBlockedLinkItem(index, ScheduleActionNames.AddLink, "新增关联", "源任务与目标任务相同 (" + sourceKey + " → " + targetKey + ")", dto, plan);
                return;
            }

            string linkKey = sourceKey + "|" + targetKey + "|" + linkType;
            // The duplicate check includes the type. With 5→9 FS existing, a new 5→9 FS is a NoOp,
            // while 5→9 SS goes on to the cycle check.
            if (existingLinkKeys.Contains(linkKey))
            {
                plan.Items.Add(new AiActionPreviewItem
                {
                    Index = index,
                    ActionType = ScheduleActionNames.AddLink,
                    ActionLabel = "新增关联",
                    TargetUid = targetUid,
                    ExpectedWbs = targetWbs,
                    TaskDisplayName = sourceName + " → " + targetName,
                    BeforeSummary = FormatLinkTypeLabel(linkType) + "（已存在）",
                    AfterSummary = "无变化",
                    RiskLevel = AiActionRiskLevel.NoOp,
                    CanApply = false,
                    IsSelected = false,
                    IsNoOp = true,
                    StatusNote = "关联已存在，无需重复创建",
                    OriginalAction = dto
                });
                return;
            }

            // Checked against the snapshot links plus every link accepted earlier in this batch.
            if (WouldCreateCycle(adjacency, sourceKey, targetKey))
            {
                AddBlockedLinkItem(index, ScheduleActionNames.AddLink, "新增关联", "该关联会形成循环依赖 (" + sourceKey + " → " + targetKey + ")", dto, plan);
                return;
            }

            AddAdjacency(adjacency, sourceKey, targetKey);
            existingLinkKeys.Add(linkKey);

            // Both the UID and the placeholder key are stored. Apply prefers a positive UID and
            // otherwise maps the placeholder through CreatedUidMap. A null UID marks an endpoint
            // created in this batch, whose WBS is empty.
            Dictionary<string, object> fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "SourcePlaceholderId", sourceKey },
                { "TargetPlaceholderId", targetKey },
                { "SourceUid", sourceUid.HasValue ? (object)sourceUid.Value : null },
                { "TargetUid", targetUid.HasValue ? (object)targetUid.Value : null },
                { "SourceWBS", sourceWbs },
                { "TargetWBS", targetWbs },
                { "LinkType", linkType },
                { "LagDays", Math.Round(lagDays, 2) }
            };

            // A lag under 0.001 days in magnitude is not shown. A positive lag gets an explicit
            // plus, so 2 shows as "+2" and -1.5 as "-1.5".
            string lagText = Math.Abs(lagDays) > 0.001
                ? string.Format(CultureInfo.InvariantCulture, "，延隔 {0}{1} 天", lagDays > 0 ? "+" : string.Empty, lagDays)
                : string.Empty;

            plan.Items.Add(new AiActionPreviewItem
            {
                Index = index,
                ActionType = ScheduleActionNames.AddLink,
                ActionLabel = "新增关联",
                TargetUid = targetUid,
                ExpectedWbs = targetWbs,
                TaskDisplayName = sourceName + " → " + targetName,
                BeforeSummary = "(无关联)",
                AfterSummary = FormatLinkTypeLabel(linkType) + lagText,
                RiskLevel = AiActionRiskLevel.Low,
                CanApply = true,
                IsSelected = true,
                StatusNote = "将建立任务关联",
                SanitizedFields = fields,
                OriginalAction = dto
            });
        }

        /// <summary>
        /// Offers to remove a link between two tasks that exist in the snapshot. No WBS is checked
        /// and placeholders are not accepted. A row is selectable only when some link key from
        /// source to target exists, of any type; otherwise it is NoOp. Removal is rated Medium and
        /// pre-selected.
        /// </summary>
        private static void ProcessRemoveLink(
            int index,
            AiScheduleActionDto dto,
            IReadOnlyDictionary<int, AiTaskSnapshotInfo> uidMap,
            HashSet<string> existingLinkKeys,
            AiActionPreviewPlan plan)
        {
            string sourceRef = dto.GetString(new[] { "source" });
            string targetRef = dto.GetString(new[] { "target" });
            AiTaskSnapshotInfo source;
            AiTaskSnapshotInfo target;
            string rejectReason;
            // The || short-circuits, so when the source fails the reason shown is the source's.
            // The target's reason appears only when the source resolved.
            if (!TryResolveTaskByUidAndWbs(sourceRef, null, uidMap, out source, out rejectReason)
                || !TryResolveTaskByUidAndWbs(targetRef, null, uidMap, out target, out rejectReason))
            {
                AddBlockedLinkItem(index, ScheduleActionNames.RemoveLink, "删除关联", "无法定位关联任务: " + rejectReason, dto, plan);
                return;
            }

            // The trailing "|" keeps a link 1→2 from matching a key for 1→23.
            string prefix = source.Uid.ToString(CultureInfo.InvariantCulture) + "|" + target.Uid.ToString(CultureInfo.InvariantCulture) + "|";
            if (!existingLinkKeys.Any(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                plan.Items.Add(new AiActionPreviewItem
                {
                    Index = index,
                    ActionType = ScheduleActionNames.RemoveLink,
                    ActionLabel = "删除关联",
                    TargetUid = target.Uid,
                    ExpectedWbs = target.EffectiveWbs,
                    TaskDisplayName = source.Name + " → " + target.Name,
                    BeforeSummary = "(无此关联)",
                    AfterSummary = "无变化",
                    RiskLevel = AiActionRiskLevel.NoOp,
                    CanApply = false,
                    IsSelected = false,
                    IsNoOp = true,
                    StatusNote = "关联不存在，无需删除",
                    OriginalAction = dto
                });
                return;
            }

            Dictionary<string, object> fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "SourceUid", source.Uid },
                { "TargetUid", target.Uid },
                { "SourceWBS", source.EffectiveWbs },
                { "TargetWBS", target.EffectiveWbs }
            };

            plan.Items.Add(new AiActionPreviewItem
            {
                Index = index,
                ActionType = ScheduleActionNames.RemoveLink,
                ActionLabel = "删除关联",
                TargetUid = target.Uid,
                ExpectedWbs = target.EffectiveWbs,
                TaskDisplayName = source.Name + " → " + target.Name,
                BeforeSummary = "关联存在",
                AfterSummary = "(删除关联)",
                RiskLevel = AiActionRiskLevel.Medium,
                CanApply = true,
                IsSelected = true,
                StatusNote = "待确认",
                SanitizedFields = fields,
                OriginalAction = dto
            });
        }

        /// <summary>
        /// Offers an indent or outdent for a resolved task and previews the resulting outline
        /// level. Outdenting a task at level 1 or below is a NoOp. Indent has no upper check here,
        /// so the preview simply shows the level plus one.
        /// </summary>
        private static void ProcessIndentOutdent(
            int index,
            string action,
            AiScheduleActionDto dto,
            IReadOnlyDictionary<int, AiTaskSnapshotInfo> uidMap,
            AiActionPreviewPlan plan)
        {
            bool isIndent = action == ScheduleActionNames.IndentTask;
            string actionLabel = isIndent ? "缩进" : "取消缩进";
            string rawUid = dto.GetString(new[] { "id", "uid", "task_uid", "TaskUID" });
            string expectedWbs = dto.GetString(new[] { "expectedWBS", "wbs" });
            AiTaskSnapshotInfo task;
            string rejectReason;
            if (!TryResolveTaskByUidAndWbs(rawUid, expectedWbs, uidMap, out task, out rejectReason))
            {
                plan.Items.Add(new AiActionPreviewItem
                {
                    Index = index,
                    ActionType = action,
                    ActionLabel = actionLabel,
                    TaskDisplayName = "UID " + (rawUid ?? "?"),
                    BeforeSummary = "(无法定位)",
                    AfterSummary = "—",
                    RiskLevel = AiActionRiskLevel.Blocked,
                    CanApply = false,
                    IsSelected = false,
                    StatusNote = rejectReason,
                    OriginalAction = dto
                });
                plan.GuardNotes.Add(rejectReason);
                return;
            }

            if (action == ScheduleActionNames.OutdentTask && task.OutlineLevel <= 1)
            {
                plan.Items.Add(new AiActionPreviewItem
                {
                    Index = index,
                    ActionType = action,
                    ActionLabel = "取消缩进",
                    TargetUid = task.Uid,
                    ExpectedWbs = task.EffectiveWbs,
                    TaskDisplayName = task.Name,
                    BeforeSummary = "已在顶层",
                    AfterSummary = "无变化",
                    RiskLevel = AiActionRiskLevel.NoOp,
                    CanApply = false,
                    IsSelected = false,
                    IsNoOp = true,
                    StatusNote = "顶层任务无法再取消缩进",
                    OriginalAction = dto
                });
                return;
            }

            // For example, level 3 indents to 4 and outdents to 2. The floor of 1 only affects the
            // displayed value.
            int newLevel = isIndent ? task.OutlineLevel + 1 : Math.Max(1, task.OutlineLevel - 1);
            plan.Items.Add(new AiActionPreviewItem
            {
                Index = index,
                ActionType = action,
                ActionLabel = actionLabel,
                TargetUid = task.Uid,
                ExpectedWbs = task.EffectiveWbs,
                TaskDisplayName = task.Name,
                BeforeSummary = "大纲级别 " + task.OutlineLevel.ToString(CultureInfo.InvariantCulture),
                AfterSummary = "大纲级别 " + newLevel.ToString(CultureInfo.InvariantCulture),
                RiskLevel = AiActionRiskLevel.Low,
                CanApply = true,
                IsSelected = true,
                StatusNote = "待确认",
                OriginalAction = dto
            });
        }

        /// <summary>
        /// Validates a status date read from StatusDate or date. A date that cannot be parsed, or
        /// lies outside 1980–2090, blocks the row. A date on the same calendar day as the current
        /// status date is a NoOp. Otherwise the date is stored in the fields at Low risk.
        /// </summary>
        private static void ProcessSetStatusDate(
            int index,
            AiScheduleActionDto dto,
            DateTime? currentStatusDate,
            AiActionPreviewPlan plan)
        {
            string rawDate = dto.GetString(new[] { "StatusDate", "date" });
            // The current date text is used as the before value in every branch, with a
            // placeholder text when none is set.
            string currentText = currentStatusDate.HasValue
                ? currentStatusDate.Value.ToString(AppDateFormats.Date, CultureInfo.InvariantCulture)
                : "(未设置)";
            DateTime statusDate;
            if (!TryParseIsoDate(rawDate, out statusDate))
            {
                plan.Items.Add(new AiActionPreviewItem
                {
                    Index = index,
                    ActionType = ScheduleActionNames.SetStatusDate,
                    ActionLabel = "设置状态日期",
                    TaskDisplayName = "(项目)",
                    BeforeSummary = currentText,
                    AfterSummary = rawDate ?? "—",
                    RiskLevel = AiActionRiskLevel.Blocked,
                    CanApply = false,
                    IsSelected = false,
                    StatusNote = "状态日期无法解析: '" + rawDate + "'",
                    OriginalAction = dto
                });
                plan.GuardNotes.Add("状态日期无效，已拦截。");
                return;
            }

            // The comparison is by calendar day only, so a new time on the current date is still a
            // NoOp.
            if (currentStatusDate.HasValue && currentStatusDate.Value.Date == statusDate.Date)
            {
                plan.Items.Add(new AiActionPreviewItem
                {
                    Index = index,
                    ActionType = ScheduleActionNames.SetStatusDate,
                    ActionLabel = "设置状态日期",
                    TaskDisplayName = "(项目)",
                    BeforeSummary = currentText,
                    AfterSummary = "无变化",
                    RiskLevel = AiActionRiskLevel.NoOp,
                    CanApply = false,
                    IsSelected = false,
                    IsNoOp = true,
                    StatusNote = "状态日期与当前一致",
                    OriginalAction = dto
                });
                return;
            }

            plan.Items.Add(new AiActionPreviewItem
            {
                Index = index,
                ActionType = ScheduleActionNames.SetStatusDate,
                ActionLabel = "设置状态日期",
                TaskDisplayName = "(项目)",
                BeforeSummary = currentText,
                AfterSummary = statusDate.ToString(AppDateFormats.Date, CultureInfo.InvariantCulture),
                RiskLevel = AiActionRiskLevel.Low,
                CanApply = true,
                IsSelected = true,
                StatusNote = "将更新项目状态日期",
                SanitizedFields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "StatusDate", statusDate }
                },
                OriginalAction = dto
            });
        }

        /// <summary>
        /// Validates a whole-project shift in days, read from ShiftDays, days or shift_days. Values
        /// under 0.01 in magnitude or above 3650 are blocked. The rest are rounded to whole days
        /// and rated Medium.
        /// </summary>
        private static void ProcessShiftSchedule(
            int index,
            AiScheduleActionDto dto,
            AiActionPreviewPlan plan)
        {
            double? rawDays = dto.GetDouble(new[] { "ShiftDays", "days", "shift_days" });
            // For example, 0.005 and 4000 are blocked, while -7 and 30 pass to rounding.
            if (!rawDays.HasValue || Math.Abs(rawDays.Value) < 0.01 || Math.Abs(rawDays.Value) > 3650)
            {
                plan.Items.Add(new AiActionPreviewItem
                {
                    Index = index,
                    ActionType = ScheduleActionNames.ShiftSchedule,
                    ActionLabel = "整体平移",
                    TaskDisplayName = "(整个项目)",
                    BeforeSummary = "—",
                    AfterSummary = "—",
                    RiskLevel = AiActionRiskLevel.Blocked,
                    CanApply = false,
                    IsSelected = false,
                    StatusNote = "平移天数无效（须非 0 且不超过 3650 天）",
                    OriginalAction = dto
                });
                return;
            }

            // Rounded half away from zero: 2.5 gives 3 and -2.5 gives -3. A value such as 0.4
            // passes the check above but rounds to 0, which ApplyShiftSchedule then skips.
            int days = (int)Math.Round(rawDays.Value, MidpointRounding.AwayFromZero);
            // Negative values already carry their minus sign, so only positive ones get a "+".
            string sign = days > 0 ? "+" : string.Empty;
            plan.Items.Add(new AiActionPreviewItem
            {
                Index = index,
                ActionType = ScheduleActionNames.ShiftSchedule,
                ActionLabel = "整体平移",
                TaskDisplayName = "(整个项目)",
                BeforeSummary = "当前项目开始日",
                AfterSummary = string.Format(CultureInfo.InvariantCulture, "项目开始日 {0}{1} 天", sign, days),
                RiskLevel = AiActionRiskLevel.Medium,
                CanApply = true,
                IsSelected = true,
                StatusNote = "项目开始日将平移 " + sign + days.ToString(CultureInfo.InvariantCulture) + " 天",
                SanitizedFields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "ShiftDays", days }
                },
                OriginalAction = dto
            });
        }

        /// <summary>关联端点：先按本批新增任务的占位 ID 查找，再按已有 TaskUID 查找。</summary>
        private static bool TryResolveLinkEndpoint(
            string reference,
            IReadOnlyDictionary<int, AiTaskSnapshotInfo> uidMap,
            IReadOnlyDictionary<string, string> placeholderToName,
            out int? uid,
            out string wbs,
            out string displayName)
        {
            uid = null;
            wbs = string.Empty;
            displayName = string.Empty;
            if (string.IsNullOrWhiteSpace(reference))
            {
                return false;
            }

            string key = reference.Trim();
            string placeholderName;
            // Placeholders are tried before UIDs. A placeholder whose text equals an existing UID
            // resolves as the new task, with uid null and an empty WBS.
            if (placeholderToName != null && placeholderToName.TryGetValue(key, out placeholderName))
            {
                displayName = placeholderName + "（新增）";
                return true;
            }

            int parsedUid;
            AiTaskSnapshotInfo task;
            // Only UIDs present in the snapshot resolve. An unknown number or non-numeric text
            // makes the endpoint fail.
            if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedUid)
                && uidMap != null && uidMap.TryGetValue(parsedUid, out task))
            {
                uid = task.Uid;
                wbs = task.EffectiveWbs;
                displayName = task.Name;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a blocked, unselected row for a link action and copies the reason into GuardNotes.
        /// The display name uses the raw source and target references, with "?" for missing ones.
        /// </summary>
        private static void AddBlockedLinkItem(
            int index,
            string actionType,
            string actionLabel,
            string reason,
            AiScheduleActionDto dto,
            AiActionPreviewPlan plan)
        {
            plan.Items.Add(new AiActionPreviewItem
            {
                Index = index,
                ActionType = actionType,
                ActionLabel = actionLabel,
                TaskDisplayName = (dto.GetString(new[] { "source" }) ?? "?") + " → " + (dto.GetString(new[] { "target" }) ?? "?"),
                BeforeSummary = "—",
                AfterSummary = "—",
                RiskLevel = AiActionRiskLevel.Blocked,
                CanApply = false,
                IsSelected = false,
                StatusNote = reason,
                OriginalAction = dto
            });
            plan.GuardNotes.Add(reason);
        }

        /// <summary>
        /// Adds one directed edge, creating the target set on first use. A repeated edge collapses
        /// because the set ignores duplicates.
        /// </summary>
        private static void AddAdjacency(Dictionary<string, HashSet<string>> adjacency, string source, string target)
        {
            HashSet<string> targets;
            if (!adjacency.TryGetValue(source, out targets))
            {
                targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                adjacency[source] = targets;
            }
            targets.Add(target);
        }

        /// <summary>
        /// Gives display labels for the blocked resource, project-property and baseline actions.
        /// Any other action echoes its own lower-cased name.
        /// </summary>
        private static string GetActionLabel(string action)
        {
            if (action == ScheduleActionNames.UpdateResource)
            {
                return "更新资源";
            }
            if (action == ScheduleActionNames.AssignResource)
            {
                return "分配资源";
            }
            if (action == ScheduleActionNames.AssignMaterial)
            {
                return "分配材料";
            }
            if (action == ScheduleActionNames.UpdateProjectProperties)
            {
                return "更新项目属性";
            }
            if (action == ScheduleActionNames.BaselineTask || action == ScheduleActionNames.UpdateBaselineResource)
            {
                return "基线";
            }
            return action;
        }

        /// <summary>
        /// Display name for blocked rows, taken from one of several possible keys, or a placeholder
        /// text when none has a value.
        /// </summary>
        private static string GetTaskName(AiScheduleActionDto dto)
        {
            return dto.GetString(new[] { "task", "name", "resourceName", "resource", "field" }) ?? "(未指定)";
        }

        #endregion

        #region 快照构建

        /// <summary>从项目快照导出任务/链接快照。</summary>
        public static void BuildSnapshotInfos(
            ProjectSnapshot snapshot,
            out List<AiTaskSnapshotInfo> tasksOut,
            out List<AiLinkSnapshotInfo> linksOut)
        {
            // Both lists are created up front, so callers always get non-null lists. They are
            // empty when the snapshot or its tasks are null.
            tasksOut = new List<AiTaskSnapshotInfo>();
            linksOut = new List<AiLinkSnapshotInfo>();
            if (snapshot == null || snapshot.Tasks == null)
            {
                return;
            }

            // The project calendar supplies the default minutes per day. 480 is used when the
            // calendar is absent or its value is not positive.
            double defaultMinPerDay = snapshot.Calendar != null && snapshot.Calendar.MinutesPerDay > 0
                ? snapshot.Calendar.MinutesPerDay
                : 480.0;

            // Maps row ID to UID, because predecessor text names row IDs while link snapshots
            // store UIDs. The first task with a given ID wins.
            Dictionary<int, int> idToUid = new Dictionary<int, int>();

            // The first pass builds one snapshot per task with a positive UID, plus the ID map the
            // second pass needs.
            foreach (TaskData t in snapshot.Tasks)
            {
                if (t == null || t.Uid <= 0)
                {
                    continue;
                }
                if (t.Id > 0 && !idToUid.ContainsKey(t.Id))
                {
                    idToUid[t.Id] = t.Uid;
                }

                double minPerDay = defaultMinPerDay;
                // A task's own calendar replaces the default only when it exists in the snapshot
                // with a positive minutes-per-day value. For example, a task on a 600-minute
                // calendar gets 600, while one naming an unknown calendar keeps the default.
                if (!string.IsNullOrWhiteSpace(t.CalendarName) && snapshot.Calendars != null)
                {
                    CalendarData cal;
                    if (snapshot.Calendars.TryGetValue(t.CalendarName, out cal) && cal != null && cal.MinutesPerDay > 0)
                    {
                        minPerDay = cal.MinutesPerDay;
                    }
                }

                // The snapshot copies Text1–5, Text7–8 and Number1–7. Other known custom fields
                // are not held, so redundancy checks compare them as empty. Numbers are stored as
                // invariant text, for example 0 as "0" and 2.5 as "2.5".
                Dictionary<string, string> cf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Text1", t.Text1 ?? string.Empty },
                    { "Text2", t.Text2 ?? string.Empty },
                    { "Text3", t.Text3 ?? string.Empty },
                    { "Text4", t.Text4 ?? string.Empty },
                    { "Text5", t.Text5 ?? string.Empty },
                    { "Text7", t.Text7 ?? string.Empty },
                    { "Text8", t.Text8 ?? string.Empty },
                    { "Number1", t.Number1.ToString(CultureInfo.InvariantCulture) },
                    { "Number2", t.Number2.ToString(CultureInfo.InvariantCulture) },
                    { "Number3", t.Number3.ToString(CultureInfo.InvariantCulture) },
                    { "Number4", t.Number4.ToString(CultureInfo.InvariantCulture) },
                    { "Number5", t.Number5.ToString(CultureInfo.InvariantCulture) },
                    { "Number6", t.Number6.ToString(CultureInfo.InvariantCulture) },
                    { "Number7", t.Number7.ToString(CultureInfo.InvariantCulture) }
                };

                tasksOut.Add(new AiTaskSnapshotInfo
                {
                    Uid = t.Uid,
                    Id = t.Id,
                    Wbs = t.Wbs ?? string.Empty,
                    OutlineNumber = t.OutlineNumber ?? string.Empty,
                    OutlineLevel = t.OutlineLevel,
                    Name = t.Name ?? string.Empty,
                    IsSummary = t.IsSummary,
                    IsMilestone = t.IsMilestone,
                    IsActive = t.IsActive,
                    Flag1 = t.Flag1,
                    DurationMinutes = t.DurationMinutes,
                    MinutesPerDay = minPerDay,
                    Start = t.Start,
                    Finish = t.Finish,
                    PercentComplete = t.PercentComplete,
                    ResourceNames = t.ResourceNames ?? string.Empty,
                    Predecessors = t.Predecessors ?? string.Empty,
                    CalendarName = t.CalendarName ?? string.Empty,
                    ConstraintType = t.ConstraintType ?? string.Empty,
                    CustomFields = cf
                });
            }

            // The second pass turns each task's predecessor text into links targeting that task.
            // It runs after the first pass so every row ID is already mapped.
            foreach (TaskData t in snapshot.Tasks)
            {
                if (t == null || t.Uid <= 0 || string.IsNullOrWhiteSpace(t.Predecessors))
                {
                    continue;
                }

                // Tokens are split on commas and semicolons. For example, "3,5SS" yields an FS
                // link from row 3 and an SS link from row 5.
                string[] tokens = t.Predecessors.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string tokenRaw in tokens)
                {
                    string token = tokenRaw.Trim();
                    Match m = PredParseRegex.Match(token);
                    if (!m.Success)
                    {
                        continue;
                    }

                    int sourceId;
                    if (!int.TryParse(m.Groups["id"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out sourceId))
                    {
                        continue;
                    }

                    int sourceUid;
                    // An unknown row ID or a reference to the task itself is skipped.
                    if (!idToUid.TryGetValue(sourceId, out sourceUid) || sourceUid == t.Uid)
                    {
                        continue;
                    }

                    // A token without a type is read as FS.
                    string lt = NormalizeLinkTypeCode(m.Groups["type"].Success ? m.Groups["type"].Value : "FS") ?? "FS";
                    double lag = 0.0;
                    if (m.Groups["lagdays"].Success)
                    {
                        double raw;
                        if (double.TryParse(m.Groups["lagdays"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out raw))
                        {
                            // Lag keeps its sign: "L-2d" gives -2 and "L2" gives 2. A failed parse
                            // leaves 0.
                            lag = m.Groups["lagsign"].Value == "-" ? -raw : raw;
                        }
                    }

                    linksOut.Add(new AiLinkSnapshotInfo
                    {
                        SourceUid = sourceUid,
                        TargetUid = t.Uid,
                        LinkType = lt,
                        LagDays = lag
                    });
                }
            }
        }

        #endregion

        #region 应用入口

        /// <summary>
        /// 执行已批准的动作集合。
        /// </summary>
        /// <param name="project">目标 MSProject.Project 实例。</param>
        /// <param name="approvedItems">用户已确认的预览项。</param>
        /// <param name="cachedSnapshot">预览阶段用的项目快照；读取 project.HoursPerDay 失败时用于兜底每日分钟数。</param>
        /// <param name="progressCallback">进度回调 (current, total, message)。</param>
        public static AiApplyExecutionResult ApplyApprovedActions(
            Microsoft.Office.Interop.MSProject.Project project,
            IList<AiActionPreviewItem> approvedItems,
            ProjectSnapshot cachedSnapshot = null,
            Action<int, int, string> progressCallback = null)
        {
            // All counters start at zero. A null project returns a single error, and an empty item
            // list returns an empty result.
            AiApplyExecutionResult result = new AiApplyExecutionResult();
            if (project == null)
            {
                result.Errors.Add("Project 为空，无法执行任何动作。");
                return result;
            }
            if (approvedItems == null || approvedItems.Count == 0)
            {
                return result;
            }

            // Only rows that are both applicable and selected run, so blocked, NoOp and unticked
            // rows never reach the project.
            List<AiActionPreviewItem> executable = approvedItems
                .Where(i => i != null && i.CanApply && i.IsSelected)
                .ToList();
            if (executable.Count == 0)
            {
                return result;
            }

            // Rows are sorted by GetActionExecutionPriority and then by preview index. A link
            // listed before the add-task it names still runs after it, so CreatedUidMap already
            // holds the new UID.
            List<AiActionPreviewItem> ordered = executable
                .OrderBy(i => GetActionExecutionPriority(i.ActionType))
                .ThenBy(i => i.Index)
                .ToList();

            // 启动前计算每日工时
            double defaultMinPerDay = 480.0;
            try
            {
                // HoursPerDay from the live project is converted to minutes, for example 7.5 hours
                // gives 450. If the read throws, the snapshot calendar's value is used if
                // positive; a zero or negative result without an exception keeps 480.
                double hours = Convert.ToDouble(project.HoursPerDay, CultureInfo.InvariantCulture) * 60.0;
                if (hours > 0)
                {
                    defaultMinPerDay = hours;
                }
            }
            catch
            {
                if (cachedSnapshot != null && cachedSnapshot.Calendar != null && cachedSnapshot.Calendar.MinutesPerDay > 0)
                {
                    defaultMinPerDay = cachedSnapshot.Calendar.MinutesPerDay;
                }
            }

            // Update-task compares against these cached tasks, the same data the user previewed,
            // instead of reading every current value back over COM. When UIDs repeat, the first
            // task is kept.
            Dictionary<int, TaskData> cachedByUid = new Dictionary<int, TaskData>();
            if (cachedSnapshot != null && cachedSnapshot.Tasks != null)
            {
                foreach (TaskData t in cachedSnapshot.Tasks)
                {
                    if (t != null && t.Uid > 0 && !cachedByUid.ContainsKey(t.Uid))
                    {
                        cachedByUid[t.Uid] = t;
                    }
                }
            }

            // 会话级设置
            Microsoft.Office.Interop.MSProject.Application comApp = null;
            Microsoft.Office.Interop.MSProject.Tasks tasks = null;
            // Each *Set flag records whether its switch was actually changed, so the finally block
            // restores only the settings this run touched.
            bool prevScreenUpdating = true;
            bool prevDisplayAlerts = true;
            Microsoft.Office.Interop.MSProject.PjCalculation prevCalculation =
                Microsoft.Office.Interop.MSProject.PjCalculation.pjAutomatic;
            bool screenUpdatingSet = false;
            bool displayAlertsSet = false;
            bool calculationSet = false;

            try
            {
                comApp = project.Application;

                // The formula map is read once from the live application, before any write. Every
                // update row in this run uses it.
                Dictionary<string, bool> formulaProtected = InspectFormulaProtectedFields(comApp);

                if (comApp != null)
                {
                    try
                    {
                        // Screen updating, alerts and automatic recalculation are turned off for
                        // the batch. Each is attempted on its own, so one failure does not stop
                        // the others.
                        prevScreenUpdating = comApp.ScreenUpdating;
                        comApp.ScreenUpdating = false;
                        screenUpdatingSet = true;
                    }
                    catch
                    {
                    }
                    try
                    {
                        prevDisplayAlerts = comApp.DisplayAlerts;
                        comApp.DisplayAlerts = false;
                        displayAlertsSet = true;
                    }
                    catch
                    {
                    }
                    try
                    {
                        prevCalculation = comApp.Calculation;
                        comApp.Calculation = Microsoft.Office.Interop.MSProject.PjCalculation.pjManual;
                        calculationSet = true;
                    }
                    catch
                    {
                    }
                }

                // The Tasks collection is fetched once, shared by every handler, and released in
                // finally.
                tasks = project.Tasks;

                int total = ordered.Count;
                int current = 0;

                foreach (AiActionPreviewItem item in ordered)
                {
                    current++;
                    // Every 20th row reports progress and pumps the message loop so the window
                    // stays responsive. Exceptions from the callback or the pump are swallowed.
                    if (current % 20 == 0)
                    {
                        try
                        {
                            if (progressCallback != null)
                            {
                                progressCallback(
                                    current,
                                    total,
                                    string.Format(CultureInfo.InvariantCulture, "正在执行第 {0}/{1} 行写入...", current, total));
                            }
                            System.Windows.Forms.Application.DoEvents();
                        }
                        catch
                        {
                        }
                    }

                    // Each row runs in its own try. A failure is counted and reported, and later
                    // rows still run.
                    try
                    {
                        // Normalized the same way as in the preview before matching, so an item
                        // built there dispatches to the same branch.
                        string action = (item.ActionType ?? string.Empty).Trim().ToLowerInvariant();
                        if (action == ScheduleActionNames.AddTask)
                        {
                            ApplyAddTask(project, tasks, item, defaultMinPerDay, result);
                        }
                        else if (action == ScheduleActionNames.UpdateTask)
                        {
                            ApplyUpdateTask(
                                project,
                                tasks,
                                item,
                                cachedByUid,
                                cachedSnapshot != null ? cachedSnapshot.Calendars : null,
                                formulaProtected,
                                defaultMinPerDay,
                                result);
                        }
                        else if (action == ScheduleActionNames.DeleteTask)
                        {
                            ApplyDeleteTask(tasks, item, result);
                        }
                        else if (action == ScheduleActionNames.AddLink)
                        {
                            ApplyAddLink(tasks, item, defaultMinPerDay, result);
                        }
                        else if (action == ScheduleActionNames.RemoveLink)
                        {
                            ApplyRemoveLink(tasks, item, result);
                        }
                        else if (action == ScheduleActionNames.IndentTask || action == ScheduleActionNames.OutdentTask)
                        {
                            bool isIndent = action == ScheduleActionNames.IndentTask;
                            ApplyIndentOutdent(tasks, item, isIndent, result);
                        }
                        else if (action == ScheduleActionNames.SetStatusDate)
                        {
                            ApplySetStatusDate(project, item, result);
                        }
                        else if (action == ScheduleActionNames.ShiftSchedule)
                        {
                            ApplyShiftSchedule(project, item, result);
                        }
                        else
                        {
                            // 不支持的动作在预览阶段已被拦截；到达此处说明安全护栏有逻辑缺口
                            result.SkippedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error names the row's label and task, so the user can match it to
                        // the preview.
                        result.FailedCount++;
                        result.Errors.Add(string.Format(
                            CultureInfo.InvariantCulture,
                            "执行 '{0}' (任务: {1}) 失败: {2}",
                            item.ActionLabel,
                            item.TaskDisplayName,
                            ex.Message));
                    }
                }
            }
            finally
            {
                // 释放会话级对象/开关
                ComReleaseHelper.ReleaseComObject(tasks);
                // Settings are restored one by one, each in its own try, so a failed restore does
                // not stop the others.
                if (calculationSet && comApp != null)
                {
                    try
                    {
                        comApp.Calculation = prevCalculation;
                    }
                    catch
                    {
                    }
                }
                if (displayAlertsSet && comApp != null)
                {
                    try
                    {
                        comApp.DisplayAlerts = prevDisplayAlerts;
                    }
                    catch
                    {
                    }
                }
                if (screenUpdatingSet && comApp != null)
                {
                    try
                    {
                        comApp.ScreenUpdating = prevScreenUpdating;
                    }
                    catch
                    {
                    }
                }
            }

            // 最后重算一次整个项目
            if (result.AppliedCount > 0 && comApp != null)
            {
                try
                {
                    // One full recalculation runs after the calculation mode has been restored,
                    // and only when at least one row was applied.
                    comApp.CalculateProject();
                }
                catch
                {
                }
            }

            try
            {
                // The final callback reports every row as processed, even when some failed or were
                // skipped.
                if (progressCallback != null)
                {
                    progressCallback(ordered.Count, ordered.Count, "全部变更已加载到项目，正在重算排期...");
                }
                System.Windows.Forms.Application.DoEvents();
            }
            catch
            {
            }

            return result;
        }

        #endregion

        #region 执行优先级

        /// <summary>
        /// 动作执行优先级：
        /// 1 set_status_date；
        /// 2 shift_schedule；
        /// 3 add_task；
        /// 4 update_task；
        /// 5 indent_task / outdent_task；
        /// 6 add_link；
        /// 7 remove_link；
        /// 8 delete_task；
        /// 9 其他。
        /// </summary>
        private static int GetActionExecutionPriority(string actionType)
        {
            // Status date and project start come first, then adds, so tasks exist before updates,
            // links or parents refer to them. Links are removed before tasks are deleted. For
            // example, update-task gets 4 and delete-task 8, while unknown types sort last at 9.
            string a = (actionType ?? string.Empty).ToLowerInvariant();
            if (a == ScheduleActionNames.SetStatusDate) return 1;
            if (a == ScheduleActionNames.ShiftSchedule) return 2;
            if (a == ScheduleActionNames.AddTask) return 3;
            if (a == ScheduleActionNames.UpdateTask) return 4;
            if (a == ScheduleActionNames.IndentTask || a == ScheduleActionNames.OutdentTask) return 5;
            if (a == ScheduleActionNames.AddLink) return 6;
            if (a == ScheduleActionNames.RemoveLink) return 7;
            if (a == ScheduleActionNames.DeleteTask) return 8;
            return 9;
        }

        #endregion

        #region 应用助手

        /// <summary>
        /// Looks up a live task by UID and checks that it still matches the previewed WBS. It
        /// returns the COM task, which the caller must release, or null with an error text. On a
        /// WBS mismatch the task is released here before returning.
        /// </summary>
        private static MSProject.Task FindTaskByUid(
            MSProject.Tasks tasks,
            int uid,
            string expectedWbs,
            out string error)
        {
            error = null;
            if (tasks == null || uid <= 0)
            {
                error = "TaskUID 无效。";
                return null;
            }

            MSProject.Task found = null;
            try
            {
                // Any exception from the indexer becomes a not-found result instead of aborting
                // the row.
                found = tasks.UniqueID[uid];
            }
            catch
            {
                found = null;
            }

            if (found == null)
            {
                error = string.Format(CultureInfo.InvariantCulture, "TaskUID {0} 在项目中不存在。", uid);
                return null;
            }

            int liveUid = 0;
            string liveWbs = string.Empty;
            try
            {
                // A failed UniqueID read leaves liveUid at 0, which ValidateTaskUidAndWbs always
                // rejects.
                liveUid = Convert.ToInt32(found.UniqueID, CultureInfo.InvariantCulture);
            }
            catch
            {
            }
            try
            {
                liveWbs = found.WBS ?? string.Empty;
            }
            catch
            {
            }
            // When the WBS reads empty, the outline number is compared against the expected WBS
            // instead.
            if (string.IsNullOrWhiteSpace(liveWbs))
            {
                try
                {
                    liveWbs = found.OutlineNumber ?? string.Empty;
                }
                catch
                {
                }
            }

            // The found task's UniqueID must equal the requested UID, so the indexer landing on a
            // different row is rejected here.
            if (!ValidateTaskUidAndWbs(liveUid, liveWbs, uid, expectedWbs))
            {
                ComReleaseHelper.ReleaseComObject(found);
                error = string.Format(
                    CultureInfo.InvariantCulture,
                    "UID {0} 对应任务与预期 WBS '{1}' 不一致（当前 WBS='{2}'）。",
                    uid,
                    expectedWbs ?? string.Empty,
                    liveWbs);
                return null;
            }

            return found;
        }

        #region 第一档：加工序动作

        /// <summary>
        /// Creates a task from an add-task row, applies its fields and then nests it under its
        /// parent. Each property write is wrapped so a rejected value is skipped without failing
        /// the row; only a null from tasks.Add counts as a failure. The new UID is stored under the
        /// placeholder for later links and children. Both COM objects are released in finally.
        /// </summary>
        private static void ApplyAddTask(
            MSProject.Project project,
            MSProject.Tasks tasks,
            AiActionPreviewItem item,
            double minPerDayFallback,
            AiApplyExecutionResult result)
        {
            if (tasks == null || item.SanitizedFields == null)
            {
                result.SkippedCount++;
                return;
            }

            string taskName = item.SanitizedFields.ContainsKey("TaskName")
                ? Convert.ToString(item.SanitizedFields["TaskName"], CultureInfo.InvariantCulture)
                : item.TaskDisplayName;
            if (string.IsNullOrWhiteSpace(taskName))
            {
                result.SkippedCount++;
                return;
            }

            MSProject.Task newTask = null;
            MSProject.Task parent = null;
            try
            {
                int parentUid = 0;
                // An existing parent UID takes priority. Otherwise a placeholder parent resolves
                // through tasks created earlier in this run. An unmapped one leaves parentUid at
                // 0, so no nesting happens.
                if (item.SanitizedFields.ContainsKey("ParentUid") && item.SanitizedFields["ParentUid"] != null)
                {
                    parentUid = Convert.ToInt32(item.SanitizedFields["ParentUid"], CultureInfo.InvariantCulture);
                }
                else if (item.SanitizedFields.ContainsKey("ParentPlaceholderId"))
                {
                    string ph = Convert.ToString(item.SanitizedFields["ParentPlaceholderId"], CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(ph))
                    {
                        result.CreatedUidMap.TryGetValue(ph, out parentUid);
                    }
                }

                // With a parent, the task is inserted at the row after the parent's last
                // descendant. Otherwise Before stays Type.Missing, the optional argument is
                // omitted and the task is added at the end of the list.
                object before = Type.Missing;
                if (parentUid > 0)
                {
                    try
                    {
                        parent = tasks.UniqueID[parentUid];
                        if (parent != null)
                        {
                            before = GetRowAfterSubtree(tasks, parent);
                        }
                    }
                    catch
                    {
                    }
                }
                newTask = tasks.Add(taskName, before);
                if (newTask == null)
                {
                    result.FailedCount++;
                    result.Errors.Add($"创建任务 '{taskName}' 失败 (tasks.Add 返回空)。");
                    return;
                }

                if (item.SanitizedFields.ContainsKey("milestone") && Convert.ToBoolean(item.SanitizedFields["milestone"], CultureInfo.InvariantCulture))
                {
                    // A milestone gets duration 0 before the flag is set, and DurationDays is not
                    // used.
                    try { newTask.Duration = 0; } catch { }
                    try { newTask.Milestone = true; } catch { }
                }
                else if (item.SanitizedFields.ContainsKey("DurationDays"))
                {
                    double days = Convert.ToDouble(item.SanitizedFields["DurationDays"], CultureInfo.InvariantCulture);
                    // Days are converted with the project-wide minutes per day, not the task's
                    // calendar. For example, 2 days at 480 gives 960 minutes.
                    double durationMinutes = Math.Max(0, days * minPerDayFallback);
                    try { newTask.Duration = durationMinutes; } catch { }
                }

                if (item.SanitizedFields.ContainsKey("Start") && item.SanitizedFields["Start"] is DateTime)
                {
                    try { newTask.Start = (DateTime)item.SanitizedFields["Start"]; } catch { }
                }

                if (item.SanitizedFields.ContainsKey("PercentComplete"))
                {
                    // Progress is clamped to 0–100 and written only when positive, so 0% leaves
                    // the new task's default.
                    short pct = (short)Math.Max(0, Math.Min(100, Convert.ToInt32(item.SanitizedFields["PercentComplete"], CultureInfo.InvariantCulture)));
                    if (pct > 0)
                    {
                        try { newTask.PercentComplete = pct; } catch { }
                    }
                }

                if (item.SanitizedFields.ContainsKey("ResourceNames"))
                {
                    string rn = Convert.ToString(item.SanitizedFields["ResourceNames"], CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(rn))
                    {
                        try { newTask.ResourceNames = rn; } catch { }
                    }
                }

                if (item.SanitizedFields.ContainsKey("CalendarName"))
                {
                    string cal = Convert.ToString(item.SanitizedFields["CalendarName"], CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(cal))
                    {
                        try { newTask.Calendar = cal; } catch { }
                    }
                }

                // ApplyConstraint checks progress itself and does nothing when no ConstraintType
                // is present.
                ApplyConstraint(newTask, item.SanitizedFields);

                int newUid = 0;
                try
                {
                    newUid = Convert.ToInt32(newTask.UniqueID, CultureInfo.InvariantCulture);
                }
                catch
                {
                }

                // Recorded only when the new UID was read and the row has a placeholder. Later
                // links and child adds resolve through this map.
                if (newUid > 0 && !string.IsNullOrWhiteSpace(item.PlaceholderId))
                {
                    result.CreatedUidMap[item.PlaceholderId] = newUid;
                }

                if (parent != null)
                {
                    try
                    {
                        // The goal is one level below the parent, and indenting or outdenting is
                        // limited to 8 attempts each. For example, with the parent at level 2 the
                        // goal is 3, so a new task at level 1 is indented twice. Failures here
                        // are ignored and the task still counts as applied.
                        int parentLevel = Convert.ToInt32(parent.OutlineLevel, CultureInfo.InvariantCulture) + 1;
                        int newLevel = Convert.ToInt32(newTask.OutlineLevel, CultureInfo.InvariantCulture);
                        int attempts = 0;
                        while (newLevel < parentLevel && attempts++ < 8)
                        {
                            newTask.OutlineIndent();
                            newLevel = Convert.ToInt32(newTask.OutlineLevel, CultureInfo.InvariantCulture);
                        }
                        attempts = 0;
                        while (newLevel > parentLevel && attempts++ < 8)
                        {
                            newTask.OutlineOutdent();
                            newLevel = Convert.ToInt32(newTask.OutlineLevel, CultureInfo.InvariantCulture);
                        }
                    }
                    catch
                    {
                    }
                }

                // Counted as applied once the task exists, even if some property writes or the
                // nesting were skipped.
                result.AppliedCount++;
                result.AppliedSummaries.Add($"新增任务 '{taskName}' " + (newUid > 0 ? "(UID " + newUid.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty));
            }
            finally
            {
                ComReleaseHelper.ReleaseComObject(parent);
                ComReleaseHelper.ReleaseComObject(newTask);
            }
        }

        /// <summary>
        /// Writes an update row's sanitized fields to the live task after checking UID and WBS
        /// again. Differences are judged mostly against the cached snapshot used in the preview,
        /// falling back to live values when the task is not cached. Schedule fields are written
        /// only to non-summary tasks without progress, checked again here. The row counts as
        /// applied if any write happened, otherwise as skipped.
        /// </summary>
        private static void ApplyUpdateTask(
            MSProject.Project project,
            MSProject.Tasks tasks,
            AiActionPreviewItem item,
            Dictionary<int, TaskData> cachedByUid,
            IDictionary<string, CalendarData> cachedCalendars,
            Dictionary<string, bool> formulaProtected,
            double minPerDayFallback,
            AiApplyExecutionResult result)
        {
            if (!item.TargetUid.HasValue || item.TargetUid.Value <= 0
                || item.SanitizedFields == null || item.SanitizedFields.Count == 0)
            {
                result.SkippedCount++;
                return;
            }

            string err;
            MSProject.Task target = FindTaskByUid(tasks, item.TargetUid.Value, item.ExpectedWbs, out err);
            if (target == null)
            {
                result.FailedCount++;
                result.Errors.Add(err ?? "未知错误");
                return;
            }

            try
            {
                bool isSummary = false;
                try
                {
                    // If Summary cannot be read, the task is treated as a normal task.
                    isSummary = Convert.ToBoolean(target.Summary, CultureInfo.InvariantCulture);
                }
                catch
                {
                }

                TaskData cached;
                cachedByUid.TryGetValue(item.TargetUid.Value, out cached);
                bool modified = false;

                if (item.SanitizedFields.ContainsKey("TaskName"))
                {
                    string newName = Convert.ToString(item.SanitizedFields["TaskName"], CultureInfo.InvariantCulture).Trim();
                    // The old name comes from the cache when the task is cached, otherwise from
                    // the live task.
                    string oldName = cached != null ? (cached.Name ?? string.Empty).Trim() : (target.Name ?? string.Empty).Trim();
                    if (!string.Equals(oldName, newName, StringComparison.Ordinal))
                    {
                        target.Name = newName;
                        modified = true;
                    }
                }

                if (item.SanitizedFields.ContainsKey("CalendarName"))
                {
                    string newCal = Convert.ToString(item.SanitizedFields["CalendarName"], CultureInfo.InvariantCulture).Trim();
                    string oldCal = string.Empty;
                    try { oldCal = (target.Calendar ?? string.Empty).Trim(); } catch { }
                    // Calendar names are compared case-insensitively against the live value, not
                    // the cache.
                    if (!string.Equals(oldCal, newCal, StringComparison.OrdinalIgnoreCase))
                    {
                        int pctForCal = 0;
                        try { pctForCal = Convert.ToInt32(target.PercentComplete, CultureInfo.InvariantCulture); } catch { }
                        object savedDurationForCal = null;
                        object savedAstForCal = null;
                        // For a started non-summary task, duration and actual start are saved and
                        // progress and actual start are cleared before the switch. Afterwards they
                        // are restored in order: duration, actual start, then progress. Each step
                        // is wrapped, so a failed restore does not stop the calendar change.
                        if (pctForCal > 0 && !isSummary)
                        {
                            try { savedDurationForCal = target.Duration; } catch { }
                            try { savedAstForCal = target.ActualStart; } catch { }
                            try { target.PercentComplete = 0; } catch { }
                            try { target.ActualStart = "NA"; } catch { }
                        }
                        try
                        {
                            target.Calendar = newCal;
                            modified = true;
                        }
                        finally
                        {
                            if (pctForCal > 0 && !isSummary)
                            {
                                if (savedDurationForCal != null)
                                {
                                    try { target.Duration = savedDurationForCal; } catch { }
                                }
                                if (savedAstForCal != null)
                                {
                                    try { target.ActualStart = savedAstForCal; } catch { }
                                }
                                try { target.PercentComplete = (short)pctForCal; } catch { }
                            }
                        }
                    }
                }

                // The larger of cached and live progress decides. For example, cached 0 and live
                // 10 gives 10, which blocks rescheduling.
                int currentPct = cached != null ? cached.PercentComplete : 0;
                try
                {
                    currentPct = Math.Max(currentPct, Convert.ToInt32(target.PercentComplete, CultureInfo.InvariantCulture));
                }
                catch
                {
                }

                // Summary tasks and started tasks are never rescheduled in the steps below; each
                // skip adds a warning.
                bool canReschedule = !isSummary && HasNoActualProgress(currentPct);

                if (!isSummary && item.SanitizedFields.ContainsKey("milestone"))
                {
                    if (!canReschedule)
                    {
                        result.Warnings.Add($"已跳过 IsMilestone（任务 UID {item.TargetUid.Value} 已有实际进度）。");
                    }
                    else
                    {
                        bool wantMilestone = Convert.ToBoolean(item.SanitizedFields["milestone"], CultureInfo.InvariantCulture);
                        bool curMilestone = false;
                        try { curMilestone = Convert.ToBoolean(target.Milestone, CultureInfo.InvariantCulture); } catch { }
                        if (curMilestone != wantMilestone)
                        {
                            // Switching to a milestone sets duration 0 first. Switching back only
                            // clears the flag.
                            if (wantMilestone)
                            {
                                try { target.Duration = 0; } catch { }
                            }
                            target.Milestone = wantMilestone;
                            modified = true;
                        }
                    }
                }

                if (!isSummary && item.SanitizedFields.ContainsKey("DurationDays"))
                {
                    if (!canReschedule)
                    {
                        result.Warnings.Add($"已跳过 Duration（任务 UID {item.TargetUid.Value} 已有实际进度）。");
                    }
                    else
                    {
                        double wantDays = Convert.ToDouble(item.SanitizedFields["DurationDays"], CultureInfo.InvariantCulture);
                        double perDay = 0.0;
                        // The minutes per day of the task's cached calendar are preferred;
                        // otherwise ConvertDaysToMinutes falls back to the project value. For
                        // example, 3 days on a 600-minute calendar gives 1800 minutes.
                        if (cached != null && cachedCalendars != null && !string.IsNullOrWhiteSpace(cached.CalendarName))
                        {
                            CalendarData cal;
                            if (cachedCalendars.TryGetValue(cached.CalendarName, out cal) && cal != null && cal.MinutesPerDay > 0)
                            {
                                perDay = cal.MinutesPerDay;
                            }
                        }
                        double newMinutes = ConvertDaysToMinutes(wantDays, perDay, minPerDayFallback);
                        double curMinutes = cached != null ? cached.DurationMinutes : Convert.ToDouble(target.Duration, CultureInfo.InvariantCulture);
                        // Differences of half a minute or less count as equal, so rounding noise
                        // does not trigger a write.
                        if (Math.Abs(newMinutes - curMinutes) > 0.5)
                        {
                            target.Duration = newMinutes;
                            modified = true;
                        }
                    }
                }

                if (!isSummary && item.SanitizedFields.ContainsKey("Start") && item.SanitizedFields["Start"] is DateTime)
                {
                    if (!canReschedule)
                    {
                        result.Warnings.Add($"已跳过 Start（任务 UID {item.TargetUid.Value} 已有实际进度）。");
                    }
                    else
                    {
                        DateTime newDate = (DateTime)item.SanitizedFields["Start"];
                        // Without a cached start the date is always written. Otherwise only the
                        // calendar day is compared.
                        DateTime? curDate = cached != null ? cached.Start : null;
                        if (!curDate.HasValue || curDate.Value.Date != newDate.Date)
                        {
                            target.Start = newDate;
                            modified = true;
                        }
                    }
                }

                if (!isSummary && item.SanitizedFields.ContainsKey("PercentComplete"))
                {
                    // Progress is clamped to 0–100 and written even on started tasks; only
                    // summaries are excluded.
                    short newPct = (short)Math.Max(0, Math.Min(100, Convert.ToInt32(item.SanitizedFields["PercentComplete"], CultureInfo.InvariantCulture)));
                    int curPct = cached != null ? cached.PercentComplete : Convert.ToInt32(target.PercentComplete, CultureInfo.InvariantCulture);
                    if (curPct != newPct)
                    {
                        target.PercentComplete = newPct;
                        modified = true;
                    }
                }

                if (item.SanitizedFields.ContainsKey("ResourceNames"))
                {
                    string newRes = Convert.ToString(item.SanitizedFields["ResourceNames"], CultureInfo.InvariantCulture).Trim();
                    string curRes = cached != null ? (cached.ResourceNames ?? string.Empty).Trim() : (target.ResourceNames ?? string.Empty).Trim();
                    if (!string.Equals(curRes, newRes, StringComparison.OrdinalIgnoreCase))
                    {
                        target.ResourceNames = newRes;
                        modified = true;
                    }
                }

                if (item.SanitizedFields.ContainsKey("ConstraintType"))
                {
                    // Constraints are skipped with a warning when the task has progress.
                    // ApplyConstraint checks the live value again.
                    if (!HasNoActualProgress(currentPct))
                    {
                        result.Warnings.Add($"已跳过 ConstraintType（任务 UID {item.TargetUid.Value} 已有实际进度）。");
                    }
                    else
                    {
                        if (ApplyConstraint(target, item.SanitizedFields))
                        {
                            modified = true;
                        }
                    }
                }

                // Custom fields are filtered again by the known-name list and by this run's live
                // formula map, which may differ from the map used in the preview.
                foreach (KeyValuePair<string, object> kv in item.SanitizedFields)
                {
                    if (!KnownCustomFieldNames.Contains(kv.Key))
                    {
                        continue;
                    }

                    // 只读公式字段拦截
                    if (IsFieldWriteBlockedByFormula(kv.Key, formulaProtected))
                    {
                        result.Warnings.Add($"已跳过 {kv.Key}（受公式列保护）任务 UID {item.TargetUid.Value}。");
                        continue;
                    }

                    string raw = Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    // TryApplyCustomField compares with the live value and writes only when it
                    // differs.
                    if (TryApplyCustomField(target, kv.Key, raw))
                    {
                        modified = true;
                    }
                }

                // modified alone decides between applied and skipped. Rows that only produced
                // warnings count as skipped.
                if (modified)
                {
                    result.AppliedCount++;
                    result.AppliedSummaries.Add(
                        $"已更新 UID {item.TargetUid.Value} (WBS={item.ExpectedWbs}) -> {item.AfterSummary}");
                }
                else
                {
                    result.SkippedCount++;
                }
            }
            finally
            {
                ComReleaseHelper.ReleaseComObject(target);
            }
        }

        /// <summary>
        /// Deletes a task after the UID and WBS check. A failed lookup counts as failed and nothing
        /// is deleted.
        /// </summary>
        private static void ApplyDeleteTask(
            MSProject.Tasks tasks,
            AiActionPreviewItem item,
            AiApplyExecutionResult result)
        {
            if (!item.TargetUid.HasValue || item.TargetUid.Value <= 0)
            {
                result.SkippedCount++;
                return;
            }

            string err;
            MSProject.Task target = FindTaskByUid(tasks, item.TargetUid.Value, item.ExpectedWbs, out err);
            if (target == null)
            {
                result.FailedCount++;
                result.Errors.Add(err ?? "未知错误");
                return;
            }

            try
            {
                // An exception from Delete reaches the caller's per-row catch and is counted as a
                // failure.
                target.Delete();
                result.AppliedCount++;
                result.AppliedSummaries.Add($"已删除 UID {item.TargetUid.Value} ({item.TaskDisplayName})");
            }
            finally
            {
                ComReleaseHelper.ReleaseComObject(target);
            }
        }

        /// <summary>
        /// Creates a dependency from the source task to the target task. Endpoints resolve through
        /// ResolveUidRef, so placeholders become UIDs created earlier in this run. Both tasks are
        /// checked against their stored WBS; placeholder endpoints carry an empty WBS, so only
        /// their UID is checked. Lag is converted from days to minutes with the project-wide
        /// minutes per day.
        /// </summary>
        private static void ApplyAddLink(
            MSProject.Tasks tasks,
            AiActionPreviewItem item,
            double minPerDayFallback,
            AiApplyExecutionResult result)
        {
            if (tasks == null || item.SanitizedFields == null)
            {
                result.SkippedCount++;
                return;
            }

            int src = ResolveUidRef(
                item.SanitizedFields,
                "SourceUid",
                "SourcePlaceholderId",
                result.CreatedUidMap);
            int tgt = ResolveUidRef(
                item.SanitizedFields,
                "TargetUid",
                "TargetPlaceholderId",
                result.CreatedUidMap);

            // A placeholder whose add failed, was unselected or never ran resolves to 0, so the
            // link fails.
            if (src <= 0 || tgt <= 0 || src == tgt)
            {
                result.FailedCount++;
                result.Errors.Add($"创建关联 '{item.TaskDisplayName}' 失败：源/目标 UID 无效。");
                return;
            }

            string expectedSrcWbs = item.SanitizedFields.ContainsKey("SourceWBS")
                ? Convert.ToString(item.SanitizedFields["SourceWBS"], CultureInfo.InvariantCulture)
                : string.Empty;
            string expectedTgtWbs = item.SanitizedFields.ContainsKey("TargetWBS")
                ? Convert.ToString(item.SanitizedFields["TargetWBS"], CultureInfo.InvariantCulture)
                : string.Empty;

            MSProject.Task fromTask;
            string err;
            fromTask = FindTaskByUid(tasks, src, expectedSrcWbs, out err);
            if (fromTask == null)
            {
                result.FailedCount++;
                result.Errors.Add(err ?? "源任务定位失败");
                return;
            }

            MSProject.Task toTask;
            toTask = FindTaskByUid(tasks, tgt, expectedTgtWbs, out err);
            if (toTask == null)
            {
                // The source is released here because the finally below only covers the path after
                // both lookups succeed.
                ComReleaseHelper.ReleaseComObject(fromTask);
                result.FailedCount++;
                result.Errors.Add(err ?? "目标任务定位失败");
                return;
            }

            MSProject.TaskDependencies deps = null;
            MSProject.TaskDependency dep = null;
            try
            {
                string linkType = item.SanitizedFields.ContainsKey("LinkType")
                    ? Convert.ToString(item.SanitizedFields["LinkType"], CultureInfo.InvariantCulture)
                    : "FS";

                // Any code other than SS, FF or SF maps to finish-to-start.
                MSProject.PjTaskLinkType pjLinkType = MSProject.PjTaskLinkType.pjFinishToStart;
                if (linkType == "SS")
                {
                    pjLinkType = MSProject.PjTaskLinkType.pjStartToStart;
                }
                else if (linkType == "FF")
                {
                    pjLinkType = MSProject.PjTaskLinkType.pjFinishToFinish;
                }
                else if (linkType == "SF")
                {
                    pjLinkType = MSProject.PjTaskLinkType.pjStartToFinish;
                }

                double lagDays = item.SanitizedFields.ContainsKey("LagDays")
                    ? Convert.ToDouble(item.SanitizedFields["LagDays"], CultureInfo.InvariantCulture)
                    : 0.0;

                // For example, 1.5 days at 480 minutes per day gives a lag of 720. A lag under
                // 0.001 days passes 0.
                object lagArg = Math.Abs(lagDays) > 0.001
                    ? (object)(lagDays * minPerDayFallback)
                    : (object)0;

                deps = toTask.TaskDependencies;
                // The dependency is added to the successor's collection with the predecessor as
                // argument. The returned object is only released.
                dep = deps.Add(fromTask, pjLinkType, lagArg);
                result.AppliedCount++;
                result.AppliedSummaries.Add(
                    $"已建立 '{item.TaskDisplayName}' 关联 (" + FormatLinkTypeLabel(linkType) + ")");
            }
            finally
            {
                ComReleaseHelper.ReleaseComObject(dep);
                ComReleaseHelper.ReleaseComObject(deps);
                ComReleaseHelper.ReleaseComObject(toTask);
                ComReleaseHelper.ReleaseComObject(fromTask);
            }
        }

        /// <summary>
        /// Removes one dependency from the target task whose predecessor has the source UID. Only
        /// the target is checked against its WBS; the source is matched by UID while scanning. If
        /// nothing matches, the row counts as skipped.
        /// </summary>
        private static void ApplyRemoveLink(
            MSProject.Tasks tasks,
            AiActionPreviewItem item,
            AiApplyExecutionResult result)
        {
            if (tasks == null || item.SanitizedFields == null)
            {
                result.SkippedCount++;
                return;
            }

            // Rows from ProcessRemoveLink always carry both SourceUid and TargetUid, so these
            // indexers find their keys.
            int src = Convert.ToInt32(item.SanitizedFields["SourceUid"], CultureInfo.InvariantCulture);
            int tgt = Convert.ToInt32(item.SanitizedFields["TargetUid"], CultureInfo.InvariantCulture);
            string expectedTgtWbs = item.SanitizedFields.ContainsKey("TargetWBS")
                ? Convert.ToString(item.SanitizedFields["TargetWBS"], CultureInfo.InvariantCulture)
                : string.Empty;

            MSProject.Task toTask;
            string err;
            toTask = FindTaskByUid(tasks, tgt, expectedTgtWbs, out err);
            if (toTask == null)
            {
                result.FailedCount++;
                result.Errors.Add(err ?? "目标任务定位失败");
                return;
            }

            MSProject.TaskDependencies deps = null;
            try
            {
                deps = toTask.TaskDependencies;
                bool removed = false;

                if (deps != null)
                {
                    // The scan runs from the last index down, so deleting an entry cannot shift
                    // entries not yet visited. It stops at the first match.
                    for (int i = deps.Count; i >= 1; i--)
                    {
                        MSProject.TaskDependency d = null;
                        MSProject.Task from = null;
                        try
                        {
                            d = deps[i];
                            from = d != null ? d.From : null;
                            // A predecessor whose UID cannot be read counts as 0 and never
                            // matches.
                            int curSrc = from != null ? Convert.ToInt32(from.UniqueID, CultureInfo.InvariantCulture) : 0;
                            if (curSrc == src)
                            {
                                d.Delete();
                                removed = true;
                                break;
                            }
                        }
                        finally
                        {
                            ComReleaseHelper.ReleaseComObject(from);
                            ComReleaseHelper.ReleaseComObject(d);
                        }
                    }
                }

                if (removed)
                {
                    result.AppliedCount++;
                    result.AppliedSummaries.Add($"已移除关联: {item.TaskDisplayName}");
                }
                else
                {
                    result.SkippedCount++;
                }
            }
            finally
            {
                ComReleaseHelper.ReleaseComObject(deps);
                ComReleaseHelper.ReleaseComObject(toTask);
            }
        }

        /// <summary>
        /// Runs one indent or outdent on the checked task and counts it as applied. The resulting
        /// outline level is not verified.
        /// </summary>
        private static void ApplyIndentOutdent(
            MSProject.Tasks tasks,
            AiActionPreviewItem item,
            bool isIndent,
            AiApplyExecutionResult result)
        {
            if (!item.TargetUid.HasValue || item.TargetUid.Value <= 0)
            {
                result.SkippedCount++;
                return;
            }

            string err;
            MSProject.Task target = FindTaskByUid(tasks, item.TargetUid.Value, item.ExpectedWbs, out err);
            if (target == null)
            {
                result.FailedCount++;
                result.Errors.Add(err ?? "未知错误");
                return;
            }

            try
            {
                if (isIndent)
                {
                    target.OutlineIndent();
                }
                else
                {
                    target.OutlineOutdent();
                }
                result.AppliedCount++;
                result.AppliedSummaries.Add(
                    (isIndent ? "已缩进: " : "已取消缩进: ") + item.TaskDisplayName);
            }
            finally
            {
                ComReleaseHelper.ReleaseComObject(target);
            }
        }

        /// <summary>
        /// Writes the project status date when the row holds a DateTime. A failed write reaches the
        /// caller's catch and counts as a failure.
        /// </summary>
        private static void ApplySetStatusDate(
            MSProject.Project project,
            AiActionPreviewItem item,
            AiApplyExecutionResult result)
        {
            if (item.SanitizedFields == null || !item.SanitizedFields.ContainsKey("StatusDate")
                || !(item.SanitizedFields["StatusDate"] is DateTime))
            {
                result.SkippedCount++;
                return;
            }

            DateTime sd = (DateTime)item.SanitizedFields["StatusDate"];
            project.StatusDate = sd;
            result.AppliedCount++;
            result.AppliedSummaries.Add($"已设定状态日期到 {sd.ToString(AppDateFormats.Date, CultureInfo.InvariantCulture)}");
        }

        /// <summary>
        /// Moves the project start by the stored whole days, so +5 moves it five days later and -3
        /// three days earlier. Zero is skipped. Only ProjectStart is written here.
        /// </summary>
        private static void ApplyShiftSchedule(
            MSProject.Project project,
            AiActionPreviewItem item,
            AiApplyExecutionResult result)
        {
            if (item.SanitizedFields == null || !item.SanitizedFields.ContainsKey("ShiftDays"))
            {
                result.SkippedCount++;
                return;
            }

            int days = Convert.ToInt32(item.SanitizedFields["ShiftDays"], CultureInfo.InvariantCulture);
            if (days == 0)
            {
                result.SkippedCount++;
                return;
            }

            // The current start is read from the live project, not the snapshot.
            DateTime oldStart = Convert.ToDateTime(project.ProjectStart, CultureInfo.InvariantCulture);
            DateTime newStart = oldStart.AddDays(days);
            project.ProjectStart = newStart;

            result.AppliedCount++;
            result.AppliedSummaries.Add(string.Format(
                CultureInfo.InvariantCulture,
                "已整体平移 {0}{1} 天（项目开始日 {2}）",
                days > 0 ? "+" : string.Empty,
                days,
                newStart));
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// Returns the row ID just after the parent's last descendant, or Type.Missing when the
        /// parent's subtree runs to the end of the project.
        /// </summary>
        private static object GetRowAfterSubtree(MSProject.Tasks tasks, MSProject.Task parent)
        {
            int parentId = Convert.ToInt32(parent.ID, CultureInfo.InvariantCulture);
            int parentLevel = Convert.ToInt32(parent.OutlineLevel, CultureInfo.InvariantCulture);
            int count = tasks.Count;
            for (int i = parentId + 1; i <= count; i++)
            {
                MSProject.Task t = null;
                try
                {
                    t = tasks[i];
                    if (t != null && Convert.ToInt32(t.OutlineLevel, CultureInfo.InvariantCulture) <= parentLevel)
                    {
                        return i;
                    }
                }
                finally
                {
                    ComReleaseHelper.ReleaseComObject(t);
                }
            }
            return Type.Missing;
        }

        /// <summary>
        /// Returns a positive UID from uidKey, otherwise the UID created for the placeholder under
        /// placeholderKey, otherwise 0. For example, a null SourceUid with SourcePlaceholderId
        /// "new_2" mapped to 57 gives 57.
        /// </summary>
        private static int ResolveUidRef(
            Dictionary<string, object> fields,
            string uidKey,
            string placeholderKey,
            Dictionary<string, int> placeholderMap)
        {
            object rawUid;
            if (fields.TryGetValue(uidKey, out rawUid) && rawUid != null)
            {
                int uv = Convert.ToInt32(rawUid, CultureInfo.InvariantCulture);
                if (uv > 0)
                {
                    return uv;
                }
            }

            object rawPh;
            if (fields.TryGetValue(placeholderKey, out rawPh) && rawPh != null)
            {
                string p = Convert.ToString(rawPh, CultureInfo.InvariantCulture);
                int ph;
                if (!string.IsNullOrWhiteSpace(p) && placeholderMap.TryGetValue(p, out ph))
                {
                    return ph;
                }
            }

            return 0;
        }

        /// <summary>
        /// 仅在字段中包含约束类型时才应用。
        /// 任务已有进度（PercentComplete &gt; 0）时不改约束类型。
        /// </summary>
        private static bool ApplyConstraint(
            MSProject.Task task,
            Dictionary<string, object> fields)
        {
            // Returns false without writing when the task or fields are null or no constraint type
            // is given.
            if (task == null || fields == null || !fields.ContainsKey("ConstraintType"))
            {
                return false;
            }
            try
            {
                // A task with progress is left alone. If progress cannot be read, the write goes
                // ahead.
                int curPct = Convert.ToInt32(task.PercentComplete, CultureInfo.InvariantCulture);
                if (!HasNoActualProgress(curPct))
                {
                    return false;
                }
            }
            catch
            {
            }

            // The type is lower-cased before it is matched against the ConstraintTypeNames values.
            // An unknown name writes nothing.
            string raw = Convert.ToString(fields["ConstraintType"], CultureInfo.InvariantCulture)
                .ToLowerInvariant();

            MSProject.PjConstraint pjType;
            if (raw == ConstraintTypeNames.Asap)
            {
                pjType = MSProject.PjConstraint.pjASAP;
            }
            else if (raw == ConstraintTypeNames.Alap)
            {
                pjType = MSProject.PjConstraint.pjALAP;
            }
            else if (raw == ConstraintTypeNames.Mso)
            {
                pjType = MSProject.PjConstraint.pjMSO;
            }
            else if (raw == ConstraintTypeNames.Mfo)
            {
                pjType = MSProject.PjConstraint.pjMFO;
            }
            else if (raw == ConstraintTypeNames.Snet)
            {
                pjType = MSProject.PjConstraint.pjSNET;
            }
            else if (raw == ConstraintTypeNames.Snlt)
            {
                pjType = MSProject.PjConstraint.pjSNLT;
            }
            else if (raw == ConstraintTypeNames.Fnet)
            {
                pjType = MSProject.PjConstraint.pjFNET;
            }
            else if (raw == ConstraintTypeNames.Fnlt)
            {
                pjType = MSProject.PjConstraint.pjFNLT;
            }
            else
            {
                return false;
            }

            try
            {
                // The type is written before the date, and a date only when one was stored, so
                // ASAP and ALAP rows set just the type. Any COM error returns false.
                task.ConstraintType = (int)pjType;
                if (fields.ContainsKey("ConstraintDate")
                    && fields["ConstraintDate"] is DateTime)
                {
                    task.ConstraintDate = (DateTime)fields["ConstraintDate"];
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>写入单个 TextN/NumberN 自定义字段；值无变化或写入失败时返回 false。</summary>
        private static bool TryApplyCustomField(MSProject.Task task, string fieldName, string value)
        {
            if (task == null || string.IsNullOrWhiteSpace(fieldName))
            {
                return false;
            }

            // Upper-cased so "text3" and "Text3" reach the same case.
            string key = fieldName.Trim().ToUpperInvariant();
            try
            {
                switch (key)
                {
                    case "TEXT1":
                        // Text fields compare exactly with the live value, with a null live value
                        // counting as empty. Only a change is written.
                        if (string.Equals(task.Text1 ?? string.Empty, value, StringComparison.Ordinal)) return false;
                        task.Text1 = value;
                        return true;
                    case "TEXT2":
                        if (string.Equals(task.Text2 ?? string.Empty, value, StringComparison.Ordinal)) return false;
                        task.Text2 = value;
                        return true;
                    case "TEXT3":
                        if (string.Equals(task.Text3 ?? string.Empty, value, StringComparison.Ordinal)) return false;
                        task.Text3 = value;
                        return true;
                    case "TEXT4":
                        if (string.Equals(task.Text4 ?? string.Empty, value, StringComparison.Ordinal)) return false;
                        task.Text4 = value;
                        return true;
                    case "TEXT5":
                        if (string.Equals(task.Text5 ?? string.Empty, value, StringComparison.Ordinal)) return false;
                        task.Text5 = value;
                        return true;
                    case "TEXT6":
                        if (string.Equals(task.Text6 ?? string.Empty, value, StringComparison.Ordinal)) return false;
                        task.Text6 = value;
                        return true;
                    case "TEXT7":
                        if (string.Equals(task.Text7 ?? string.Empty, value, StringComparison.Ordinal)) return false;
                        task.Text7 = value;
                        return true;
                    case "TEXT8":
                        if (string.Equals(task.Text8 ?? string.Empty, value, StringComparison.Ordinal)) return false;
                        task.Text8 = value;
                        return true;
                    case "TEXT9":
                        if (string.Equals(task.Text9 ?? string.Empty, value, StringComparison.Ordinal)) return false;
                        task.Text9 = value;
                        return true;
                    case "TEXT10":
                        if (string.Equals(task.Text10 ?? string.Empty, value, StringComparison.Ordinal)) return false;
                        task.Text10 = value;
                        return true;
                }

                double number;
                // Number fields need an invariant-culture number; "1,5" or an empty value writes
                // nothing and returns false.
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    return false;
                }

                switch (key)
                {
                    case "NUMBER1":
                        // Differences of 0.0001 or less count as equal; for example, 2.00005
                        // against a live 2 is not written.
                        if (Math.Abs(task.Number1 - number) <= 0.0001) return false;
                        task.Number1 = number;
                        return true;
                    case "NUMBER2":
                        if (Math.Abs(task.Number2 - number) <= 0.0001) return false;
                        task.Number2 = number;
                        return true;
                    case "NUMBER3":
                        if (Math.Abs(task.Number3 - number) <= 0.0001) return false;
                        task.Number3 = number;
                        return true;
                    case "NUMBER4":
                        if (Math.Abs(task.Number4 - number) <= 0.0001) return false;
                        task.Number4 = number;
                        return true;
                    case "NUMBER5":
                        if (Math.Abs(task.Number5 - number) <= 0.0001) return false;
                        task.Number5 = number;
                        return true;
                    case "NUMBER6":
                        if (Math.Abs(task.Number6 - number) <= 0.0001) return false;
                        task.Number6 = number;
                        return true;
                    case "NUMBER7":
                        if (Math.Abs(task.Number7 - number) <= 0.0001) return false;
                        task.Number7 = number;
                        return true;
                    case "NUMBER8":
                        if (Math.Abs(task.Number8 - number) <= 0.0001) return false;
                        task.Number8 = number;
                        return true;
                    case "NUMBER9":
                        if (Math.Abs(task.Number9 - number) <= 0.0001) return false;
                        task.Number9 = number;
                        return true;
                    case "NUMBER10":
                        if (Math.Abs(task.Number10 - number) <= 0.0001) return false;
                        task.Number10 = number;
                        return true;
                }
                // Names outside Text1–10 and Number1–10 fall through to false.
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 探测 EVTAREL 自定义字段是否带有公式。
        /// 基于 Interop.MSProject.Application.CustomFieldGetFormula；读取失败时沿用静态名单。
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, bool> InspectFormulaProtectedFields(Microsoft.Office.Interop.MSProject.Application msApp)
        {
            // Every name in CustomFieldEnumMap gets an entry, so IsFieldWriteBlockedByFormula,
            // when given this map, never falls back to the static list for these names.
            System.Collections.Generic.Dictionary<string, bool> flags =
                new System.Collections.Generic.Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);

            foreach (System.Collections.Generic.KeyValuePair<string, Microsoft.Office.Interop.MSProject.PjCustomField> kvp in CustomFieldEnumMap)
            {
                string fieldName = kvp.Key;
                // The static list supplies the starting value. A successful formula read replaces
                // it either way, so a listed field without a formula becomes writable. A failed
                // read or a null application keeps the static value.
                bool formulaPresent = StandardEvtarelFormulaFields.Contains(fieldName);

                if (msApp != null)
                {
                    try
                    {
                        string formulaStr = msApp.CustomFieldGetFormula(kvp.Value);
                        formulaPresent = !string.IsNullOrWhiteSpace(formulaStr);
                    }
                    catch
                    {
                    }
                }

                flags[fieldName] = formulaPresent;
            }

            return flags;
        }

        #endregion

        #endregion
    }
}
