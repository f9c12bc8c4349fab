/*
 * The preview plan of AI schedule actions and the task and link snapshots AiScheduleActionApplier builds them from.
 */
using System;
using System.Collections.Generic;

namespace EVTAREL.Scheduler.Services
{
    public class AiActionPreviewPlan
    {
    }

    public class AiActionPreviewItem
    {
    }

    public class AiApplyExecutionResult
    {
    }

    public class AiTaskSnapshotInfo
    {
    }

    public class AiLinkSnapshotInfo
    {
    }
}
