/*
 * Turns a schedule's flat task list into work-package scopes chosen by outline level.
 * BuildOutlineNodes walks the rows once with a stack of open summaries. This gives each row a
 * parent and an inherited exclusion flag, and it then collects the weighted detail leaves under
 * every summary. GetAvailableOutlineLevels and ResolveDefaultOutlineLevel use those nodes to offer
 * levels 1 to 3 and pick one. DiscoverOutlineScopes then emits a fixed TOTAL scope followed by one
 * scope per valid node at the chosen level. Task names are tidied token by token into display
 * names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using EVTAREL.Scheduler.Models;

namespace EVTAREL.Scheduler.Calculations
{
    /// <summary>
    /// One selectable outline level and how many valid work-package scopes it would produce; level
    /// 2 with 4 scopes renders as "Level 2 (4)".
    /// </summary>
    public sealed class OutlineLevelSummary
    {
        public int Level { get; set; }
        public int ScopeCount { get; set; }

        public override string ToString()
        {
            return string.Format("Level {0} ({1})", Level, ScopeCount);
        }
    }

    /// <summary>
    /// OutlineScopeDiscoverer：大纲等级领域的中立判定层（与 UI 解耦）。
    ///
    /// 覆盖语义：
    /// 1. 有效 summary（1 至 3 级）：含至少一个正权 detail 叶子（work&gt;0 或 duration&gt;0；
    ///    项目中存在 Number1&gt;0 的有效任务时改用 Number1 判定）。
    /// 2. 非 summary 的 detail：父级下存在同级有效 summary 且自身为正权叶子时，也生成 scope。
    /// 3. 排除 detail：权重无效、里程碑、非活动、Flag1 标记；排除状态由父级继承。
    /// 4. 同一 Outline 等级可生成多个独立 scope，不限制数量。
    /// </summary>
    public static class OutlineScopeDiscoverer
    {
        /// <summary>
        /// A level above this is never returned by GetAvailableOutlineLevels, so a caller asking
        /// for it falls back to the default level.
        /// </summary>
        public const int MaxSelectableLevel = 3;

        /// <summary>
        /// Tokens matching this set, ignoring case, are forced fully upper case by
        /// PrettifyTaskToken and CapitalizeSegment, so "mep" or "Boq" become "MEP" and "BOQ".
        /// </summary>
        private static readonly HashSet<string> PreservedUpperAcronyms = new HashSet<string>(
            new[]
            {
                "MEP", "AC", "CFD", "DD", "EV", "FSQ", "FSQIR", "HSQO",
                "JV", "LPO", "NDIS", "PB", "PM", "TOR", "TS", "TSA",
                "Qubots", "BOQ" },
            StringComparer.OrdinalIgnoreCase);

        // ─── 可用等级枚举 ─────────────────────────────────────────────

        public static List<OutlineLevelSummary> GetAvailableOutlineLevels(ProjectSnapshot snapshot)
        {
            List<OutlineNode> nodes = BuildOutlineNodes(snapshot);
            if (nodes.Count == 0)
            {
                return new List<OutlineLevelSummary>();
            }

            // First pass: a level qualifies only if some non-excluded summary at that level,
            // between 1 and MaxSelectableLevel, has at least one weighted detail leaf beneath it.
            HashSet<int> onTrackLevels = new HashSet<int>();
            for (int i = 0; i < nodes.Count; i++)
            {
                OutlineNode node = nodes[i];
                int level = node.Task.OutlineLevel;
                if (!node.IsExcluded && node.Task.IsSummary && node.DescendantLeafIds.Count > 0 && level >= 1 && level <= MaxSelectableLevel)
                {
                    onTrackLevels.Add(level);
                }
            }

            // Second pass counts every valid work package on a qualifying level. This includes
            // detail rows beside a non-excluded summary of the same level under the same parent,
            // so a count can exceed the number of summaries.
            Dictionary<int, int> scopeCounts = new Dictionary<int, int>();
            for (int i = 0; i < nodes.Count; i++)
            {
                OutlineNode node = nodes[i];
                int level = node.Task.OutlineLevel;
                if (!onTrackLevels.Contains(level) || !IsValidWorkPackage(node))
                {
                    continue;
                }

                int count;
                scopeCounts.TryGetValue(level, out count);
                scopeCounts[level] = count + 1;
            }

            List<OutlineLevelSummary> summaries = new List<OutlineLevelSummary>(scopeCounts.Count);
            foreach (KeyValuePair<int, int> pair in scopeCounts)
            {
                if (pair.Value > 0)
                {
                    summaries.Add(new OutlineLevelSummary { Level = pair.Key, ScopeCount = pair.Value });
                }
            }

            // The list is returned lowest level first, which ResolveDefaultOutlineLevel relies on
            // for its fallback choice.
            summaries.Sort((left, right) => left.Level.CompareTo(right.Level));
            return summaries;
        }

        public static int ResolveDefaultOutlineLevel(ProjectSnapshot snapshot, int preferredLevel = 0)
        {
            List<OutlineLevelSummary> levels = GetAvailableOutlineLevels(snapshot);
            if (levels == null || levels.Count == 0)
            {
                return 0;
            }

            // A preferred level wins only when it is one of the available levels; 0 or an
            // unavailable level falls through to the automatic choice.
            if (preferredLevel > 0)
            {
                for (int i = 0; i < levels.Count; i++)
                {
                    if (levels[i].Level == preferredLevel)
                    {
                        return preferredLevel;
                    }
                }
            }

            OutlineLevelSummary level1 = null;
            OutlineLevelSummary level2 = null;
            for (int i = 0; i < levels.Count; i++)
            {
                if (levels[i].Level == 1)
                {
                    level1 = levels[i];
                    continue;
                }
                if (levels[i].Level == 2)
                {
                    level2 = levels[i];
                }
            }

            // With only one level-1 scope, level 2 gives a finer split and is chosen when it has
            // scopes. For example, {1:1, 2:4} gives 2, {1:3, 2:5} gives 1, and {2:4, 3:9} gives 2
            // as the lowest available.
            if (level1 != null && level1.ScopeCount == 1 && level2 != null && level2.ScopeCount > 0)
            {
                return 2;
            }

            return levels[0].Level;
        }

        // ─── 扫描主入口 ──────────────────────────────────────────────

        public static List<WorkPackageScope> DiscoverOutlineScopes(ProjectSnapshot snapshot, int outlineLevel)
        {
            // The TOTAL scope is always first, even for an empty or null snapshot, so the result
            // always has at least one entry.
            List<WorkPackageScope> scopes = new List<WorkPackageScope>();

            // TOTAL membership is looser than a work-package leaf: any active, unflagged,
            // non-summary task with Start and Finish set and Finish not before Start counts. That
            // includes milestones and tasks with no work, duration or Number1 weight.
            List<int> allActiveContributing = new List<int>();
            if (snapshot?.Tasks != null)
            {
                foreach (TaskData td in snapshot.Tasks)
                {
                    if (td != null && !td.IsSummary && td.IsActive && !td.Flag1
                        && td.Start.HasValue && td.Finish.HasValue
                        && td.Finish.Value >= td.Start.Value)
                    {
                        allActiveContributing.Add(td.Id);
                    }
                }
            }

            // TOTAL
            scopes.Add(new WorkPackageScope
            {
                SummaryTaskId = 0,
                DisplayName = "TOTAL",
                RawTaskName = snapshot?.Name ?? "Project Plan",
                CleanName = "Project Plan",
                TradeKey = "TOTAL",
                IconEmoji = "\x2b50",   // ⭐
                OutlineNumber = string.Empty,
                WbsCode = string.Empty,
                IsOutlineScope = false,
                IsInScope = allActiveContributing.Count > 0,
                OutlineLevel = 0,
                DescendantTaskIds = allActiveContributing,
            });

            List<OutlineNode> nodes = BuildOutlineNodes(snapshot);
            if (nodes.Count == 0)
            {
                return scopes;
            }

            // outlineLevel is only a preference; 0 here means no level qualifies, and only TOTAL
            // is returned.
            int resolvedLevel = ResolveDefaultOutlineLevel(snapshot, outlineLevel);
            if (resolvedLevel == 0)
            {
                return scopes;
            }

            for (int i = 0; i < nodes.Count; i++)
            {
                OutlineNode node = nodes[i];
                // Only nodes on exactly the resolved level are considered; their leaf lists
                // already include leaves from every deeper level.
                if (node.Task.OutlineLevel != resolvedLevel || !IsValidWorkPackage(node))
                {
                    continue;
                }

                TaskData task = node.Task;
                // The code shown before the name is the trimmed WBS, else the trimmed outline
                // number, else the task Id. For example, a blank Wbs with OutlineNumber "1.2" and
                // name "fit-out works" gives "1.2 - Fit-Out Works".
                string wbsCode = !string.IsNullOrWhiteSpace(task.Wbs)
                    ? task.Wbs.Trim()
                    : (!string.IsNullOrWhiteSpace(task.OutlineNumber) ? task.OutlineNumber.Trim() : task.Id.ToString(CultureInfo.InvariantCulture));

                string cleanName = FormatOutlineDisplayName(task.Name);
                // A name that is blank after tidying becomes e.g. "Outline 42", so DisplayName
                // never ends in an empty name.
                if (string.IsNullOrWhiteSpace(cleanName))
                {
                    cleanName = $"Outline {task.Id}";
                }

                string displayName = $"{wbsCode} - {cleanName}";
                scopes.Add(new WorkPackageScope
                {
                    SummaryTaskId = task.Id,
                    DisplayName = displayName,
                    RawTaskName = task.Name ?? string.Empty,
                    CleanName = cleanName,
                    TradeKey = "OUTLINE",
                    IconEmoji = string.Empty,
                    OutlineNumber = task.OutlineNumber ?? string.Empty,
                    WbsCode = wbsCode,
                    IsOutlineScope = true,
                    IsInScope = true,
                    OutlineLevel = task.OutlineLevel,
                    DescendantTaskIds = new List<int>(node.DescendantLeafIds)
                });
            }

            return scopes;
        }

        // ─── 名称处理 ────────────────────────────────────────────────

        public static string FormatOutlineDisplayName(string rawName)
        {
            if (string.IsNullOrWhiteSpace(rawName))
            {
                return string.Empty;
            }

            // Line breaks become spaces and whitespace runs collapse before tokenising, so "
            // fit-out\nlevel 2  mep" becomes "Fit-Out Level 2 MEP".
            string normalized = Regex.Replace(rawName.Trim(), @"\r\n|\r|\n", " ");
            normalized = Regex.Replace(normalized, @"\s+", " ").Trim();
            string[] tokens = normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                tokens[i] = PrettifyTaskToken(tokens[i]);
            }

            return string.Join(" ", tokens);
        }

        /// <summary>
        /// Applies the first matching rule to one token: listed acronym, short ampersand code, any
        /// digit, then '/' or '-' compounds capitalised per segment, else plain capitalisation.
        /// </summary>
        private static string PrettifyTaskToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return token;
            }

            string trailing = string.Empty;
            string core = token;
            // A single trailing '-' or '/' is set aside and re-appended, so it does not produce an
            // empty segment; a lone "-" keeps its character in core.
            if (core.Length > 1)
            {
                if (core.EndsWith("-", StringComparison.Ordinal) || core.EndsWith("/", StringComparison.Ordinal))
                {
                    trailing = core.Substring(core.Length - 1);
                    core = core.Substring(0, core.Length - 1);
                }
            }

            if (string.IsNullOrEmpty(core))
            {
                return trailing;
            }

            string result;
            if (PreservedUpperAcronyms.Contains(core))
            {
                result = core.ToUpperInvariant();
            }
            else if (core.IndexOf('&') >= 0 && core.Length <= 5 && core.IndexOfAny(new[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' }) < 0)
            {
                // Ampersand codes of up to five characters without digits are upper-cased whole,
                // e.g. "r&d" becomes "R&D".
                result = core.ToUpperInvariant();
            }
            else if (ContainsDigit(core))
            {
                // Any digit marks the token as a code and upper-cases it whole, e.g. "l2a" becomes
                // "L2A".
                result = core.ToUpperInvariant();
            }
            else if (core.IndexOf('/') >= 0)
            {
                // '/' is checked before '-', so a token holding both is split on '/' only;
                // "walls/ceilings" becomes "Walls/Ceilings".
                string[] parts = core.Split('/');
                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i] = CapitalizeSegment(parts[i]);
                }
                result = string.Join("/", parts);
            }
            else if (core.IndexOf('-') >= 0)
            {
                string[] parts = core.Split('-');
                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i] = CapitalizeSegment(parts[i]);
                }
                result = string.Join("-", parts);
            }
            else
            {
                result = CapitalizeSegment(core);
            }

            return result + trailing;
        }

        /// <summary>
        /// Upper-cases listed acronyms, segments with digits and single letters; otherwise only the
        /// first letter stays upper, so "CONCRETE" becomes "Concrete". Empty segments from splits
        /// pass through unchanged.
        /// </summary>
        private static string CapitalizeSegment(string segment)
        {
            if (string.IsNullOrEmpty(segment))
            {
                return segment;
            }

            if (PreservedUpperAcronyms.Contains(segment) || ContainsDigit(segment))
            {
                return segment.ToUpperInvariant();
            }

            if (segment.Length == 1)
            {
                return segment.ToUpperInvariant();
            }

            return char.ToUpperInvariant(segment[0]) + segment.Substring(1).ToLowerInvariant();
        }

        private static bool ContainsDigit(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                if (char.IsDigit(value[i]))
                {
                    return true;
                }
            }
            return false;
        }

        // ─── 核心：统一大纲节点构造 ────────────────────────────────────

        /// <summary>
        /// 统一构造大纲节点：
        /// - 阶段1：按列表顺序遍历全任务，用栈维护父链，同时标记排除状态
        /// - 阶段2：为每个 summary 建立 DescendantLeafIds（收集后代 detail 叶子）
        /// 两阶段分离避免在逐行遍历中反复回溯祖先链。
        /// </summary>
        private static List<OutlineNode> BuildOutlineNodes(ProjectSnapshot snapshot)
        {
            List<OutlineNode> nodes = new List<OutlineNode>();
            if (snapshot?.Tasks == null || snapshot.Tasks.Count == 0)
            {
                return nodes;
            }

            // 判断是否存在 Number1 权重（用于 IsValidDetailLeaf 选择 Number1 或工时/工期口径）
            bool hasNumber1Weights = false;
            // The weighting mode is decided once for the whole project. A single active,
            // unflagged, dated, non-milestone detail task with Number1 above 0 switches IsValidDetailLeaf to
            // Number1 for every task, so tasks with work but no Number1 then stop counting.
            foreach (TaskData td in snapshot.Tasks)
            {
                if (td != null && !td.IsSummary && td.IsActive && !td.Flag1
                    && td.Start.HasValue && td.Finish.HasValue
                    && td.Finish.Value >= td.Start.Value
                    && !td.IsMilestone
                    && td.Number1 > 0)
                {
                    hasNumber1Weights = true;
                    break;
                }
            }

            // 阶段1：直接遍历全任务列表，用栈维护父链
            Stack<OutlineNode> stack = new Stack<OutlineNode>();

            for (int i = 0; i < snapshot.Tasks.Count; i++)
            {
                TaskData task = snapshot.Tasks[i];
                if (task == null || task.Id == 0)
                {
                    continue;
                }

                // 弹出栈顶到与当前层级匹配（当前节点低于等于栈顶时弹出）
                while (stack.Count > 0 && stack.Peek().Task.OutlineLevel >= task.OutlineLevel)
                {
                    // Popping every open summary at the same or a deeper level leaves the nearest
                    // earlier lower-level summary on top. For rows at levels 1S, 2S, 3, 2, the
                    // last row pops the level-2 summary and takes the level-1 summary as parent.
                    stack.Pop();
                }

                // 继承排除状态：父级已排除则当前节点也排除
                bool inherited = stack.Count > 0 && stack.Peek().IsExcluded;
                // Exclusion flows down through the stack, so every row under an inactive or Flag1
                // summary is excluded even when active itself.
                bool localExcluded = inherited || !task.IsActive || task.Flag1;

                // Index counts positions in nodes, not in snapshot.Tasks, because null and Id 0
                // rows are skipped; ParentIndex uses the same numbering and is -1 at top level.
                OutlineNode node = new OutlineNode
                {
                    Index         = nodes.Count,
                    Task          = task,
                    IsExcluded    = localExcluded,
                    ParentIndex   = stack.Count > 0 ? stack.Peek().Index : -1
                };
                nodes.Add(node);

                if (task.IsSummary)
                {
                    stack.Push(node);
                }
            }

            // 建立父级下各层级是否存在 summary 的索引（O(N) 单次扫描，复用已有 ParentIndex）
            HashSet<long> summaryChildKeys = new HashSet<long>();
            for (int i = 0; i < nodes.Count; i++)
            {
                OutlineNode node = nodes[i];
                if (!node.IsExcluded && node.Task.IsSummary)
                {
                    // Packs ParentIndex+1 into the high bits and OutlineLevel into the low 16. A
                    // top-level row at level 1 gives 1, and parent index 4 at level 3 gives (5 <<
                    // 16) | 3 = 327683.
                    long key = ((long)(node.ParentIndex + 1) << 16) | (uint)node.Task.OutlineLevel;
                    summaryChildKeys.Add(key);
                }
            }

            for (int i = 0; i < nodes.Count; i++)
            {
                OutlineNode node = nodes[i];
                // Every node learns whether its own parent has a non-excluded summary at its
                // level; a non-excluded summary always finds its own key.
                long parentKey = ((long)(node.ParentIndex + 1) << 16) | (uint)node.Task.OutlineLevel;
                node.ParentHasSummaryChildAtSameLevel = summaryChildKeys.Contains(parentKey);
            }

            // 阶段2：正序扫描，收集每个非排除 detail 叶子，随后建立有效 summary 后代
            for (int i = 0; i < nodes.Count; i++)
            {
                OutlineNode node = nodes[i];
                if (node.IsExcluded)
                {
                    continue;
                }

                TaskData task = node.Task;
                if (!task.IsSummary)
                {
                    // A weighted detail lists itself as its only leaf, which lets it pass the
                    // leaf-count test in IsValidWorkPackage.
                    if (IsValidDetailLeaf(task, hasNumber1Weights))
                    {
                        node.HasPositiveWeightLeaf = true;
                        node.DescendantLeafIds.Add(task.Id);
                    }
                    continue;
                }

                // summary 收集其全部后代中的有效 detail 叶子。
                int summaryLevel = task.OutlineLevel;
                // Scans forward to the first row at the summary's level or higher, so leaves at
                // every depth below are collected, not just direct children.
                for (int j = i + 1; j < nodes.Count; j++)
                {
                    OutlineNode child = nodes[j];
                    if (child.Task.OutlineLevel <= summaryLevel)
                    {
                        break;
                    }
                    if (!child.IsExcluded && !child.Task.IsSummary
                        && IsValidDetailLeaf(child.Task, hasNumber1Weights))
                    {
                        node.DescendantLeafIds.Add(child.Task.Id);
                    }
                    // detail 间无需跳过 descendant，summary 子层级的 detail
                    // 已经直接列出在 nodes 中，会自然被内层迭代覆盖到
                }
            }

            return nodes;
        }

        /// <summary>
        /// requireNumber1 is the project-wide flag from BuildOutlineNodes. When it is true, only a
        /// finite Number1 above 0 counts. Otherwise finite positive WorkHours, or failing that
        /// finite positive DurationMinutes, make a leaf weighted, and milestones never qualify.
        /// </summary>
        private static bool IsValidDetailLeaf(TaskData task, bool requireNumber1)
        {
            if (task == null || task.IsSummary || task.IsMilestone
                || !task.IsActive || task.Flag1)
            {
                return false;
            }

            // Zero-length spans pass; a Finish before Start is rejected.
            if (!task.Start.HasValue || !task.Finish.HasValue || task.Finish.Value < task.Start.Value)
            {
                return false;
            }

            if (requireNumber1)
            {
                return task.Number1 > 0 && !double.IsNaN(task.Number1) && !double.IsInfinity(task.Number1);
            }

            if (task.WorkHours > 0 && !double.IsNaN(task.WorkHours) && !double.IsInfinity(task.WorkHours))
            {
                return true;
            }

            return task.DurationMinutes > 0 && !double.IsNaN(task.DurationMinutes) && !double.IsInfinity(task.DurationMinutes);
        }

        // ─── 工作包有效性 ────────────────────────────────────────────

        /// <summary>
        /// 判断大纲节点是否形成有效的工作包范围。
        /// 有效条件：
        /// 1. 非排除，且含至少一个有效 detail 叶子
        /// 2. 是 summary 即有效
        /// 3. 非 summary 时，父级下存在同级有效 summary，且自身为正权 detail 叶子
        /// </summary>
        private static bool IsValidWorkPackage(OutlineNode node)
        {
            if (node == null || node.IsExcluded || node.DescendantLeafIds.Count == 0)
            {
                return false;
            }

            if (node.Task.IsSummary)
            {
                return true;
            }

            // A detail counts when a non-excluded summary shares its parent and level and it is
            // weighted itself, so a plain task beside level-2 summaries becomes its own level-2
            // scope.
            return node.ParentHasSummaryChildAtSameLevel && node.HasPositiveWeightLeaf;
        }

        // ─── 内部结构 ────────────────────────────────────────────────

        private sealed class OutlineNode
        {
            /// <summary>
            /// Working state shared by the passes of BuildOutlineNodes: DescendantLeafIds is filled
            /// only in the last pass, and HasPositiveWeightLeaf is set only for detail rows.
            /// </summary>
            public int Index { get; set; }
            public TaskData Task { get; set; }
            public bool IsExcluded { get; set; }
            public bool HasPositiveWeightLeaf { get; set; }
            public bool ParentHasSummaryChildAtSameLevel { get; set; }
            public List<int> DescendantLeafIds { get; set; } = new List<int>();
            public int ParentIndex { get; set; } = -1;
        }
    }
}
