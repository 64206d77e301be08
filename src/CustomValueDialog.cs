/*
 * Provides a modal dialog for entering one custom setting value, plus a record that formats backup
 * entries for a list. The constructor builds five stacked rows: a header showing the target, a
 * description, a text box pre-filled from the cleaned current value, suggestion buttons, and
 * Apply/Cancel. CleanInitialValue reduces display strings such as "0 (Off)" to their bare value,
 * both for the initial text and for clicked suggestions. ValidateInput runs on every edit, at the
 * end of construction and on Apply, and keeps the status label and the Apply button in step.
 * Callers read the trimmed result through CustomValue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker;

public sealed class CustomValueDialog : Form
{
    private readonly TextBox txtValue;
    private readonly Label lblValidation;
    private readonly Button btnApply;
    private readonly Button btnCancel;
    /// <summary>
    /// Kept for validation: a target starting with "netsh:" switches on the stricter character
    /// rule.
    /// </summary>
    private readonly string originalTarget;

    /// <summary>
    /// Trimmed the same way ValidateInput trims, so the value returned is the value that was
    /// checked.
    /// </summary>
    public string CustomValue => txtValue.Text.Trim();

    public CustomValueDialog(string displayName, string description, string target, string currentValue, string[]? suggestedValues = null)
    {
        originalTarget = target;
        Text = "Custom Setting Value — " + displayName;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(600, 440);
        BackColor = Theme.Canvas;
        Font = Theme.BodyFont;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(18, 14, 18, 14),
            BackColor = Theme.Canvas
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76)); // Header
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 82)); // description
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 80)); // Input section
        // The other rows are fixed at 76+82+80+50 = 288 px, so inside 440 minus 28 px of vertical
        // padding this row gets the remaining 124 px, less child margins.
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // Suggestion buttons
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); // buttons

        // Header Panel
        var pnlHeader = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Navy, Padding = new Padding(14, 10, 14, 10) };
        var lblTitle = new Label
        {
            Text = "⚙ Custom Value: " + displayName,
            Font = Theme.CardTitleFont,
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(12, 10)
        };
        var lblTarget = new Label
        {
            Text = "Target / Source: " + target,
            Font = Theme.SmallFont,
            ForeColor = Theme.Turquoise,
            AutoSize = true,
            Location = new Point(14, 42)
        };
        pnlHeader.Controls.AddRange(new Control[] { lblTitle, lblTarget });
        root.Controls.Add(pnlHeader, 0, 0);

        // Description panel
        var pnlDesc = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(12, 8, 12, 8), Margin = new Padding(0, 8, 0, 6) };
        var lblDesc = new Label
        {
            Text = string.IsNullOrWhiteSpace(description) ? "Configure a custom value for this network parameter." : description,
            Font = Theme.SmallFont,
            ForeColor = Theme.DarkText,
            Dock = DockStyle.Fill,
            AutoEllipsis = true
        };
        pnlDesc.Controls.Add(lblDesc);
        root.Controls.Add(pnlDesc, 0, 1);

        // Input Section
        var pnlInput = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) };
        var lblInputLabel = new Label
        {
            Text = "Enter Custom Value (Current: " + (string.IsNullOrWhiteSpace(currentValue) ? "Default" : currentValue) + "):",
            Font = Theme.BodyBoldFont,
            ForeColor = Theme.Navy,
            Location = new Point(0, 2),
            AutoSize = true
        };
        txtValue = new TextBox
        {
            Font = Theme.TabFont,
            ForeColor = Theme.Navy,
            BackColor = Color.White,
            Location = new Point(0, 26),
            Width = 320,
            Margin = new Padding(5)
        };
        // Blank or "Unavailable" current values start the box empty, which leaves Apply disabled
        // after the final ValidateInput call.
        var cleanInitial = CleanInitialValue(currentValue);
        txtValue.Text = cleanInitial;
        // With the text selected, typing replaces the pre-filled value instead of appending to it.
        txtValue.SelectAll();

        // This initial text is overwritten by the ValidateInput call at the end of the
        // constructor.
        lblValidation = new Label
        {
            Text = "✓ Ready to stage",
            Font = Theme.SmallFont,
            ForeColor = Theme.Turquoise,
            Location = new Point(330, 32),
            AutoSize = true
        };
        txtValue.TextChanged += (_, _) => ValidateInput();
        Theme.ApplyTextBoxInnerPadding(txtValue, 5);
        pnlInput.Controls.AddRange(new Control[] { lblInputLabel, txtValue, lblValidation });
        root.Controls.Add(pnlInput, 0, 2);

        // Suggestions Panel
        var pnlSuggest = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(10, 8, 10, 8), Margin = new Padding(0, 4, 0, 8) };
        var lblSuggestTitle = new Label { Text = "Quick Standard & Reference Values (click to populate):", Font = Theme.BodyBoldFont, ForeColor = Theme.Muted, Dock = DockStyle.Top, Height = 20 };
        var flowSuggest = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = true };

        if (suggestedValues != null && suggestedValues.Length > 0)
        {
            foreach (var opt in suggestedValues)
            {
                // Blank entries, and any entry containing "Custom" in any letter case, get no
                // button.
                if (string.IsNullOrWhiteSpace(opt) || opt.Contains("Custom", StringComparison.OrdinalIgnoreCase))
                    continue;
                var btnOpt = new Button { Text = opt, Font = Theme.SmallFont, BackColor = Theme.Canvas, ForeColor = Theme.Navy, FlatStyle = FlatStyle.Flat, AutoSize = true, Margin = new Padding(2, 2, 4, 4), Cursor = Cursors.Hand };
                btnOpt.FlatAppearance.BorderColor = Theme.Border;
                btnOpt.Click += (_, _) =>
                {
                    // The suggestion is cleaned like the initial value, so "1 (On)" fills in "1".
                    // Setting Text fires TextChanged, which revalidates.
                    txtValue.Text = CleanInitialValue(opt);
                    txtValue.Focus();
                    txtValue.SelectAll();
                };
                flowSuggest.Controls.Add(btnOpt);
            }
        }
        else
        {
            flowSuggest.Controls.Add(new Label { Text = "Any valid integer, DWORD, or protocol token supported by Windows can be entered.", Font = Theme.SmallFont, ForeColor = Theme.Muted, AutoSize = true });
        }
        // The Fill panel is added before the Top-docked title. WinForms docks the last-added
        // control first, so the title takes its 20 px strip and the list fills the rest.
        pnlSuggest.Controls.Add(flowSuggest);
        pnlSuggest.Controls.Add(lblSuggestTitle);
        root.Controls.Add(pnlSuggest, 0, 3);

        // Button Flow
        var flowBtns = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 4, 0, 0) };
        btnCancel = Theme.CreateButton("Cancel", Theme.Surface, Theme.DarkText, true, 34);
        btnCancel.DialogResult = DialogResult.Cancel;
        // Setting DialogResult on a modal form ends it; Close is called as well.
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        
        btnApply = Theme.CreateButton("✔ Apply Custom Value", Theme.Turquoise, Color.White, false, 34);
        btnApply.DialogResult = DialogResult.OK;
        // Apply is disabled while the input is invalid, and the handler checks again before
        // accepting.
        btnApply.Click += (_, _) =>
        {
            if (ValidateInput())
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        };

        // The flow runs right to left, so Apply, added first, sits at the right edge with Cancel
        // to its left.
        flowBtns.Controls.AddRange(new Control[] { btnApply, btnCancel });
        root.Controls.Add(flowBtns, 0, 4);

        Controls.Add(root);
        // Enter triggers Apply and Esc triggers Cancel.
        AcceptButton = btnApply;
        CancelButton = btnCancel;
        ValidateInput();
    }

    /// <summary>
    /// Traces: "Unavailable" gives "", "0 (Off)" gives "0", "Mode: 12" gives "12", "-1 (Auto)"
    /// gives "-1", and "enabled" comes back trimmed and unchanged.
    /// </summary>
    private static string CleanInitialValue(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw.Equals("Unavailable", StringComparison.OrdinalIgnoreCase))
            return "";
        var val = raw.Trim();
        // Handle "0 (Off)" by extracting the leading number
        var matchNumber = Regex.Match(val, @"^(-?\d+)\s*\(");
        if (matchNumber.Success) return matchNumber.Groups[1].Value;
        // Handle "Mode: 12" or key: value formats by extracting trailing numerical segment
        var matchTrailing = Regex.Match(val, @":\s*(-?\d+)\s*$");
        if (matchTrailing.Success) return matchTrailing.Groups[1].Value;
        // Falls back to any leading integer, so "1500 bytes" gives "1500". Text with no leading
        // digits is returned as-is.
        var matchAnyInt = Regex.Match(val, @"^-?\d+");
        if (matchAnyInt.Success) return matchAnyInt.Value;
        return val;
    }

    /// <summary>
    /// Returns whether the trimmed text is acceptable, and reflects the answer in the label text
    /// and colour and in btnApply.Enabled.
    /// </summary>
    private bool ValidateInput()
    {
        var val = txtValue.Text.Trim();
        if (string.IsNullOrWhiteSpace(val))
        {
            lblValidation.Text = "⚠ Value cannot be empty";
            lblValidation.ForeColor = Color.DarkGoldenrod;
            btnApply.Enabled = false;
            return false;
        }

        if (originalTarget.StartsWith("netsh:", StringComparison.OrdinalIgnoreCase))
        {
            // Allows only letters, digits, underscore and hyphen, so "disabled" or "-1" passes
            // while "1.5" or "a b" fails. Non-netsh targets accept any non-empty text.
            if (!Regex.IsMatch(val, @"^[a-zA-Z0-9_-]+$"))
            {
                lblValidation.Text = "⚠ Netsh parameters must be alphanumeric";
                lblValidation.ForeColor = Color.Crimson;
                btnApply.Enabled = false;
                return false;
            }
        }

        lblValidation.Text = "✓ Ready to stage";
        lblValidation.ForeColor = Theme.Turquoise;
        btnApply.Enabled = true;
        return true;
    }
}

public sealed record BackupListItem(string FilePath, BackupSnapshot Snapshot)
{
    /// <summary>
    /// The text a list control shows: the timestamp to the second, the machine name, the snapshot
    /// id and the number of Recovery entries.
    /// </summary>
    public override string ToString() => $"{Snapshot.Timestamp:yyyy-MM-dd HH:mm:ss} | {Snapshot.MachineName} | ID: {Snapshot.Id} ({Snapshot.Recovery.Count} values)";
}
