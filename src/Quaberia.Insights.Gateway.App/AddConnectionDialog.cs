/*
 * A modal form that collects a connector, a company and a display name, and exposes them as
 * properties once the operator confirms. Choosing the trailing sentinel row in the company list
 * reveals a free-text company name, and then CompanyId is null while NewCompanyName carries the
 * typed text. Every change to the company choice or to the new-company text runs CompanyChanged,
 * which toggles those fields, refreshes the auto-filled display name and re-evaluates whether Next
 * is enabled.
 */
using Quaberia.Forms;
using Quaberia.Forms.Controls;
using Quaberia.Insights.Gateway.Contracts;

namespace Quaberia.Insights.Gateway.App;

/// <summary>Picks a connector and a company (existing or new) and names the
///   connection.</summary>
internal sealed class AddConnectionDialog : QuaberiaDialog
{
   /// <summary>
   /// Sentinel row appended after the real companies. IsNewCompany compares the selected item
   /// against this instance, and CompanyId checks IsNewCompany before casting, so its empty id is
   /// never returned.
   /// </summary>
   private static readonly CompanyRow NewCompany = new("", "New company…");

   private readonly QuaberiaComboBox _connector;
   private readonly QuaberiaComboBox _company;
   private readonly QuaberiaLabel _newCompanyLabel;
   private readonly QuaberiaTextBox _newCompanyName;
   private readonly QuaberiaTextBox _name;
   private readonly QuaberiaButton _ok;

   /// <summary>
   /// The cast needs a selected connector. UpdateOk keeps Next disabled when there is none.
   /// </summary>
   public string ConnectorType => ((ConnectorInfo)_connector.SelectedItem!).ConnectorType;
   public string DisplayName => _name.Text.Trim();

   /// <summary>Picked company, or null when creating a new one here.</summary>
   public string? CompanyId => IsNewCompany
       ? null
       : ((CompanyRow)_company.SelectedItem!).CompanyId;

   public string? NewCompanyName => IsNewCompany ? _newCompanyName.Text.Trim() : null;

   private bool IsNewCompany => _company.SelectedItem == NewCompany;

   /// <summary>
   /// This feeds both the display-name auto-fill and the company check in UpdateOk, so a blank
   /// new-company name blocks confirmation.
   /// </summary>
   private string ChosenCompanyName => IsNewCompany
       ? _newCompanyName.Text.Trim()
       : ((CompanyRow)_company.SelectedItem!)?.Name ?? "";

   public AddConnectionDialog(
       IReadOnlyList<ConnectorInfo> connectors,
       IReadOnlyList<CompanyRow> companies)
   {
       Text = "Add connection";
       Icon = Program.AppIcon;
       ClientSize = new Size(440, 330);

       Panel header = new() { Dock = DockStyle.Top, Size = new Size(440, 88) };
       header.Controls.Add(new QuaberiaLabel
       {
           Text = "Add connection",
           TextStyle = QuaberiaTextStyle.Subtitle,
           AutoSize = true,
           Location = new Point(24, 16)
       });
       header.Controls.Add(new QuaberiaLabel
       {
           Text = "Connect a system installed on this machine to a company.",
           TextStyle = QuaberiaTextStyle.Caption,
           AutoSize = true,
           Location = new Point(26, 52)
       });

       Panel form = new() { Dock = DockStyle.Fill, Padding = new Padding(24, 8, 24, 8) };
       form.Controls.Add(new QuaberiaLabel { Text = "Connector", AutoSize = true, Location = new Point(24, 20) });
       _connector = new QuaberiaComboBox
       {
           DropDownStyle = ComboBoxStyle.DropDownList,
           Location = new Point(134, 16),
           Width = 280
       };
       foreach (var connector in connectors)
           _connector.Items.Add(connector);
       _connector.DisplayMember = nameof(ConnectorInfo.DisplayName);
       // With no connectors nothing is selected, and Next stays disabled.
       if (_connector.Items.Count > 0)
           _connector.SelectedIndex = 0;
       form.Controls.Add(_connector);

       form.Controls.Add(new QuaberiaLabel { Text = "Company", AutoSize = true, Location = new Point(24, 58) });
       _company = new QuaberiaComboBox
       {
           DropDownStyle = ComboBoxStyle.DropDownList,
           Location = new Point(134, 54),
           Width = 280
       };
       foreach (var row in companies)
           _company.Items.Add(row);
       // Because the sentinel is always added last, index 0 is the first real company, or the
       // sentinel itself when the list is empty, which shows the name fields from the start.
       _company.Items.Add(NewCompany);
       _company.DisplayMember = nameof(CompanyRow.Name);
       _company.SelectedIndex = 0;
       form.Controls.Add(_company);

       // New-company fields appear only when the sentinel is picked.
       _newCompanyLabel = new QuaberiaLabel { Text = "Company name", AutoSize = true, Location = new Point(24, 96) };
       _newCompanyName = new QuaberiaTextBox { Location = new Point(134, 92), Width = 280 };
       form.Controls.AddRange([_newCompanyLabel, _newCompanyName]);

       form.Controls.Add(new QuaberiaLabel { Text = "Display name", AutoSize = true, Location = new Point(24, 134) });
       _name = new QuaberiaTextBox { Location = new Point(134, 130), Width = 280 };
       form.Controls.Add(_name);

       Panel actions = new() { Dock = DockStyle.Bottom, Size = new Size(440, 64) };
       _ok = new QuaberiaButton { Text = "Next", Variant = QuaberiaButtonVariant.Primary, DialogResult = DialogResult.OK, Bounds = new Rectangle(248, 16, 88, 32), Anchor = AnchorStyles.Top | AnchorStyles.Right };
       QuaberiaButton cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(344, 16, 88, 32), Anchor = AnchorStyles.Top | AnchorStyles.Right };
       actions.Controls.AddRange([_ok, cancel]);

       Controls.Add(form);
       Controls.Add(header);
       Controls.Add(actions);

       AcceptButton = _ok;
       CancelButton = cancel;

       _company.SelectedIndexChanged += (_, _) => CompanyChanged();
       // Typing a new company name also re-runs the auto-fill, so the display name follows the
       // text as it is typed.
       _newCompanyName.TextChanged += (_, _) => CompanyChanged();
       _name.TextChanged += (_, _) => UpdateOk();
       // This first run sets the fields' visibility and seeds the display name. Both _name.Text
       // and _autoName start as "", because field initializers run before the constructor body.
       CompanyChanged();
   }

   // Display name auto-fills from the chosen company until the operator types
   // their own.
   private string _autoName = "";

   private void CompanyChanged()
   {
       _newCompanyLabel.Visible = _newCompanyName.Visible = IsNewCompany;
       // The name is overwritten only while it still equals the last auto value. For example, if
       // company A gives the name "A" and the operator then picks B, the name becomes "B". If the
       // operator had typed "Sales", it is kept.
       if (_name.Text == _autoName)
           _name.Text = ChosenCompanyName;
       _autoName = ChosenCompanyName;
       UpdateOk();
   }

   private void UpdateOk()
   {
       // Next requires a connector, a non-blank display name and a non-blank company name, all
       // compared after trimming.
       _ok.Enabled = _connector.SelectedItem is not null
           && DisplayName.Length > 0
           && ChosenCompanyName.Length > 0;
   }
}
