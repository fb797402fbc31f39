/*
 * WinForms helpers that save and restore a form's bounds and window state in the per-user
 * application registry, show a fixed shortcut list, renumber tab order by position, and put a text
 * filter above a list box. Window persistence hooks Load to read the values and FormClosing to
 * write them, under keys like "Win.{key}.X". The reads and writes go through ReadInt and WriteInt,
 * which swallow errors, so an unreadable store leaves the default layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DersProgrami.Models;

namespace DersProgrami.Services;

public static class UiProductivityService
{
    public static void AttachWindowStatePersistence(Form form, string key, AppSettings settings)
    {
        if (form == null || settings == null || !settings.RememberWindowBounds || string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        form.Load += (_, _) =>
        {
            var x = ReadInt($"Win.{key}.X", int.MinValue);
            var y = ReadInt($"Win.{key}.Y", int.MinValue);
            var w = ReadInt($"Win.{key}.W", form.Width);
            var h = ReadInt($"Win.{key}.H", form.Height);
            var st = ReadInt($"Win.{key}.State", (int)FormWindowState.Normal);

            // int.MinValue marks a missing X or Y. Saved bounds apply only when both exist and the
            // size is over 320 by 240, so a stored width of 300 leaves the form at its designer
            // size.
            if (x != int.MinValue && y != int.MinValue && w > 320 && h > 240)
            {
                form.StartPosition = FormStartPosition.Manual;
                form.Bounds = new Rectangle(x, y, w, h);
            }

            if (Enum.IsDefined(typeof(FormWindowState), st))
            {
                form.WindowState = (FormWindowState)st;
            }
        };

        form.FormClosing += (_, _) =>
        {
            // When the form is maximized or minimized, RestoreBounds holds its normal-state
            // rectangle, and that rectangle is what gets stored.
            var b = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
            WriteInt($"Win.{key}.X", b.X);
            WriteInt($"Win.{key}.Y", b.Y);
            WriteInt($"Win.{key}.W", b.Width);
            WriteInt($"Win.{key}.H", b.Height);
            // A minimized window reopens in its normal state, so it does not seem to be missing.
            WriteInt($"Win.{key}.State", (int)(form.WindowState == FormWindowState.Minimized ? FormWindowState.Normal : form.WindowState));
        };
    }

    public static void ShowShortcutHelp(Form owner)
    {
        // Only displays the list of keys; it binds no shortcuts itself.
        MessageBox.Show(owner,
            "Klavye Kısayolları\n" +
            "F1 : Yardım\n" +
            "F2 : Dersler\n" +
            "F3 : Sınıflar\n" +
            "F4 : Nöbetler\n" +
            "F5 : Sınavlar\n" +
            "F6 : Toplantılar\n" +
            "F7 : Ders Dağıtımı\n" +
            "F8 : Ayarlar",
            "Kısayol Yardımı",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    public static void NormalizeTabOrder(Control? root)
    {
        if (root == null)
        {
            return;
        }

        // Direct children are numbered from 0, top to bottom and then left to right among equal
        // tops, and the recursion repeats this inside every child.
        var controls = root.Controls
            .Cast<Control>()
            .OrderBy(c => c.Top)
            .ThenBy(c => c.Left)
            .ToList();

        for (var i = 0; i < controls.Count; i++)
        {
            controls[i].TabIndex = i;
        }

        foreach (var ctrl in root.Controls)
        {
            NormalizeTabOrder(ctrl as Control);
        }
    }

    public static TextBox AttachListFilter(Panel hostPanel, ListBox listBox, Font font)
    {
        var txtFilter = new TextBox
        {
            Dock = DockStyle.Top,
            Height = 28,
            Font = font,
            Margin = new Padding(0, 0, 0, 4)
        };

        // The filter works on a string copy of the items taken now. After any filtering, the list
        // box holds these strings, not the original item objects.
        var sourceItems = listBox.Items.Cast<object>().Select(o => o?.ToString() ?? string.Empty).ToList();
        txtFilter.TextChanged += (_, _) =>
        {
            var q = (txtFilter.Text ?? string.Empty).Trim();
            // Blank input restores the full copy. Otherwise a case-insensitive substring match in
            // the current culture keeps, for example, "Matematik" for "mat".
            var filtered = string.IsNullOrWhiteSpace(q)
                ? sourceItems
                : sourceItems.Where(s => s.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();

            listBox.BeginUpdate();
            listBox.Items.Clear();
            listBox.Items.AddRange(filtered.Cast<object>().ToArray());
            listBox.EndUpdate();
        };

        // If the list box is added to the panel after this call, its items at that moment replace
        // the copy.
        hostPanel.ControlAdded += (_, args) =>
        {
            if (args.Control == listBox)
            {
                sourceItems = listBox.Items.Cast<object>().Select(o => o?.ToString() ?? string.Empty).ToList();
            }
        };

        hostPanel.Controls.Add(txtFilter);
        hostPanel.Controls.SetChildIndex(txtFilter, 0);
        return txtFilter;
    }

    private static int ReadInt(string key, int fallback)
    {
        try
        {
            // A missing key, a non-numeric value or any registry error yields the fallback.
            if (int.TryParse(Application.UserAppDataRegistry.GetValue(key)?.ToString(), out var value))
            {
                return value;
            }
        }
        catch
        {
        }

        return fallback;
    }

    private static void WriteInt(string key, int value)
    {
        try
        {
            Application.UserAppDataRegistry.SetValue(key, value);
        }
        catch
        {
        }
    }
}
