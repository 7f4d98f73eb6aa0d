/*
 * Shows what the store has learned, lets the user edit it, and backs it up. The constructor builds
 * a fixed layout: the rules, words and blocked panels are left empty there and filled by Refresh.
 * Every button first changes Ctrl.Store and then calls Refresh, which takes a new snapshot under
 * st.Sync and rebuilds all three panels. Export and Import move the store through a JSON file
 * picked with Avalonia's storage provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lumina.Core;
using Lumina.Mac.Ui;
using Page = Lumina.Mac.Ui.Page;

namespace Lumina.Mac.Pages;

/// <summary>What Lumina has learned: personal vocabulary, corrections, rules and the
/// blocked list. The user is in control: edit, add or forget anything.</summary>
public sealed class MemoryPage : Page
{
    /// <summary>
    /// Containers whose position in Body is fixed by the constructor; Refresh clears and refills
    /// their contents each time.
    /// </summary>
    readonly StackPanel words = new(), rules = new(), blocked = new();

    public MemoryPage(MacController ctrl) : base(ctrl, "Memory", "Everything Lumina has learned about how you write. You're in control: edit, add or forget anything.")
    {
        Body.Children.Add(Section("Shortcuts & corrections"));
        var from = new TextBox { PlaceholderText = "omw", Width = 140 };
        var to = new TextBox { PlaceholderText = "On my way", Width = 220 };
        var add = new Button { Content = "Add" };
        add.Click += (_, _) =>
        {
            // The shortcut key is trimmed and lowercased, so "OMW " and "omw" give the same key,
            // while the replacement keeps its casing.
            var f = (from.Text ?? "").Trim().ToLowerInvariant();
            var t = (to.Text ?? "").Trim();
            // If either box is blank, nothing is saved and both boxes keep what was typed.
            if (f.Length > 0 && t.Length > 0)
            {
                // Source "user" matters because Refresh lists only rules whose Source is "user" or
                // "learned".
                Ctrl.Store.SetRule(f, t, "user", true);
                from.Text = to.Text = "";
                Refresh();
            }
        };
        Body.Children.Add(new Lumina.Mac.Ui.Page.Card().Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(14, 10),
            Children = { from, new TextBlock { Text = "→", VerticalAlignment = VerticalAlignment.Center }, to, add } }));
        // Placed directly under the add card, so a newly added shortcut shows up right below where
        // it was typed.
        Body.Children.Add(rules);

        Body.Children.Add(Section("Your vocabulary"));
        Body.Children.Add(words);
        Body.Children.Add(Section("Never suggest"));
        Body.Children.Add(blocked);

        Body.Children.Add(Section("Backup"));
        var export = new Button { Content = "Export…" };
        export.Click += async (_, _) => await Export();
        var import = new Button { Content = "Import…" };
        import.Click += async (_, _) => await Import();
        var wipe = new Button { Content = "Forget everything" };
        wipe.Classes.Add("danger");
        // The Refresh afterwards rebuilds the panels from the emptied store, so the empty-state
        // hints appear.
        wipe.Click += (_, _) => { Ctrl.Store.Wipe("all"); Refresh(); };
        Body.Children.Add(new Lumina.Mac.Ui.Page.Card().Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(14, 10), Children = { export, import, wipe } }));
    }

    public override void Refresh()
    {
        var st = Ctrl.Store;
        // Snapshot under the lock — the engine writes concurrently, and enumerating
        // the live dictionaries would throw "Collection was modified".
        List<Rule> userRules;
        List<(string Key, WordEntry Entry)> learnedWords;
        List<string> blockedList;
        lock (st.Sync)
        {
            // Rules from any other source stay hidden from this list.
            userRules = st.Rules.Values.Where(r => r.Source is "user" or "learned")
                .OrderBy(r => r.Original).ToList();
            // Only the 60 most-typed words are listed; with 100 learned words, the 40 least
            // frequent are left out. The stable sort keeps ties in dictionary order.
            learnedWords = st.Words.OrderByDescending(kv => kv.Value.Count).Take(60)
                .Select(kv => (kv.Key, kv.Value)).ToList();
            blockedList = st.Blocked.OrderBy(b => b).ToList();
        }

        rules.Children.Clear();
        {
            var card = new Lumina.Mac.Ui.Page.Card();
            foreach (var r in userRules)
            {
                var delete = new Button { Content = "Delete" };
                delete.Classes.Add("danger");
                // Each Delete handler removes the rule by this row's Original.
                var key = r.Original;
                delete.Click += (_, _) => { st.DeleteRule(key); Refresh(); };
                card.Add(Row(r.Original + " → " + r.Corrected,
                    r.Source == "learned" ? "learned from your corrections" : "your shortcut", delete));
            }
            // With no rules the panel stays empty, with no hint, unlike the other two sections.
            if (userRules.Count > 0) rules.Children.Add(card);
        }

        // learnedWords and blockedList were snapshotted above under the lock.
        words.Children.Clear();
        {
            var card = new Lumina.Mac.Ui.Page.Card();
            foreach (var (w, e) in learnedWords)
            {
                // The label shows the word's pin state at the time of this snapshot; the click
                // always calls PinWord and then re-reads the state.
                var pinBtn = new Button { Content = e.Pinned ? "Pinned" : "Pin" };
                pinBtn.Click += (_, _) => { st.PinWord(w); Refresh(); };
                var blockBtn = new Button { Content = "Never suggest" };
                blockBtn.Click += (_, _) => { st.Block(w); Refresh(); };
                var forgetBtn = new Button { Content = "Forget" };
                forgetBtn.Classes.Add("danger");
                forgetBtn.Click += (_, _) => { st.DeleteWord(w); Refresh(); };
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                actions.Children.Add(pinBtn); actions.Children.Add(blockBtn); actions.Children.Add(forgetBtn);
                card.Add(Row(w, $"typed {e.Count}×", actions));
            }
            // Shows a hint instead of an empty card when nothing has been learned.
            words.Children.Add(learnedWords.Count > 0 ? card : Hint("Nothing learned yet — Lumina learns as you type."));
        }

        blocked.Children.Clear();
        {
            var card = new Lumina.Mac.Ui.Page.Card();
            foreach (var w in blockedList)
            {
                var b = new Button { Content = "Allow again" };
                b.Click += (_, _) => { st.Unblock(w); Refresh(); };
                // Blocked words have no detail text, so the subtitle is empty.
                card.Add(Row(w, "", b));
            }
            blocked.Children.Add(blockedList.Count > 0 ? card : Hint("No blocked words."));
        }
    }

    async Task Export()
    {
        // With no top-level window there is nowhere to show a picker, so export is skipped.
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        var file = await top.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            SuggestedFileName = "lumina-memory.json",
            DefaultExtension = "json",
        });
        // A null file means the user cancelled the dialog.
        if (file == null) return;
        // The await using declarations are disposed in reverse order, so the writer flushes into
        // the stream before the stream closes.
        await using var stream = await file.OpenWriteAsync();
        await using var writer = new StreamWriter(stream);
        await writer.WriteAsync(Ctrl.Store.ExportJson().ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    async Task Import()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            AllowMultiple = false,
        });
        // Cancelling the picker returns an empty list, which ends the import.
        if (files.Count == 0) return;
        try
        {
            await using var stream = await files[0].OpenReadAsync();
            using var reader = new StreamReader(stream);
            // Parse throws on malformed JSON, so such a file fails before the store is touched.
            var node = JsonNode.Parse(await reader.ReadToEndAsync());
            // Parse returns null for a file holding the JSON literal null; that case leaves the
            // store unchanged and skips the Refresh.
            if (node != null) { Ctrl.Store.ImportJson(node); Refresh(); }
        }
        // A file that can't be read, isn't JSON or isn't a memory backup is told, not let crash the app.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException)
        { Ctrl.ShowToast("Couldn't import that file", "choose a memory backup exported from Lumina", "info", "#FFB340", 3500); }
    }
}
