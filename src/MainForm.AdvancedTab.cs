/*
 * Builds the Advanced Settings tab page, laid out as a one-column table with four auto-sized rows:
 * an instruction banner, a receive-window card, two columns of parameter group cards, and a help
 * label. The receive-window card wires its preset chips, byte text box and slider to SetRwinValue,
 * ApplyCustomAdvRwinByteInput and OnAdvRwinSliderChanged; this method only creates controls and
 * hooks their events. Group cards come from BuildAdvancedGroupBox, one per entry in
 * Catalog.AdvancedGroupsLeft and Catalog.AdvancedGroupsRight. The partial class also declares the
 * form-wide fields for the other tabs, so control references assigned while building one tab are
 * reachable from the form's other handlers.
 */
using System.Drawing;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FennoRio.TcpTweaker;


public sealed partial class MainForm : Form
{

    /// <summary>
    /// Set once when the form is constructed, because the field is readonly.
    /// </summary>
    private readonly bool isAdministrator;
    private readonly AppState appState;
    private bool isUpdatingUi;
    private readonly MouseWheelMessageFilter mouseWheelFilter;

    // Root layout
    private GradientHeaderPanel headerPanel;
    private Label adminBadge;
    private Button elevateButton;
    private HorizontalTabMenu mainSectionMenu;
    private TabControl mainTabs;
    private StatusStrip statusStrip;
    private ToolStripStatusLabel statusLabel;
    private ToolStripStatusLabel pendingCountLabel;

    // TCP Network Selection
    private ModernGroupCard adapterCard;
    private ComboBox adapterCombo;
    private CheckBox dontModifyAdaptersCheck;
    private CheckBox modifyAllAdaptersCheck;
    private Label adapterIpLabel;
    
    private TrackBar speedSlider;
    private Label speedValueLabel;
    private Label speedHintLabel;

    private TrackBar rwinSlider;
    private Label rwinValueLabel;
    private Label rwinDetailLabel;
    private TextBox rwinBytesBox;

    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase, so lookups differing only in letter case reach the
    /// same combo box; the same holds for the advanced, gaming and driver dictionaries below.
    /// </summary>
    private readonly Dictionary<string, ComboBox> tcpControlCombos = new(StringComparer.OrdinalIgnoreCase);
    private TextBox mtuBox;
    private Button testMtuButton;

    private RadioButton radioWindowsDefault, radioCurrent, radioOptimal, radioCustom;

    // Pending changes panel
    private ListBox pendingListBox;
    private Button applyPendingButton, clearPendingButton;

    // Advanced Settings
    private ModernGroupCard executionControlCard;
    private readonly Dictionary<string, ComboBox> advancedControlCombos = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The advanced tab keeps its own RWIN slider, labels and text box, separate from the
    /// rwinSlider group above, so each tab's controls are updated through its own set of fields.
    /// </summary>
    private TrackBar advRwinSlider;
    private Label advRwinValueLabel;
    private Label advRwinDetailLabel;
    private TextBox advRwinBytesBox;

    private RadioButton advRadioWindowsDefault, advRadioCurrent, advRadioOptimal, advRadioCustom;
    private Label advHelpLabel;
    private Label advPendingSummaryLabel;

    // Tab: TCP BDP Calculator & Throughput Analyzer
    private TextBox bdpSpeedBox;
    private ComboBox bdpSpeedUnitCombo;
    private TextBox bdpLatencyBox;
    private Label bdpResultMbLabel;
    private Label bdpResultRwinLabel;
    private Label bdpAutoTuningLabel;
    private Label bdpFormulaLabel;
    private Label bdpThroughputLabel;
    private Label bdpLatencyStatusLabel;
    private Label bdpPendingSummaryLabel;
    private Button bdpTestPingButton;
    private Button bdpCalculateButton;

    private readonly Dictionary<string, ComboBox> gamingControlCombos = new(StringComparer.OrdinalIgnoreCase);
    private Label gamingSettingHelpLabel;

