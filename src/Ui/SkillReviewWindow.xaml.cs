/*
 * Shows one editable row per note, each with a checkbox for every skill in SkillCatalog, so the
 * user can assign notes to skills. A custom skill added while the window is open gets a checkbox
 * in every existing row. On Save, each note's trimmed, non-blank text is added to Result under
 * every skill key checked in its row. Cancel leaves Result empty and closes with false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using SELTERO.Addin.Services;

namespace SELTERO.Addin.Ui
{
    public partial class SkillReviewWindow : Window
    {
        /// <summary>
        /// Holds one note's text box, the panel that shows its checkboxes, and a map from skill key
        /// to checkbox that OnSave reads.
        /// </summary>
        private sealed class NoteRow
        {
            public TextBox Text;
            public WrapPanel Boxes;
            public readonly Dictionary<string, CheckBox> ByKey = new Dictionary<string, CheckBox>();
        }

        private readonly List<NoteRow> _rows = new List<NoteRow>();
        /// <summary>
        /// A copy of the catalog taken at construction. Custom skills added in this window are
        /// appended to it.
        /// </summary>
        private readonly List<Skill> _skills;

        /// <summary>skill key -> notes the user kept for it (after edits).</summary>
        public Dictionary<string, List<string>> Result { get; } = new Dictionary<string, List<string>>();

        public SkillReviewWindow(IEnumerable<string> notes)
        {
            InitializeComponent();
            _skills = new List<Skill>(SkillCatalog.All);
            // Null notes are treated as an empty list. With no rows, a grey placeholder text is
            // shown instead.
            foreach (string n in notes ?? Enumerable.Empty<string>()) AddRow(n);
            if (_rows.Count == 0)
                rows_panel.Children.Add(new TextBlock
                {
                    Text = "No notes to review.",
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88)),
                });
        }

        private void AddRow(string note)
        {
            var border = new Border
            {
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xEE, 0xEE, 0xEE)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(2, 6, 2, 8),
            };
            var stack = new StackPanel();

            var textBox = new TextBox
            {
                Text = note ?? "",
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                Margin = new Thickness(0, 0, 0, 4),
            };
            stack.Children.Add(textBox);

            var boxes = new WrapPanel();
            var row = new NoteRow { Text = textBox, Boxes = boxes };
            foreach (Skill s in _skills)
                boxes.Children.Add(MakeCheckBox(row, s));
            stack.Children.Add(boxes);

            border.Child = stack;
            rows_panel.Children.Add(border);
            _rows.Add(row);
        }

        private CheckBox MakeCheckBox(NoteRow row, Skill s)
        {
            var cb = new CheckBox
            {
                Content = s.Label,
                Margin = new Thickness(0, 0, 12, 2),
                ToolTip = string.IsNullOrEmpty(s.Guidance) ? null : s.Guidance,
            };
            // OnSave reads the checkboxes through ByKey; the WrapPanel only displays them.
            row.ByKey[s.Key] = cb;
            return cb;
        }

        private void OnAddSkill(object sender, RoutedEventArgs e)
        {
            var name = (new_skill_box.Text ?? "").Trim();
            if (name.Length == 0) return;
            // A null key means the name was blank or already taken, which is reported to the user.
            // The new skill starts with empty guidance.
            string key = SkillCatalog.AddCustom(name, "");
            if (key == null)
            {
                MessageBox.Show(this, "That skill name is blank or already exists.",
                    "Add custom skill", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Skill created = SkillCatalog.Get(key);
            _skills.Add(created);
            // Each existing row gets a checkbox for the new skill, so it can be ticked for any
            // note.
            foreach (NoteRow row in _rows)
                row.Boxes.Children.Add(MakeCheckBox(row, created));
            new_skill_box.Clear();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            foreach (NoteRow row in _rows)
            {
                // The text is read from the box at save time, so the user's edits are what is
                // stored. Notes left blank are dropped.
                string noteText = (row.Text.Text ?? "").Trim();
                if (noteText.Length == 0) continue;
                foreach (KeyValuePair<string, CheckBox> kv in row.ByKey)
                {
                    if (kv.Value.IsChecked != true) continue;
                    // A key's list is created on its first checked note. A note checked under keys
                    // k1 and k2 ends up as {k1: [note], k2: [note]}.
                    if (!Result.TryGetValue(kv.Key, out List<string> bucket))
                        Result[kv.Key] = bucket = new List<string>();
                    bucket.Add(noteText);
                }
            }
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
