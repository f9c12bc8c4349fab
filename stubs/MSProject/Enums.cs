// Stand-in for the MS Project host (not MS Project): the enum values the EVTAREL Scheduler add-in uses.
// Numbers are this stand-in's own; custom-field constants equal the task-field constants of the same field.
namespace Microsoft.Office.Interop.MSProject
{
    public enum PjField
    {
        pjTaskName = 1,
        pjTaskID = 2,
        pjTaskUniqueID = 3,
        pjTaskWBS = 4,
        pjTaskOutlineNumber = 5,
        pjTaskOutlineLevel = 6,
        pjTaskStart = 7,
        pjTaskFinish = 8,
        pjTaskDuration = 9,
        pjTaskPercentComplete = 10,
        pjTaskActualStart = 11,
        pjTaskActualFinish = 12,
        pjTaskActualDuration = 13,
        pjTaskBaselineStart = 14,
        pjTaskBaselineFinish = 15,
        pjTaskBaselineDuration = 16,
        pjTaskNotes = 17,
        pjTaskResourceNames = 18,
        pjTaskPredecessors = 19,
        pjTaskConstraintType = 20,
        pjTaskConstraintDate = 21,
        pjTaskMilestone = 22,
        pjTaskActive = 23,
        pjTaskCalendar = 24,
        pjTaskHyperlink = 25,
        pjTaskHyperlinkAddress = 26,
        pjTaskWork = 27,
        pjTaskActualWork = 28,
        pjTaskTotalSlack = 29,
        pjTaskSummary = 30,
        pjTaskCritical = 31,
        pjTaskPercentWorkComplete = 32,
        pjTaskRemainingDuration = 33,
        pjTaskText1 = 1001,
        pjTaskText2 = 1002,
        pjTaskText3 = 1003,
        pjTaskText4 = 1004,
        pjTaskText5 = 1005,
        pjTaskText6 = 1006,
        pjTaskText7 = 1007,
        pjTaskText8 = 1008,
        pjTaskText9 = 1009,
        pjTaskText10 = 1010,
        pjTaskText11 = 1011,
        pjTaskText12 = 1012,
        pjTaskText13 = 1013,
        pjTaskText14 = 1014,
        pjTaskText15 = 1015,
        pjTaskText16 = 1016,
        pjTaskText17 = 1017,
        pjTaskText18 = 1018,
        pjTaskText19 = 1019,
        pjTaskText20 = 1020,
        pjTaskText21 = 1021,
        pjTaskText22 = 1022,
        pjTaskText23 = 1023,
        pjTaskText24 = 1024,
        pjTaskText25 = 1025,
        pjTaskText26 = 1026,
        pjTaskText27 = 1027,
        pjTaskText28 = 1028,
        pjTaskText29 = 1029,
        pjTaskText30 = 1030,
        pjTaskNumber1 = 1101,
        pjTaskNumber2 = 1102,
        pjTaskNumber3 = 1103,
        pjTaskNumber4 = 1104,
        pjTaskNumber5 = 1105,
        pjTaskNumber6 = 1106,
        pjTaskNumber7 = 1107,
        pjTaskNumber8 = 1108,
        pjTaskNumber9 = 1109,
        pjTaskNumber10 = 1110,
        pjTaskNumber11 = 1111,
        pjTaskNumber12 = 1112,
        pjTaskNumber13 = 1113,
        pjTaskNumber14 = 1114,
        pjTaskNumber15 = 1115,
        pjTaskNumber16 = 1116,
        pjTaskNumber17 = 1117,
        pjTaskNumber18 = 1118,
        pjTaskNumber19 = 1119,
        pjTaskNumber20 = 1120,
        pjTaskFlag1 = 1201,
        pjTaskFlag2 = 1202,
        pjTaskFlag3 = 1203,
        pjTaskFlag4 = 1204,
        pjTaskFlag5 = 1205,
        pjTaskFlag6 = 1206,
        pjTaskFlag7 = 1207,
        pjTaskFlag8 = 1208,
        pjTaskFlag9 = 1209,
        pjTaskFlag10 = 1210,
        pjTaskFlag11 = 1211,
        pjTaskFlag12 = 1212,
        pjTaskFlag13 = 1213,
        pjTaskFlag14 = 1214,
        pjTaskFlag15 = 1215,
        pjTaskFlag16 = 1216,
        pjTaskFlag17 = 1217,
        pjTaskFlag18 = 1218,
        pjTaskFlag19 = 1219,
        pjTaskFlag20 = 1220,
    }

