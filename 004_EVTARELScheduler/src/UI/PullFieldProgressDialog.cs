/*
 * Declares a Windows Forms dialog that pulls field progress and holds its state: the target
 * project, the loaded cloud project and merged rows, caches for attachment counts and drawings,
 * and the controls for filtering, reviewing and applying rows. The constructor fixes the target
 * project and an optional task to preselect, builds the controls, then leaves data loading to the
 * form's Load event, so it starts only once the form is shown.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using System.Net.Http;
using EVTAREL.Scheduler.Models;
using EVTAREL.Scheduler.Services;

namespace EVTAREL.Scheduler.UI
{
    public partial class PullFieldProgressDialog : Form
    {
        private readonly Project _project;
        /// <summary>
        /// Captured once at construction; stays null whenever _project is null, because of the
        /// null-conditional access.
        /// </summary>
        private readonly string _projectPath;
        private CloudProjectDto _cloudProject;
        private bool _isLoadingCloud = false;
        private bool _isMerging = false;
        private ComboBox cboProjects;
        private PillButton btnFetch;
        private ComboBox cboStatusDate;
        private bool _isLoadingDates = false;
        /// <summary>
        /// Starts as an empty list, so code that reads the rows before any load sees no rows rather
        /// than null.
        /// </summary>
        private List<MergedTaskRow> _allRows = new List<MergedTaskRow>();
        
        // Cache attachment counts from cloud so grid doesn't query disk on every filter
        private Dictionary<string, int> _cachedAttachSummary = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Cache of task_id → drawing attachment list for PDF embedding in BOQ
        private Dictionary<string, List<DrawingAttachmentDto>> _cachedTaskDrawings =
            new Dictionary<string, List<DrawingAttachmentDto>>(StringComparer.OrdinalIgnoreCase);
        // COM RCWs allocated by RefreshGridFilter that must outlive the grid binding.
        private readonly List<Microsoft.Office.Interop.MSProject.Task> _heldTaskRcws = new List<Microsoft.Office.Interop.MSProject.Task>();
        // Cached to avoid COM round-trip on every filter click
        private string _cachedProjectFilePath = null;
        private string _preselectTaskId = null;
        private System.Windows.Forms.Panel pnlToolbar;
        private PillButton btnSelectChanged;
        private PillButton btnSelectAll;
        private PillButton btnDeselectAll;
        private CheckBox chkFilterChangedOnly;
        private PillButton btnAiPhotoScan;
        private PillButton btnPareto;
        private DataGridView gridProgress;
        private TextBox txtDetailNotes;
        private Panel pnlPhotoStrip;
        private Label lblNoPhotos;
        private Font _gridBoldFont;
        private ToolTip _photoToolTip;
        private System.Windows.Forms.CheckBox chkUpdateText2;
        private System.Windows.Forms.CheckBox chkAppendNotes;
        private CheckBox chkAckOnServer;
        private System.Windows.Forms.CheckBox chkSyncAttachments;
        private System.Windows.Forms.CheckBox chkUpdateBOQ;
        private System.Windows.Forms.ProgressBar prgLoading;
        private System.Windows.Forms.Label lblStatusMessage;
        private System.Windows.Forms.Label lblSummaryBadge;
        private PillButton btnReject;
        private PillButton btnApply;
        private PillButton btnCancel;
        private Panel pnlFilter;
        private Panel pnlDetails;
        private FlowLayoutPanel pnlOptions;
        private Panel pnlBottom;
        private Label lblPhotosTag;
        /// <summary>x of the line between the notes and the photos in pnlDetails.</summary>
        private int detailsDivider;
        private AiPhotoScanSessionMeta _lastAiPhotoScanMeta = null;

        /// <summary>Optional preselection when dialog is opened for one task (e.g. status card pull).</summary>
        public PullFieldProgressDialog(Project project = null, string preselectTaskId = null)
        {
            // Each null-conditional step lets a missing add-in, application or active project
            // yield null instead of throwing, so _project can be null here.
            _project = project ?? Globals.ThisAddIn?.Application?.ActiveProject;
            _projectPath = _project?.FullName;
            // Normalizes the id so null, empty and whitespace-only inputs all become the empty
            // string, and a later check only needs to test for empty.
            _preselectTaskId = (preselectTaskId ?? string.Empty).Trim();
            InitializeComponent();
            // The async lambda runs as a void event handler, so the Load event does not wait for
            // loading, and the dialog stays responsive during each await.
            this.Load += async (s, e) => await InitializeDataAsync();
        }
    }
}
