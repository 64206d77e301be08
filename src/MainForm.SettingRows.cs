/*
 * Builds the rows of the settings screens and stages what the user picks in them as pending
 * changes. BuildAdvancedGroupBox and AddModernSettingRow build DPI-scaled two-column rows, and
 * BuildSettingRow builds a fixed-pixel compact row. Each row's drop-down is stored in a dictionary
 * keyed by setting key, so the preset and batch-staging methods can later find it by key. Every
 * staging path compares the new value case-insensitively with GetCurrentValue and writes a pending
 * entry or removes it. UpdatePendingListUi then refreshes the pending list. The RWIN helpers keep
 * the advanced slider, its labels and the byte box in step with the basic RWIN controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm
{
    /// <summary>
    /// Returns a card holding a two-column table with one row per group item: label text on the
    /// left, and a drop-down plus a Custom... button on the right. All rows of the card share one
    /// AdvancedCardScope, while each row gets its own AdvancedComboBinding for committing on leave.
    /// </summary>
    private ModernGroupCard BuildAdvancedGroupBox(AdvancedGroupDefinition groupDef)
    {
        var card = new ModernGroupCard
        {
            Title = groupDef.GroupTitle,
            Icon = groupDef.Icon,
            AccentColor = groupDef.AccentColor ?? Theme.Cobalt,
            ItemCount = groupDef.Items.Count,
            Dock = DockStyle.Fill,
            AutoSize = true
        };

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = groupDef.Items.Count,
            AutoSize = true,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 2, 0, 2)
        };
        // Label column takes 48% of the width and the value column 52%, so the drop-downs line up
        // across every row of the card.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));

        // Scale is relative to 96 DPI and never drops below 1.0.
        // Example: at 144 DPI the scale is 1.5 and rowMinimumHeight is 117.
        // Mono's runtime lacks Control.DeviceDpi, so the screen DPI is read through a Graphics.
        float modernScale; using (var screen = Graphics.FromHwnd(IntPtr.Zero)) modernScale = Math.Max(1.0f, screen.DpiX / 96.0f);
        int rowMinimumHeight = (int)Math.Round(78 * modernScale);

        var cardScope = new AdvancedCardScope { owner = this };
        for (int i = 0; i < groupDef.Items.Count; i++)
        {
            var item = groupDef.Items[i];
            // AutoSize rows let a row grow when its subtitle wraps onto more lines.
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var rowPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding((int)(15 * modernScale), (int)(13 * modernScale), (int)(15 * modernScale), (int)(13 * modernScale)),
                Margin = new Padding((int)Math.Round(5 * modernScale)),
                MinimumSize = new Size(0, rowMinimumHeight)
            };

            var labelStack = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.Transparent
            };

            var lblTitle = new Label
            {
                Text = item.FormattedDisplayName,
                Font = Theme.BodyBoldFont,
                ForeColor = Theme.DarkText,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 1)
            };
            var lblSubtitle = new Label
            {
                Text = !string.IsNullOrWhiteSpace(item.Subtitle) ? item.Subtitle : item.Key,
                Font = Theme.SmallFont,
                ForeColor = Theme.Muted,
                AutoSize = true,
                Margin = new Padding(0)
            };

            labelStack.Controls.Add(lblTitle);
            labelStack.Controls.Add(lblSubtitle);

            // Replaces the row's minimum height with the label stack's height plus 26 scaled
            // pixels, which equals the top and bottom padding. A 40 px stack at scale 1.0 gives
            // 66, which also lowers the starting minimum of 78.
            labelStack.SizeChanged += (_, _) =>
            {
                rowPanel.MinimumSize = new Size(0, labelStack.Height + (int)(26 * modernScale));
            };

            rowPanel.Controls.Add(labelStack);

            var comboPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding((int)(13 * modernScale), (int)(15 * modernScale), (int)(17 * modernScale), (int)(15 * modernScale)),
                Margin = new Padding((int)Math.Round(5 * modernScale)),
                MinimumSize = new Size(0, rowMinimumHeight)
            };

            var comboTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = Padding.Empty
            };
            comboTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The second column has a fixed width of 106 scaled pixels for the Custom... button,
            // and the drop-down fills whatever width is left.
            comboTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (int)Math.Round(106 * modernScale)));
            comboTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = Theme.BodyFont,
                FlatStyle = FlatStyle.Standard,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Height = 30,
                BackColor = Theme.Surface,
                ForeColor = Theme.DarkText
            };

            foreach (var av in item.AllowedValues)
                combo.Items.Add(av);
            // The sentinel entry is always last, after the allowed values. The selection,
            // Enter-key and batch-staging code all look for its "Enter Custom Value" text.
            combo.Items.Add("[✎ Enter Custom Value...]");

            // Registers the combo under the item key so SetAdvancedSettingsPreset and
            // StageAdvancedSelections can reach it later. A second item with the same key replaces
            // the first one's entry.
            advancedControlCombos[item.Key] = combo;

            var customBtn = Theme.CreateButton("Custom...", Theme.Surface, Theme.Cobalt, true, 32);
            customBtn.Font = Theme.SmallBoldFont;
            customBtn.AutoSize = false;
            customBtn.Padding = new Padding(2, 0, 2, 0);
            customBtn.Height = 32;
            customBtn.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            customBtn.Margin = new Padding(5, 1, 2, 1);

            EventHandler openCustomDialog = (_, _) =>
            {
                // The dialog starts from the live value from GetCurrentValue, not from whatever
                // the combo shows. On OK the value is written into the combo and then staged. On
                // cancel nothing changes.
                var cur = GetCurrentValue(item.Key);
                using var dlg = new CustomValueDialog(item.LabelText.TrimEnd(' ', ':'), item.Description, item.RegistryOrSource, cur, item.AllowedValues);
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    SetCustomValueForCombo(combo, dlg.CustomValue);
                    StageSingleAdvancedSetting(item.Key, dlg.CustomValue);
                }
            };
            customBtn.Click += openCustomDialog;

            Action setHover = () => OnAdvancedItemHover(item);
            // Puts back the generic help text. The null check covers calls made before the help
            // label has been created.
            Action clearHover = () => { if (advHelpLabel != null) advHelpLabel.Text = "Hover over any advanced setting row to preview its registry path, impact, baseline/optimal values, and safety notes."; };

            // Moving the pointer from a panel onto one of its child controls raises MouseLeave on
            // the panel, so each child also sets the hover again to keep the help text in place.
            rowPanel.MouseEnter += (_, _) => setHover();
            rowPanel.MouseLeave += (_, _) => clearHover();
            labelStack.MouseEnter += (_, _) => setHover();
            lblTitle.MouseEnter += (_, _) => setHover();
            lblSubtitle.MouseEnter += (_, _) => setHover();

            comboPanel.MouseEnter += (_, _) => setHover();
            comboPanel.MouseLeave += (_, _) => clearHover();
            combo.MouseEnter += (_, _) => setHover();
            combo.MouseLeave += (_, _) => clearHover();
            // Keyboard focus arriving by Tab shows the same help text as a mouse hover.
            combo.Enter += (_, _) => setHover();
            customBtn.MouseEnter += (_, _) => setHover();
            customBtn.MouseLeave += (_, _) => clearHover();

            combo.SelectedIndexChanged += (_, _) =>
            {
                // Set while SetAdvancedSettingsPreset fills the combos programmatically, so that
                // bulk selections are not each staged here one at a time.
                if (isUpdatingUi) return;
                // The "Enter Custom Value" entry opens the Custom... dialog and stages nothing itself.
                if (combo.Text.Contains("Enter Custom Value")) openCustomDialog(combo, EventArgs.Empty);
                else StageSingleAdvancedSetting(item.Key, combo.Text.Trim());
            };

            combo.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Keeps the Enter key from being passed on to the control once the value is
                    // staged. The "Enter Custom Value" entry (left by a cancelled dialog) is no value.
                    e.SuppressKeyPress = true;
                    if (!combo.Text.Contains("Enter Custom Value")) StageSingleAdvancedSetting(item.Key, combo.Text.Trim());
                }
            };
            // Leaving the combo commits text that differs from the selected item.
            combo.Leave += new AdvancedComboBinding { cardScope = cardScope, combo = combo, item = item }.OnComboTextCommitted;

            comboTable.Controls.Add(combo, 0, 0);
            comboTable.Controls.Add(customBtn, 1, 0);

            comboPanel.Controls.Add(comboTable);
            table.Controls.Add(rowPanel, 0, i);
            table.Controls.Add(comboPanel, 1, i);
        }

        card.Controls.Add(table);
        return card;
    }

    /// <summary>
    /// Fills the shared help label with the item's display name, key, source, baseline and optimal
    /// values, and impact text. It does nothing if the label does not exist.
    /// </summary>
    private void OnAdvancedItemHover(AdvancedGroupItem item)
    {
        if (advHelpLabel == null) return;
        advHelpLabel.Text =
            $"📌 {item.FormattedDisplayName}  [{item.Key}]\r\n" +
            $"📂 Registry / Source: {item.RegistryOrSource}\r\n" +
            $"⚙️ Baseline value: {item.DefaultValue}     |     ⚡ Optimal: {item.OptimalValue}\r\n" +
            $"💡 Impact: {item.Description}";
    }

    /// <summary>
    /// Selects the optimal or the baseline value in every advanced combo and stages or unstages
    /// each item against its current value. It then sets the RWIN value to 16777216 for optimal or
    /// 0 for baseline, which the slider code shows as "Default".
    /// </summary>
    private void SetAdvancedSettingsPreset(bool optimal)
    {
        // Blocks the combos' SelectedIndexChanged staging while selections are changed here. The
        // finally block clears the flag even if staging throws.
        isUpdatingUi = true;
        try
        {
            foreach (var group in Catalog.AdvancedGroupsLeft.Concat(Catalog.AdvancedGroupsRight))
            {
                foreach (var item in group.Items)
                {
                    string targetVal = optimal ? item.OptimalValue : item.DefaultValue;
                    // An item without a registered combo is still staged, only no selection is
                    // shown for it.
                    if (advancedControlCombos.TryGetValue(item.Key, out var combo))
                        SelectMatchingOrFirst(combo, targetVal);

                    var cur = GetCurrentValue(item.Key);
                    if (!targetVal.Equals(cur, StringComparison.OrdinalIgnoreCase))
                    {
                        // Items whose source path contains Parameters\Interfaces are staged
                        // against the selected adapter's name. Everything else, including
                        // interface items when no adapter is selected, goes to "Global".
                        string targetAdapterName = item.RegistryOrSource.Contains("Parameters\\Interfaces") && selectedAdapter != null ? selectedAdapter.Name : "Global";
                        pendingChanges[item.Key] = CreatePendingChange(item.Key, group.GroupTitle, item.LabelText.TrimEnd(' ', ':'), targetAdapterName, cur, targetVal);
                    }
                    else
                    {
                        // When the current value already equals the target, any earlier pending
                        // entry for the key is dropped, so re-applying a preset cleans up the
                        // list.
                        pendingChanges.Remove(item.Key);
                    }
                }
            }

            if (optimal)
                SetRwinValue(16777216);
            else
                SetRwinValue(0);
        }
        finally
        {
            isUpdatingUi = false;
        }
        // Runs once after the flag is cleared rather than once per item.
        UpdatePendingListUi();
    }

    /// <summary>
    /// Stages a single value for a key, with category as the fallback when the key is in neither
    /// catalog list. Choosing a value that matches the current one removes the key's pending entry,
    /// so returning to the original value cancels it.
    /// </summary>
    private void StageSingleSetting(string key, string newVal, string category = "TCP Receive Window (RWIN)")
    {
        // These two strings are placeholder readings, not values that can be written, so selecting
        // them is ignored.
        if (newVal == "Unavailable" || newVal == "Mixed") return;

        var cur = GetCurrentValue(key);
        if (!newVal.Equals(cur, StringComparison.OrdinalIgnoreCase))
        {
            // Global settings are searched before adapter settings, so a key present in both takes
            // its name, category and path from the global definition.
            var def = Catalog.GlobalSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                 ?? Catalog.AdapterSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            var name = def?.DisplayName ?? key;
            var cat = def?.Category ?? category;
            // The change targets the selected adapter only when the definition's RegistryPath
            // starts with "adapter" and an adapter is selected. An unknown key compares as false
            // and goes to "Global".
            string targetAdapterName = (def?.RegistryPath.StartsWith("adapter", StringComparison.OrdinalIgnoreCase) == true) && selectedAdapter != null ? selectedAdapter.Name : "Global";
            pendingChanges[key] = CreatePendingChange(key, cat, name, targetAdapterName, cur, newVal);
            UpdatePendingListUi();
        }
        else
        {
            pendingChanges.Remove(key);
            UpdatePendingListUi();
        }
    }

    /// <summary>
    /// Same rules as StageSingleSetting, except that unknown keys fall back to the "Advanced
    /// Settings" category. This is the path used by the advanced combos and their custom dialog.
    /// </summary>
    private void StageSingleAdvancedSetting(string key, string newVal)
    {
        if (newVal == "Unavailable" || newVal == "Mixed") return;

        var cur = GetCurrentValue(key);
        if (!newVal.Equals(cur, StringComparison.OrdinalIgnoreCase))
        {
            var def = Catalog.GlobalSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                 ?? Catalog.AdapterSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            var name = def?.DisplayName ?? key;
            var cat = def?.Category ?? "Advanced Settings";
            string targetAdapterName = (def?.RegistryPath.StartsWith("adapter", StringComparison.OrdinalIgnoreCase) == true) && selectedAdapter != null ? selectedAdapter.Name : "Global";
            pendingChanges[key] = CreatePendingChange(key, cat, name, targetAdapterName, cur, newVal);
            UpdatePendingListUi();
        }
        else
        {
            pendingChanges.Remove(key);
            UpdatePendingListUi();
        }
    }

    /// <summary>
    /// Stages the shown text of every registered advanced combo in one pass and refreshes the
    /// pending list once. Empty text and the custom-value sentinel are skipped.
    /// </summary>
    private void StageAdvancedSelections()
    {
        foreach (var kv in advancedControlCombos)
        {
            string key = kv.Key;
            var combo = kv.Value;
            var val = combo.Text.Trim();
            if (val.Contains("Enter Custom Value")) continue;

            var cur = GetCurrentValue(key);
            // Unlike the single-setting methods, a value equal to the current one is skipped here
            // rather than removing an existing pending entry for the key.
            if (!string.IsNullOrEmpty(val) && !val.Equals(cur, StringComparison.OrdinalIgnoreCase))
            {
                var def = Catalog.GlobalSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                     ?? Catalog.AdapterSettings.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
                var name = def?.DisplayName ?? key;
                var cat = def?.Category ?? "Advanced Settings";
                string targetAdapterName = (def?.RegistryPath.StartsWith("adapter", StringComparison.OrdinalIgnoreCase) == true) && selectedAdapter != null ? selectedAdapter.Name : "Global";
                pendingChanges[key] = CreatePendingChange(key, cat, name, targetAdapterName, cur, val);
            }
        }
        UpdatePendingListUi();
    }

    /// <summary>
    /// Adds one DPI-scaled row at rowIdx to the given table, with the same geometry as the rows in
    /// BuildAdvancedGroupBox. The combo is registered in dict, and the row's events are handled by
    /// one SettingRowBinding instead of closures.
    /// </summary>
    private void AddModernSettingRow(TableLayoutPanel table, int rowIdx, SettingDefinition def, Dictionary<string, ComboBox> dict, Action<SettingDefinition>? onHover = null)
    {
        // Mono's runtime lacks Control.DeviceDpi, so the screen DPI is read through a Graphics.
        float modernScale; using (var screen = Graphics.FromHwnd(IntPtr.Zero)) modernScale = Math.Max(1.0f, screen.DpiX / 96.0f);
        // Example: at 120 DPI the scale is 1.25, so the minimum row height is 78 * 1.25 = 97.5,
        // which rounds to 98.
        int rowMinimumHeight = (int)Math.Round(78 * modernScale);
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var rowPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Padding = new Padding((int)(15 * modernScale), (int)(13 * modernScale), (int)(15 * modernScale), (int)(13 * modernScale)),
            Margin = new Padding((int)Math.Round(5 * modernScale)),
            MinimumSize = new Size(0, rowMinimumHeight)
        };

        var labelStack = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.Transparent
        };

        var lblTitle = new Label
        {
            Text = def.DisplayName,
            Font = Theme.BodyBoldFont,
            ForeColor = Theme.DarkText,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 1)
        };
        // Falls back to the registry path and value name joined by a backslash when the definition
        // has no description.
        string subtitle = !string.IsNullOrWhiteSpace(def.Description) ? def.Description : $"{def.RegistryPath}\\{def.ValueName}";
        var lblSubtitle = new Label
        {
            Text = subtitle,
            Font = Theme.SmallFont,
            ForeColor = Theme.Muted,
            AutoSize = true,
            Margin = new Padding(0)
        };

        labelStack.Controls.Add(lblTitle);
        labelStack.Controls.Add(lblSubtitle);

        labelStack.SizeChanged += (_, _) =>
        {
            rowPanel.MinimumSize = new Size(0, labelStack.Height + (int)(26 * modernScale));
        };

        rowPanel.Controls.Add(labelStack);

        var comboPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Padding = new Padding((int)(13 * modernScale), (int)(15 * modernScale), (int)(17 * modernScale), (int)(15 * modernScale)),
            Margin = new Padding((int)Math.Round(5 * modernScale)),
            MinimumSize = new Size(0, rowMinimumHeight)
        };

        var comboTable = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = Padding.Empty
        };
        comboTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        comboTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (int)Math.Round(106 * modernScale)));
        comboTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = Theme.BodyFont,
            FlatStyle = FlatStyle.Standard,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Height = 30,
            BackColor = Theme.Surface,
            ForeColor = Theme.DarkText
        };

        foreach (var v in def.AllowedValues)
            combo.Items.Add(v);
        combo.Items.Add("[✎ Enter Custom Value...]");

        // The caller picks which dictionary holds the combo, so the same builder can serve
        // different sections that are looked up separately.
        dict[def.Key] = combo;
        
        var customBtn = Theme.CreateButton("Custom...", Theme.Surface, Theme.Cobalt, true, 32);
        customBtn.Font = Theme.SmallBoldFont;
        customBtn.AutoSize = false;
        customBtn.Padding = new Padding(2, 0, 2, 0);
        customBtn.Height = 32;
        customBtn.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        customBtn.Margin = new Padding(5, 1, 2, 1);

        // The binding stages the combo, opens the custom-value dialog from the Custom... button or
        // the "Enter Custom Value" entry, and highlights the row while the pointer is over it.
        var binding = new SettingRowBinding { labelStack = labelStack, scale = modernScale, lblTitle = lblTitle, lblSubtitle = lblSubtitle, owner = this, def = def, combo = combo, rowPanel = rowPanel, comboPanel = comboPanel, onHover = onHover };
        // These delegates point the binding's hover callbacks at its own methods. They are
        // assigned after construction because the object initializer cannot refer to the binding
        // itself.
        binding.setHover = binding.SetHover;
        binding.clearHover = binding.ClearHover;
        labelStack.SizeChanged += binding.OnLabelStackResize;
        customBtn.Click += binding.OnCustomButtonClick;
        combo.SelectedIndexChanged += binding.OnComboSelectionChanged;
        combo.KeyDown += binding.OnComboKeyDown;
        combo.Leave += binding.OnComboTextCommitted;

        rowPanel.MouseEnter += binding.OnHoverEnter;
        rowPanel.MouseLeave += binding.OnHoverLeave;
        labelStack.MouseEnter += binding.OnHoverEnter;
        lblTitle.MouseEnter += binding.OnHoverEnter;
        lblSubtitle.MouseEnter += binding.OnHoverEnter;

        comboPanel.MouseEnter += binding.OnHoverEnter;
        comboPanel.MouseLeave += binding.OnHoverLeave;
        combo.MouseEnter += binding.OnHoverEnter;
        combo.MouseLeave += binding.OnHoverLeave;
        combo.Enter += binding.OnHoverEnter;
        customBtn.MouseEnter += binding.OnHoverEnter;
        customBtn.MouseLeave += binding.OnHoverLeave;

        comboTable.Controls.Add(combo, 0, 0);
        comboTable.Controls.Add(customBtn, 1, 0);

        comboPanel.Controls.Add(comboTable);
        table.Controls.Add(rowPanel, 0, rowIdx);
        table.Controls.Add(comboPanel, 1, rowIdx);
    }

    /// <summary>
    /// Builds a compact row with fixed pixel positions and no DPI scaling. The label sits on top,
    /// with the combo at x 0 (148 wide), the button at x 152 (66 wide, ending at 218), and the
    /// description from x 224 across 330 px of the 560 px panel.
    /// </summary>
    private Control BuildSettingRow(SettingDefinition def, Dictionary<string, ComboBox> dict, Action<SettingDefinition>? onHover = null)
    {
        var panel = new Panel { Width = 560, Height = 52, Margin = new Padding(0, 2, 0, 2) };
        var lbl = new Label
        {
            Text = def.DisplayName,
            Font = Theme.BodyBoldFont,
            ForeColor = Theme.Navy,
            Location = new Point(0, 1),
            AutoSize = true
        };
        var combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = Theme.BodyFont,
            Location = new Point(0, 21),
            Width = 148
        };

        foreach (var v in def.AllowedValues)
            combo.Items.Add(v);
        combo.Items.Add("[✎ Enter Custom Value...]");

        dict[def.Key] = combo;
        
        var customBtn = Theme.CreateButton("Custom...", Theme.Surface, Theme.Cobalt, true, 26);
        customBtn.Font = Theme.SmallBoldFont;
        customBtn.Location = new Point(152, 20);
        customBtn.Width = 66;

        // The binding stages the combo and opens the custom-value dialog from the Custom... button or
        // the "Enter Custom Value" entry.
        var binding = new CompactSettingRowBinding { owner = this, def = def, combo = combo, onHover = onHover ?? (_ => { }) };
        customBtn.Click += binding.OnCustomButtonClick;
        combo.SelectedIndexChanged += binding.OnComboSelectionChanged;
        combo.KeyDown += binding.OnComboKeyDown;
        combo.Leave += binding.OnComboTextCommitted;

        if (onHover != null)
        {
            combo.MouseEnter += binding.OnHover;
            lbl.MouseEnter += binding.OnHover;
            customBtn.MouseEnter += binding.OnHover;
        }

        var desc = new Label
        {
            Text = def.Description,
            Font = Theme.SmallFont,
            ForeColor = Theme.Muted,
            Location = new Point(224, 2),
            Size = new Size(330, 48)
        };

        panel.Controls.AddRange(new Control[] { lbl, combo, customBtn, desc });
        return panel;
    }

    /// <summary>
    /// Passed as the onHover callback for gaming rows. It shows the definition's category, full
    /// registry path, default and gaming values, and description in the gaming help label.
    /// </summary>
    private void OnGamingSettingHover(SettingDefinition def)
    {
        gamingSettingHelpLabel.Text =
            $"📌 {def.DisplayName}\r\n\r\n" +
            $"Category: {def.Category}\r\n" +
            $"Registry / Source: {def.RegistryPath}\\{def.ValueName}\r\n" +
            $"Default Value: {def.DefaultValue}\r\n" +
            $"Gaming Recommended: {def.GamingValue}\r\n\r\n" +
            $"Explanation:\r\n{def.Description}";
    }

    /// <summary>
    /// Reads the advanced RWIN byte box. Empty text, "default" in any case, or "0" resets to 0. Any
    /// other text has its first integer clamped to between 16384 and 1073741823.
    /// </summary>
    private void ApplyCustomAdvRwinByteInput()
    {
        if (advRwinBytesBox == null) return;
        var val = advRwinBytesBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(val) || val.Equals("default", StringComparison.OrdinalIgnoreCase) || val == "0")
        {
            SetRwinValue(0);
        }
        else
        {
            // Text with no integer gives -1, which the lower clamp raises to 16384. So "abc" and
            // "8000" both apply 16384, while "20000 bytes" applies 20000.
            int n = ExtractFirstInt(val, -1);
            if (n < 16384) n = 16384;
            if (n > 1073741823) n = 1073741823;
            SetRwinValue(n);
        }
    }

    private void OnAdvRwinSliderChanged()
    {
        if (advRwinSlider == null) return;
        int idx = advRwinSlider.Value;
        // Indexes outside RwinSteps are ignored, so a slider whose range is larger than the step
        // table cannot index past it.
        if (idx < 0 || idx >= RwinSteps.Length) return;

        var step = RwinSteps[idx];
        if (advRwinValueLabel != null) advRwinValueLabel.Text = step.DisplayText;
        if (advRwinDetailLabel != null) advRwinDetailLabel.Text = step.DetailText;
        // Step value 0 appears as "Default" in the byte box, matching the text that
        // ApplyCustomAdvRwinByteInput treats as a reset.
        if (advRwinBytesBox != null) advRwinBytesBox.Text = step.Value == 0 ? "Default" : step.Value.ToString();

        // The basic slider and its labels are written only when their index differs, so a second
        // call with the same index leaves the basic controls alone.
        if (rwinSlider != null && rwinSlider.Value != idx)
        {
            rwinSlider.Value = idx;
            if (rwinValueLabel != null) rwinValueLabel.Text = step.DisplayText;
            if (rwinDetailLabel != null) rwinDetailLabel.Text = step.DetailText;
            if (rwinBytesBox != null) rwinBytesBox.Text = step.Value == 0 ? "Default" : step.Value.ToString();
        }
    }

    /// <summary>
    /// The advanced slider has no sync logic of its own, and all of the work is done by
    /// SyncRwinSliderWithCurrent.
    /// </summary>
    private void SyncAdvRwinSliderWithCurrent()
    {
        SyncRwinSliderWithCurrent();
    }
}