    // Network Adapter Info
    private DataGridView adapterInfoGrid;

    // Ping / Latency Test
    private DataGridView pingGrid;
    private Button startPingButton;

    // MTU & Performance Benchmarks
    private ProgressBar mtuProgressBar;
    private Label mtuResultLabel;
    private Label bufferbloatGradeLabel;
    private Label bufferbloatDetailLabel;
    private Button bufferbloatRunButton;

    // Dual-Stack Test
    private DataGridView dualStackGrid;
    private Label dualStackResultLabel;
    private Button dualStackRunButton;

    // Connection State
    private DataGridView socketSummaryGrid;
    private Button socketRefreshButton;

    // Speed Test
    private Label speedTestServerLabel;
    private Label speedTestClientIpLabel;
    private Label speedTestDownloadValLabel;
    private Label speedTestDownloadSubLabel;
    private Label speedTestUploadValLabel;
    private Label speedTestUploadSubLabel;
    private Label speedTestLatencyValLabel;
    private Label speedTestLatencySubLabel;
    private Label speedTestJitterValLabel;
    private Label speedTestJitterSubLabel;
    private Label speedTestBufferbloatValLabel;
    private Label speedTestBufferbloatSubLabel;
    private ProgressBar speedTestProgressBar;
    private Label speedTestStatusLabel;
    private Button speedTestStartButton;
    private Button speedTestStopButton;
    private Button speedTestCopyButton;
    private Button speedTestApplyTweaksButton;
    private Label speedTestGradeBadge;
    private Label speedTestGradeSummary;
    private FlowLayoutPanel speedTestAdvicePanel;
    private DataGridView speedTestGrid;
    private ComboBox speedTestDurationCombo;
    private CancellationTokenSource speedTestCts;
    private SpeedTestReport lastSpeedTestReport;

    // Backups & Audit Log
    private ListBox backupsListBox;
    private TextBox auditLogTextBox;

    // Export & Diff Viewer
    private DataGridView diffGrid;
    private Button diffCompareButton;

    // DNS Over HTTPS Manager
    private ComboBox dnsPresetCombo;
    private TextBox primaryDnsBox;
    private TextBox secondaryDnsBox;

    // Hosts File Editor & Ad Blocker

    private TextBox hostsEditorBox;
    private Label hostsStatusLabel;

    // QoS Policies
    private ListBox qosActiveListBox;

    // Tab: Network Drivers & Offloading
    private readonly Dictionary<string, ComboBox> driverControlCombos = new(StringComparer.OrdinalIgnoreCase);
    private Label driverSubKeyLabel;

    // Tab: Diagnostics & Protection
    private DataGridView wifiGrid;
    private Label wifiScanStatusLabel;
    private CheckBox wifiScanCheckBox;

    // Tab: IPv6 / Stack Flags & Control
    private Label ipv6StateLabel;
    private Label ipv4StateLabel;
    private Label routePrecedenceLabel;
    private Button toggleIpv6Btn;
    private Button toggleIpv4Btn;
    private Button switchToPureIpv4Btn;
    private Button switchToPureIpv6Btn;
    private Button enableDualStackBtn;
    private Button preferIpv4Btn;
    private Button preferIpv6Btn;
    
    /// <summary>
    /// These three flags start as null, a third state that is neither true nor false, until code
    /// assigns them.
    /// </summary>
    private bool? ipv6BindingState = null;
    private bool? ipv4BindingState = null;
    private bool? ipv4PrecedenceState = null;

    // Splash screen
    private readonly SplashScreenForm splashScreen;

    // Background inspection cancellation
    private CancellationTokenSource? inspectionCancellation;
    private readonly ToolStripButton cancelInspectionButton;

    // Hosts editor draft state
    private readonly HostsEditState hostsEdits;

