namespace QuaveNex;

/// <summary>Asks whether to turn on undo for a folder an agent just worked in.</summary>
internal sealed class SnapshotPromptForm : Form
{
    public enum Choice
    {
        NotNow,
        TurnOn,
        DontAsk,
    }

    public Choice Answer { get; private set; } = Choice.NotNow;

    public SnapshotPromptForm(string agent, int files, string folderPath)
    {
        Text = "QuaveNexAI - Turn On Undo?";
        Icon = MainForm.LoadEmbeddedIcon();
        ClientSize = new Size(520, 220);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        UiStyle.ApplyDialogDefaults(this);

        var message = new Label
        {
            Text = $"{agent} changed {files:N0} file{(files == 1 ? "" : "s")} in {folderPath}, where undo is off, so those changes can't be undone.\n\n" +
                   "Turn on undo for this folder? QuaveNexAI then keeps a copy of each file before it changes.",
            Location = new Point(UiStyle.DialogMargin, UiStyle.DialogMargin),
            // Seven lines of Mono's font, which runs larger than Segoe UI: a long folder path takes
            // the first paragraph to four.
            Size = new Size(488, 130),
        };
        var turnOn = UiStyle.CreateButton("Turn On Undo", 520 - UiStyle.DialogMargin - UiStyle.WideButtonWidth, 170, UiStyle.WideButtonWidth);
        var notNow = UiStyle.CreateButton("Not Now", turnOn.Left - UiStyle.ControlGap - UiStyle.StandardButtonWidth, 170);
        // Wider than the other buttons: its text doesn't fit 120 pixels of Mono's font.
        var dontAsk = UiStyle.CreateButton("Don't Ask Again", UiStyle.DialogMargin, 170, 150);
        turnOn.Click += (_, _) => Finish(Choice.TurnOn);
        notNow.Click += (_, _) => Finish(Choice.NotNow);
        dontAsk.Click += (_, _) => Finish(Choice.DontAsk);
        Controls.AddRange([message, turnOn, notNow, dontAsk]);
        AcceptButton = turnOn;
        CancelButton = notNow;
    }

    private void Finish(Choice answer)
    {
        Answer = answer;
        DialogResult = answer == Choice.TurnOn ? DialogResult.OK : DialogResult.Cancel;
    }
}
