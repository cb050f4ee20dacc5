/*
 * Lets the user pick a SQL Server instance on this machine, lists the database file sets found in
 * its data folder and attaches the checked ones. The Shown event and a change of instance start
 * Rescan, which runs SqlAttach.Scan on a background thread and passes the result back through
 * BeginInvoke to Fill the grid. AttachSelected likewise runs SqlAttach.Attach for each checked row
 * off the UI thread. _list and the grid rows share one order, so a row index is also the list
 * index the cell handlers use. _busy, set through Busy, blocks rescans, selection changes,
 * attaching and closing while a worker thread runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Podgotvitelyat
{
  // Закачане на MSSQL бази, забелязани в папката. Файловете стоят на същата машина.
  // Показва всичко намерено: каквото не може да се закачи — с причина.
  internal sealed class SqlAttachForm : Form
  {
    private readonly Action<string> _log;
    /// <summary>
    /// True while a worker thread runs; it also cancels FormClosing, so a later BeginInvoke never
    /// reaches a closed form.
    /// </summary>
    private bool _busy;

    private readonly ComboBox _inst = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Font = Theme.Base };
    private readonly Label _folder = new Label { AutoSize = true, Font = Theme.Hint, ForeColor = Theme.Muted, Margin = new Padding(0, 6, 0, 0) };
    private readonly Label _status = new Label { Dock = DockStyle.Fill, Font = Theme.Base, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0) };
    private readonly DataGridView _grid = new DataGridView
    {
      Dock = DockStyle.Fill,
      AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
      RowHeadersVisible = false,
      AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
      BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
      SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false,
      Font = Theme.Base, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
      EditMode = DataGridViewEditMode.EditOnEnter
    };
    private readonly Button _rescan = Theme.Secondary("Огледай пак");
    private readonly Button _all = Theme.Secondary("Всички");
    private readonly Button _none = Theme.Secondary("Никоя");
    private readonly Button _invert = Theme.Secondary("Обърни");
    private readonly Button _attach = Theme.Primary("Закачи отметнатите");
    private readonly Button _close = Theme.Secondary("Затвори");

    /// <summary>
    /// Candidates from the last scan, in grid row order; Rescan replaces the whole list, and the
    /// cell handlers and Select change its items in place.
    /// </summary>
    private List<DbCandidate> _list = new List<DbCandidate>();

    public SqlAttachForm(List<string> instances, string preselect, Action<string> log)
    {
      // A null callback becomes a no-op, so every _log call further on needs no null check.
      _log = log ?? delegate { };
      Text = "Закачи бази — Подготвителят";
      Font = Theme.Base;
      BackColor = Theme.Back;
      ClientSize = new Size(1040, 560);
      MinimumSize = new Size(820, 420);
      StartPosition = FormStartPosition.CenterParent;
      // If the icon cannot be extracted, the form keeps the default icon.
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

      var bar = new FlowLayoutPanel
      {
        Dock = DockStyle.Top, Height = 84, Padding = new Padding(16, 12, 16, 0), BackColor = Theme.Back, WrapContents = true
      };
      bar.Controls.Add(new Label { Text = "SQL сървър на тази машина:", AutoSize = true, Font = Theme.Label, Margin = new Padding(0, 8, 8, 0) });
      foreach (var i in instances) _inst.Items.Add(i);
      // FindIndex gives -1 when preselect is absent, and Math.Max turns that into the first item.
      // The rescanning handler is attached later, so this does not start a scan; the Shown handler
      // starts the first one.
      _inst.SelectedIndex = Math.Max(0, instances.FindIndex(i => string.Equals(i, preselect, StringComparison.OrdinalIgnoreCase)));
      _inst.Margin = new Padding(0, 4, 16, 0);
      bar.Controls.Add(_inst);
      _rescan.Margin = new Padding(0, 0, 24, 0);
      bar.Controls.Add(_rescan);
      bar.Controls.Add(new Label { Text = "Отметки:", AutoSize = true, Font = Theme.Hint, ForeColor = Theme.Muted, Margin = new Padding(0, 10, 8, 0) });
      foreach (var b in new[] { _all, _none, _invert })
      {
        // Turning off AutoSize and clearing the 120-pixel minimum from Theme.Secondary lets these
        // three buttons shrink to 84 pixels wide.
        b.AutoSize = false; b.MinimumSize = Size.Empty; b.Size = new Size(84, 38); b.Padding = new Padding(2);
        b.Margin = new Padding(0, 0, 6, 0);
        bar.Controls.Add(b);
      }
      // The break after the last selection button puts the folder label on a line of its own in
      // the 84-pixel-high bar.
      bar.SetFlowBreak(_invert, true);
      bar.Controls.Add(_folder);

      var note = new Label
      {
        Dock = DockStyle.Top, Height = 40, Padding = new Padding(16, 0, 16, 0),
        Font = Theme.Hint, ForeColor = Theme.Muted, BackColor = Theme.Back,
        Text = "Само пълни комплекти .mdf + .ldf от папката на базите по подразбиране. " +
               "Закачените, заетите имена, базите от по-нов SQL Server и непълните комплекти се показват, но не се закачат. " +
               "Името може да се смени в колоната „База“."
      };

      var gridPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 8), BackColor = Theme.Back };
      gridPanel.Controls.Add(_grid);

      var foot = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
      var btns = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, Width = 420, Padding = new Padding(0, 10, 16, 0) };
      _close.Margin = new Padding(8, 0, 0, 0);
      _attach.Margin = new Padding(8, 0, 0, 0);
      btns.Controls.Add(_close);
      btns.Controls.Add(_attach);
      foot.Controls.Add(_status);
      foot.Controls.Add(btns);
      var line = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Border };

      // Docked controls are laid out from the last added to the first, so foot takes the bottom,
      // then line, bar the top, note under it, and gridPanel, added first, fills what is left.
      Controls.Add(gridPanel);
      Controls.Add(note);
      Controls.Add(bar);
      Controls.Add(line);
      Controls.Add(foot);

      // Fill passes cell values to Rows.Add by position, so its argument order must match the
      // order in which these columns are added.
      _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "sel", HeaderText = "", Width = 36, FillWeight = 6, MinimumWidth = 36 });
      _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "mdf", HeaderText = "Файл (.mdf)", ReadOnly = true, FillWeight = 20 });
      _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ldf", HeaderText = "Дневник (.ldf)", ReadOnly = true, FillWeight = 20 });
      _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "База", FillWeight = 18 });
      _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ver", HeaderText = "Версия", ReadOnly = true, FillWeight = 7 });
      _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "state", HeaderText = "Състояние", ReadOnly = true, FillWeight = 40 });
      _grid.Columns["state"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
      _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
      _grid.EnableHeadersVisualStyles = false;
      _grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Back;
      _grid.ColumnHeadersDefaultCellStyle.Font = Theme.Label;

      // Copies edits back into the candidate: the checkbox into Selected and the name into Name,
      // trimmed, with a null cell read as false or "".
      _grid.CellValueChanged += delegate (object s, DataGridViewCellEventArgs e)
      {
        if (e.RowIndex < 0 || e.RowIndex >= _list.Count) return;
        var d = _list[e.RowIndex];
        if (_grid.Columns[e.ColumnIndex].Name == "sel") d.Selected = Convert.ToBoolean(_grid.Rows[e.RowIndex].Cells["sel"].Value ?? false);
        if (_grid.Columns[e.ColumnIndex].Name == "name") d.Name = Convert.ToString(_grid.Rows[e.RowIndex].Cells["name"].Value ?? "").Trim();
      };
      // A checkbox change stays pending until the cell is left, so committing it here makes
      // CellValueChanged fire at once on each click.
      _grid.CurrentCellDirtyStateChanged += delegate
      {
        if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
      };
      // Rows not in Ready or NameTaken cannot be checked or renamed; this backs up the ReadOnly
      // flags that Fill sets.
      _grid.CellBeginEdit += delegate (object s, DataGridViewCellCancelEventArgs e)
      {
        if (e.RowIndex < 0 || e.RowIndex >= _list.Count) return;
        var d = _list[e.RowIndex];
        var ok = d.State == DbState.Ready || d.State == DbState.NameTaken;
        var col = _grid.Columns[e.ColumnIndex].Name;
        if ((col == "sel" || col == "name") && !ok) e.Cancel = true;
      };

      _rescan.Click += delegate { Rescan(); };
      _all.Click += delegate { Select(x => true); };
      _none.Click += delegate { Select(x => false); };
      _invert.Click += delegate { Select(x => !x); };
      _inst.SelectedIndexChanged += delegate { Rescan(); };
      _close.Click += delegate { Close(); };
      _attach.Click += delegate { AttachSelected(); };
      FormClosing += delegate (object s, FormClosingEventArgs e) { if (_busy) e.Cancel = true; };
      Shown += delegate { Rescan(); };
    }

    private string Inst { get { return Convert.ToString(_inst.SelectedItem); } }

    /// <summary>
    /// Applies f to the checkbox of each selectable row, so with three selectable rows of which one
    /// is checked, Obrni leaves two checked. EndEdit first commits a half-typed name, so it is not
    /// lost when the cell values are rewritten.
    /// </summary>
    private void Select(Func<bool, bool> f)
    {
      if (_busy) return;
      _grid.EndEdit();
      // Bounded by both counts, since the grid can have fewer rows than _list, for example after
      // Rescan has cleared it.
      for (var i = 0; i < _list.Count && i < _grid.Rows.Count; i++)
      {
        var d = _list[i];
        if (d.State == DbState.Ready || d.State == DbState.NameTaken)
        {
          d.Selected = f(d.Selected);
          _grid.Rows[i].Cells["sel"].Value = d.Selected;
        }
      }
      // Clearing the current cell keeps no checkbox cell in edit mode after the values were set
      // from code.
      _grid.ClearSelection();
      _grid.CurrentCell = null;
      // The count covers the whole list, so the status and the attach button agree with what
      // AttachSelected will pick up.
      var n = _list.Count(x => x.Selected);
      _attach.Enabled = n > 0;
      _status.ForeColor = Theme.Muted;
      _status.Text = n == 0 ? "Нищо не е отметнато." : "Отметнати: " + n + ".";
    }

    /// <summary>
    /// Busy(false) also resets the status colour to Muted, so callers that want another colour must
    /// set it after this call.
    /// </summary>
    private void Busy(bool on, string text)
    {
      _busy = on;
      _status.Text = text;
      _status.ForeColor = Theme.Muted;
      _inst.Enabled = _rescan.Enabled = _grid.Enabled = !on;
      // The selection buttons stay disabled when no row could be checked, for example when every
      // file is already attached.
      _all.Enabled = _none.Enabled = _invert.Enabled = !on && _list.Any(d => d.State == DbState.Ready || d.State == DbState.NameTaken);
      // Any checked candidate enables attaching; AttachSelected then filters the list again by
      // state.
      _attach.Enabled = !on && _list.Any(d => d.Selected);
      UseWaitCursor = on;
    }

    /// <summary>
    /// Does nothing while busy or with no instance chosen. The grid is cleared at once so old rows
    /// are not shown for the new instance while the scan runs.
    /// </summary>
    private void Rescan()
    {
      if (_busy || _inst.SelectedItem == null) return;
      // Read on the UI thread before the worker starts, because the worker must not touch the
      // combo box.
      var inst = Inst;
      Busy(true, "Оглеждам папката на " + inst + "…");
      _grid.Rows.Clear();
      // A background thread does not keep the process alive if the application exits during a
      // scan.
      var th = new Thread(delegate ()
      {
        try
        {
          SqlServerInfo info;
          var list = SqlAttach.Scan(inst, null, out info);
          // _list, _folder and the grid are changed only inside BeginInvoke, on the UI thread.
          BeginInvoke((Action)(delegate
          {
            _list = list;
            _folder.Text = "SQL Server " + info.Product + " · папка " + info.DataPath + " · колация " + info.Collation;
            Fill();
            var ready = list.Count(d => d.State == DbState.Ready);
            // With 5 files of which 2 are Ready, the status reads "2 за закачане от 5 файла.";
            // with none Ready it reads "5 файла, нищо за закачане.".
            Busy(false, list.Count == 0 ? "В папката няма .mdf на потребителски бази." :
              ready == 0 ? list.Count + " файла, нищо за закачане." :
              ready + " за закачане от " + list.Count + " файла.");
          }));
        }
        catch (Exception ex)
        {
          BeginInvoke((Action)(delegate
          {
            _list = new List<DbCandidate>();
            _folder.Text = "";
            Busy(false, "Не стана: " + ex.Message);
            // Set after Busy, since Busy resets the colour to Muted.
            _status.ForeColor = Theme.Bad;
          }));
        }
      }) { IsBackground = true };
      th.Start();
    }

    /// <summary>
    /// Rebuilds every grid row from _list in list order, which keeps row index and list index
    /// equal.
    /// </summary>
    private void Fill()
    {
      _grid.Rows.Clear();
      foreach (var d in _list)
      {
        // A version of 0 shows as an empty cell, and " — " with the message is added only when
        // Message is not empty.
        var ix = _grid.Rows.Add(d.Selected, d.MdfName, d.LdfName, d.Name ?? "", d.Version == 0 ? "" : d.Version.ToString(),
          d.StateText + (d.Message == "" ? "" : " — " + d.Message));
        var row = _grid.Rows[ix];
        // Ready uses the normal text colour, Attached the muted one, NameTaken the warning colour,
        // and every other state the error colour.
        var col = d.State == DbState.Ready ? Theme.Text :
          d.State == DbState.Attached ? Theme.Muted :
          d.State == DbState.NameTaken ? Theme.Warn : Theme.Bad;
        row.Cells["state"].Style.ForeColor = col;
        // Only Ready and NameTaken rows get an editable name and checkbox; the others get a
        // background-coloured checkbox cell.
        row.Cells["name"].ReadOnly = !(d.State == DbState.Ready || d.State == DbState.NameTaken);
        row.Cells["sel"].ReadOnly = row.Cells["name"].ReadOnly;
        if (row.Cells["sel"].ReadOnly) row.Cells["sel"].Style.BackColor = Theme.Back;
      }
      _grid.ClearSelection();
      _grid.CurrentCell = null;
    }

    /// <summary>
    /// EndEdit commits a pending name edit into the candidate before the list is read. NameTaken
    /// rows are included, so a renamed row is attached under the Name now stored in its candidate.
    /// </summary>
    private void AttachSelected()
    {
      if (_busy) return;
      _grid.EndEdit();
      var todo = _list.Where(d => d.Selected && (d.State == DbState.Ready || d.State == DbState.NameTaken)).ToList();
      if (todo.Count == 0) { _status.Text = "Няма отметнати бази."; return; }
      var inst = Inst;
      Busy(true, "Закачам " + todo.Count + "…");
      // An empty line separates this run from earlier entries in the log.
      _log("");
      _log("Закачане на бази към SQL Server (" + inst + "): " + string.Join(", ", todo.Select(d => d.MdfName)));
      var th = new Thread(delegate ()
      {
        var ok = 0; var bad = 0;
        // Each attach has its own try, so one failure is counted and logged and the loop goes on
        // with the rest.
        foreach (var d in todo)
        {
          // Attach and _log run on the worker thread here, so the log callback must accept calls
          // from a thread other than the UI thread.
          try { SqlAttach.Attach(inst, d, _log); ok++; }
          catch (Exception ex)
          {
            bad++;
            _log("  ✗ " + d.MdfName + ": " + ex.Message);
            // The row is found by its object and not by a position that could change.
            BeginInvoke((Action)(delegate
            {
              var ix = _list.IndexOf(d);
              if (ix >= 0 && ix < _grid.Rows.Count)
              {
                _grid.Rows[ix].Cells["state"].Value = "не стана — " + ex.Message;
                _grid.Rows[ix].Cells["state"].Style.ForeColor = Theme.Bad;
              }
            }));
          }
        }
        // With 3 attached and 1 failed, the log line reads "закачени: 3, неуспешни: 1 — виж ✗
        // по-горе".
        _log(bad == 0 ? "  закачени: " + ok : "  закачени: " + ok + ", неуспешни: " + bad + " — виж ✗ по-горе");
        BeginInvoke((Action)(delegate
        {
          Busy(false, bad == 0 ? "Закачени: " + ok + "." : "Закачени: " + ok + ", неуспешни: " + bad + ".");
          _status.ForeColor = bad == 0 ? Theme.Ok : Theme.Bad;
          // Runs after Busy(false), since Rescan returns at once while _busy is set. After a
          // failure there is no rescan, so the failure text stays visible in the state cells.
          if (bad == 0) Rescan();
        }));
      }) { IsBackground = true };
      th.Start();
    }
  }
}
