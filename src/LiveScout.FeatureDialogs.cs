/*
 * Builds the main form's feature dialogs for target workflow edits, custom role weights, score
 * explanations and player similarity, plus the feature bar whose buttons open them. Every dialog
 * comes from FeatureDialog, which returns a header, body and footer for the caller to fill before
 * ShowDialog. Target edits and removals change a copy of workspace.Data, pass it to
 * workspace.Commit and then call SyncShortlist. Custom roles are read and written as a
 * tab-separated file, and a saved role becomes the active model through SetModel and Recalculate.
 * Similarity results are written into the player table's Similarity and Match coverage columns and
 * cleared again by ClearSimilarity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal partial class LiveScout : Form
{
    /// <summary>
    /// Opens one dialog for either a single target or a bulk set: one id shows and edits that
    /// target's stored values, and several ids apply only the chosen priority and status and append
    /// tags.
    /// </summary>
    private void EditTargets(List<uint> ids)
    {
        // Without a workspace or any selected id there is nothing to edit, so the user is told
        // where to select targets and no dialog opens.
        if (workspace == null || ids.Count == 0)
        {
            MessageBox.Show(this, "Select targets in Table view, or choose Edit on a board card.");
            return;
        }
        FlowLayoutPanel header, footer;
        Panel body;
        using (Form dialog = FeatureDialog(ids.Count == 1 ? "Target workflow and notes" : "Bulk target workflow", new Size(660, 510), 50, out header, out body, out footer))
        {
            header.Controls.Add(Note(ids.Count + " target(s) · status and priority are your recruitment decisions, not live transfer data.", 610, 44));
            TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 6, ColumnCount = 2 };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 4; i++) content.RowStyles.Add(new RowStyle(SizeType.Absolute, 37));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            ComboBox priority = DecisionChoice(WithAll("Keep existing", TargetWorkflow.Priorities), 260);
            ComboBox state = DecisionChoice(WithAll("Keep existing", TargetWorkflow.Statuses), 260);
            TextBox tags = new TextBox { Dock = DockStyle.Fill, MaxLength = 1000 }, note = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, MaxLength = 12000 };
            // Looks the Targets row up by the composite key of the active list and the first id,
            // and reads the metadata for that same id; in bulk mode these rows supply only the
            // Source and Need line.
            DataRow target = workspace.Data.Tables["Targets"].Rows.Find(new object[] { activeList, ids[0] });
            DataRow meta = TargetWorkflow.Metadata(workspace.Data, activeList, ids[0]);
            if (ids.Count == 1)
            {
                // Index 0 of the priority combo is "Keep existing", so a stored priority is
                // clamped to 0–4 and shifted up by one; a stored 2 selects index 3, and saving
                // maps it back to 3 − 1 = 2.
                priority.SelectedIndex = Math.Max(0, Math.Min(4, TargetWorkflow.Priority(meta))) + 1;
                state.SelectedItem = TargetWorkflow.Get(meta, "Status", "Watching");
                tags.Text = TargetWorkflow.Get(meta, "Tags", "");
                note.Text = Convert.ToString(target["Note"]);
            }
            else { tags.Enabled = true; note.Enabled = false; note.Text = "Bulk edits preserve individual notes. Enter tags to append to each target; existing tags are kept."; }
            content.Controls.Add(CardLabel("Priority", 10, muted, false), 0, 0); content.Controls.Add(priority, 1, 0);
            content.Controls.Add(CardLabel("Status", 10, muted, false), 0, 1); content.Controls.Add(state, 1, 1);
            content.Controls.Add(CardLabel("User tags", 10, muted, false), 0, 2); content.Controls.Add(tags, 1, 2);
            // Built from the first target's metadata, with "unknown" and "not recorded" shown when
            // a value is absent.
            Label source = CardLabel("Source: " + TargetWorkflow.Get(meta, "Source", "unknown") + " · Need: " + TargetWorkflow.Get(meta, "Need", "not recorded"), 9, muted, false);
            content.Controls.Add(source, 0, 3); content.SetColumnSpan(source, 2);
            Label noteLabel = CardLabel("Notes · clear this field to remove the note. Tags are user labels.", 9, muted, false);
            content.Controls.Add(noteLabel, 0, 4); content.SetColumnSpan(noteLabel, 2);
            content.Controls.Add(note, 0, 5); content.SetColumnSpan(note, 2);
            body.Controls.Add(content);
            footer.Controls.Add(DecisionButton("Save changes", 150, delegate {
                // A single target goes through CommitTargetEdit, which receives the note and tags
                // text as typed; a null priority or status passes on the "Keep existing" choice.
                if (ids.Count == 1) CommitTargetEdit(ids, priority.SelectedIndex == 0 ? null : (int?)(priority.SelectedIndex - 1), state.SelectedIndex == 0 ? null : Convert.ToString(state.SelectedItem), note.Text, tags.Text);
                else
                {
                    // Bulk edits work on a copy of the data set, so workspace.Data is not changed
                    // unless the whole batch reaches Commit.
                    DataSet copy = workspace.Data.Copy();
                    // Note and tags are passed as null here, and tags are then merged per target
                    // in the next step.
                    TargetWorkflow.Edit(copy, activeList, ids, priority.SelectedIndex == 0 ? null : (int?)(priority.SelectedIndex - 1), state.SelectedIndex == 0 ? null : Convert.ToString(state.SelectedItem), null, null);
                    foreach (uint id in ids) { DataRow entry = TargetWorkflow.Metadata(copy, activeList, id); entry["Tags"] = MergeTargetTags(TargetWorkflow.Get(entry, "Tags", ""), tags.Text); }
                    workspace.Commit(copy); SyncShortlist();
                }
                dialog.Close();
            }));
            // The dialog closes only when RemoveTargets reports that the user confirmed and the
            // removal was committed.
            footer.Controls.Add(DecisionButton("Remove target(s)", 160, delegate { if (RemoveTargets(ids)) dialog.Close(); }));
            footer.Controls.Add(DecisionButton("Cancel", 95, delegate { dialog.Close(); }));
            dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Joins existing and added tags into one list split on ';' or ',', trims each piece, drops
    /// empty pieces and keeps the first spelling of case-insensitive duplicates; for example "Pace;
    /// loan" plus "LOAN, youth" gives "Pace; loan; youth".
    /// </summary>
    private string MergeTargetTags(string existing, string added)
    {
        List<string> tags = new List<string>();
        foreach (string piece in (existing + ";" + added).Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string tag = piece.Trim();
            bool duplicate = false;
            foreach (string known in tags) if (string.Equals(known, tag, StringComparison.OrdinalIgnoreCase)) duplicate = true;
            if (tag.Length > 0 && !duplicate) tags.Add(tag);
        }
        return string.Join("; ", tags.ToArray());
    }
    /// <summary>
    /// Returns true only after the user confirms and the removals are committed on a copy of the
    /// data; declining the prompt or having no workspace or ids returns false and changes nothing.
    /// </summary>
    private bool RemoveTargets(List<uint> ids)
    {
        if (workspace == null || ids.Count == 0) return false;
        if (MessageBox.Show(this, "Remove " + ids.Count + " target(s) and their metadata from this named list? Other lists and development history are kept.", "Remove shortlist targets", MessageBoxButtons.OKCancel) != DialogResult.OK) return false;
        DataSet copy = workspace.Data.Copy();
        foreach (uint id in ids) TargetWorkflow.Remove(copy, activeList, id);
        workspace.Commit(copy); SyncShortlist(); return true;
    }
    /// <summary>
    /// Maps every attribute in Schema.AttrNames to its integer value, using null for a DBNull cell,
    /// so that the role and similarity calculations can tell a missing attribute from a zero.
    /// </summary>
    private Dictionary<string, int?> Values(DataRow row)
    {
        Dictionary<string, int?> result = new Dictionary<string, int?>();
        foreach (string name in Schema.AttrNames) result[name] = row.IsNull(name) ? (int?)null : Convert.ToInt32(row[name]);
        return result;
    }

    /// <summary>
    /// Fills row 3 of the shell with the feature buttons and the similarity label; "Clear
    /// similarity" starts disabled and is enabled only after FindSimilar runs a search.
    /// </summary>
    private void AddFeatureBar(TableLayoutPanel shell)
    {
        FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, Padding = new Padding(14, 4, 0, 0) };
        SetupButton(rulesButton, "Attribute filters (0)", 170, delegate { EditAttributeFilters(); });
        panel.Controls.Add(rulesButton);
        SetupButton(similarButton, "Find similar players", 170, delegate { FindSimilar(); });
        panel.Controls.Add(similarButton);
        // Clearing resets the similarity state first, then reapplies the filter and the column
        // layout so the grid no longer shows the similarity columns as active.
        SetupButton(clearSimilarButton, "Clear similarity", 135, delegate { ClearSimilarity(); Filter(); Columns(); });
        panel.Controls.Add(clearSimilarButton); clearSimilarButton.Enabled = false;
        Button roleButton = new Button();
        SetupButton(roleButton, "Custom role builder", 175, delegate { EditRole(); });
        panel.Controls.Add(roleButton);
        Button explainButton = new Button();
        SetupButton(explainButton, "Why this score?", 145, delegate { ExplainSelected(); });
        panel.Controls.Add(explainButton);
        similarityLabel.ForeColor = muted; similarityLabel.AutoSize = true; similarityLabel.Margin = new Padding(10, 7, 0, 0);
        panel.Controls.Add(similarityLabel);
        shell.Controls.Add(panel, 0, 3);
    }

    /// <summary>
    /// Creates an unshown dialog with a fixed-height header row, a body row that takes the
    /// remaining height and a 48-pixel footer row, and hands back all three containers through out
    /// parameters; the minimum size is the requested client size plus fixed margins.
    /// </summary>
    private Form FeatureDialog(string title, Size size, int headerHeight, out FlowLayoutPanel header, out Panel body, out FlowLayoutPanel footer)
    {
        Form dlg = new Form { Text = "ObtaVo | " + title, Icon = AppIdentity.Icon, ClientSize = size, MinimumSize = new Size(size.Width + 16, size.Height + 39), StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10), AutoScaleMode = AutoScaleMode.Dpi, BackColor = navy, ForeColor = text, ShowInTaskbar = false };
        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(15), ColumnCount = 1, RowCount = 3 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, headerHeight));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        dlg.Controls.Add(layout);
        header = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
        body = new Panel { Dock = DockStyle.Fill };
        footer = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 10, 0, 0) };
        layout.Controls.Add(header, 0, 0); layout.Controls.Add(body, 0, 1); layout.Controls.Add(footer, 0, 2);
        return dlg;
    }
    private Label Note(string message, int width, int height)
    {
        return new Label { Text = message, Size = new Size(width, height), ForeColor = muted };
    }
    /// <summary>
    /// Logs the full exception and shows the user a generic retry message together with the
    /// diagnostics from ProductDiagnostics, but not the exception text.
    /// </summary>
    private void FeatureError(Exception error)
    {
        ProductLog.Write("ERROR", "action.failed", error);
        ProductProblemView.Show(this, "THIS ACTION COULD NOT FINISH", "Please retry. If it repeats, copy diagnostics for support. Raw technical details are kept out of this window; existing committed records are retained when a save operation fails.", ProductDiagnostics());
    }
    /// <summary>
    /// Creates one column per DataTable column, using a check box for bool columns; the "Attribute"
    /// column is read-only and wider than the others, and columns can be neither sorted nor
    /// reordered, so row order stays in attribute order.
    /// </summary>
    private DataGridView EditGrid(DataTable data)
    {
        DataGridView grid = new DataGridView();
        SetupGrid(grid); grid.ReadOnly = false; grid.Dock = DockStyle.Fill; grid.AutoGenerateColumns = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.AllowUserToOrderColumns = false; grid.MultiSelect = false;
        foreach (DataColumn column in data.Columns)
        {
            DataGridViewColumn gridColumn = column.DataType == typeof(bool) ? new DataGridViewCheckBoxColumn() : (DataGridViewColumn)new DataGridViewTextBoxColumn();
            gridColumn.Name = column.ColumnName; gridColumn.HeaderText = column.ColumnName; gridColumn.DataPropertyName = column.ColumnName; gridColumn.ValueType = column.DataType;
            gridColumn.ReadOnly = column.ColumnName == "Attribute"; gridColumn.FillWeight = column.ColumnName == "Attribute" ? 60 : 20; gridColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            grid.Columns.Add(gridColumn);
        }
        // A value the cell cannot convert, such as text in the int Weight column, shows a message
        // instead of throwing, and the cell keeps its edit.
        grid.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; MessageBox.Show("Enter a whole number in numeric cells.", "Check value"); };
        grid.DataSource = data;
        return grid;
    }
    private void EditAttributeFilters()
    {
        OpenStructuredFilters(true);
    }
    private string RolesPath()
    {
        return AppPaths.In("custom-roles.tsv");
    }
    /// <summary>
    /// Each line holds a Base64 UTF-8 role name, a tab and one comma-separated weight per attribute
    /// in Schema.AttrNames order. Any invalid line makes the whole load fail: customRoles is
    /// cleared and a warning is queued, so no role from that file is loaded.
    /// </summary>
    private void LoadRoles()
    {
        string path = RolesPath();
        if (!File.Exists(path)) return;
        try
        {
            // 2097152 bytes is 2 MiB; a larger file is refused before it is read.
            if (new FileInfo(path).Length > 2097152) throw new InvalidDataException("Role file is too large.");
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string[] parts = line.Split('\t');
                if (parts.Length != 2) throw new FormatException("Invalid role record.");
                string name = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                string[] weights = parts[1].Split(',');
                // These limits match the checks in EditRole: a name of 1–60 characters and exactly
                // one weight per attribute.
                if (string.IsNullOrWhiteSpace(name) || name.Length > 60 || weights.Length != Schema.AttrNames.Length) throw new FormatException("Invalid saved role.");
                Dictionary<string, int> values = new Dictionary<string, int>();
                for (int i = 0; i < weights.Length; i++)
                {
                    int weight;
                    if (!int.TryParse(weights[i], out weight) || weight < 0 || weight > 10) throw new FormatException("Invalid attribute weight.");
                    // Zero weights are not stored, so a role holds only the attributes it uses,
                    // the same shape EditRole builds.
                    if (weight > 0) values[Schema.AttrNames[i]] = weight;
                }
                if (values.Count == 0) throw new FormatException("Empty role.");
                // If a name appears on more than one line, the later line replaces the earlier
                // role.
                customRoles[name] = values;
            }
            // Combo entries are added only after every line has parsed, so a failed load adds no
            // "Custom: " items.
            foreach (string name in customRoles.Keys) role.Items.Add("Custom: " + name);
        }
        catch (Exception error)
        {
            customRoles.Clear();
            ProductLog.Write("WARN", "roles.unreadable", error);
            foundationWarnings.Add("Saved custom roles could not be loaded. The original file was kept unchanged; use Settings and diagnostics for help.");
        }
    }
    /// <summary>
    /// Writes each role with a weight for every attribute, using 0 for attributes it leaves out, so
    /// that LoadRoles' count check passes. The data goes to a uniquely named temporary file that
    /// then replaces the real file (keeping a .bak copy) or is moved into place if no file exists
    /// yet.
    /// </summary>
    private void SaveRoles(Dictionary<string, Dictionary<string, int>> roles)
    {
        string path = RolesPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // UTF8Encoding(false) writes no byte-order mark, so the first Base64 field starts at
            // the first byte of the file.
            using (StreamWriter writer = new StreamWriter(temporary, false, new UTF8Encoding(false)))
                foreach (KeyValuePair<string, Dictionary<string, int>> role in roles)
                {
                    List<string> weights = new List<string>();
                    int value;
                    foreach (string name in Schema.AttrNames) weights.Add(role.Value.TryGetValue(name, out value) ? value.ToString() : "0");
                    writer.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(role.Key)) + "\t" + string.Join(",", weights.ToArray()));
                }
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak"); else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Lets the user load the active model or a saved role into a weight grid, then validates the
    /// weights and saves them under a name that becomes the selected role.
    /// </summary>
    private void EditRole()
    {
        if (!RequireProductFeature("custom_roles")) return;
        FlowLayoutPanel header, footer;
        Panel body;
        using (Form dialog = FeatureDialog("Custom role builder", new Size(590, 690), 115, out header, out body, out footer))
        {
        header.Controls.Add(Note("Choose a saved role or start from the active model. Weight 0 ignores an attribute; 1-10 sets its importance. Give the profile a name to save it.", 545, 46));
        ComboBox saved = new ComboBox(); List<object> source = new List<object> { "Start from active model" }; foreach (string key in customRoles.Keys) source.Add(key); SetCombo(saved, source.ToArray()); saved.Width = 260; header.Controls.Add(saved);
        TextBox name = new TextBox(); name.Width = 260; name.MaxLength = 60; name.BackColor = panel; name.ForeColor = text; header.Controls.Add(name);
        string active = Convert.ToString(role.SelectedItem);
        // "Custom: " is 8 characters, so a custom role's name is taken from after that prefix; a
        // preset such as "Winger" suggests "My Winger".
        name.Text = active.StartsWith("Custom: ") ? active.Substring(8) : "My " + active;
        DataTable data = new DataTable(); data.Columns.Add("Attribute"); data.Columns.Add("Weight", typeof(int));
        int current;
        foreach (string attribute in Schema.AttrNames) data.Rows.Add(attribute, model.TryGetValue(attribute, out current) ? current : 0);
        DataGridView editor = EditGrid(data); editor.Columns["Attribute"].ReadOnly = true; body.Controls.Add(editor);
        saved.SelectedIndexChanged += delegate {
            // Index 0 reloads the active model's weights; any other index loads that saved role
            // and copies its name into the name box, and attributes the source leaves out are
            // shown as 0.
            Dictionary<string, int> values = saved.SelectedIndex == 0 ? model : customRoles[Convert.ToString(saved.SelectedItem)];
            if (saved.SelectedIndex > 0) name.Text = Convert.ToString(saved.SelectedItem);
            int existing;
            foreach (DataRow row in data.Rows) row["Weight"] = values.TryGetValue(Convert.ToString(row["Attribute"]), out existing) ? existing : 0;
        };
        Button saveButton = new Button();
        SetupButton(saveButton, "Save and use role", 160, delegate
        {
            // Ends the pending cell edit and then the binding's current edit, so a weight still
            // being typed is in the DataTable before the rows are read.
            if (!editor.EndEdit()) return;
            editor.BindingContext[data].EndCurrentEdit();
            string roleName = name.Text.Trim();
            if (roleName.Length == 0 || roleName.Length > 60) { MessageBox.Show("Give your role a name (1-60 characters)."); return; }
            foreach (char currentCharacter in roleName) if (char.IsControl(currentCharacter)) { MessageBox.Show("Role names cannot contain control characters."); return; }
            Dictionary<string, int> values = new Dictionary<string, int>();
            int weight;
            foreach (DataRow row in data.Rows)
            {
                // A blank weight cell converts to an empty string and fails TryParse, so the save
                // is refused instead of treating the cell as 0.
                if (!int.TryParse(Convert.ToString(row["Weight"]), out weight) || weight < 0 || weight > 10) { MessageBox.Show("Use whole-number weights from 0 to 10."); return; }
                if (weight > 0) values[Convert.ToString(row["Attribute"])] = weight;
            }
            if (values.Count == 0) { MessageBox.Show("Set at least one attribute weight above zero."); return; }
            // The save works on a copy of the roles, and customRoles is replaced only after
            // SaveRoles succeeds; if the file write fails, the roles in memory still match the
            // file.
            Dictionary<string, Dictionary<string, int>> next = new Dictionary<string, Dictionary<string, int>>(customRoles);
            next[roleName] = values;
            try { SaveRoles(next); }
            catch (Exception error) { FeatureError(error); return; }
            customRoles = next;
            string label = "Custom: " + roleName;
            if (!role.Items.Contains(label)) role.Items.Add(label);
            // Selecting the role label, then calling SetModel, Recalculate and Filter in that
            // order, rebuilds the model from the newly saved weights before scores and the
            // filtered view are refreshed.
            role.SelectedItem = label; SetModel(); Recalculate(); Filter(); dialog.Close();
        }); footer.Controls.Add(saveButton);
        Button cancelButton = new Button();
        SetupButton(cancelButton, "Cancel", 95, delegate { dialog.Close(); }); footer.Controls.Add(cancelButton); dialog.CancelButton = cancelButton;
        dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Shows RecruitmentLogic's text explanation of the selected player's attributes against the
    /// active model, in a read-only box, for the role currently in the combo.
    /// </summary>
    private void ExplainSelected()
    {
        DataRow row = Current();
        if (row == null) { MessageBox.Show("Select a player first."); return; }
        FlowLayoutPanel header, footer;
        Panel body;
        using (Form dialog = FeatureDialog("Why this score?", new Size(650, 580), 62, out header, out body, out footer))
        {
        header.Controls.Add(Note(row["Name"] + " — " + role.SelectedItem, 600, 54));
        TextBox explanation = new TextBox(); explanation.Multiline = true; explanation.ReadOnly = true; explanation.ScrollBars = ScrollBars.Vertical; explanation.Dock = DockStyle.Fill; explanation.BackColor = navy; explanation.ForeColor = text; explanation.BorderStyle = BorderStyle.None;
        explanation.Text = RecruitmentLogic.Explain(Values(row), model); body.Controls.Add(explanation);
        Button closeButton = new Button();
        SetupButton(closeButton, "Close", 90, delegate { dialog.Close(); }); footer.Controls.Add(closeButton);
        dialog.CancelButton = closeButton; dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Compares the comma-separated Position lists after trimming each entry, matching
    /// case-sensitively and ignoring empty entries; "ST, AM" and "AM" share a position, while "ST"
    /// and an empty list do not.
    /// </summary>
    private bool SharesPosition(DataRow source, DataRow candidate)
    {
        string[] sourcePositions = Convert.ToString(source["Position"]).Split(new char[] { ',' });
        string[] candidatePositions = Convert.ToString(candidate["Position"]).Split(new char[] { ',' });
        foreach (string sourcePosition in sourcePositions)
            foreach (string candidatePosition in candidatePositions)
                if (sourcePosition.Trim().Length > 0 && sourcePosition.Trim() == candidatePosition.Trim()) return true;
        return false;
    }
    /// <summary>
    /// Records the selected player as the similarity source, clears the name and club searches,
    /// switches to the first tab and then sorts the table by similarity, coverage and name.
    /// </summary>
    private void FindSimilar()
    {
        DataRow source = Current();
        if (source == null) { MessageBox.Show("Select the player you want to find alternatives for."); return; }
        FlowLayoutPanel header, footer;
        Panel body;
        using (Form dialog = FeatureDialog("Find similar players", new Size(560, 290), 55, out header, out body, out footer))
        {
        header.Controls.Add(Note("Find alternatives to " + source["Name"], 515, 45));
        CheckBox positions = new CheckBox(); positions.Text = "Require at least one matching listed position"; positions.Checked = true; positions.ForeColor = text; positions.Dock = DockStyle.Top; positions.Height = 35;
        Label explanation = Note("Compares all 27 mapped current attributes equally. At least 80% must be present in both players.\n\nName and club searches will clear. Your age, foot, ability and attribute filters still apply. Results open in Players list.", 510, 125);
        explanation.Dock = DockStyle.Fill; body.Controls.Add(explanation);
        body.Controls.Add(positions);
        Button findButton = new Button();
        SetupButton(findButton, "Find matches", 135, delegate
        {
            // initializing is set to true only while the search and club boxes are cleared and the
            // tab is switched, and back to false before the similarity is recalculated.
            similaritySource = source; similarPosition = positions.Checked; initializing = true; search.Clear(); club.Clear(); tabs.SelectedIndex = 0; initializing = false;
            RecalculateSimilarity(); clearSimilarButton.Enabled = true; similarityLabel.Text = "Like " + source["Name"];
            table.DefaultView.Sort = "[Similarity] DESC, [Match coverage] DESC, Name ASC"; Filter(); Columns(); dialog.Close();
        });
        footer.Controls.Add(findButton);
        Button cancelButton = new Button();
        SetupButton(cancelButton, "Cancel", 95, delegate { dialog.Close(); });
        footer.Controls.Add(cancelButton); dialog.CancelButton = cancelButton; dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// Every row's similarity values are cleared first, so when there is no source this pass simply
    /// blanks both columns. The source player and, when positions are required, players who share
    /// none of its positions are left blank.
    /// </summary>
    private void RecalculateSimilarity()
    {
        if (table == null) return;
        Dictionary<string, int?> source = similaritySource == null ? null : Values(similaritySource);
        table.BeginLoadData();
        try
        {
            foreach (DataRow row in table.Rows)
            {
                row["Similarity"] = DBNull.Value; row["Match coverage"] = DBNull.Value;
                // The source player is recognised by comparing UID values, not by row reference.
                if (source != null && Convert.ToUInt32(row["UID"]) != Convert.ToUInt32(similaritySource["UID"]) && (!similarPosition || SharesPosition(similaritySource, row)))
                {
                    RecruitmentLogic.Result result = RecruitmentLogic.Similarity(source, Values(row));
                    // Coverage is stored for every compared player, but a score is stored only at
                    // 80% coverage or more; a player with 74.1% coverage shows that coverage and a
                    // blank Similarity.
                    row["Match coverage"] = Math.Round(result.Coverage, 1);
                    if (result.Coverage >= 80d) row["Similarity"] = Math.Round(result.Score, 1);
                }
            }
        }
        finally { table.EndLoadData(); }
    }
    /// <summary>
    /// The active model follows the role combo: a "Custom: " entry uses a copy of that saved role, any other entry its
    /// catalogue preset.
    /// </summary>
    private void SetModel()
    {
        string name = Convert.ToString(role.SelectedItem);
        // Substring(8) drops the "Custom: " prefix to find the saved role.
        model = name.StartsWith("Custom: ") ? new Dictionary<string, int>(customRoles[name.Substring(8)]) : RoleCatalog.Preset(name);
    }
    /// <summary>
    /// Recomputes every row's role score, coverage, growth gap and Saved flag from the current
    /// model and shortlist, and then refreshes the views that depend on them.
    /// </summary>
    private void Recalculate()
    {
        if (table == null) return;
        // BeginLoadData turns off notifications, index maintenance and constraints while every row
        // is rewritten, and the finally block turns them back on even if a row fails.
        table.BeginLoadData();
        try
        {
            foreach (DataRow row in table.Rows)
            {
                RecruitmentLogic.Result result = RecruitmentLogic.Role(Values(row), model);
                // The growth gap is PA minus CA; PA 160 and CA 130 give 30.
                row["Growth gap"] = Convert.ToInt32(row["PA"]) - Convert.ToInt32(row["CA"]);
                // With no weighted attribute present there is no score at all, which readers test with IsNull; a
                // partial coverage still shows its score.
                row["Role score"] = result.Coverage == 0 ? DBNull.Value : (object)(int)Math.Round(result.Score);
                // Coverage is stored rounded to a whole number even when the role score is left
                // null.
                row["Coverage"] = (int)Math.Round(result.Coverage);
                // The Saved flag is true when the row's UID is in the shortlist.
                row["Saved"] = shortlist.Contains(Convert.ToUInt32(row["UID"]));
            }
        }
        finally { table.EndLoadData(); }
        // Discover reads Role score and the model, so its snapshot is invalidated and rebuilt after its delay. The squad
        // search columns exist before the grid binds, as Discover's do, and the preview shows the new score.
        EnsureSquadSearchColumns(); RecalculateSimilarity(); InvalidateDiscover(); UpdateDetails();
    }
    /// <summary>
    /// Clears the source before RecalculateSimilarity runs, so that pass blanks every Similarity
    /// and Match coverage cell, and removes the similarity sort from the default view.
    /// </summary>
    private void ClearSimilarity()
    {
        similaritySource = null; similarityLabel.Text = ""; clearSimilarButton.Enabled = false;
        if (table != null) { table.DefaultView.Sort = ""; RecalculateSimilarity(); }
    }
}
