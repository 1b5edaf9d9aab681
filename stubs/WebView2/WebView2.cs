// Stand-in for the Microsoft Edge WebView2 Windows Forms control, whose real one fails at its first
// paint under Mono. It paints the page's address, the last message posted to the page and the last
// script run; the text box at its bottom is the page's side: Enter on an address follows a link,
// Ctrl+Enter opens it in a new window, Enter on a JSON object posts it as the page. Windows builds
// use the real package instead.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly TextBox page = new() { Dock = DockStyle.Bottom };

    public WebView2()
    {
        BackColor = Color.White;
        SetStyle(ControlStyles.ResizeRedraw, true);
        Controls.Add(page);
        page.KeyDown += OnPageKeyDown;
    }

    public CoreWebView2? CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(Invalidate);
        return Task.CompletedTask;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var core = CoreWebView2;
        var text = core is null
            ? "WebView2 (remplaçant) : pas encore initialisé."
            : $"Page : {core.Source}\n\nMessage reçu par la page : {core.PageMessage}\n\nDernier script : {core.LastScript}";
        TextRenderer.DrawText(e.Graphics, text, Font, new Rectangle(12, 12, Width - 24, Height - page.Height - 24),
            ForeColor, TextFormatFlags.WordBreak);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Right || CoreWebView2 is null) return;
        var menu = new ContextMenuStrip();
        foreach (var name in CoreWebView2.RequestContextMenu()) menu.Items.Add(name);
        menu.Show(this, e.Location);
    }

    private void OnPageKeyDown(object? sender, KeyEventArgs e)
    {
        var text = page.Text.Trim();
        if (e.KeyCode != Keys.Enter || CoreWebView2 is null || text.Length == 0) return;
        e.SuppressKeyPress = true;
        if (e.Control) CoreWebView2.OpenWindow(text);
        else if (text.StartsWith("{", StringComparison.Ordinal)) CoreWebView2.PostFromPage(text);
        else CoreWebView2.ClickLink(text);
    }
}
