/*
 * Shows a top-docked strip that offers an update which is ready to install. ShowOffer fills in the
 * message and reveals the strip. The two buttons raise InstallRequested or Deferred for the owner
 * to handle, and SetChecking greys them out while other work runs. The strip starts hidden, and
 * only a later ShowOffer makes it visible again after a deferral.
 */
namespace JalvoTec;

/// <summary>
/// Bandeau native, simple et calme ; reste masqué sans mise à jour prête.
/// </summary>
internal sealed class UpdateBanner : TableLayoutPanel
{
    private readonly Button install;
    private readonly Button later;
    internal event Action InstallRequested;
    internal event Action Deferred;

    internal UpdateBanner()
    {
        Dock = DockStyle.Top;
        Height = 76;
        Padding = new Padding(16, 12, 16, 12);
        BackColor = Color.FromArgb(239, 246, 255);
        ForeColor = Color.FromArgb(30, 58, 138);
        ColumnCount = 3;
        RowCount = 1;
        // The message column takes all the width left after the two auto-sized button columns, so
        // a narrow window squeezes the text rather than the buttons.
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        install = new Button
        {
            Text = "Mettre à jour et relancer",
            AutoSize = true,
            MinimumSize = new Size(0, 44),
            Anchor = AnchorStyles.None,
            BackColor = Color.FromArgb(37, 99, 235),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Padding = new(10, 4, 10, 4),
            Margin = new(0, 0, 8, 0),
        };
        later = new Button
        {
            Text = "Plus tard",
            AutoSize = true,
            MinimumSize = new Size(0, 44),
            Anchor = AnchorStyles.None,
            Padding = new(10, 4, 10, 4),
            Margin = new(0, 0, 0, 0),
        };
        install.Click += (_, _) => InstallRequested?.Invoke();
        // Deferring hides the strip before it raises Deferred, so handlers find it already closed;
        // installing leaves visibility to the subscriber.
        later.Click += (_, _) =>
        {
            Visible = false;
            Deferred?.Invoke();
        };
        // message is set by a field initializer, so it already exists here even though it is
        // declared below the constructor.
        Controls.Add(message, 0, 0);
        Controls.Add(install, 1, 0);
        Controls.Add(later, 2, 0);
        Visible = false;
    }

    // Label message dans sa propre colonne : le libellé est entièrement lisible
    // et jamais coupé, quelle que soit la taille du bouton ou de la fenêtre.
    private readonly Label message = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        AutoSize = false,
        MinimumSize = new Size(210, 44),
        Margin = new(0, 0, 12, 0),
    };

    internal void ShowOffer(string version)
    {
        message.Text = "JalvoTec " + version + " est prêt.\nInstallez-le maintenant ou au prochain lancement.";
        Visible = true;
    }

    internal void SetChecking(bool checking)
    {
        install.Enabled = !checking;
        later.Enabled = !checking;
    }
}
