/*
 * Shows a four-step modal welcome guide that takes a new user from orientation to a confirmed FM
 * connection and then into the Dashboard. A single render closure rebuilds the body and footer for
 * the current step, and every button changes the step and calls render again. A 700 ms timer polls
 * the shared connection state, so the step-1 status and the Continue button follow connection
 * changes made while the dialog is open. Finishing the guide, or choosing Set up later, marks
 * onboarding as complete and saves the preferences.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

partial class LiveScout
{
    /// <summary>A guided console: one orientation, one connection state, and one next action.</summary>
    void ShowFirstRunGuide()
    {
        // The guide is skipped only when onboarding is marked complete and the licence cache file
        // exists; if either is missing, the guide is shown again.
        if (ProductServices.Preferences.OnboardingComplete && HasPersistedLicenceEnvelope()) { return; }
        var dialog = new FoundationSheet("WELCOME TO OBTAVO", 660);
        var body = new Panel { Location = new Point(24, 128), Size = new Size(600, 335), BackColor = LensTheme.Panel };
        var footer = new FlowLayoutPanel { Location = new Point(24, 470), Size = new Size(600, 44), BackColor = LensTheme.Panel, WrapContents = false, Padding = new Padding(0, 9, 0, 0) };
        dialog.Controls.Add(body);
        dialog.Controls.Add(footer);
        int step = 0;
        // Declared as null first so the lambda below can call itself from its own button handlers.
        Action render = null;

        render = () =>
        {
            // Disposing a child removes it from its parent's collection, so each loop empties the
            // panel before the new step's controls are added.
            while (body.Controls.Count > 0) { body.Controls[0].Dispose(); }
            while (footer.Controls.Count > 0) { footer.Controls[0].Dispose(); }
            string title = step == 0 ? "WELCOME TO OBTAVO" : step == 1 ? "CONNECT FOOTBALL MANAGER" : step == 2 ? "YOUR RECRUITMENT WORKFLOW" : "YOU'RE READY";
            string text = step == 0 ? "Find talent. Analyse your squad. Make better recruitment decisions.\r\n\r\nYour FM save stays on your PC. This beta uses read-only access.\r\n\r\nWe will check your actual connection before showing a connected status."
                : (step == 1 ? "1. Launch FM27.\r\n2. Load your supported save.\r\n3. Keep FM running and pause it while reading.\r\n4. Choose Check connection below.\r\n\r\n" + OnboardingConnection()
                : (step == 2 ? "SEARCH → SHORTLIST → COMPARE → DECIDE\r\n\r\nRecruitment Search explores the loaded database. Discover uses your existing role models. Squad Intelligence needs a validated managed club.\r\n\r\nChoose a separate workspace for each FM career or branch before saving lists and notes. After switching or advancing the save, Reload from FM. Attribute fits are advisory; PA is not guaranteed development.\r\n\r\nAll beta scouting features are accessible under the explicit preview policy. Activation and updates depend on configured services."
                : (OnboardingConnection() + "\r\n\r\nChoose your workspace when you begin saving targets. Settings lets you rerun this guide, configure local portraits, inspect licence status and copy diagnostics.")));
            body.Controls.Add(FoundationSection(title, text));
            if (step > 0) { footer.Controls.Add(DecisionButton("Back", 100, () => { step--; render(); })); }
            if (step == 0) { footer.Controls.Add(DecisionButton("Get started", 140, () => { step = 1; render(); })); }
            else if (step == 1)
            {
                footer.Controls.Add(DecisionButton("Check connection", 165, StartRead));
                var continueButton = DecisionButton("Continue", 125, () => { step = 2; render(); });
                // Continue stays disabled until a read has reached Ready and produced a table; the
                // timer below re-evaluates this.
                continueButton.Enabled = connectionStage == ConnectionStage.Ready && table != null;
                footer.Controls.Add(continueButton);
                footer.Controls.Add(DecisionButton("Troubleshoot", 135, () => ProductProblemView.Show(dialog, connectionProblem == null ? "CONNECTION HELP" : connectionProblem.Title,
                    connectionProblem == null ? "Start a supported FM27 save and pause it. Keep both apps running normally under the same Windows account." : connectionProblem.Help, ProductDiagnostics(), false)));
            }
            else if (step == 2) { footer.Controls.Add(DecisionButton("Ready", 125, () => { if (connectionStage != ConnectionStage.Ready || table == null) { step = 1; render(); return; } step = 3; render(); })); }
            else
            {
                footer.Controls.Add(DecisionButton("Enter Recruitment Centre", 230, () =>
                {
                    // Both this button and the step-2 Ready button recheck the connection, so a
                    // connection lost after step 1 sends the user back to step 1 instead of
                    // finishing.
                    if (connectionStage != ConnectionStage.Ready || table == null) { step = 1; render(); return; }
                    ProductServices.Preferences.OnboardingComplete = true;
                    SaveProductPreferences();
                    dialog.Close();
                    SetPremiumPage("Dashboard");
                }));
            }
            if (step < 3)
            {
                // Offered on steps 0 to 2 only; it completes onboarding without any connection
                // check, so the guide will not reappear while the licence cache exists.
                footer.Controls.Add(DecisionButton("Set up later", 125, () =>
                {
                    ProductServices.Preferences.OnboardingComplete = true;
                    SaveProductPreferences();
                    dialog.Close();
                }));
            }
        };
        var watch = new Timer { Interval = 700 };
        watch.Tick += delegate
        {
            // Ticks on steps 0 and 2 do nothing. On step 1, the tick replaces the status text with
            // a compact instruction plus the current connection status, and it finds the Continue
            // button, present only on step 1, by its text.
            if (step != 1 && step != 3) { return; }
            var label = FindFoundationText(body);
            if (label != null && step == 1) { label.Text = "Launch FM27, load your supported save and pause it. Then choose Check connection.\r\n\r\n" + OnboardingConnection(); }
            foreach (Control control in footer.Controls) { if (control.Text == "Continue") { control.Enabled = connectionStage == ConnectionStage.Ready && table != null; } }
        };
        // Stopping and disposing the timer on close keeps it from ticking against disposed
        // controls.
        dialog.FormClosed += delegate { watch.Stop(); watch.Dispose(); };
        render();
        watch.Start();
        // The modal loop keeps pumping messages, so the timer keeps ticking while the dialog is
        // open. A closed modal dialog is not disposed by Close, so it is disposed here.
        using (dialog) dialog.ShowDialog(this);
    }

    /// <summary>True once an activation token is stored for this Windows user (the DPAPI cache file).</summary>
    bool HasPersistedLicenceEnvelope() { return System.IO.File.Exists(AppPaths.In("licence-cache.bin")); }
}
