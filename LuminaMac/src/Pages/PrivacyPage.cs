/*
 * Builds the settings page that controls where suggestions may run. It shows a status line, three
 * toggles bound to settings flags, and three list editors for excluded apps, blocked sites and
 * window-title keywords. Each editor changes the settings list it is given in place and calls Save
 * after every change. Refresh rewrites the status line from the controller's current context and
 * is the only code that sets it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Lumina.Mac.Native;
using Lumina.Mac.Ui;
using System.Linq;
using Page = Lumina.Mac.Ui.Page;

namespace Lumina.Mac.Pages;

public sealed class PrivacyPage : Page
{
    /// <summary>
    /// The constructor leaves this empty; it holds text only after Refresh runs.
    /// </summary>
    private readonly TextBlock status;

    public PrivacyPage(MacController ctrl) : base(ctrl, "Apps & Sites", "Choose exactly where Lumina is allowed to work. Excluded places are never read, learned from or changed.")
    {
        status = new TextBlock { Classes = { "dim" } };
        Body.Children.Add(new Card().Add(Row("Right now", "", status, "info", "#64D2FF"))
            .Add(ToggleRow("Skip private windows", "Detected from the window title (see keywords below).",
                () => S.IgnorePrivateWindows, v => S.IgnorePrivateWindows = v, "shield", "#30D158"))
            .Add(ToggleRow("Never touch password fields", "Also whenever an app turns on secure keyboard entry.",
                () => S.IgnorePasswordFields, v => S.IgnorePasswordFields = v, "lock", "#FF9F0A"))
            .Add(ToggleRow("Skip search, address and recipient fields", "Where suggestions are just noise.",
                () => S.SkipShortFields, v => S.SkipShortFields = v, "", "#7C8CFF")));

        Body.Children.Add(Section("Excluded apps"));
        Body.Children.Add(ListEditor(S.ExcludedApps, "App name or bundle id (e.g. com.apple.Terminal)"));
        Body.Children.Add(Section("Blocked websites"));
        Body.Children.Add(ListEditor(S.ExcludedSites, "example.com"));
        Body.Children.Add(Hint("Lumina reads the page address through macOS accessibility in browsers that expose it, and also matches the window title."));
        Body.Children.Add(Section("Window title keywords"));
        Body.Children.Add(ListEditor(S.TitleKeywords, "Private Browsing"));
    }

    /// <summary>
    /// Works on the caller's list directly, so an add or remove changes the stored setting itself
    /// and is then saved.
    /// </summary>
    private Control ListEditor(System.Collections.Generic.List<string> items, string placeholder)
    {
        var card = new Card();
        var list = new StackPanel();
        var input = new TextBox { PlaceholderText = placeholder, Width = 300 };
        var add = new Button { Content = "Add" };

        // Clears all rows and rebuilds them, so the display follows the list after every change.
        void RefreshRows()
        {
            list.Children.Clear();
            // Loops over a copy taken at refresh time, so later edits to the list cannot disturb
            // this loop.
            foreach (string item in items.ToList())
            {
                var remove = new Button { Content = "Remove" };
                remove.Classes.Add("danger");
                // Each button captures its own item; List.Remove drops the first exact match, then
                // the rows are rebuilt.
                remove.Click += (_, _) => { items.Remove(item); Save(); RefreshRows(); };
                list.Children.Add(Row(item, "", remove, "", "#7C8CFF"));
            }
        }

        add.Click += (_, _) =>
        {
            string value = (input.Text ?? "").Trim();
            // The value is trimmed, and blanks are rejected. Duplicates are compared ignoring
            // case, so "Example.com" is refused when "example.com" is already listed.
            if (value.Length > 0 && !items.Contains(value, System.StringComparer.OrdinalIgnoreCase))
            {
                items.Add(value);
                Save();
                RefreshRows();
            }
            // The box is cleared whether or not the value was added.
            input.Text = "";
        };
        RefreshRows();
        card.Add(list);
        card.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(14, 10) }
            .Tap(h => { h.Children.Add(input); h.Children.Add(add); }));
        return card;
    }

    public override void Refresh()
    {
        var context = Ctrl.Ctxt.Cur;
        // An empty name gives "—". Otherwise, for a context named Mail, an allowed one reads
        // "Working in Mail" and a blocked one reads "Paused in Mail: " followed by its reason.
        status.Text = context.Name.Length == 0 ? "—"
            : context.Allowed ? "Working in " + context.Name : "Paused in " + context.Name + ": " + context.Reason;
    }
}