    public enum PjCustomField
    {
        pjCustomTaskText1 = 1001,
        pjCustomTaskText2 = 1002,
        pjCustomTaskText3 = 1003,
        pjCustomTaskText4 = 1004,
        pjCustomTaskText5 = 1005,
        pjCustomTaskText6 = 1006,
        pjCustomTaskText7 = 1007,
        pjCustomTaskText8 = 1008,
        pjCustomTaskText9 = 1009,
        pjCustomTaskText10 = 1010,
        pjCustomTaskText11 = 1011,
        pjCustomTaskText12 = 1012,
        pjCustomTaskText13 = 1013,
        pjCustomTaskText14 = 1014,
        pjCustomTaskText15 = 1015,
        pjCustomTaskText16 = 1016,
        pjCustomTaskText17 = 1017,
        pjCustomTaskText18 = 1018,
        pjCustomTaskText19 = 1019,
        pjCustomTaskText20 = 1020,
        pjCustomTaskText21 = 1021,
        pjCustomTaskText22 = 1022,
        pjCustomTaskText23 = 1023,
        pjCustomTaskText24 = 1024,
        pjCustomTaskText25 = 1025,
        pjCustomTaskText26 = 1026,
        pjCustomTaskText27 = 1027,
        pjCustomTaskText28 = 1028,
        pjCustomTaskText29 = 1029,
        pjCustomTaskText30 = 1030,
        pjCustomTaskNumber1 = 1101,
        pjCustomTaskNumber2 = 1102,
        pjCustomTaskNumber3 = 1103,
        pjCustomTaskNumber4 = 1104,
        pjCustomTaskNumber5 = 1105,
        pjCustomTaskNumber6 = 1106,
        pjCustomTaskNumber7 = 1107,
        pjCustomTaskNumber8 = 1108,
        pjCustomTaskNumber9 = 1109,
        pjCustomTaskNumber10 = 1110,
        pjCustomTaskNumber11 = 1111,
        pjCustomTaskNumber12 = 1112,
        pjCustomTaskNumber13 = 1113,
        pjCustomTaskNumber14 = 1114,
        pjCustomTaskNumber15 = 1115,
        pjCustomTaskNumber16 = 1116,
        pjCustomTaskNumber17 = 1117,
        pjCustomTaskNumber18 = 1118,
        pjCustomTaskNumber19 = 1119,
        pjCustomTaskNumber20 = 1120,
        pjCustomTaskFlag1 = 1201,
        pjCustomTaskFlag2 = 1202,
        pjCustomTaskFlag3 = 1203,
        pjCustomTaskFlag4 = 1204,
        pjCustomTaskFlag5 = 1205,
        pjCustomTaskFlag6 = 1206,
        pjCustomTaskFlag7 = 1207,
        pjCustomTaskFlag8 = 1208,
        pjCustomTaskFlag9 = 1209,
        pjCustomTaskFlag10 = 1210,
        pjCustomTaskFlag11 = 1211,
        pjCustomTaskFlag12 = 1212,
        pjCustomTaskFlag13 = 1213,
        pjCustomTaskFlag14 = 1214,
        pjCustomTaskFlag15 = 1215,
        pjCustomTaskFlag16 = 1216,
        pjCustomTaskFlag17 = 1217,
        pjCustomTaskFlag18 = 1218,
        pjCustomTaskFlag19 = 1219,
        pjCustomTaskFlag20 = 1220,
    }

    public enum PjCustomFieldAttribute
    {
        pjFieldAttributeNone = 0,
        pjFieldAttributeFormula = 1,
    }

    public enum PjFieldType
    {
        pjTask = 0,
    }

    public enum PjSummaryCalc
    {
        pjCalcNone = 0,
        pjCalcRollupSum = 1,
        pjCalcFormula = 2,
    }

    public enum PjAlignment
    {
        pjLeft = 0,
        pjCenter = 1,
        pjRight = 2,
    }

    public enum PjCalculation
    {
        pjManual = 0,
        pjAutomatic = 1,
    }

    /// <summary>Constraint types; 0 and 1 are the soft ones (as soon/late as possible), 2 to 7 hold a date.</summary>
    public enum PjConstraint
    {
        pjASAP = 0,
        pjALAP = 1,
        pjMSO = 2,
        pjMFO = 3,
        pjSNET = 4,
        pjSNLT = 5,
        pjFNET = 6,
        pjFNLT = 7,
    }

    public enum PjTaskLinkType
    {
        pjFinishToFinish = 0,
        pjFinishToStart = 1,
        pjStartToFinish = 2,
        pjStartToStart = 3,
    }

    public enum PjViewScreen
    {
        pjGantt = 0,
    }

    public enum PjSaveType
    {
        pjDoNotSave = 0,
        pjSave = 1,
    }

    public enum PjPoolOpen
    {
        pjPromptPool = 0,
    }
}
