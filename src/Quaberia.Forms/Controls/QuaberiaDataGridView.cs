/*
 * Configures a DataGridView with horizontal-only dividers, hidden row headers, full-row selection
 * and theme-driven cell styles. ApplyDpiMetrics turns the logical header height and the metric row
 * height into scaled pixels, and moves rows still at the previous scaled default to the new one.
 * It runs from the constructor, on a DPI change, on handle creation and at the start of every
 * ApplyTheme. ApplyTheme then writes palette colours into the default cell styles and, once a
 * handle exists, themes the native scroll bars.
 */
using System.ComponentModel;
using Quaberia.Forms.Native;
using Quaberia.Forms.Rendering;
using Quaberia.Forms.Theming;

namespace Quaberia.Forms.Controls
{
    // A grid without vertical borders or row headers, a BackgroundLayer background,
    // a subtle horizontal divider and full-row selection.
    [ToolboxBitmap(typeof(QuaberiaDataGridView), "QuaberiaDataGridView.png")]
    public class QuaberiaDataGridView : DataGridView
    {
        /// <summary>
        /// The scaled row height last applied; it starts at 0, so the first ApplyDpiMetrics call
        /// treats the metric as new and records it.
        /// </summary>
        private int _appliedRowHeight;

        /// <summary>
        /// Read from the metric on every call, so a metric change picked up through ApplyTheme
        /// reaches the rows too.
        /// </summary>
        private static int LogicalRowHeight => QuaberiaMetrics.GridRowHeight;

        public QuaberiaDataGridView()
        {
            DoubleBuffered = true;
            EnableHeadersVisualStyles = false;
            BorderStyle = BorderStyle.None;
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal; // only the real divider
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            RowHeadersVisible = false;
            AllowUserToResizeRows = false;
            // The size mode is set before ApplyDpiMetrics, so the header height written there is a
            // fixed value the user cannot drag.
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            ApplyDpiMetrics();
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            Font = QuaberiaTheme.BodyFont;
            ThemeBinder.Bind(this, ApplyTheme);
        }

        [DefaultValue(false)]
        public new bool EnableHeadersVisualStyles
        {
            get => base.EnableHeadersVisualStyles;
            set => base.EnableHeadersVisualStyles = value;
        }

        [DefaultValue(BorderStyle.None)]
        public new BorderStyle BorderStyle
        {
            get => base.BorderStyle;
            set => base.BorderStyle = value;
        }

        [DefaultValue(DataGridViewCellBorderStyle.SingleHorizontal)]
        public new DataGridViewCellBorderStyle CellBorderStyle
        {
            get => base.CellBorderStyle;
            set => base.CellBorderStyle = value;
        }

        [DefaultValue(DataGridViewHeaderBorderStyle.None)]
        public new DataGridViewHeaderBorderStyle ColumnHeadersBorderStyle
        {
            get => base.ColumnHeadersBorderStyle;
            set => base.ColumnHeadersBorderStyle = value;
        }

        [DefaultValue(false)]
        public new bool RowHeadersVisible
        {
            get => base.RowHeadersVisible;
            set => base.RowHeadersVisible = value;
        }

        [DefaultValue(false)]
        public new bool AllowUserToResizeRows
        {
            get => base.AllowUserToResizeRows;
            set => base.AllowUserToResizeRows = value;
        }

        [DefaultValue(DataGridViewColumnHeadersHeightSizeMode.DisableResizing)]
        public new DataGridViewColumnHeadersHeightSizeMode ColumnHeadersHeightSizeMode
        {
            get => base.ColumnHeadersHeightSizeMode;
            set => base.ColumnHeadersHeightSizeMode = value;
        }

        // Logical column header height; scaled per monitor in ApplyDpiMetrics.
        // Designer may serialize this only if it differs from the default.
        [DefaultValue(36)]
        public new int ColumnHeadersHeight
        {
            get => _columnHeadersHeight;
            set { _columnHeadersHeight = value; ApplyDpiMetrics(); }
        }

        /// <summary>
        /// ApplyDpiMetrics writes the scaled form of this logical value to the base property on
        /// each call.
        /// </summary>
        private int _columnHeadersHeight = 36;

        private void ApplyDpiMetrics()
        {
            base.ColumnHeadersHeight = DpiScale.Scale(this, _columnHeadersHeight);
            // Existing rows keep the height they had on the previous monitor.
            int current = DpiScale.Scale(this, LogicalRowHeight);
            // Example: with rows applied at 32 and a new scaled value of 48, rows still at 32
            // become 48, a row set in code to 50 stays 50, and 48 becomes the value compared next
            // time.
            if (current != _appliedRowHeight)
            {
                foreach (DataGridViewRow row in Rows)
                {
                    if (row.Height == _appliedRowHeight) row.Height = current;
                }
                _appliedRowHeight = current;
            }
            // RowTemplate gives rows added later the current scaled height.
            RowTemplate.Height = current;
        }

