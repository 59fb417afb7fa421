/*
 * Modal dialog that creates or edits an alert rule and hands the result back through Rule. When
 * given an existing rule, it copies that rule's values into the controls by matching combo box
 * content or tags. On save it validates the text, builds a new AlertRule from the controls, parses
 * the thresholds, and then closes with a true result. Which threshold inputs are visible depends
 * on the selected condition type; this is refreshed on each selection change and once when the
 * window has loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PlcAnalyzer.Models;

namespace PlcAnalyzer.Views
{
    /// <summary>
    /// AlertRuleDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class AlertRuleDialog : Window
    {
        /// <summary>
        /// Assigned during save just before the thresholds are checked, so a failed threshold check
        /// leaves it set while the dialog stays open; only a true dialog result marks a completed
        /// save. It is always a new object, so the caller must restore fields the dialog does not
        /// edit, such as the rule id.
        /// </summary>
        public AlertRule? Rule { get; private set; }

        public AlertRuleDialog(AlertRule? existingRule = null)
        {
            InitializeComponent();

            // With a rule, the controls are prefilled and the title reads as editing; without one,
            // the controls keep their XAML defaults.
            if (existingRule != null)
            {
                this.Title = "アラートルール編集";
                LoadRule(existingRule);
            }
            else
            {
                this.Title = "新規アラートルール";
            }

            // ダイアログ表示後にUI初期化
            this.Loaded += (s, e) => ConditionTypeComboBox_SelectionChanged(null, null);
        }

        /// <summary>
        /// Selects combo items by text: the device type against each item's Content, and the
        /// condition type and priority against each item's Tag through the enum's ToString. When no
        /// item matches, that combo's selection is left unchanged. Null thresholds become empty
        /// text.
        /// </summary>
        private void LoadRule(AlertRule rule)
        {
            RuleNameTextBox.Text = rule.RuleName;
            DescriptionTextBox.Text = rule.Description;
            IsEnabledCheckBox.IsChecked = rule.IsEnabled;

            // デバイスタイプ
            foreach (ComboBoxItem item in DeviceTypeComboBox.Items)
            {
                if (item.Content?.ToString() == rule.DeviceType)
                {
                    DeviceTypeComboBox.SelectedItem = item;
                    break;
                }
            }

            DeviceAddressTextBox.Text = rule.DeviceAddress;

            // 条件タイプ
            foreach (ComboBoxItem item in ConditionTypeComboBox.Items)
            {
                if (item.Tag?.ToString() == rule.ConditionType.ToString())
                {
                    ConditionTypeComboBox.SelectedItem = item;
                    break;
                }
            }

            ThresholdValueTextBox.Text = rule.ThresholdValue?.ToString() ?? "";
            ThresholdValue2TextBox.Text = rule.ThresholdValue2?.ToString() ?? "";

            // 優先度
            foreach (ComboBoxItem item in PriorityComboBox.Items)
            {
                if (item.Tag?.ToString() == rule.Priority.ToString())
                {
                    PriorityComboBox.SelectedItem = item;
                    break;
                }
            }

            // 通知方法
            PopupNotificationCheckBox.IsChecked = rule.NotificationMethod?.Contains("Popup") == true;
        }

        /// <summary>
        /// Also invoked with null arguments from the Loaded handler, so it uses neither sender nor
        /// e.
        /// </summary>
        private void ConditionTypeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
        {
            // UIコンポーネントが初期化されていない場合はスキップ
            if (ThresholdLabel == null)
                return;

            if (ConditionTypeComboBox.SelectedItem is ComboBoxItem item)
            {
                string conditionType = item.Tag?.ToString() ?? "";
                // Everything is hidden first, so a tag outside the three cases leaves all
                // threshold inputs hidden; for example, switching from Range to ThresholdAbove
                // hides the second threshold and shows only the first.
                HideAllConditionFields();

                switch (conditionType)
                {
                    case "ThresholdAbove":
                        ThresholdLabel.Text = "閾値（この値を超えたらアラート）:";
                        ThresholdLabel.Visibility = Visibility.Visible;
                        ThresholdValueTextBox.Visibility = Visibility.Visible;
                        break;

                    case "ThresholdBelow":
                        ThresholdLabel.Text = "閾値（この値を下回ったらアラート）:";
                        ThresholdLabel.Visibility = Visibility.Visible;
                        ThresholdValueTextBox.Visibility = Visibility.Visible;
                        break;

                    // Range is the only case that shows the second threshold, matching the save
                    // handler, which reads that value only for Range.
                    case "Range":
                        ThresholdLabel.Text = "閾値（範囲の上限）:";
                        ThresholdLabel.Visibility = Visibility.Visible;
                        ThresholdValueTextBox.Visibility = Visibility.Visible;
                        Threshold2Label.Visibility = Visibility.Visible;
                        ThresholdValue2TextBox.Visibility = Visibility.Visible;
                        break;
                }
            }
        }

        /// <summary>
        /// すべての閾値入力フィールドを非表示にする
        /// </summary>
        private void HideAllConditionFields()
        {
            ThresholdLabel.Visibility = Visibility.Collapsed;
            ThresholdValueTextBox.Visibility = Visibility.Collapsed;
            Threshold2Label.Visibility = Visibility.Collapsed;
            ThresholdValue2TextBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Validation stops at the first problem, shows a warning and keeps the dialog open,
        /// checking in this order: blank name, blank address, unparsable first threshold,
        /// unparsable second threshold.
        /// </summary>
        private void SaveButton_Click(object? sender, RoutedEventArgs? e)
        {
            // バリデーション
            if (string.IsNullOrWhiteSpace(RuleNameTextBox.Text))
            {
                MessageBox.Show("ルール名を入力してください。", "入力エラー",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(DeviceAddressTextBox.Text))
            {
                MessageBox.Show("デバイスアドレスを入力してください。", "入力エラー",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Missing combo selections fall back to D, ThresholdAbove and Medium, and a null
                // IsChecked counts as enabled; Enum.Parse throws on a tag that is not a member
                // name, which the catch below reports.
                Rule = new AlertRule
                {
                    RuleName = RuleNameTextBox.Text,
                    Description = DescriptionTextBox.Text,
                    IsEnabled = IsEnabledCheckBox.IsChecked ?? true,
                    DeviceType = (DeviceTypeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "D",
                    DeviceAddress = DeviceAddressTextBox.Text,
                    ConditionType = Enum.Parse<ConditionType>(
                        (ConditionTypeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ThresholdAbove"),
                    Priority = Enum.Parse<Priority>(
                        (PriorityComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Medium"),
                    NotificationMethod = PopupNotificationCheckBox.IsChecked == true ? "Popup" : "None"
                };

                var conditionTag = (ConditionTypeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

                // Threshold値をチェック
                if (!string.IsNullOrWhiteSpace(ThresholdValueTextBox.Text))
                {
                    if (double.TryParse(ThresholdValueTextBox.Text, out var thresholdValue))
                    {
                        Rule.ThresholdValue = thresholdValue;
                    }
                    else
                    {
                        MessageBox.Show("閾値は数値で入力してください。", "入力エラー",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // ThresholdValue2値をチェック（Range条件の場合のみ）
                if (conditionTag == "Range" && !string.IsNullOrWhiteSpace(ThresholdValue2TextBox.Text))
                {
                    if (double.TryParse(ThresholdValue2TextBox.Text, out var thresholdValue2))
                    {
                        Rule.ThresholdValue2 = thresholdValue2;
                    }
                    else
                    {
                        MessageBox.Show("第2閾値は数値で入力してください。", "入力エラー",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // A true DialogResult is what makes the caller's ShowDialog return true, and the
                // caller requires that before using Rule.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"入力エラー:\n{ex.Message}", "エラー",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs? e)
        {
            // A false result makes the caller skip saving; Rule keeps whatever it held.
            DialogResult = false;
            Close();
        }
    }
}
