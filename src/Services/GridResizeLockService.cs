/*
 * Locks the size of every DataGridView in every open window so users cannot drag column widths,
 * row heights or header sizes, unless the app settings turn this off. Start applies the lock at
 * once and then again on every tick of an 800 ms timer, so grids created or filled after start are
 * also caught. Each pass walks the whole control tree of each open form, and any exception during
 * a pass is swallowed.
 */
using System.Windows.Forms;
using DersProgrami.Models;

namespace DersProgrami.Services
{
    internal static class GridResizeLockService
    {
        private static bool _started;
        private static Timer? _timer;

        public static void Start()
        {
            // The guard makes repeated calls no-ops, so only one timer is ever created.
            if (_started) return;
            _started = true;

            _timer = new Timer { Interval = 800 };
            _timer.Tick += (_, _) => ApplyToOpenForms();
            _timer.Start();

            ApplyToOpenForms();
        }

        private static void ApplyToOpenForms()
        {
            try
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form == null || form.IsDisposed) continue;
                    ApplyToControlTree(form);
                }
            }
            catch
            {
            }
        }

        private static void ApplyToControlTree(Control control)
        {
            if (control == null || control.IsDisposed) return;

            if (control is DataGridView dgv)
            {
                LockGridResize(dgv);
            }

            // Recursion reaches grids nested at any depth inside panels or other containers.
            foreach (Control child in control.Controls)
            {
                ApplyToControlTree(child);
            }
        }

        private static void LockGridResize(DataGridView dgv)
        {
            if (dgv == null || dgv.IsDisposed) return;

            var appSettings = DataService.Instance.AppSettings;
            // Missing settings still lock the grid; only an explicit false skips it.
            if (appSettings != null && !appSettings.EnableGridResizeLock)
                return;

            dgv.AllowUserToResizeColumns = false;
            dgv.AllowUserToResizeRows = false;

            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgv.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;

            foreach (DataGridViewColumn column in dgv.Columns)
            {
                column.Resizable = DataGridViewTriState.False;
            }

            // Only the rows present now are locked; rows added later are caught on a following
            // timer tick.
            foreach (DataGridViewRow row in dgv.Rows)
            {
                row.Resizable = DataGridViewTriState.False;
            }
        }
    }
}
