namespace DalraTix;

/// <summary>Diálogo para pegar la licencia de la cuenta a la que se vincula el equipo.</summary>
public sealed class PedirCodigo : Form
{
    readonly TextBox caja;

    /// <summary>La licencia escrita, sin espacios alrededor.</summary>
    public string Codigo => caja.Text.Trim();

    public PedirCodigo()
    {
        Text = $"Vincular a mi cuenta — {AppInfo.Name}";
        Icon = Theme.AppIcon();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Bg;
        ClientSize = new Size(400, 190);

        var texto = new Label
        {
            Text = $"Pegá la licencia de tu cuenta. La encontrás en https://{Config.SitioCliente}.",
            Font = Fuentes.F(400, 10), ForeColor = Theme.Ink2, Bounds = new Rectangle(20, 18, 360, 44)
        };
        caja = new TextBox { Font = Fuentes.F(400, 11), Bounds = new Rectangle(20, 70, 360, 28), AccessibleName = "Licencia" };
        var vincular = Theme.Primary("Vincular");
        vincular.Bounds = new Rectangle(270, 128, 110, 38);
        vincular.DialogResult = DialogResult.OK;
        var cancelar = Theme.Neutral("Cancelar");
        cancelar.Bounds = new Rectangle(150, 128, 110, 38);
        cancelar.DialogResult = DialogResult.Cancel;
        Controls.AddRange(new Control[] { texto, caja, cancelar, vincular });
        AcceptButton = vincular;
        CancelButton = cancelar;
    }
}
