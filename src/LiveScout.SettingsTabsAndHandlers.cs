/*
 * Builds the form's settings tab pages (appearance, about, diagnostics, licence, updates), the
 * onboarding status text and the form's event handlers for buttons, grid, tabs, timer and the
 * background player read. Product-service buttons pass two delegates to BeginProductService: a
 * work step and a completion step that updates labels and calls a local refresh action. The
 * licence buttons pass their result from one step to the next through the resultMessage field. A
 * BackgroundWorker runs Reader.Load with an integer argument, its progress messages set the
 * connection stage to Reading, and ReadDone installs the snapshot's table, adds derived columns,
 * binds the grid and starts a squad scan. The timer polls Detect from startup until the form
 * closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;

partial class LiveScout : Form {
    /// <summary>
    /// Shared palette for owner-drawn controls: navy, panel, accent, muted and text come from
    /// LensTheme, while mint and orange are fixed RGB values. These fields are static, so the
    /// static icon painter can use them without a form instance.
    /// </summary>
    static readonly Color navy=LensTheme.Background,panel=LensTheme.Panel,accent=LensTheme.Teal,muted=LensTheme.Secondary,text=LensTheme.Text,mint=Color.FromArgb(83,235,79),orange=Color.FromArgb(255,173,61);
    /// <summary>
    /// Display labels for the sort choices, paired by index with SortValues; both arrays hold eight
    /// entries and must keep the same order.
    /// </summary>
    static readonly string[] SortLabels=new string[]{"Default order","Role fit: highest","Potential: highest","Ability: highest","Age: youngest","Headroom: highest","Name: A–Z","Column sort"};
    /// <summary>
    /// Sort expressions in DataView syntax, paired by index with SortLabels. Bracketed names such
    /// as [Role score] and [Growth gap] are needed because those columns, which ReadDone adds,
    /// contain spaces. The first and last entries are empty strings, so "Default order" and "Column
    /// sort" supply no expression here.
    /// </summary>
    static readonly string[] SortValues=new string[]{"","[Role score] DESC, PA DESC, Name ASC","PA DESC, CA DESC, Name ASC","CA DESC, PA DESC, Name ASC","Age ASC, PA DESC, Name ASC","[Growth gap] DESC, PA DESC, Name ASC","Name ASC",""};
    /// <summary>
    /// Combo-box item whose displayed text is Name, because ToString returns it, while Id travels
    /// with the item.
    /// </summary>
    sealed class ListChoice { public string Id,Name; public override string ToString(){return Name;}}
    /// <summary>
    /// Yields every entry in role.Items, whether or not it is selected, converted with
    /// Convert.ToString; a null item becomes an empty string.
    /// </summary>
    IEnumerable<string> SelectedRoles(){ foreach(object item in role.Items) yield return Convert.ToString(item); }
    /// <summary>
    /// Row 0 of the layout holds the descriptive section and row 1 holds an action bar whose single
    /// button calls OpenPortraitSettings.
    /// </summary>
    void FillAppearanceSettings(TabPage page){TableLayoutPanel panel=FoundationLayout(page,45);panel.Controls.Add(FoundationSection("OBTAVO APPEARANCE","Dark teal ObtaVo theme.\r\n\r\nAttribute values use white for 1–10, orange for 11–14 and green for 15–20.\r\n\r\nYour supplied TL artwork is embedded as the app/taskbar icon. Player portraits continue to use your selected local face pack and UID mappings; no images are uploaded.\r\n\r\nUse Portrait Library to select or re-index a local face-pack folder. The existing face loader and fallback avatars are preserved."),0,0);FlowLayoutPanel actions=DecisionBar();actions.Controls.Add(DecisionButton("Portrait library",165,OpenPortraitSettings));panel.Controls.Add(actions,0,1);}
    /// <summary>
    /// The update channel is read when the button is clicked, before the service call, so the work
    /// delegate checks the channel selected at that moment. The completion delegate then shows
    /// Updates.State.
    /// </summary>
    void FillAboutSettings(TabPage page){TableLayoutPanel panel=FoundationLayout(page,90);panel.Controls.Add(FoundationSection("OBTAVO · 0.13.8-beta.1","Recruitment intelligence for Football Manager\r\n\r\nRelease channel: beta\r\nPublisher: ObtaVo\r\nCopyright ObtaVo. Third-party copyright and GPL-3.0-or-later source obligations apply.\r\n\r\nSupport endpoint is not configured yet. Report a problem exports a redacted diagnostic file you can choose to share.\r\n\r\nThe beta is unsigned. Windows may show an unknown-publisher/SmartScreen warning. No certificate or signing identity is fabricated.\r\n\r\nNot affiliated with Sports Interactive, SEGA or Genie Scout."),0,0);FlowLayoutPanel actions=DecisionBar();actions.WrapContents=true;actions.Controls.Add(DecisionButton("Check for updates",165,delegate{string channel=ProductServices.Preferences.UpdateChannel;BeginProductService(delegate{ProductServices.Updates.Check(channel);},delegate{NotifyProduct(ProductServices.Updates.State);});}));actions.Controls.Add(DecisionButton("Copy diagnostics",160,delegate{Clipboard.SetText(ProductDiagnostics());}));actions.Controls.Add(DecisionButton("Open logs",120,OpenProductLogs));actions.Controls.Add(DecisionButton("Report a problem",170,ExportProductDiagnostics));panel.Controls.Add(actions,0,1);}
    /// <summary>
    /// Creating the folder first means the shell always has a directory to open, even before any
    /// log has been written. UseShellExecute lets Windows open the folder path with its default
    /// handler.
    /// </summary>
    void OpenProductLogs(){Directory.CreateDirectory(AppPaths.Logs);Process.Start(new ProcessStartInfo(AppPaths.Logs){UseShellExecute=true});}
    /// <summary>
    /// The file is written only when the dialog returns OK. UTF8Encoding(false) writes UTF-8
    /// without a byte-order mark.
    /// </summary>
    void ExportProductDiagnostics(){using(SaveFileDialog dialog=new SaveFileDialog{Filter="Text report (*.txt)|*.txt",FileName="ObtaVo-Diagnostics.txt"})if(dialog.ShowDialog(this)==DialogResult.OK){File.WriteAllText(dialog.FileName,ProductDiagnostics(),new UTF8Encoding(false));NotifyProduct("Diagnostic report saved. Choose whether to share it.");}}
    /// <summary>
    /// report is kept so that Refresh can locate its RichTextBox and rewrite the text in place; if
    /// no box is found, nothing happens. The verbose checkbox sets the in-memory preference before
    /// TryDecision saves, so the preference changes even if the save step fails.
    /// </summary>
    void FillDiagnosticsSettings(TabPage page){TableLayoutPanel panel=FoundationLayout(page,90);Panel report=FoundationSection("DIAGNOSTICS · LOCAL ONLY",ProductDiagnostics());panel.Controls.Add(report,0,0);FlowLayoutPanel actions=DecisionBar();actions.WrapContents=true;actions.Controls.Add(DecisionButton("Refresh report",145,delegate{RichTextBox box=FindFoundationText(report);if(box!=null)box.Text=ProductDiagnostics();}));actions.Controls.Add(DecisionButton("Copy diagnostics",155,delegate{Clipboard.SetText(ProductDiagnostics());}));actions.Controls.Add(DecisionButton("Open log folder",150,OpenProductLogs));actions.Controls.Add(DecisionButton("Run connection test",175,StartRead));actions.Controls.Add(DecisionButton("Save report",130,ExportProductDiagnostics));CheckBox debug=new CheckBox{Text="Verbose diagnostic events (no player records or keys)",AutoSize=true,ForeColor=muted,Checked=ProductServices.Preferences.Diagnostics};debug.CheckedChanged+=delegate{ProductServices.Preferences.Diagnostics=debug.Checked;TryDecision(SaveProductPreferences);};actions.Controls.Add(debug);panel.Controls.Add(actions,0,1);}
    /// <summary>
    /// refresh rebuilds the status box from the licence manager each time it runs. A null grant
    /// shows dashes and a plan label that depends on EnforceLicensing, and an empty LicenceUrl
    /// selects the "not configured" paragraph. Activate returns at once while serviceBusy is set.
    /// It copies the key and email and then clears both boxes before the request starts, so the
    /// entered key does not stay in the UI. Every licence action stores its message in
    /// resultMessage during the work step, and the completion step shows it and calls refresh.
    /// Deactivate asks for OK first. The final refresh call fills the box when the page opens.
    /// </summary>
    void FillLicenceSettings(TabPage page){TableLayoutPanel panel=FoundationLayout(page,155);Panel statusBox=FoundationSection("LICENCE & DEVICE ACTIVATION","");panel.Controls.Add(statusBox,0,0);FlowLayoutPanel body=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true};TextBox email=new TextBox{Width=240,MaxLength=254,BackColor=LensTheme.Panel,ForeColor=LensTheme.Text,AccessibleName="Optional activation email"};TextBox key=new TextBox{Width=300,MaxLength=256,UseSystemPasswordChar=true,BackColor=LensTheme.Panel,ForeColor=LensTheme.Text,AccessibleName="Opaque licence key"};body.Controls.Add(CardLabelInline("Email (optional)",120));body.Controls.Add(email);body.Controls.Add(CardLabelInline("Licence key",90));body.Controls.Add(key);Label result=new Label{Width=900,Height=47,ForeColor=muted};Action refresh=delegate{LicenceManager manager=ProductServices.Licences;LicenceGrant grant=manager.Grant;RichTextBox box=FindFoundationText(statusBox);if(box!=null)box.Text="Plan: "+(grant==null?(ProductServices.Configuration.EnforceLicensing?"Not activated":"Beta preview (not activated)"):grant.Edition)+"\r\nStatus: "+manager.CurrentStatus+"\r\nDevices: "+(grant==null?"—":grant.DevicesUsed+" of "+grant.DeviceLimit)+"\r\nLast server-issued verification: "+(manager.LastVerified.HasValue?manager.LastVerified.Value.ToLocalTime().ToString("g"):"—")+"\r\nOffline validation deadline: "+(grant==null?"—":grant.NextValidation.ToLocalTime().ToString("g"))+"\r\n\r\n"+manager.Policy+"\r\n\r\n"+(ProductServices.Configuration.LicenceUrl.Length==0?"Activation service is not configured for this build. Existing beta features remain accessible. No test key is accepted as a paid activation.":"Keys are verified by the configured HTTPS service. Activation details are cached securely for this Windows user account.")+"\r\n\r\nThe device identifier comes from a random ObtaVo installation ID. Hardware serials, MAC addresses and FM data are not collected. Raw licence keys and emails are not saved in logs or the local cache.";};Button activate=DecisionButton("Activate",120,delegate{if(serviceBusy)return;string enteredKey=key.Text;string enteredEmail=email.Text;key.Clear();email.Clear();result.Text="Activating…";BeginProductService(delegate{resultMessage=ProductServices.Licences.Activate(enteredEmail,enteredKey,DateTime.UtcNow);},delegate{result.Text=resultMessage;refresh();});});body.Controls.Add(activate);body.Controls.Add(DecisionButton("Refresh licence",150,delegate{result.Text="Validating…";BeginProductService(delegate{resultMessage=ProductServices.Licences.Refresh(DateTime.UtcNow);},delegate{result.Text=resultMessage;refresh();});}));body.Controls.Add(DecisionButton("Deactivate this device",195,delegate{if(MessageBox.Show(this,"Deactivate this device's stored activation? Preview access follows this beta's explicit policy.","Deactivate",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;BeginProductService(delegate{resultMessage=ProductServices.Licences.Deactivate(DateTime.UtcNow);},delegate{result.Text=resultMessage;refresh();});}));body.Controls.Add(result);panel.Controls.Add(body,0,1);refresh();}
    /// <summary>
    /// The channel combo and the auto-check box save the preference inside TryDecision whenever
    /// they change. The download progress callback may arrive off the UI thread, so it marshals
    /// through BeginInvoke. It skips the update when the form is disposed or has no handle, and it
    /// swallows InvalidOperationException in case the handle goes away between the check and the
    /// call. The bar value is clamped to 0–100 (130 becomes 100, −5 becomes 0), but the label shows
    /// the raw n. Restart &amp; update is refused while the reader or a service request is busy.
    /// Otherwise it gets the installer path from Updates.Ready, backs up data, launches the
    /// installer through the shell and closes the form.
    /// </summary>
    void FillUpdateSettings(TabPage page){TableLayoutPanel panel=FoundationLayout(page,150);Panel information=FoundationSection("OBTAVO UPDATES","");panel.Controls.Add(information,0,0);FlowLayoutPanel body=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true};CheckBox automatic=new CheckBox{Text="Automatically check after launch",AutoSize=true,ForeColor=LensTheme.Text,Checked=ProductServices.Preferences.AutoUpdates};automatic.CheckedChanged+=delegate{TryDecision(delegate{ProductServices.Preferences.AutoUpdates=automatic.Checked;SaveProductPreferences();});};body.Controls.Add(automatic);ComboBox channel=DecisionChoice(new[]{"stable","beta"},145);channel.SelectedItem=ProductServices.Preferences.UpdateChannel;channel.SelectedIndexChanged+=delegate{TryDecision(delegate{ProductServices.Preferences.UpdateChannel=Convert.ToString(channel.SelectedItem);SaveProductPreferences();});};body.Controls.Add(channel);Label progress=new Label{Width=900,Height=27,ForeColor=LensTheme.Teal};ProgressBar progressBar=new ProgressBar{Width=520,Height=16,Minimum=0,Maximum=100};Action refresh=delegate{UpdateService service=ProductServices.Updates;RichTextBox box=FindFoundationText(information);if(box!=null)box.Text="Installed: 0.13.8-beta.1\r\nApp channel: beta\r\nSelected update channel: "+ProductServices.Preferences.UpdateChannel+"\r\nStatus: "+service.State+"\r\n\r\n"+(service.Offer==null?"No verified update offer is loaded.":"Available: "+service.Offer.Version+"\r\n"+service.Offer.Notes)+"\r\n\r\nChecks run after the app is usable. Downloads use signed metadata, exact size and SHA-256 verification. Restart & Update re-verifies the staged installer before launching the normal Windows installer. It never binary-patches application files. Later simply keeps your current version running.\r\n\r\nUpdates become available when the publisher configures the release service. If none is configured, this screen will say so.";};body.Controls.Add(DecisionButton("Check for updates",170,delegate{string selected=ProductServices.Preferences.UpdateChannel;progress.Text="Checking…";BeginProductService(delegate{ProductServices.Updates.Check(selected);},delegate{progress.Text=ProductServices.Updates.State;refresh();});}));body.Controls.Add(DecisionButton("Download update",165,delegate{UpdateOffer offer=ProductServices.Updates.Offer;if(offer==null){NotifyProduct("Check for an available update first.");return;}BeginProductService(delegate{ProductServices.Updates.Download(offer,new Action<int>(delegate(int n){if(!IsDisposed&&IsHandleCreated)try{BeginInvoke(new Action(delegate{if(!progressBar.IsDisposed){progressBar.Value=Math.Max(0,Math.Min(100,n));progress.Text="Downloading "+offer.Version+" · "+n+"%";}}));}catch(InvalidOperationException){}}));},delegate{progress.Text=ProductServices.Updates.State;refresh();});}));body.Controls.Add(DecisionButton("Restart & update",170,delegate{if(worker.IsBusy||serviceBusy){NotifyProduct("Wait for the current read or service request to finish.");return;}string installer=ProductServices.Updates.Ready(ProductServices.Preferences.UpdateChannel);DataSafety.BackupBeforeVersionChange();Process.Start(new ProcessStartInfo(installer){UseShellExecute=true});Close();}));body.Controls.Add(DecisionButton("Later",85,delegate{NotifyProduct("Update postponed. ObtaVo remains available.");}));body.Controls.Add(progressBar);body.Controls.Add(progress);panel.Controls.Add(body,0,1);refresh();}
    /// <summary>
    /// render rebuilds body and footer from scratch on every call; the 500 ms timer refreshes only
    /// the step-0 status text, so the connection status stays current without resetting the
    /// choices. The timer is disposed when the dialog closes.
    /// Step 1 reads config, target and quickMode created by step 0. The array passed to
    /// LensChoice.Values is indexed by SelectedIndex, so its order must match the combo items. For
    /// the first choices the mode key looks like "scout:" plus the mapped value. Buttons close the
    /// dialog before calling NavigatePremium. Finishing or skipping marks onboarding complete.
    /// </summary>
    void OpenOnboarding(){FlowLayoutPanel action;using(Form dialog=FeatureDialog("Welcome to ObtaVo",new Size(860,590),60,out action,out Panel page,out FlowLayoutPanel footer)){FlowLayoutPanel body=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true};page.Controls.Add(body);action.Controls.Add(Note("OBTAVO · Recruitment intelligence for Football Manager",800,44));Action render=null;Timer watch=null;int step=0;ComboBox config=null,target=null,quickMode=null;Label current=null;render=delegate{body.Controls.Clear();footer.Controls.Clear();if(step==0){body.Controls.Add(Note("Choose a plain-English path. You can change anything later in Settings.",800,34));body.Controls.Add(Note("Quick setup recommends the fields and format for your choices. No advanced FM term is required.",800,118));body.Controls.Add(current=Note("Current status\r\n"+OnboardingConnection(),800,94));config=DecisionChoice(new[]{"Scouting players / shadow team","Managing my club"},650);config.SelectedIndex=0;body.Controls.Add(Note("Dashboard action\r\nDid you know that the day starts every morning, with urgent follow-ups, changed material players and ready-to-use views until each is handled.",800,86));body.Controls.Add(CardLabelInline("I am using ObtaVo for",190));body.Controls.Add(config);body.Controls.Add(Note("In ObtaVo\r\n· Shortlist and watch players\r\n· Build one or more shadow teams\r\n· Compare candidates before FM moves",800,86));target=DecisionChoice(new[]{"Jump to a shadow team","Recruit new players","Reinforce thin areas","Replace departing staff","Backup cover","Future planning"},400);body.Controls.Add(CardLabelInline("Primary mode",150));body.Controls.Add(target);body.Controls.Add(Note("The recommendation changes after you choose configuration and mode. Fields appear after the choice is complete.",560,58));quickMode=DecisionChoice(new[]{"Quick setup","Custom setup"},220);quickMode.SelectedIndex=0;body.Controls.Add(CardLabelInline("Setup style",90));body.Controls.Add(quickMode);Button choose=DecisionButton("Show my setup",150,delegate{step=1;render();});choose.Dock=DockStyle.Right;choose.Margin=new Padding(0,30,0,0);body.Controls.Add(choose);footer.Controls.Add(Note("Read-only · your save is never modified",500,36));Button begin=DecisionButton("Start",110,delegate{dialog.DialogResult=DialogResult.OK;dialog.Close();});begin.Dock=DockStyle.Right;begin.Margin=new Padding(8,14,0,0);footer.Controls.Add(begin);Button skip=DecisionButton("Skip setup",130,delegate{dialog.DialogResult=DialogResult.Cancel;dialog.Close();});skip.Dock=DockStyle.Right;skip.Margin=new Padding(8,14,0,0);footer.Controls.Add(skip);return;}string mode=(config.SelectedIndex==0?"scout":"team")+":"+LensChoice.Values(target,new[]{LensChoice.JumpToTeam,LensChoice.RecruitNew,LensChoice.ReinforceArea,LensChoice.Replacement,LensChoice.BackupCover,LensChoice.FuturePlanning})[target.SelectedIndex];ExecutiveOnboarding.Recommendation recommendation=ExecutiveOnboarding.Recommend(mode);body.Controls.Add(Note(recommendation.Title+"\r\n"+recommendation.Reason+"\r\nField: "+recommendation.Field+" · Format: "+recommendation.Format,800,84));if(quickMode.SelectedIndex==0){Label summary=Note("Quick setup uses the safe recommended path",800,34);body.Controls.Add(summary);Button workflow=DecisionButton("Open workflow",140,delegate{dialog.DialogResult=DialogResult.OK;dialog.Close();NavigatePremium(recommendation.Destination);});workflow.Dock=DockStyle.Right;workflow.Margin=new Padding(0,30,0,0);body.Controls.Add(workflow);}else{ComboBox evidence=DecisionChoice(new[]{"Conservative","Balanced","Speculative","Development watchlist","Needs first scan"},410);evidence.SelectedIndex=2;body.Controls.Add(CardLabelInline("Evidence style",150));body.Controls.Add(evidence);ComboBox quick=DecisionChoice(new[]{"Ready now","Backup cover","Needs coaching","Watchlist only","Reject"},630);body.Controls.Add(CardLabelInline("Evidential usefulness",190));body.Controls.Add(quick);CheckBox draft=new CheckBox{Text="Create or refresh the shortlist record",AutoSize=true,ForeColor=muted};body.Controls.Add(draft);Label summary=Note("Summary appears here",800,74);body.Controls.Add(summary);Button choose=DecisionButton("Show summary",140,delegate{summary.Text="Setup summary · "+ExecutiveOnboarding.Notes(LensChoice.Values(evidence,new[]{LensChoice.Conservative,LensChoice.Balanced,LensChoice.Speculative,LensChoice.Development,LensChoice.NeedsFirstScan})[evidence.SelectedIndex],LensChoice.Values(quick,new[]{LensChoice.ReadyNow,LensChoice.BackupCover,LensChoice.NeedsCoaching,LensChoice.WatchlistOnly,LensChoice.Reject})[quick.SelectedIndex],draft.Checked);});choose.Dock=DockStyle.Right;choose.Margin=new Padding(0,30,0,0);body.Controls.Add(choose);}footer.Controls.Add(Note("You can change every selection later",500,34));Button start=DecisionButton("Start work",120,delegate{dialog.DialogResult=DialogResult.OK;dialog.Close();NavigatePremium(recommendation.Destination);});start.Dock=DockStyle.Right;start.Margin=new Padding(0,14,0,0);footer.Controls.Add(start);Button back=DecisionButton("Back",90,delegate{step=0;render();});back.Dock=DockStyle.Right;back.Margin=new Padding(8,14,0,0);footer.Controls.Add(back);};render();watch=new Timer{Interval=500};watch.Tick+=delegate{if(step==0)current.Text="Current status\r\n"+OnboardingConnection();};watch.Start();dialog.FormClosed+=delegate{watch.Dispose();};dialog.ShowDialog(this);ProductServices.Preferences.OnboardingComplete=true;SaveProductPreferences();}}
    /// <summary>
    /// Status checks run in priority order. First comes a completed read with a table, whose row
    /// count is formatted with N0, so 12345 shows with group separators as "12,345" in English
    /// cultures. Next is an in-progress read or busy worker, then a recorded connection problem.
    /// Only exactly one detected process gives "FM PROCESS DETECTED"; zero or several both fall
    /// through to "not detected". A null managedSquad shows the club as not reliably detected.
    /// </summary>
    string OnboardingConnection(){if(connectionStage==ConnectionStage.Ready&&table!=null)return "FOOTBALL MANAGER CONNECTED\r\nPlayer database validated · "+table.Rows.Count.ToString("N0")+" players\r\nCurrent club: "+(managedSquad==null?"Not reliably detected · Squad may be unavailable":managedSquad.Club);if(connectionStage==ConnectionStage.Reading||worker.IsBusy)return "READING PLAYER DATABASE…\r\nWait for validation to finish.";if(connectionProblem!=null)return connectionProblem.Title+"\r\n"+connectionProblem.Help;return detectedProcesses==1?"FM PROCESS DETECTED\r\nSave/player data has not yet been validated.":"FOOTBALL MANAGER NOT DETECTED\r\nStart FM and load your save. You can also set up later.";}
    /// <summary>
    /// Draws a magnifier: a 24-pixel circle at (3,3) centred on (15,15), a handle from (24,24) to
    /// (35,35), and a plus sign of two 10-pixel strokes crossing at the circle's centre. Pens are
    /// disposed after each group.
    /// </summary>
    static void LiveScoutIconPaint(object sender,PaintEventArgs e){e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;using(Pen pen=new Pen(accent,3)){e.Graphics.DrawEllipse(pen,3,3,24,24);e.Graphics.DrawLine(pen,24,24,35,35);}using(Pen pen=new Pen(text,2)){e.Graphics.DrawLine(pen,10,15,20,15);e.Graphics.DrawLine(pen,15,10,15,20);}}
    /// <summary>
    /// The button handlers from here through CompareClicked ignore sender and args and forward to
    /// one action each.
    /// </summary>
    void RunClicked(object sender,EventArgs e){StartRead();}
    void ShortlistClicked(object sender,EventArgs e){TogglePersistentShortlist();}
    void ExportClicked(object sender,EventArgs e){Export();}
    void ResetClicked(object sender,EventArgs e){ResetFilters();}
    void CompareClicked(object sender,EventArgs e){Compare();}
    /// <summary>
    /// Owner-draws each tab. The selected tab gets the accent fill with navy text, other tabs get
    /// the panel fill with the normal text colour, and the text is centred both ways.
    /// </summary>
    void TabDraw(object sender,DrawItemEventArgs e){bool selected=e.Index==tabs.SelectedIndex;using(SolidBrush fill=new SolidBrush(selected?accent:panel))e.Graphics.FillRectangle(fill,e.Bounds);TextRenderer.DrawText(e.Graphics,tabs.TabPages[e.Index].Text,Font,e.Bounds,selected?navy:text,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);}
    void FilterClicked(object sender,EventArgs e){Filter();}
    void ProfileClicked(object sender,EventArgs e){Profile();}
    /// <summary>
    /// RowIndex or ColumnIndex of −1 means a header cell, so header double-clicks are ignored. The
    /// Name column is also excluded here because a plain left press on it already opens the player
    /// profile in CellMouseDownHandler.
    /// </summary>
    void CellDoubleClickedHandler(object sender,DataGridViewCellEventArgs e){if(e.RowIndex>=0&&e.ColumnIndex>=0&&grid.Columns[e.ColumnIndex].Name!="Name")ShowProfile();}
    /// <summary>
    /// Only an unmodified left press on a Name data cell opens the profile, so Ctrl or Shift clicks
    /// still extend the grid selection. If the row is not bound to a DataRowView, the as-cast
    /// yields null and nothing opens.
    /// </summary>
    void CellMouseDownHandler(object sender,DataGridViewCellMouseEventArgs e){if(e.Button==MouseButtons.Left&&e.RowIndex>=0&&e.ColumnIndex>=0&&grid.Columns[e.ColumnIndex].Name=="Name"&&Control.ModifierKeys==Keys.None){DataRowView row=grid.Rows[e.RowIndex].DataBoundItem as DataRowView;if(row!=null)OpenPlayerProfile(row.Row);}}
    /// <summary>
    /// Column setup is applied again after every rebinding, because binding can regenerate grid
    /// columns.
    /// </summary>
    void BindingCompleteHandler(object sender,DataGridViewBindingCompleteEventArgs e){Columns();}
    /// <summary>
    /// Search edits go through RequestSearchFilter rather than calling Filter directly on each
    /// change.
    /// </summary>
    void SearchChangedHandler(object sender,EventArgs e){RequestSearchFilter();}
    void FilterChangedHandler(object sender,EventArgs e){Filter();}
    void RecalculateHandler(object sender,EventArgs e){Filter();}
    /// <summary>
    /// A sort change reapplies column setup only; it does not refilter rows.
    /// </summary>
    void SortChangedHandler(object sender,EventArgs e){Columns();}
    void ModelChangedHandler(object sender,EventArgs e){
        // Model changes raised while the form is still initializing are ignored.
        if(initializing)return;
        // The model is set, scores are recomputed and then rows are filtered, so the filter sees
        // values from the new model.
        SetModel();Recalculate();Filter();
    }
    void ReadWork(object sender,DoWorkEventArgs e){
        // e.Argument must be a boxed int or the cast throws. Each loader message is reported with
        // percentage 0 and the message as UserState, which ReadProgress casts back to string.
        e.Result=Reader.Load((int)e.Argument,delegate(string message){worker.ReportProgress(0,message);});
    }
    /// <summary>
    /// Every progress message marks the connection as Reading and shows the message text before the
    /// connection display is refreshed.
    /// </summary>
    void ReadProgress(object sender,ProgressChangedEventArgs e){connectionStage=ConnectionStage.Reading;status.Text=(string)e.UserState;RefreshConnection();}
    void ReadDone(object sender,RunWorkerCompletedEventArgs e){
        // Completion can arrive after the form has been disposed; in that case no control is
        // touched.
        if(IsDisposed)return;
        refresh.Enabled=true;
        // On failure the current data is cleared and the exception is handed to ConnectionFailed,
        // and the rest of the setup is skipped.
        if(e.Error!=null){Clear();ConnectionFailed(e.Error);return;}
        Snapshot s=(Snapshot)e.Result;attachedPid=s.Pid;table=s.Table;SetLoadedDate(s.Summary);
        // Adds derived columns for later computation. DataColumnCollection.Add throws if a column
        // with the same name already exists, so each Snapshot table must arrive without these six
        // names. The two names with spaces match the bracketed names in SortValues.
        table.Columns.Add("Growth gap",typeof(int));table.Columns.Add("Role score",typeof(int));table.Columns.Add("Coverage",typeof(int));table.Columns.Add("Saved",typeof(bool));table.Columns.Add("Similarity",typeof(double));table.Columns.Add("Match coverage",typeof(double));
        // Removes this exact experimental notice from the summary; if the text is not present, the
        // summary is kept unchanged.
        lastSummary=s.Summary.Replace(" | Experimental: compare at least two players against FM.","");
        // Squad evidence from any earlier read is replaced with an empty set before scores are
        // recalculated against the new table.
        AcceptSquadEvidence(new SquadEvidence());
        // Scores are computed before the grid is bound, so the derived columns hold values when
        // first shown. Filtering and column setup follow, and then the connection state is marked
        // successful.
        Recalculate();grid.DataSource=table;export.Enabled=true;Filter();Columns();ConnectionSucceeded(s);RefreshConnection();
        // The squad scan starts last, after the grid and connection state are in place.
        BeginSquadScan(s);
    }
    /// <summary>
    /// Each timer tick runs process detection again.
    /// </summary>
    void TimerTick(object sender,EventArgs e){Detect();}
    /// <summary>
    /// Detect runs once immediately, so the first detection does not wait for the timer interval;
    /// after that the timer takes over.
    /// </summary>
    void Startup(object sender,EventArgs e){LayoutPlayerPreview();Activate();Detect();timer.Start();}
    /// <summary>
    /// The squad scan is cancelled and the polling timer is stopped and disposed when the form
    /// closes.
    /// </summary>
    void Closed(object sender,FormClosedEventArgs e){CancelSquadScan();timer.Stop();timer.Dispose();}
}
