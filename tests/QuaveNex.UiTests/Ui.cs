using System.Reflection;
using System.Runtime.CompilerServices;
using QuaveNex.Attribution;
using QuaveNex.Data;
using QuaveNex.Models;

// The windows share one database and one message loop, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaveNex.UiTests;

/// <summary>Drives the app's windows as a person would, pumping their messages in between.</summary>
internal static class Ui
{
    public static DatabaseManager Db => DatabaseManager.Instance;

    /// <summary>
    /// The app as Program starts it, on a data folder of its own, with no monitor service to
    /// find (so it monitors by itself), setup and the tour already seen, and closing the window
    /// ending it rather than leaving it in the tray.
    /// </summary>
    [ModuleInitializer]
    internal static void StartAsTheAppDoes()
    {
        Environment.SetEnvironmentVariable(DatabaseManager.DataDirectoryOverrideVariable, NewFolder());
        Environment.SetEnvironmentVariable(Ipc.ServiceProtocol.PipeNameOverrideVariable, "QuaveNex-UiTest-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());   // files an undo removes go to this Trash
        Db.Initialize();
        Db.SetSetupDone();
        Db.SetTourSeenVersion(1);
        Db.SetMinimizeToTray(false);
        ThemeManager.Initialize();
    }

    public static string NewFolder() => Path.Combine(Path.GetTempPath(), "quavenex-uitest-" + Guid.NewGuid().ToString("N"));

    public static FileEventRecord Change(string path, FileChangeType type, DateTime utc, string? agent = null) => new()
    {
        FileName = Path.GetFileName(path),
        FullPath = path,
        Directory = Path.GetDirectoryName(path)!,
        Extension = Path.GetExtension(path),
        ChangeType = type,
        DetectedUtc = utc,
        AgentName = agent,
    };

    /// <summary>These logged changes, credited to the agent as attribution credits them: one session.</summary>
    public static long Session(string agent, IReadOnlyList<FileEventRecord> records)
    {
        Db.InsertFileEvents(records);
        var attribution = new FileAttribution(77, "agent.exe", "agent.exe(77)", agent, false, $"{agent}|77|x");
        Db.ApplyAttributions([.. records.Select(r => new DatabaseManager.AttributionUpdate(r.Id, r.DetectedUtc, attribution))],
            new Dictionary<string, DatabaseManager.AgentSessionRef?>());
        return Db.GetFileEventsByIds([records[0].Id]).Single().AgentSessionId!.Value;
    }

    /// <summary>The main window, shown, once it has decided how it monitors.</summary>
    public static MainForm OpenMainWindow()
    {
        var form = new MainForm();
        form.Show();
        Assert.True(PumpUntil(() => Field<bool>(form, "_monitoringModeDecided")), "the window didn't decide how to monitor");
        return form;
    }

    public static void Close(MainForm form)
    {
        form.Close();
        form.Dispose();
        Pump();
    }

    public static void Pump(int milliseconds = 100)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        do
        {
            Application.DoEvents();
            Thread.Sleep(10);
        } while (DateTime.UtcNow < until);
    }

    public static bool PumpUntil(Func<bool> condition, int timeoutMilliseconds = 20_000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) return false;
            Pump(50);
        }

        return true;
    }

    /// <summary>Answers the next modal window of type <typeparamref name="T"/> once it is open.</summary>
    public static void Answer<T>(Action<T> answer) where T : Form
    {
        var before = Application.OpenForms.Cast<Form>().ToList();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && f.Modal && !before.Contains(f)) is not { } form) return;
            timer.Stop();
            timer.Dispose();
            answer(form);
        };
        timer.Start();
    }

    /// <summary>Picks this path in Mono's own folder or file dialog (the dialog's form keeps its dialog as "owner").</summary>
    public static void Choose(Form dialog, string path)
    {
        var owner = dialog.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dialog);
        if (owner is FolderBrowserDialog folders)
        {
            folders.SelectedPath = path;
            ButtonIn(dialog, "OK").PerformClick();
            return;
        }

        Field<ComboBox>(owner!, "fileNameComboBox", typeof(FileDialog)).Text = path;
        Field<Button>(owner!, "openSaveButton", typeof(FileDialog)).PerformClick();
    }

    /// <summary>Edit > Filter..., Location contains this folder.</summary>
    public static void FilterByLocation(MainForm form, string folder)
    {
        Answer<FilterDialog>(dialog =>
        {
            All(dialog).OfType<ComboBox>().Single().SelectedItem = "Location";
            All(dialog).OfType<TextBox>().Single().Text = folder;
            dialog.AcceptButton!.PerformClick();
        });
        MenuItem(form, "Edit", "Filter...").PerformClick();
    }

    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var below in All(child)) yield return below;
        }
    }

    public static Button ButtonIn(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text);

    public static ToolStripMenuItem MenuItem(Form form, string menu, string item) =>
        ((ToolStripMenuItem)form.MainMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == menu))
            .DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == item);

    public static object? Call(object target, string method, params object?[] arguments) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, arguments);

    public static T Field<T>(object target, string name, Type? declaredBy = null) =>
        (T)(declaredBy ?? target.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    public static T Property<T>(object target, string name) =>
        (T)target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target)!;

    /// <summary>One column of a grid, top to bottom: by default the file names the Activity grid shows.</summary>
    public static List<string> Rows(DataGridView grid, int column = 6) =>
        Enumerable.Range(0, grid.RowCount).Select(i => Convert.ToString(grid.Rows[i].Cells[column].Value)).ToList();
}
