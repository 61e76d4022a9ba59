/*
 * A modal dialog for entering a contact after an incoming number matched nothing, pre-filled with
 * the caller's number and name. The layout helpers place controls by passing a running y
 * coordinate through ref parameters. Saving requires a first or a last name. On success it builds
 * a Contact from the trimmed fields and closes with OK, and the caller reads CreatedContact after
 * ShowDialog.
 */
using Egw3cxApp.Models;

namespace Egw3cxApp;

public class NewContactForm : Form
{
    private TextBox txtFirstName = null!;
    private TextBox txtLastName = null!;
    private TextBox txtCompany = null!;
    private TextBox txtEmail = null!;
    private TextBox txtPhoneBusiness = null!;
    private TextBox txtPhoneMobile = null!;
    private TextBox txtPhoneHome = null!;
    private TextBox txtStreet = null!;
    private TextBox txtCity = null!;
    private TextBox txtNotes = null!;
    private Button btnSave = null!;
    private Button btnCancel = null!;

    /// <summary>
    /// Stays null unless the save passed validation.
    /// </summary>
    public Contact? CreatedContact { get; private set; }

    public NewContactForm(string callerNumber, string? callerName)
    {
        InitializeComponent();

        // Pre-compila numero chiamante
        txtPhoneBusiness.Text = callerNumber;

        // Pre-compila nome se disponibile
        if (!string.IsNullOrWhiteSpace(callerName))
        {
            // The split happens at the first space only, so "A B C" gives first name "A" and last
            // name "B C".
            var parts = callerName.Split(' ', 2);
            txtFirstName.Text = parts[0];
            if (parts.Length > 1)
                txtLastName.Text = parts[1];
        }

        // Puts the cursor in the first-name box when the dialog opens.
        txtFirstName.Select();
    }

    private void InitializeComponent()
    {
        Text = "Nuovo Contatto — Chiamata in entrata";
        Size = new Size(460, 480);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;

        var y = 15;
        var lblTitle = new Label
        {
            Text = "Numero non trovato. Inserisci i dati del contatto:",
            Location = new Point(15, y),
            Size = new Size(420, 22),
            Font = new Font(Font.FontFamily, 9.5f, FontStyle.Bold),
            ForeColor = Color.DarkBlue
        };
        Controls.Add(lblTitle);
        y += 30;

        AddLabel("Nome:", 15, ref y);
        txtFirstName = AddTextBox(15, ref y, 200);

        AddLabel("Cognome:", 225, ref y, true);
        txtLastName = AddTextBox(225, ref y, 200);

        AddLabel("Azienda:", 15, ref y);
        txtCompany = AddTextBox(15, ref y, 410);

        AddLabel("Email:", 15, ref y);
        txtEmail = AddTextBox(15, ref y, 410);

        AddLabel("Telefono lavoro:", 15, ref y);
        txtPhoneBusiness = AddTextBox(15, ref y, 200);

        AddLabel("Cellulare:", 225, ref y, true);
        txtPhoneMobile = AddTextBox(225, ref y, 200);

        AddLabel("Telefono casa:", 15, ref y);
        txtPhoneHome = AddTextBox(15, ref y, 200);

        AddLabel("Indirizzo:", 15, ref y);
        txtStreet = AddTextBox(15, ref y, 280);

        AddLabel("Città:", 305, ref y, true);
        txtCity = AddTextBox(305, ref y, 120);

        AddLabel("Note:", 15, ref y);
        txtNotes = AddTextBox(15, ref y, 410);
        txtNotes.Height = 50;
        txtNotes.Multiline = true;

        y += 25;

        // Buttons
        btnSave = new Button
        {
            Text = "Salva contatto",
            Location = new Point(210, y),
            Size = new Size(120, 32),
            BackColor = Color.FromArgb(0, 120, 212),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        btnSave.Click += BtnSave_Click;
        Controls.Add(btnSave);

        btnCancel = new Button
        {
            Text = "Annulla",
            Location = new Point(340, y),
            Size = new Size(85, 32),
            DialogResult = DialogResult.Cancel
        };
        Controls.Add(btnCancel);

        AcceptButton = btnSave;
        CancelButton = btnCancel;
    }

    private void BtnSave_Click(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtFirstName.Text) && string.IsNullOrWhiteSpace(txtLastName.Text))
        {
            MessageBox.Show("Inserire almeno il nome o il cognome.", "Dati mancanti",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The button carries no DialogResult and OK is set below only on a valid save: under
            // Mono a dialog whose button had already set OK closes once this message is dismissed,
            // even after a reset to None. So the form stays open, also when the save is triggered
            // with Enter through AcceptButton.
            DialogResult = DialogResult.None;
            return;
        }

        // Every field is trimmed, so an empty box becomes an empty string rather than null.
        CreatedContact = new Contact
        {
            FirstName = txtFirstName.Text.Trim(),
            LastName = txtLastName.Text.Trim(),
            Company = txtCompany.Text.Trim(),
            Email = txtEmail.Text.Trim(),
            PhoneBusiness = txtPhoneBusiness.Text.Trim(),
            PhoneMobile = txtPhoneMobile.Text.Trim(),
            PhoneHome = txtPhoneHome.Text.Trim(),
            Street = txtStreet.Text.Trim(),
            City = txtCity.Text.Trim(),
            Notes = txtNotes.Text.Trim()
        };
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Unless sameLine is set, y advances by 20 so the next text box goes under this label. With
    /// sameLine, y goes back to the row of the text box beside it.
    /// </summary>
    private void AddLabel(string text, int x, ref int y, bool sameLine = false)
    {
        // Trace: the first-name label sits at y 45, y becomes 65, its box goes at 65 and y becomes
        // 95. For the last name, y drops back to 65, the label goes at 45 and the box at 65, which
        // keeps the row aligned.
        if (sameLine) y -= 30;
        var label = new Label
        {
            Text = text,
            Location = new Point(x, sameLine ? y - 20 : y),
            AutoSize = true
        };
        Controls.Add(label);
        if (!sameLine) y += 20;
    }

    private TextBox AddTextBox(int x, ref int y, int width)
    {
        var tb = new TextBox
        {
            Location = new Point(x, y),
            Size = new Size(width, 25)
        };
        Controls.Add(tb);
        // Every text box takes a 30-pixel row, which AddLabel's 30-pixel step back relies on.
        y += 30;
        return tb;
    }
}
