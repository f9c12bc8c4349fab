/*
 * The revision comparison the analytics backend returns (CloudRevisionCompareDialog).
 */
using System;
using System.Collections.Generic;

namespace EVTAREL.Scheduler.Services
{
    public class CloudRevisionCompareDto
    {
    }

    public class RevisionTaskDiffDto
    {
    }

    public class RevisionSideSummaryDto
    {
    }

    public class RevisionCompareVarianceDto
    {
    }
}
