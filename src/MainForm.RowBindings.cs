/*
 * Nested handler classes hold the controls, definitions and owning form that the setting rows'
 * WinForms event handlers need, so each handler reads its own fields. Committed edits all follow
 * one path. A selection change, the Enter key, a text commit or an accepted custom-value dialog
 * produces a trimmed value and rejects blanks and the "Enter Custom Value" placeholder. The value
 * is then written into the combo, the custom radio is checked if one exists, and the value is
 * staged by key on the owner. While the owner's isUpdatingUi flag is set, the selection and
 * text-commit handlers do nothing. AdapterInspectionScope turns read failures into notices instead
 * of exceptions.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using Microsoft.Win32;

namespace FennoRio.TcpTweaker;

public sealed partial class MainForm : Form
{
    /// <summary>What the rows of one advanced group card share: the form they stage into.</summary>
    private sealed class AdvancedCardScope
    {
        public MainForm owner = null!;
    }

    /// <summary>
    /// Binds one combo on an advanced card to its item; staging goes to the card scope's owner and
    /// uses item.Key.
    /// </summary>
    private sealed class AdvancedComboBinding
    {
        public AdvancedCardScope cardScope = null!;
        public ComboBox combo = null!;
        public AdvancedGroupItem item = null!;

        internal void OnComboTextCommitted(object? sender, EventArgs e)
        {
            // Skips text changes made while the form fills its own controls, so a refresh does not
            // re-stage values.
            if (cardScope.owner.isUpdatingUi) return;

            var text = combo.Text.Trim();
            // Blank text and the placeholder entry are not values, so nothing is staged for them.
            if (string.IsNullOrWhiteSpace(text) || text.Contains("Enter Custom Value")) return;
            // Text equal to the selected list entry is not treated as a custom value.
            if (combo.SelectedItem?.ToString() == text) return;

            SetCustomValueForCombo(combo, text);
            if (cardScope.owner.advRadioCustom is not null) cardScope.owner.advRadioCustom.Checked = true;
            cardScope.owner.StageSingleAdvancedSetting(item.Key, text);
        }
    }

    private sealed class AdapterInspectionScope
    {
        public List<string> notices = null!;
        public string path = "";
        public NetworkAdapterInfo selected = null!;

        /// <summary>
        /// Checks cancellation before calling read, so a cancelled inspection throws
        /// OperationCanceledException and read never runs. Any other exception from read becomes a
        /// notice of the form "feature: message" and the fallback is returned. For example, feature
        /// "Wi-Fi" with a read that throws "Access denied" adds "Wi-Fi: Access denied" and returns
        /// fallback. The filter lets cancellation thrown inside read propagate.
        /// </summary>
        internal T ReadSafely<T>(Func<T> read, T fallback, string feature)
        {
            var cancellationToken = CommandRunner.InspectionCancellation.Value;
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return read();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                notices.Add(feature + ": " + ex.Message);
                return fallback;
            }
        }

        internal Dictionary<string, DriverPropertyState> ReadDriverProperties() => DriverInspection.Read(path);

        /// <summary>
        /// True only for the selected adapter, matched by Id, and only when it is an 802.11
        /// wireless interface.
        /// </summary>
        internal bool IsSelectedWireless(NetworkInterface candidate) =>
            candidate.Id == selected.Id && candidate.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;

        /// <summary>
        /// This reader and the two below pass only the selected adapter's Id and return
        /// VerifiedOperations' nullable result unchanged.
        /// </summary>
        internal bool? ReadWifi() => VerifiedOperations.ReadWifi(selected.Id);

        internal bool? ReadIpv6() => VerifiedOperations.ReadIpv6(selected.Id);

        internal bool? ReadIpv4() => VerifiedOperations.ReadIpv4(selected.Id);
    }

    private sealed class PresetButtonHandler
    {
        public PresetProfile preset = null!;
        public MainForm owner = null!;

        /// <summary>
        /// Calls ApplyPreset with the preset's Id, selects tab index 0, then shows a modal
        /// information box owned by the form, which opens only after the tab switch.
        /// </summary>
        internal void OnClick(object? sender, EventArgs e)
        {
            owner.ApplyPreset(preset.Id);
            owner.mainTabs.SelectedIndex = 0;
            MessageBox.Show(owner,
                "Preset '" + preset.Title + "' staged!\r\nReview changes in the pending list and click 'Apply Changes'.",
                "Windows Connection Performance Suite",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    private sealed class PresetDescriptionResizer
    {
        public FlowLayoutPanel descPanel = null!;
        public Label lblPresetSub = null!;
        public Label lblPresetDesc = null!;

        internal void OnResize(object? sender, EventArgs e)
        {
            // Label width is the panel's client width minus 20, floored at 120: a 400-pixel panel
            // gives 380, a 100-pixel panel gives 120. Height 0 in MaximumSize leaves height
            // unlimited, so the labels wrap and grow taller. Assigning only on change avoids extra
            // layout passes.
            var width = Math.Max(120, descPanel.ClientSize.Width - 20);
            if (lblPresetSub.MaximumSize.Width != width) lblPresetSub.MaximumSize = new Size(width, 0);
            if (lblPresetDesc.MaximumSize.Width != width) lblPresetDesc.MaximumSize = new Size(width, 0);
        }
    }

    private sealed class SettingRowBinding
    {
        public FlowLayoutPanel labelStack = null!;
        public float scale;
        public Label lblTitle = null!;
        public Label lblSubtitle = null!;
        public MainForm owner = null!;
        public SettingDefinition def = null!;
        public ComboBox combo = null!;
        public Panel rowPanel = null!;
        public Panel comboPanel = null!;
        public Action<SettingDefinition>? onHover;
        public Action setHover = null!;
        public Action clearHover = null!;

        internal void OnLabelStackResize(object? sender, EventArgs e)
        {
            // The margin scales with DPI: at scale 1.5 it is 12, so a 300-pixel stack gives 288,
            // with a floor of 100.
            var width = Math.Max(100, labelStack.ClientSize.Width - (int)(8f * scale));
            if (lblTitle.MaximumSize.Width != width) lblTitle.MaximumSize = new Size(width, 0);
            if (lblSubtitle.MaximumSize.Width != width) lblSubtitle.MaximumSize = new Size(width, 0);
        }

        /// <summary>
        /// Seeds the dialog with the combo text, or with the owner's current value when that text
        /// is blank or the placeholder. On OK with a non-blank result, the trimmed value is set,
        /// the custom radio is checked and the value is staged. On cancel or blank input, a combo
        /// left on the placeholder is moved to the entry matching the current value, or to the
        /// first entry. The using declaration disposes the dialog on every path.
        /// </summary>
        internal void OpenCustomValueDialog()
        {
            var currentValue = owner.GetCurrentValue(def.Key);
            var initialValue = combo.Text;
            if (string.IsNullOrWhiteSpace(initialValue) || initialValue.Contains("Enter Custom Value"))
            {
                initialValue = currentValue;
            }

            using var dialog = new CustomValueDialog(def.DisplayName, def.Description, def.RegistryPath + "\\" + def.ValueName, initialValue, def.AllowedValues);
            if (dialog.ShowDialog(owner) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.CustomValue))
            {
                var value = dialog.CustomValue.Trim();
                SetCustomValueForCombo(combo, value);
                if (owner.radioCustom is not null) owner.radioCustom.Checked = true;
                owner.StageSingleSetting(def.Key, value, def.Category);
                return;
            }

            if (combo.SelectedItem?.ToString()?.Contains("Enter Custom Value") ?? false)
            {
                SelectMatchingOrFirst(combo, currentValue);
            }
        }

        internal void OnCustomButtonClick(object? sender, EventArgs e) => OpenCustomValueDialog();

        /// <summary>
        /// Picking the placeholder opens the dialog instead of staging it. For TcpWindowSize,
        /// compared case-insensitively, an entry containing "Default" sets Rwin to 0, and any other
        /// entry sets Rwin to the number ExtractFirstInt finds in it. This happens before the value
        /// is staged.
        /// </summary>
        internal void OnComboSelectionChanged(object? sender, EventArgs e)
        {
            if (owner.isUpdatingUi || combo.SelectedItem is null) return;

            var value = combo.SelectedItem.ToString() ?? "";
            if (value.Contains("Enter Custom Value"))
            {
                OpenCustomValueDialog();
                return;
            }

            if (def.Key.Equals("TcpWindowSize", StringComparison.OrdinalIgnoreCase))
            {
                if (value.Contains("Default", StringComparison.OrdinalIgnoreCase)) owner.SetRwinValue(0);
                else owner.SetRwinValue(ExtractFirstInt(value, 0));
            }

            if (owner.radioCustom is not null) owner.radioCustom.Checked = true;
            owner.StageSingleSetting(def.Key, value, def.Category);
        }

        /// <summary>
        /// Acts only on Enter. SuppressKeyPress keeps the key from reaching the combo. Unlike the
        /// text-commit handler, this handler ignores isUpdatingUi and does not compare against the
        /// selected entry, so Enter on a listed entry stages it too.
        /// </summary>
        internal void OnComboKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;

            e.SuppressKeyPress = true;
            var value = combo.Text.Trim();
            if (string.IsNullOrWhiteSpace(value) || value.Contains("Enter Custom Value")) return;

            SetCustomValueForCombo(combo, value);
            if (owner.radioCustom is not null) owner.radioCustom.Checked = true;
            owner.StageSingleSetting(def.Key, value, def.Category);
        }

        internal void OnComboTextCommitted(object? sender, EventArgs e)
        {
            if (owner.isUpdatingUi) return;

            var value = combo.Text.Trim();
            if (string.IsNullOrWhiteSpace(value) || value.Contains("Enter Custom Value")) return;
            if (combo.SelectedItem?.ToString() == value) return;

            SetCustomValueForCombo(combo, value);
            if (owner.radioCustom is not null) owner.radioCustom.Checked = true;
            owner.StageSingleSetting(def.Key, value, def.Category);
        }

        internal void SetHover()
        {
            // Both panels get the same pale color. Writing only on change avoids repaints, and
            // onHover is optional here.
            var hoverColor = Color.FromArgb(244, 248, 254);
            if (rowPanel.BackColor != hoverColor) rowPanel.BackColor = hoverColor;
            if (comboPanel.BackColor != hoverColor) comboPanel.BackColor = hoverColor;
            onHover?.Invoke(def);
        }

        /// <summary>
        /// Leave fires when the pointer moves between child controls. Hover therefore stays while
        /// the pointer's screen position is inside either panel, for example when moving from the
        /// row onto its combo. Otherwise both panels go back to Transparent.
        /// </summary>
        internal void ClearHover()
        {
            var pointer = System.Windows.Forms.Cursor.Position;
            var rowBounds = rowPanel.RectangleToScreen(rowPanel.ClientRectangle);
            var comboBounds = comboPanel.RectangleToScreen(comboPanel.ClientRectangle);
            if (rowBounds.Contains(pointer) || comboBounds.Contains(pointer)) return;

            if (rowPanel.BackColor != Color.Transparent) rowPanel.BackColor = Color.Transparent;
            if (comboPanel.BackColor != Color.Transparent) comboPanel.BackColor = Color.Transparent;
        }

        /// <summary>
        /// These handlers call the assigned setHover and clearHover delegates rather than SetHover
        /// and ClearHover, so both delegates must be set before the events fire.
        /// </summary>
        internal void OnHoverEnter(object? sender, EventArgs e) => setHover();

        internal void OnHoverLeave(object? sender, EventArgs e) => clearHover();
    }

    /// <summary>
    /// Uses the same staging handlers as SettingRowBinding, without label resizing or panel hover
    /// coloring.
    /// </summary>
    private sealed class CompactSettingRowBinding
    {
        public MainForm owner = null!;
        public SettingDefinition def = null!;
        public ComboBox combo = null!;
        public Action<SettingDefinition> onHover = null!;

        internal void OpenCustomValueDialog()
        {
            var currentValue = owner.GetCurrentValue(def.Key);
            var initialValue = combo.Text;
            if (string.IsNullOrWhiteSpace(initialValue) || initialValue.Contains("Enter Custom Value"))
            {
                initialValue = currentValue;
            }

            using var dialog = new CustomValueDialog(def.DisplayName, def.Description, def.RegistryPath + "\\" + def.ValueName, initialValue, def.AllowedValues);
            if (dialog.ShowDialog(owner) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.CustomValue))
            {
                var value = dialog.CustomValue.Trim();
                SetCustomValueForCombo(combo, value);
                if (owner.radioCustom is not null) owner.radioCustom.Checked = true;
                owner.StageSingleSetting(def.Key, value, def.Category);
                return;
            }

            if (combo.SelectedItem?.ToString()?.Contains("Enter Custom Value") ?? false)
            {
                SelectMatchingOrFirst(combo, currentValue);
            }
        }

        internal void OnCustomButtonClick(object? sender, EventArgs e) => OpenCustomValueDialog();

        internal void OnComboSelectionChanged(object? sender, EventArgs e)
        {
            if (owner.isUpdatingUi || combo.SelectedItem is null) return;

            var value = combo.SelectedItem.ToString() ?? "";
            if (value.Contains("Enter Custom Value"))
            {
                OpenCustomValueDialog();
                return;
            }

            if (def.Key.Equals("TcpWindowSize", StringComparison.OrdinalIgnoreCase))
            {
                if (value.Contains("Default", StringComparison.OrdinalIgnoreCase)) owner.SetRwinValue(0);
                else owner.SetRwinValue(ExtractFirstInt(value, 0));
            }

            if (owner.radioCustom is not null) owner.radioCustom.Checked = true;
            owner.StageSingleSetting(def.Key, value, def.Category);
        }

        internal void OnComboKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;

            e.SuppressKeyPress = true;
            var value = combo.Text.Trim();
            if (string.IsNullOrWhiteSpace(value) || value.Contains("Enter Custom Value")) return;

            SetCustomValueForCombo(combo, value);
            if (owner.radioCustom is not null) owner.radioCustom.Checked = true;
            owner.StageSingleSetting(def.Key, value, def.Category);
        }

        internal void OnComboTextCommitted(object? sender, EventArgs e)
        {
            if (owner.isUpdatingUi) return;

            var value = combo.Text.Trim();
            if (string.IsNullOrWhiteSpace(value) || value.Contains("Enter Custom Value")) return;
            if (combo.SelectedItem?.ToString() == value) return;

            SetCustomValueForCombo(combo, value);
            if (owner.radioCustom is not null) owner.radioCustom.Checked = true;
            owner.StageSingleSetting(def.Key, value, def.Category);
        }

        /// <summary>
        /// onHover is invoked without a null check, so it must be assigned before hover events
        /// fire.
        /// </summary>
        internal void OnHover(object? sender, EventArgs e) => onHover(def);
    }
}