    /// <summary>
    /// Case-insensitive keys, as in the combo dictionaries; the field is reassignable, so the whole
    /// map can be swapped out rather than only edited in place.
    /// </summary>
    private Dictionary<string, DriverPropertyState> driverStates = new(StringComparer.OrdinalIgnoreCase);
    private string inspectedDriverPath = string.Empty;
    private bool? wifiAutoconfig = null;

    private TabPage BuildAdvancedSettingsTab()
    {
        var page = new TabPage("⚙\uFE0F Advanced Settings")
        {
            BackColor = Theme.Canvas,
            Padding = new Padding(8),
            AutoScroll = true
        };

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            RowCount = 4,
            ColumnCount = 1
        };
        // One AutoSize row for each of the four cells filled below: banner at row 0, RWIN card at
        // 1, group columns at 2, inspector at 3.
        for (int row = 0; row < 4; row++)
        {
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        InstructionCard banner = Theme.CreateInstructionBanner(
            "Advanced Network Parameters & Host Resolution Tuning",
            "1. Fine-tune DNS priority, TTL caching, Type of Service (QoS), and network throttling.  2. Keep RWIN slider at 'Default (Auto)' unless diagnosing specific bandwidth limitations.  3. Choose 'Optimal' to stage workload presets for review, then click 'Apply Changes'.",
            Theme.Navy);
        root.Controls.Add(banner, 0, 0);

        // RWIN card
        var rwinCard = new ModernGroupCard
        {
            Title = "TCP Receive Window (RWIN Auto-Tuning & Allocation)",
            Icon = "📶",
            AccentColor = Theme.Cobalt,
            BadgeText = "Dynamic Stack",
            Dock = DockStyle.Fill
        };

        var rwinLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 3
        };
        // Three rows for the header, slider and bottom bar, each sized to its content.
        rwinLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rwinLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rwinLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var rwinHeader = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty
        };
        rwinHeader.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rwinHeader.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rwinHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        var titleFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true
        };
        titleFlow.Controls.Add(new Label
        {
            Text = "TCP Receive Window (RWIN):",
            Font = Theme.SectionFont,
            ForeColor = Theme.Navy,
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0)
        });
        advRwinValueLabel = new Label
        {
            Text = "Default (Auto / Dynamic)",
            Font = Theme.BodyBoldFont,
            ForeColor = Theme.Cobalt,
            AutoSize = true,
            Margin = new Padding(6, 4, 0, 0)
        };
        titleFlow.Controls.Add(advRwinValueLabel);
        rwinHeader.Controls.Add(titleFlow, 0, 0);

        // RightToLeft flow places the first control added at the right edge, so the Default chip
        // ends up rightmost and the byte text box leftmost; WrapContents lets the row break onto
        // extra lines when the card is narrow.
        var presetFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = true
        };

        // Local factory so that every chip gets the same surface colour, height of 28, padding and
        // click wiring; rightMargin defaults to 2, and only the Set chip passes 4 to leave a wider
        // gap before the text box.
        Button CreateRwinChip(string text, Color accent, Action onClick, int rightMargin = 2)
        {
            var chip = Theme.CreateButton(text, Theme.Surface, accent, true, 28);
            chip.Padding = new Padding(6, 2, 6, 2);
            chip.Margin = new Padding(2, 2, rightMargin, 2);
            chip.Click += (_, _) => onClick();
            return chip;
        }

        var defaultChip = CreateRwinChip("↺ Default", Theme.Muted, () => SetRwinValue(0));
        // 1073741823 is 2^30 - 1, one byte under 1 GiB.
        var maxChip = CreateRwinChip("⬆ Max (1 GB)", Theme.Orange, () => SetRwinValue(1073741823));
        // 67108864 = 64 × 1024 × 1024 and 16777216 = 16 × 1024 × 1024.
        var chip64Mb = CreateRwinChip("64 MB", Theme.Cobalt, () => SetRwinValue(67108864));
        var chip16Mb = CreateRwinChip("16 MB", Theme.Cobalt, () => SetRwinValue(16777216));
        // The 64 KB chip passes 65535 (2^16 - 1), not 65536, while the Min chip passes 16384 = 16
        // × 1024.
        var chip64Kb = CreateRwinChip("64 KB", Theme.Cobalt, () => SetRwinValue(65535));
        var minChip = CreateRwinChip("Min (16 KB)", Theme.Turquoise, () => SetRwinValue(16384));
        // Unlike the other chips, Set takes no fixed value and hands off to
        // ApplyCustomAdvRwinByteInput, which Enter in the text box also triggers.
        var setChip = CreateRwinChip("✓ Set", Theme.Cobalt, ApplyCustomAdvRwinByteInput, 4);

        advRwinBytesBox = new TextBox
        {
            Text = "Default",
            Width = 105,
            Font = Theme.BodyBoldFont,
            TextAlign = HorizontalAlignment.Center,
            Margin = new Padding(4, 3, 2, 2)
        };
        advRwinBytesBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Marks the Enter key as handled so it does not also reach the text box as a key
                // press, then applies the typed value just as the Set chip does.
                e.SuppressKeyPress = true;
                ApplyCustomAdvRwinByteInput();
            }
        };

        presetFlow.Controls.AddRange(new Control[] { defaultChip, maxChip, chip64Mb, chip16Mb, chip64Kb, minChip, setChip, advRwinBytesBox });
        rwinHeader.Controls.Add(presetFlow, 0, 1);
        rwinLayout.Controls.Add(rwinHeader, 0, 0);

        // The slider works on positions rather than byte counts: its range runs from 0 to the last
        // index of RwinSteps, and it starts at position 0.
        advRwinSlider = new TrackBar
        {
            Minimum = 0,
            Maximum = RwinSteps.Length - 1,
            Value = 0,
            TickStyle = TickStyle.BottomRight,
            Dock = DockStyle.Fill,
            Height = 34
        };
        // ValueChanged fires whenever Value changes, including changes made from code, so any
        // programmatic move of the slider also runs OnAdvRwinSliderChanged.
        advRwinSlider.ValueChanged += (_, _) => OnAdvRwinSliderChanged();
        rwinLayout.Controls.Add(advRwinSlider, 0, 1);

        var rwinBottomBar = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Margin = Padding.Empty
        };
        // The two columns split the bar 55/45, with the tick guide on the left and the detail
        // label on the right.
        rwinBottomBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
        rwinBottomBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));

        var advRwinTicksGuide = new Label
        {
            Text = "Default (Auto)  |  Min (16 KB)  |  64 KB  |  256 KB  |  1 MB  |  4 MB  |  16 MB (Auto-Tuning)  |  64 MB  |  256 MB  |  Max (1 GB)",
            Font = Theme.SmallFont,
            ForeColor = Theme.Muted,
            AutoSize = true,
            Margin = new Padding(0, 2, 8, 2)
        };
        rwinBottomBar.Controls.Add(advRwinTicksGuide, 0, 0);

        advRwinDetailLabel = new Label
        {
            Text = "Windows Auto-Tuning manages RWIN dynamically (No registry override).",
            Font = Theme.SmallFont,
            ForeColor = Theme.Muted,
            AutoSize = true,
            TextAlign = ContentAlignment.TopRight,
            Dock = DockStyle.Fill,
            Margin = new Padding(8, 2, 0, 2)
        };

        // Keep both labels wrapping within their column widths.
        rwinBottomBar.SizeChanged += (_, _) =>
        {
            // The handler is attached before advRwinDetailLabel is added to the bar, but it only
            // runs on later size changes, and by then both labels exist.
            int barWidth = rwinBottomBar.ClientSize.Width;
            // Widths of 40 or less, such as during early layout passes, are ignored so the labels
            // keep their previous limits.
            if (barWidth <= 40)
            {
                return;
            }

            // Each label is capped at a width slightly below its column share, with a 120 px
            // floor; for example, an 800 px bar gives 424 for the guide and 344 for the detail,
            // and a 200 px bar gives 120 for both.
            int guideWidth = Math.Max(120, (int)(barWidth * 0.53));
            int detailWidth = Math.Max(120, (int)(barWidth * 0.43));
            // MaximumSize is only assigned when the computed width differs, so a resize that
            // leaves the caps unchanged does not set the property again; a height of 0 leaves
            // height unbounded so the AutoSize labels can wrap onto more lines.
            if (advRwinTicksGuide.MaximumSize.Width != guideWidth)
            {
                advRwinTicksGuide.MaximumSize = new Size(guideWidth, 0);
            }
            if (advRwinDetailLabel.MaximumSize.Width != detailWidth)
            {
                advRwinDetailLabel.MaximumSize = new Size(detailWidth, 0);
            }
        };
        rwinBottomBar.Controls.Add(advRwinDetailLabel, 1, 0);
        rwinLayout.Controls.Add(rwinBottomBar, 0, 2);

        rwinCard.Controls.Add(rwinLayout);
        root.Controls.Add(rwinCard, 0, 1);

        // Advanced parameter groups in two columns
        var groupColumns = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 0, 4, 0)
        };
        groupColumns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        groupColumns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

        // Row count follows the catalog list length, and cards are added without an explicit cell,
        // so they fill rows in catalog order.
        var leftColumn = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = Catalog.AdvancedGroupsLeft.Count,
            AutoSize = true,
            BackColor = Color.Transparent
        };
        leftColumn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        foreach (AdvancedGroupDefinition group in Catalog.AdvancedGroupsLeft)
        {
            ModernGroupCard card = BuildAdvancedGroupBox(group);
            // Left cards have an 8 px right margin and right cards an 8 px left margin, giving a
            // 16 px gap between the two 50% columns.
            card.Margin = new Padding(0, 0, 8, 12);
            card.Dock = DockStyle.Fill;
            leftColumn.Controls.Add(card);
        }
        groupColumns.Controls.Add(leftColumn, 0, 0);

        var rightColumn = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = Catalog.AdvancedGroupsRight.Count,
            AutoSize = true,
            BackColor = Color.Transparent
        };
        rightColumn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        foreach (AdvancedGroupDefinition group in Catalog.AdvancedGroupsRight)
        {
            ModernGroupCard card = BuildAdvancedGroupBox(group);
            card.Margin = new Padding(8, 0, 0, 12);
            card.Dock = DockStyle.Fill;
            rightColumn.Controls.Add(card);
        }
        groupColumns.Controls.Add(rightColumn, 1, 0);
        root.Controls.Add(groupColumns, 0, 2);

        // Live parameter inspector
        var inspectorCard = new ModernGroupCard
        {
            Title = "Advanced Registry Parameter Inspector & Live Reference",
            Icon = "💡",
            AccentColor = Theme.Cobalt,
            BadgeText = "Live Parameter Inspector",
            Dock = DockStyle.Fill,
            AutoSize = true
        };
        // AutoEllipsis cuts off text that does not fit inside the label, and MinimumSize keeps the
        // inspector at least 72 px tall even while its text is short.
        advHelpLabel = new Label
        {
            Text = "Hover over or select any advanced parameter above to view its registry path, default value, and optimization details.",
            Font = Theme.BodyFont,
            ForeColor = Theme.DarkText,
            BackColor = Theme.NoticeBackground,
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(12, 10, 12, 10),
            Dock = DockStyle.Fill,
            MinimumSize = new Size(0, 72),
            AutoEllipsis = true
        };
        inspectorCard.Controls.Add(advHelpLabel);
        root.Controls.Add(inspectorCard, 0, 3);

        advRadioWindowsDefault = new RadioButton();
        advRadioCurrent = new RadioButton();
        advRadioOptimal = new RadioButton();
        advRadioCustom = new RadioButton();
        advPendingSummaryLabel = new Label();

        page.Controls.Add(root);
        return page;
    }
}
