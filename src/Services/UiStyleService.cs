/*
 * Walks a control tree and sets fonts and colors from AppSettings. ApplyTheme picks the base,
 * surface, input, text and accent colors for dark or light mode. ApplyRecursive then styles each
 * control by its type and descends into its children with the same values. One Font is built per
 * call and shared by all non-button controls. With high contrast on, each control's text color is
 * checked against its own background after styling.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DersProgrami.Models;

namespace DersProgrami.Services;

public static class UiStyleService
{
    private const float ActionButtonScale = 0.8f;
    public static void ApplyTheme(Control? root, AppSettings? settings)
    {
        if (root == null || settings == null)
        {
            return;
        }

        var back = settings.GetThemeBackColor();
        var fore = settings.GetThemeForeColor();
        var accent = settings.GetAccentColor();
        if (settings.UseColorBlindSafePalette)
        {
            // The color-blind accent is a fixed blue, which light mode still blends below.
            accent = Color.FromArgb(0, 121, 167);
        }

        Color surfaceBack;
        Color inputBack;
        if (settings.UseDarkMode)
        {
            surfaceBack = Color.FromArgb(17, 31, 56);
            inputBack = Color.FromArgb(12, 27, 49);
        }
        else
        {
            // Light mode ignores the theme's text color and pulls the theme background 54% toward
            // a pale blue-grey: a red channel of 255 becomes round(255×0.46 + 221×0.54) = 237.
            back = Mix(back, Color.FromArgb(221, 231, 243), 0.54f);
            fore = Color.FromArgb(22, 34, 52);
            accent = Mix(accent, Color.FromArgb(0, 100, 182), 0.55f);
            surfaceBack = Color.FromArgb(248, 251, 255);
            inputBack = Color.FromArgb(228, 236, 246);
        }

        ApplyRecursive(
            root,
            new Font(settings.FontFamily, settings.FontSize, settings.GetFontStyle()),
            back,
            surfaceBack,
            inputBack,
            fore,
            accent,
            settings.UseDarkMode,
            settings);
    }

    /// <summary>
    /// The ratio is clamped to 0..1 and each channel is interpolated linearly from a to b. The
    /// result is always opaque because alpha is not carried over.
    /// </summary>
    private static Color Mix(Color a, Color b, float ratio)
    {
        var r = Math.Max(0f, Math.Min(1f, ratio));
        var rr = (int)Math.Round(a.R * (1f - r) + b.R * r);
        var gg = (int)Math.Round(a.G * (1f - r) + b.G * r);
        var bb = (int)Math.Round(a.B * (1f - r) + b.B * r);
        return Color.FromArgb(rr, gg, bb);
    }

    private static void ApplyRecursive(Control? control, Font font, Color back, Color surfaceBack, Color inputBack, Color fore, Color accent, bool dark, AppSettings settings)
    {
        if (control == null)
        {
            return;
        }

        // The first matching branch wins, and LinkLabel must be tested before Label because it
        // derives from Label.
        if (control is Form form)
        {
            form.BackColor = back;
            form.ForeColor = fore;
            form.Font = font;
        }
        else if (control is Button button)
        {
            // Buttons get their own bold font at 80% of the base size but never below 8 points. A
            // 12-point base gives 9.6 points, with padding of 5 horizontally and 2 vertically.
            var sizedFont = Math.Max(8f, font.Size * ActionButtonScale);
            button.Font = new Font(font.FontFamily, sizedFont, FontStyle.Bold);
            button.BackColor = dark ? Color.FromArgb(20, 44, 79) : Color.FromArgb(212, 226, 241);
            button.ForeColor = dark ? fore : Color.FromArgb(20, 34, 52);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            // In light mode the border is the accent darkened by 50 in red and 30 in green,
            // clamped at 0, with blue kept.
            button.FlatAppearance.BorderColor = dark ? accent : Color.FromArgb(Math.Max(0, accent.R - 50), Math.Max(0, accent.G - 30), Math.Min(255, (int)accent.B));
            button.FlatAppearance.MouseOverBackColor = dark ? Color.FromArgb(28, 60, 104) : Color.FromArgb(189, 210, 231);
            var hPad = Math.Max(4, (int)Math.Round(sizedFont * 0.5f));
            var vPad = Math.Max(2, (int)Math.Round(sizedFont * 0.24f));
            button.Padding = new Padding(hPad, vPad, hPad, vPad);

            if (settings.EnableAdaptiveButtonSizing)
            {
                if (button.AutoSize)
                {
                    button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                }

                // Only the minimum height changes, to at least 28 pixels or the font height plus
                // 10; the minimum width is kept.
                button.MinimumSize = new Size(button.MinimumSize.Width, Math.Max(28, (int)Math.Ceiling(button.Font.GetHeight() + 10)));
            }
        }
        else if (control is TextBox || control is ComboBox || control is ListBox || control is CheckedListBox)
        {
            control.Font = font;
            control.BackColor = inputBack;
            control.ForeColor = fore;
        }
        else if (control is LinkLabel link)
        {
            link.Font = font;
            link.LinkColor = accent;
            link.ActiveLinkColor = Color.FromArgb(0, 190, 255);
            link.VisitedLinkColor = accent;
            link.BackColor = Color.Transparent;
            link.ForeColor = fore;
        }
        else if (control is DataGridView dgv)
        {
            dgv.Font = font;
            dgv.BackgroundColor = inputBack;
            dgv.ForeColor = fore;
            dgv.GridColor = dark ? Color.FromArgb(44, 72, 104) : Color.FromArgb(146, 198, 188);

            dgv.EnableHeadersVisualStyles = false;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = dark ? Color.FromArgb(21, 44, 78) : Color.FromArgb(174, 224, 216);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = fore;

            var oddRow = dark ? Color.FromArgb(14, 35, 61) : Color.White;
            var evenRow = dark ? Color.FromArgb(18, 45, 71) : Color.FromArgb(219, 242, 237);
            // Plain rows get oddRow through both the row style and the default cell style, while
            // AlternatingRowsDefaultCellStyle gives every second row evenRow.
            dgv.RowsDefaultCellStyle.BackColor = oddRow;
            dgv.RowsDefaultCellStyle.ForeColor = fore;
            dgv.DefaultCellStyle.BackColor = oddRow;
            dgv.DefaultCellStyle.ForeColor = fore;
            dgv.AlternatingRowsDefaultCellStyle.BackColor = evenRow;
            dgv.AlternatingRowsDefaultCellStyle.ForeColor = fore;
            dgv.DefaultCellStyle.SelectionBackColor = dark ? Color.FromArgb(40, 88, 140) : Color.FromArgb(0, 120, 215);
            dgv.DefaultCellStyle.SelectionForeColor = Color.White;
            dgv.RowHeadersDefaultCellStyle.BackColor = dark ? Color.FromArgb(21, 44, 78) : Color.FromArgb(188, 230, 224);
            dgv.RowHeadersDefaultCellStyle.ForeColor = fore;

            PerformanceService.ApplyGridPerformanceDefaults(dgv);
        }
        else if (control is Panel || control is TableLayoutPanel || control is FlowLayoutPanel || control is GroupBox || control is TabPage)
        {
            control.BackColor = surfaceBack;
            control.ForeColor = fore;
            control.Font = font;
        }
        else if (control is Label lbl)
        {
            control.ForeColor = fore;
            control.Font = font;
            // Labels whose text equals its upper-case form and is 12 or more characters long lose
            // AutoSize, so they keep their set size instead of growing to fit one line.
            if (settings.WrapUppercaseHeadings && control.Text == control.Text.ToUpperInvariant() && control.Text.Length >= 12)
            {
                lbl.AutoSize = false;
            }
        }
        else
        {
            control.Font = font;
            control.ForeColor = fore;
        }

        // This runs after the type branch, so it checks the colors just set, and a parent is
        // styled before its children.
        if (settings.EnforceHighContrastUi)
        {
            control.ForeColor = EnsureContrast(control.ForeColor, control.BackColor);
        }

        foreach (Control child in control.Controls)
        {
            ApplyRecursive(child, font, back, surfaceBack, inputBack, fore, accent, dark, settings);
        }
    }

    private static Color EnsureContrast(Color fore, Color back)
    {
        var foreLum = GetLuminance(fore);
        var backLum = GetLuminance(back);
        // Contrast is (lighter + 0.05) / (darker + 0.05) of relative luminance. Below 4.5, the
        // text becomes near-black on a background above 0.5 luminance and near-white otherwise.
        // White on white gives 1.05 / 1.05 = 1, so the text turns dark.
        var contrast = (Math.Max(foreLum, backLum) + 0.05) / (Math.Min(foreLum, backLum) + 0.05);

        if (contrast >= 4.5)
        {
            return fore;
        }

        return backLum > 0.5
            ? Color.FromArgb(20, 30, 45)
            : Color.FromArgb(236, 244, 252);
    }

    private static double GetLuminance(Color c)
    {
        // Each channel is scaled to 0..1 and linearized with the sRGB curve, then the channels are
        // weighted 0.2126, 0.7152 and 0.0722, so white gives 1 and black gives 0.
        static double Channel(double v)
        {
            v /= 255.0;
            return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }
}
