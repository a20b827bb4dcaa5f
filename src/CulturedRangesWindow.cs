/*
 * A modal dialog for editing a list of glyph-range tokens, each a single integer code or an "a-b"
 * span. Every input route (the from/to boxes, the preset buttons, the single-code box and the text
 * sample) goes through AddToken. AddToken rejects tokens that expand to no codepoints, skips exact
 * string duplicates and then calls RenderList, which rebuilds the table and the totals line. Save
 * hands a copy of the list to the accept delegate and closes; Cancel closes without calling it.
 * Click handlers are recorded so they can be unhooked when rows are rebuilt and when closing
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YoYoStudio.Core.Utils;
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;
using YoYoStudio.Graphics;

namespace Cultured;

// Glyph-range editor. Each token is a single code or "a-b".
// The accept delegate receives the final token list.
internal sealed class CulturedRangesWindow : Window
{
    /// <summary>
    /// Unscaled design size: the window size goes through DialogLayout.Scale, while W - 28 sets the
    /// count label's width through DpiPixels.
    /// </summary>
    private const int W = 560, H = 470;

    private readonly Action<List<string>> accept;
    /// <summary>
    /// Kept in insertion order; RenderList sorts only the displayed rows.
    /// </summary>
    private readonly List<string> tokens;
    private readonly TextBox fromBox, toBox, codeBox, textBox;
    private readonly Label countLabel;
    private readonly TableGadget table;
    private readonly OnCloseDelegate closeComplete;
    private bool disposed;
    /// <summary>
    /// Every fixed button paired with the exact delegate it subscribed, so HandleCloseComplete can
    /// remove that same instance.
    /// </summary>
    private readonly List<(Button button, ButtonClick handler)> buttons = new();
    /// <summary>
    /// Only the per-row remove buttons, which are replaced on every RenderList call.
    /// </summary>
    private readonly List<(Button button, ButtonClick handler)> rowButtons = new();

    public CulturedRangesWindow(string title, IEnumerable<string> initial, Action<List<string>> onAccept)
        : base(title, DialogLayout.CentreX(DialogLayout.Scale(W)), DialogLayout.CentreY(DialogLayout.Scale(H)),
            DialogLayout.Scale(W), DialogLayout.Scale(H), eWindowFlags.Modal | eWindowFlags.LockDragSize, null)
    {
        accept = onAccept;
        // Initial tokens are trimmed but neither validated nor deduplicated, so a malformed one
        // stays in the list and shows a glyph count of 0.
        tokens = initial
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .ToList();

        GUIBase content = new GUIBase("cultured_ranges_content").FillParent();
        AddChildGadget(content, true);

        // Quick range: from x to y.
        content.AddChildGadget(SmallLabel("From", 14, 18, 36));
        fromBox = NumberBox(54, 14, 70);
        content.AddChildGadget(fromBox);
        content.AddChildGadget(SmallLabel("to", 130, 18, 20));
        toBox = NumberBox(152, 14, 70);
        content.AddChildGadget(toBox);
        AddButton(content, "Add range", 232, 13, 96, 26, AddFromToRange);

        // Quick presets.
        AddButton(content, "ASCII", 14, 48, 74, 24, () => AddToken("32-126"));
        AddButton(content, "Digits", 94, 48, 74, 24, () => AddToken("48-57"));
        // Letters are two tokens because 65-90 and 97-122 are not adjacent; pressing a preset
        // again adds nothing, since the token strings match exactly.
        AddButton(content, "Letters", 174, 48, 74, 24, () =>
        {
            AddToken("65-90");
            AddToken("97-122");
        });
        AddButton(content, "Latin-1", 254, 48, 74, 24, () => AddToken("160-255"));

        // Single code.
        content.AddChildGadget(SmallLabel("Code", 14, 86, 36));
        codeBox = NumberBox(54, 82, 70);
        content.AddChildGadget(codeBox);
        AddButton(content, "Add code", 130, 81, 96, 26, AddSingleCode);

        // Characters in a text sample.
        content.AddChildGadget(SmallLabel("Text", 14, 118, 36));
        textBox = new TextBox
        {
            Left = GUIMeasurement.DpiPixels(54),
            Top = GUIMeasurement.DpiPixels(114),
            Width = GUIMeasurement.DpiPixels(172),
            Height = GUIMeasurement.DpiPixels(26),
            EnableDefaultContextMenu = true
        };
        content.AddChildGadget(textBox);
        AddButton(content, "Add from text", 232, 113, 110, 26, AddFromText);

        countLabel = new Label("")
        {
            Left = GUIMeasurement.DpiPixels(14),
            Top = GUIMeasurement.DpiPixels(150),
            Width = GUIMeasurement.DpiPixels(W - 28),
            Height = GUIMeasurement.DpiPixels(18),
            HAlignment = eFontAlign.Left,
            ContentColour = new Colour(160, 160, 160, 255),
            FontAntiAlias = true
        };
        content.AddChildGadget(countLabel);

        GUIBase tableHost = new GUIBase("cultured_ranges_list_host")
        {
            Left = GUIMeasurement.DpiPixels(14),
            Top = GUIMeasurement.DpiPixels(176),
            Right = GUIMeasurement.DpiPixels(14),
            Bottom = GUIMeasurement.DpiPixels(48)
        };
        content.AddChildGadget(tableHost);
        table = new TableGadget().FillParent();
        tableHost.AddChildGadget(table);

        AddButton(content, "Save", 372, 400, 84, 28, OnSave);
        AddButton(content, "Cancel", 462, 400, 84, 28, () => Close(eWindowCloseReason.UserClosed));

        // The delegate is kept in a field so the same instance can be unsubscribed in
        // HandleCloseComplete.
        closeComplete = HandleCloseComplete;
        OnCloseComplete.DoEveryTime(closeComplete);

        // Draws the preloaded tokens and the totals line before the user does anything.
        RenderList();
    }

    // Codepoints from one token; empty for malformed input.
    private static IEnumerable<int> Expand(string token)
    {
        string t = (token ?? "").Trim();
        // Requiring d > 0 sends a leading dash to the single-code branch, so "-5" parses as the
        // code -5. "1-2-3" or "5-" fail the second parse and yield nothing. "65-90" yields 26
        // codes in ascending order. The method is a lazy iterator, so each call enumerates again.
        int d = t.IndexOf('-');
        if (d > 0)
        {
            if (int.TryParse(t[..d].Trim(), out int a)
                && int.TryParse(t[(d + 1)..].Trim(), out int b)
                && a <= b)
            {
                // A reversed range such as "90-65" yields nothing, so callers treat it as
                // malformed. The counter is a long so an upper bound of int.MaxValue still ends.
                for (long cp = a; cp <= b; cp++) yield return (int)cp;
            }
        }
        else if (int.TryParse(t, out int c))
        {
            yield return c;
        }
    }

    private HashSet<int> AllCodepoints()
    {
        HashSet<int> set = new();
        // The union counts overlapping tokens once: "32-126" plus "48-57" gives 95 codes, not 105.
        foreach (string token in tokens) set.UnionWith(Expand(token));
        return set;
    }

    // Maximal consecutive runs as "a-b" / "a".
    private static List<string> Compress(IEnumerable<int> codepoints)
    {
        // Example: {70, 65, 66, 67} sorts to 65, 66, 67, 70 and gives ["65-67", "70"]. Empty input
        // gives an empty list.
        List<int> sorted = codepoints.Distinct().OrderBy(x => x).ToList();
        List<string> runs = new();
        int? lo = null, hi = null;
        foreach (int cp in sorted)
        {
            if (lo == null) { lo = hi = cp; }
            else if (cp == hi + 1) hi = cp;
            else
            {
                runs.Add(Token(lo.Value, hi.Value));
                lo = hi = cp;
            }
        }
        if (lo != null) runs.Add(Token(lo.Value, hi.Value));
        return runs;
    }

    private static string Token(int lo, int hi)
        => lo == hi ? lo.ToString() : $"{lo}-{hi}";

    private void AddToken(string token)
    {
        // The duplicate check is an exact string match, so a token overlapping an existing one in
        // a different form is still added.
        if (string.IsNullOrWhiteSpace(token) || !Expand(token).Any()) return;
        if (!tokens.Contains(token)) tokens.Add(token);
        RenderList();
    }

    private void AddFromToRange()
    {
        // On bad or reversed input the boxes keep their text so it can be corrected; they are
        // cleared only after a successful add.
        if (int.TryParse((fromBox.Text ?? "").Trim(), out int from)
            && int.TryParse((toBox.Text ?? "").Trim(), out int to)
            && from <= to)
        {
            AddToken(Token(from, to));
            fromBox.Text = "";
            toBox.Text = "";
        }
    }

    private void AddSingleCode()
    {
        // Any integer is accepted, including negatives, because Expand reads "-5" as a single
        // code.
        if (int.TryParse((codeBox.Text ?? "").Trim(), out int cp))
        {
            AddToken(cp.ToString());
            codeBox.Text = "";
        }
    }

    private void AddFromText()
    {
        string sample = textBox.Text ?? "";
        HashSet<int> chars = new();
        // EnumerateRunes yields whole Unicode scalar values, so a surrogate pair counts as one
        // code. Values below 32 are dropped. For example, "abca" gives {97, 98, 99}, which becomes
        // one token, "97-99".
        foreach (System.Text.Rune r in sample.EnumerateRunes())
        {
            if (r.Value >= 32) chars.Add(r.Value);
        }
        foreach (string run in Compress(chars)) AddToken(run);
        // The sample is cleared even when it added nothing.
        textBox.Text = "";
    }

    private void RemoveToken(string token)
    {
        // List.Remove drops only the first equal string, which matters only for duplicates that
        // came from the initial list.
        tokens.Remove(token);
        RenderList();
    }

    private void OnSave()
    {
        // A copy is passed, so the receiver's list does not share storage with this window's list.
        accept(new List<string>(tokens));
        Close(eWindowCloseReason.UserClosed);
    }

    private void RenderList()
    {
        // Old row handlers are unsubscribed before the table is cleared, so discarded buttons no
        // longer call back into this window.
        foreach ((Button button, ButtonClick handler) in rowButtons) button.OnButtonClick.Remove(handler);
        rowButtons.Clear();
        table.ClearContents(true);
        table.SetHeadings(new GUIBase[]
        {
            new Label("Range") { FontBold = true, AutoEllipsis = true },
            new Label("Glyphs") { FontBold = true, AutoEllipsis = true },
            new Label("") { AutoEllipsis = true }
        });
        GridLayout[] columns =
        [
            GridLayout.RemainderProportion(1f),
            GridLayout.DpiPixels(80),
            GridLayout.DpiPixels(34)
        ];
        table.Header.GridColumnLayout = columns;
        // Rows sort by their first codepoint. Tokens with no expansion get int.MaxValue and sink
        // to the bottom, and OrderBy is stable, so ties keep insertion order.
        foreach (string token in tokens.OrderBy(t => Expand(t).DefaultIfEmpty(int.MaxValue).First()))
        {
            string captured = token;
            // The per-row count does not deduplicate across tokens, so row counts can add up to
            // more than the total.
            int count = Expand(token).Count();
            Button remove = new(eButtonFlags.None, "\u2715", 0, 0)
            {
                Left = GUIMeasurement.DpiPixels(2),
                Top = GUIMeasurement.DpiPixels(2),
                Width = GUIMeasurement.DpiPixels(26),
                Height = GUIMeasurement.DpiPixels(22)
            };
            // The handler removes this exact token string; the delegate is stored so the next
            // render can unsubscribe it.
            ButtonClick handle = () => RemoveToken(captured);
            remove.OnButtonClick.DoEveryTime(handle);
            rowButtons.Add((remove, handle));
            table.AddRow(
            [
                new Label(RangeDisplay(token)) { AutoEllipsis = true },
                new Label(count.ToString()) { AutoEllipsis = true },
                remove
            ], columns, true);
        }
        int glyphs = AllCodepoints().Count;
        // This total uses the deduplicated set from AllCodepoints.
        countLabel.Caption = $"{tokens.Count} ranges · {glyphs} glyphs total";
    }

    private static string RangeDisplay(string token)
    {
        List<int> cps = Expand(token).ToList();
        if (cps.Count == 0) return token;
        int lo = cps[0], hi = cps[^1];
        // Characters are shown only when the whole span is printable ASCII. For example, "65-90"
        // shows as "65-90  'A'–'Z'" and "65" as "65  'A'". The first and last elements are the
        // bounds because Expand yields codes in ascending order.
        if (lo >= 32 && hi <= 126)
        {
            return lo == hi
                ? $"{token}  '{(char)lo}'"
                : $"{token}  '{(char)lo}'–'{(char)hi}'";
        }
        return token;
    }

    private static Label SmallLabel(string text, int left, int top, int width)
        => new(text)
        {
            Left = GUIMeasurement.DpiPixels(left),
            Top = GUIMeasurement.DpiPixels(top),
            Width = GUIMeasurement.DpiPixels(width),
            Height = GUIMeasurement.DpiPixels(18),
            HAlignment = eFontAlign.Left,
            FontAntiAlias = true
        };

    private static TextBox NumberBox(int left, int top, int width) => new()
    {
        Left = GUIMeasurement.DpiPixels(left),
        Top = GUIMeasurement.DpiPixels(top),
        Width = GUIMeasurement.DpiPixels(width),
        Height = GUIMeasurement.DpiPixels(26),
        EnableDefaultContextMenu = true
    };

    private void AddButton(GUIBase parent, string caption, int left, int top, int width, int height, Action onClick)
    {
        Button button = new Button(eButtonFlags.None, caption, 0, 0).PlaceDpi(left, top, width, height);
        // Wraps the Action in a ButtonClick delegate and records it, so this exact instance can be
        // removed later.
        ButtonClick handler = () => onClick();
        button.OnButtonClick.DoEveryTime(handler);
        parent.AddChildGadget(button);
        buttons.Add((button, handler));
    }

    private void HandleCloseComplete()
    {
        // The flag makes the cleanup run only once, even if the close event fires again.
        if (disposed) return;
        disposed = true;
        foreach ((Button button, ButtonClick handler) in buttons) button.OnButtonClick.Remove(handler);
        foreach ((Button button, ButtonClick handler) in rowButtons) button.OnButtonClick.Remove(handler);
        // Finally removes this handler itself from OnCloseComplete, using the instance stored in
        // closeComplete.
        OnCloseComplete.Remove(closeComplete);
    }
}