        protected override void OnDpiChangedAfterParent(EventArgs e)
        {
            base.OnDpiChangedAfterParent(e);
            ApplyDpiMetrics();
        }

        [DefaultValue(DataGridViewSelectionMode.FullRowSelect)]
        public new DataGridViewSelectionMode SelectionMode
        {
            get => base.SelectionMode;
            set => base.SelectionMode = value;
        }

        [DefaultValue(DataGridViewAutoSizeColumnsMode.Fill)]
        public new DataGridViewAutoSizeColumnsMode AutoSizeColumnsMode
        {
            get => base.AutoSizeColumnsMode;
            set => base.AutoSizeColumnsMode = value;
        }

        // ── Designer non-pollution ──────────────────────────────────
        // Without explicit ShouldSerialize* the WinForms serializer would write
        // whole default CellStyle graphs into .designer.cs.

        private bool ShouldSerializeFont() => false;
        /// <summary>
        /// The ShouldSerialize methods returning false keep the theme-set values that ApplyTheme
        /// writes at runtime out of designer code.
        /// </summary>
        public override void ResetFont() => Font = QuaberiaTheme.BodyFont;

        private bool ShouldSerializeBackColor() => false;
        private bool ShouldSerializeForeColor() => false;
        private bool ShouldSerializeBackgroundColor() => false;
        private bool ShouldSerializeGridColor() => false;
        private bool ShouldSerializeColumnHeadersDefaultCellStyle() => false;
        private bool ShouldSerializeDefaultCellStyle() => false;
        private bool ShouldSerializeRowsDefaultCellStyle() => false;
        private bool ShouldSerializeAlternatingRowsDefaultCellStyle() => false;
        private bool ShouldSerializeRowTemplate() => false;

        private void ApplyTheme()
        {
            // Runs first so a changed row-height metric reaches the existing rows before the
            // restyle.
            ApplyDpiMetrics();
            var p = QuaberiaTheme.Palette;
            BackgroundColor = p.BackgroundLayer;
            // A subtle horizontal divider between rows.
            GridColor = p.StrokeSubtle;
            ForeColor = p.TextPrimary;

            ColumnHeadersDefaultCellStyle.BackColor = p.BackgroundLayer;
            ColumnHeadersDefaultCellStyle.ForeColor = p.TextSecondary;
            // Header selection colours match the normal ones, so a header never shows a highlight.
            ColumnHeadersDefaultCellStyle.SelectionBackColor = p.BackgroundLayer;
            ColumnHeadersDefaultCellStyle.SelectionForeColor = p.TextSecondary;
            ColumnHeadersDefaultCellStyle.Font = QuaberiaTheme.BodyFont;
            ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 0, 0, 0);

            DefaultCellStyle.BackColor = p.BackgroundLayer;
            DefaultCellStyle.ForeColor = p.TextPrimary;
            // An alpha of 38 out of 255 is about 15 percent accent, composited over the layer into
            // an opaque colour.
            DefaultCellStyle.SelectionBackColor =
                QuaberiaRenderer.Over(p.BackgroundLayer, QuaberiaRenderer.WithAlpha(p.AccentDefault, 38));
            DefaultCellStyle.SelectionForeColor = p.TextPrimary;
            DefaultCellStyle.Padding = new Padding(4, 0, 0, 0);

            // Both row styles use the layer colour, so rows show no alternating stripes.
            RowsDefaultCellStyle.BackColor = p.BackgroundLayer;
            AlternatingRowsDefaultCellStyle.BackColor = p.BackgroundLayer;

            // Scroll bars are only themed once a handle exists; OnHandleCreated covers a handle
            // created later.
            if (IsHandleCreated)
            {
                ApplyScrollBarTheme();
                Invalidate();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyScrollBarTheme();
            ApplyDpiMetrics(); // new rows come in at the monitor's scale; the rest are re-read from the metric
        }

        // Native scroll bars
        private void ApplyScrollBarTheme()
        {
            // Only scroll bars among the child controls whose handles already exist are themed;
            // the others are skipped on this pass.
            foreach (Control child in Controls)
            {
                if (child is ScrollBar sb && sb.IsHandleCreated)
                {
                    UxTheme.SetExplorerTheme(sb.Handle, QuaberiaTheme.IsDark);
                }
            }
        }
    }
}
