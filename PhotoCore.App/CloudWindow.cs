/*
 * Shows a cloud-account window: a login, registration and e-mail-code form when signed out,
 * otherwise the user's own and shared documents with open, versions, share and delete actions.
 * Every server call goes through Run, which lets only one operation run at a time, shows its label
 * in the status line, reports errors there and then rebuilds the whole body from the state held by
 * the shared Cloud object. Uploads export a document to a temporary .photocore package in the
 * cache directory and send it under a project id kept in the document's Extra, or under its own
 * id. Downloads reverse this and, for the user's own projects, write that project id back into the
 * document. A successfully downloaded document closes the window and is handed to the callback
 * passed in by the owner.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelbeVel.Services;
using PhotoCore.Core;
using PhotoCore.Editor;

namespace PhotoCore.App;

/// <summary>Cloud okno PhotoCore: ten isty ucet ako VelbeVel Cloud. Dokument sa nahrava ako balicek .photocore; nove nahratie toho isteho dokumentu ide do toho isteho projektu.</summary>
public sealed class CloudWindow : Window
{
    /// <summary>
    /// Shared app-wide Cloud instance; login state, quota and both project lists are read from it,
    /// so the window only shows changes after Render runs again.
    /// </summary>
    private static Cloud C => App.Cloud;
    /// <summary>
    /// Receives a downloaded document; it is called only after this window has closed.
    /// </summary>
    private readonly Action<Document> _open;
    private readonly StackPanel _body;
    private readonly TextBlock _status;
    /// <summary>
    /// Set while a Run action is awaited; any Run started meanwhile returns at once, so a second
    /// click is dropped, not queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Key in Document.Extra holding the project id as a JSON string; Download writes it and
    /// UploadAsync reads it.
    /// </summary>
    private const string CloudIdKey = "cloudProjectId"; // povie sa ako sme ten isty dokument nahrali - dalsie nahratia idu na isty projekt (= predoslu verziu)

    public CloudWindow(Window owner, Action<Document> open)
    {
        _open = open;
        Title = "PhotoCore - cloud"; Width = 760; Height = 640;
        Background = Ui.Brush("Bg"); WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // WPF rejects an Owner that has never been shown, so an unloaded owner is skipped and the
        // window just centres without one.
        if (owner.IsLoaded) Owner = owner;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        _body = new StackPanel { Margin = new Thickness(18) };
        _status = new TextBlock { Style = Ui.Style("Dim"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(18, 0, 18, 10) };
        var root = new DockPanel();
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);
        root.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // Render first so the body is not empty, then refresh lists only when already signed in;
        // Run renders again when the refresh ends.
        Loaded += async (_, _) => { Render(); if (C.LoggedIn) await Run("Nacitavam...", () => C.RefreshAsync()); };
    }

    /// <summary>
    /// Runs one cloud action with a status label. A CloudException shows its message as it is; any
    /// other error gets a prefix and is logged.
    /// </summary>
    private async Task Run(string label, Func<Task> act)
    {
        if (_busy) return;
        _busy = true; _status.Text = label;
        // The status is cleared only if it still shows the label or a progress text ending in '%'.
        // A message the action set itself, such as an upload summary or a copied link, stays
        // visible.
        try { await act(); if (_status.Text == label || _status.Text.EndsWith('%')) _status.Text = ""; }
        catch (CloudException e) { _status.Text = e.Message; }
        catch (Exception e) { _status.Text = "Chyba: " + e.Message; Log.Error("cloud", "photocore", e.ToString()); }
        finally { _busy = false; Render(); }
    }

    /// <summary>
    /// Rebuilds the body from scratch on every call, so the controls and any text typed into them
    /// are replaced; only the e-mail is refilled, from PendingEmail.
    /// </summary>
    private void Render()
    {
        _body.Children.Clear();
        var title = new TextBlock { Text = "Cloud", FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
        _body.Children.Add(title);
        if (!C.LoggedIn) { RenderLogin(); return; }

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var logout = Ui.Btn("Odhlasit", () => Run("Odhlasujem...", () => C.LogoutAsync())); DockPanel.SetDock(logout, Dock.Right);
        head.Children.Add(logout);
        // The null-forgiving User! relies on User being set whenever LoggedIn is true.
        head.Children.Add(new TextBlock { Text = $"{C.User!.Email}  -  obsadene {Cloud.FormatBytes(C.Used)} z {Cloud.FormatBytes(C.Quota)} (spolu s projektmi VelbeVel)", Style = Ui.Style("Dim"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        _body.Children.Add(head);

        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        bar.Children.Add(Ui.Btn("Nahrat dokument...", UploadPick, true, "Vyber dokument z hubu - ten isty dokument prepise svoju predoslu verziu (tu server odlozi)"));
        bar.Children.Add(Ui.Btn("Otvorit zdielany odkaz...", OpenLink));
        bar.Children.Add(Ui.Btn("Obnovit", () => Run("Nacitavam...", () => C.RefreshAsync())));
        foreach (var b in bar.Children.OfType<Button>()) b.Margin = new Thickness(0, 0, 6, 0);
        _body.Children.Add(bar);

        _body.Children.Add(Ui.Header($"Moje dokumenty ({C.MinePhotos.Count})"));
        if (C.MinePhotos.Count == 0) _body.Children.Add(Ui.Dim("Zatial nic - nahraj dokument tlacidlom vyssie alebo v hube cez prave tlacidlo na karte."));
        // Own projects get management buttons; shared projects get only Open.
        foreach (var p in C.MinePhotos) _body.Children.Add(Row(p, true));
        if (C.SharedPhotos.Count > 0)
        {
            _body.Children.Add(Ui.Header($"Zdielane so mnou ({C.SharedPhotos.Count})"));
            foreach (var p in C.SharedPhotos) _body.Children.Add(Row(p, false));
        }
    }

    /// <summary>
    /// Builds one card: buttons docked right, name and a details line filling the rest.
    /// </summary>
    private UIElement Row(CloudProject p, bool mine)
    {
        var card = new Border { Background = Ui.Brush("Surface"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 6) };
        var line = new DockPanel();
        var btns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        btns.Children.Add(Ui.Btn("Otvorit", () => Download(p.Id, null)));
        if (mine)
        {
            btns.Children.Add(Ui.Btn("Verzie", () => Versions(p)));
            btns.Children.Add(Ui.Btn("Zdielat...", () => Share(p)));
            // Deletion asks first; a No answer returns before Run, so nothing is sent.
            btns.Children.Add(Ui.Btn("Zmazat", async () => { if (MessageBox.Show(this, $"Zmazat \"{p.Name}\" z cloudu? (Lokalna kopia ostane.)", "PhotoCore", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; await Run("Mazem...", () => C.RemoveAsync(p.Id)); }));
        }
        foreach (var b in btns.Children.OfType<Button>()) b.Margin = new Thickness(4, 0, 0, 0);
        DockPanel.SetDock(btns, Dock.Right);
        line.Children.Add(btns);
        var texts = new StackPanel();
        texts.Children.Add(new TextBlock { Text = p.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        // A parseable timestamp is shown in local time; anything else is shown raw.
        string when = DateTimeOffset.TryParse(p.Updated, out var d) ? d.ToLocalTime().ToString("d. M. yyyy HH:mm") : p.Updated;
        // Own projects list version count, link sharing and e-mail shares; shared projects show
        // the owner instead.
        texts.Children.Add(new TextBlock { Text = Cloud.FormatBytes(p.Size) + "  -  " + when + (mine ? (p.Versions > 0 ? $"  -  {p.Versions} predosle verzie" : "") + (p.Link != null ? "  -  zdielane odkazom" : "") + (p.SharedWith.Count > 0 ? "  -  zdielane: " + string.Join(", ", p.SharedWith) : "") : "  -  od " + p.Owner), Style = Ui.Style("Dim"), FontSize = 11, TextWrapping = TextWrapping.Wrap });
        line.Children.Add(texts);
        card.Child = line;
        return card;
    }

    /// <summary>
    /// The e-mail and password boxes are shared by login and registration; the code section appears
    /// only while Cloud has a PendingEmail.
    /// </summary>
    private void RenderLogin()
    {
        _body.Children.Add(Ui.Dim("Ten isty ucet ako VelbeVel Cloud (ked si prihlaseny v VelbeVel na tomto PC, si prihlaseny aj tu). Novy ucet: vyplne meno, e-mail a heslo a potvrd kod z e-mailu."));
        var email = new TextBox { Text = C.PendingEmail ?? "" };
        var pass = new PasswordBox();
        var name = new TextBox();
        _body.Children.Add(Field("E-mail", email));
        _body.Children.Add(Field("Heslo", pass));
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        row.Children.Add(Ui.Btn("Prihlasit", async () =>
        {
            // Checked before Run, so an empty field only sets a hint and reaches no server.
            if (email.Text.Trim().Length == 0 || pass.Password.Length == 0) { _status.Text = "Zadaj e-mail aj heslo."; return; }
            // Refresh follows login so the lists are filled before Run renders the signed-in view.
            await Run("Prihlasujem...", async () => { await C.LoginAsync(email.Text.Trim(), pass.Password); await C.RefreshAsync(); });
        }, true));
        foreach (var b in row.Children.OfType<Button>()) b.Margin = new Thickness(0, 0, 6, 0);
        _body.Children.Add(row);
        _body.Children.Add(Ui.Header("Novy ucet"));
        _body.Children.Add(Field("Meno", name));
        var reg = new WrapPanel(); reg.Children.Add(Ui.Btn("Zalozit ucet", async () =>
        {
            // Registration requires at least 6 password characters; login only requires a
            // non-empty one.
            if (email.Text.Trim().Length == 0 || pass.Password.Length < 6) { _status.Text = "E-mail a heslo (aspon 6 znakov)."; return; }
            // The server message differs from the label, so Run leaves it in the status line.
            await Run("Zakladam ucet...", async () => { var msg = await C.RegisterAsync(email.Text.Trim(), pass.Password, name.Text.Trim()); _status.Text = msg; });
        }));
        _body.Children.Add(reg);
        if (C.PendingEmail != null)
        {
            _body.Children.Add(Ui.Header("Kod z e-mailu"));
            var code = new TextBox();
            _body.Children.Add(Field("Kod", code));
            var vrow = new WrapPanel();
            // Verification uses PendingEmail, not the e-mail box, and refreshes after success so
            // the lists appear.
            vrow.Children.Add(Ui.Btn("Overit", () => Run("Overujem...", async () => { await C.VerifyAsync(C.PendingEmail!, code.Text.Trim()); await C.RefreshAsync(); }), true));
            vrow.Children.Add(Ui.Btn("Poslat znova", () => Run("Posielam...", () => C.ResendAsync(C.PendingEmail!))));
            foreach (var b in vrow.Children.OfType<Button>()) b.Margin = new Thickness(0, 0, 6, 0);
            _body.Children.Add(vrow);
        }
    }

    /// <summary>
    /// Label with fixed width 90 and the input filling the remaining width as the DockPanel's last
    /// child.
    /// </summary>
    private static DockPanel Field(string label, UIElement input)
    {
        var d = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        d.Children.Add(new TextBlock { Text = label, Style = Ui.Style("Dim"), Width = 90, VerticalAlignment = VerticalAlignment.Center });
        d.Children.Add(input);
        return d;
    }

    /// <summary>Nahra dokument z hubu do cloudu ako balicek .photocore; projekt urci id ulozene v Extra, inak id dokumentu.</summary>
    public static async Task<string> UploadAsync(Document d, IProgress<(double pct, string text)>? progress = null)
    {
        // Usable without this window open; signed out it throws a CloudException, which Run shows
        // as plain status text.
        if (!C.LoggedIn) throw new CloudException("Najprv sa prihlas (hub -> Cloud).", null);
        // A GUID in the name keeps concurrent or leftover packages from colliding.
        string pkg = Path.Combine(DocStore.CacheDir, $"cloud-{Guid.NewGuid():N}.photocore");
        Directory.CreateDirectory(DocStore.CacheDir);
        try
        {
            // Reloads the stored copy so the export includes saved changes and Extra; falls back
            // to the passed instance if the store has none.
            var fresh = DocStore.Load(d.Id) ?? d;
            await Task.Run(() => DocStore.ExportPackage(fresh, pkg));
            // A document downloaded from project "abc" carries "abc" here, so its upload replaces
            // that project and the server keeps the old copy as a version. With no key, or a
            // non-string value, the document's own id is used.
            string projectId = fresh.Extra != null && fresh.Extra.TryGetValue(CloudIdKey, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString()! : fresh.Id; // rovnake dielo = rovnaky projekt -> cloud drzi jeho skoré verzie; iny dokument vedla = novy projekt
            var pr = await C.UploadFileAsync(pkg, projectId, fresh.Name, 0, kind: Cloud.PhotoAspect, progress: progress);
            // The returned summary is meant for the status line.
            return $"Nahrane: {pr.Name} ({Cloud.FormatBytes(pr.Size)})";
        }
        finally { try { File.Delete(pkg); } catch { } }
    }

    /// <summary>
    /// Lets the user pick one local document in a modal list and uploads it.
    /// </summary>
    private void UploadPick()
    {
        var docs = DocStore.ListAll();
        if (docs.Count == 0) { _status.Text = "V hube nie su ziadne dokumenty."; return; }
        var dlg = new Window { Title = "Nahrat do cloudu", Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Background = Ui.Brush("Surface"), ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
        var panel = new StackPanel { Margin = new Thickness(14) };
        // List items are added in the same order as docs, so SelectedIndex maps straight into
        // docs; the first item starts selected.
        var lb = new ListBox { Height = 260 }; foreach (var dd in docs) lb.Items.Add($"{dd.Name}  ({dd.Width} x {dd.Height})"); lb.SelectedIndex = 0;
        panel.Children.Add(lb);
        var ok = new Button { Content = "Nahrat", Style = Ui.Style("Primary"), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(14, 5, 14, 5) };
        ok.Click += (_, _) => dlg.DialogResult = true;
        panel.Children.Add(ok);
        dlg.Content = panel;
        // Closing the dialog without OK leaves DialogResult not true and nothing is uploaded.
        if (dlg.ShowDialog() != true || lb.SelectedIndex < 0) return;
        var doc = docs[lb.SelectedIndex];
        // Progress texts go to the status line. Task.Yield gives progress callbacks already posted
        // to the UI thread a turn before the final summary is written, so a late one cannot
        // overwrite it.
        Run("Nahravam...", async () => { var msg = await UploadAsync(doc, new Progress<(double pct, string text)>(x => _status.Text = x.text)); await Task.Yield(); _status.Text = msg; });
    }

    /// <param name="version">null = aktualny dokument v cloude; inak cislo starsej verzie na serveri</param>
    private async Task Download(string? id, string? share, string? version = null)
    {
        Document? doc = null;
        // Looked up before Run; with a share token, or an id not in MinePhotos, this stays null
        // and the download opens as an unlinked document.
        CloudProject? mine = id != null ? C.MinePhotos.FirstOrDefault(p => p.Id == id) : null; // iba moj projekt: stiahnuty dokument si zapamata id projektu; zdielany alebo cudzi sa otvori ako novy dokument
        // If Run is skipped because another action is busy, doc stays null and the window stays
        // open.
        await Run("Stahujem...", async () =>
        {
            // Unique temporary package path, deleted in finally whether import succeeds or not.
            string target = Path.Combine(DocStore.CacheDir, $"cloud-dl-{Guid.NewGuid():N}.photocore");
            try
            {
                await C.DownloadFileAsync(id, share, target, new Progress<(double pct, string text)>(x => _status.Text = x.text), version: version);
                doc = await Task.Run(() => DocStore.ImportPackage(target));
                if (mine != null && doc != null)
                {
                    doc.Extra ??= new(); // rovnaký dokument dole: verzie idú do rovnakého cloudu projektu - další upload urobí predošlú verziu namiesto nového súboru
                    // Stores ProjectId as a JSON string element, the only kind UploadAsync
                    // accepts.
                    doc.Extra[CloudIdKey] = System.Text.Json.JsonSerializer.SerializeToElement(mine.ProjectId);
                    // Saved so UploadAsync, which reloads from the store, sees the link.
                    DocStore.Save(doc);
                }
            }
            finally { try { File.Delete(target); } catch { } }
        });
        // The window closes before the callback so the opened document is not left behind it.
        if (doc != null) { Close(); _open(doc); }
    }

    /// <summary>
    /// Loads the project's versions and shows a menu with two entries per version.
    /// </summary>
    private async Task Versions(CloudProject p)
    {
        List<CloudVersion>? vs = null;
        await Run("Nacitavam verzie...", async () => { vs = await C.VersionsAsync(p.Id); });
        // Null means Run was skipped or failed; in the second case Run already showed the error.
        if (vs == null) return;
        // Written after Run has finished, so Run's clearing cannot erase it.
        if (vs.Count == 0) { _status.Text = "Ziadne predosle verzie (server drzi posledne 3 po kazdom novom nahrati)."; return; }
        var menu = new ContextMenu();
        foreach (var v in vs)
        {
            string when = DateTimeOffset.TryParse(v.Created, out var d) ? d.ToLocalTime().ToString("d. M. yyyy HH:mm") : v.Created;
            var open = new MenuItem { Header = $"Otvorit verziu z {when} ({Cloud.FormatBytes(v.Size)})" };
            // Opening a version downloads it by version number; as the project is the user's own,
            // it is linked to the project too.
            open.Click += async (_, _) => await Download(p.Id, null, v.V);
            var restore = new MenuItem { Header = $"Obnovit v cloude verziu z {when}" };
            // Restore runs only on the server; the lists update through Run's render.
            restore.Click += async (_, _) => await Run("Obnovujem...", () => C.RestoreAsync(p.Id, v.V));
            menu.Items.Add(open); menu.Items.Add(restore);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds the sharing menu from p as of the last render.
    /// </summary>
    private void Share(CloudProject p)
    {
        var menu = new ContextMenu();
        var link = new MenuItem { Header = p.Link != null ? "Kopirovat odkaz" : "Vytvorit odkaz a skopirovat" };
        // An existing link is copied as it is; otherwise ShareAsync creates one and the link from
        // its returned project is copied.
        link.Click += async (_, _) => await Run("Zdielam...", async () => { var q = p.Link != null ? p : await C.ShareAsync(p.Id); if (q.Link != null) { Clipboard.SetText(q.Link); _status.Text = "Odkaz je v schranke: " + q.Link; } });
        menu.Items.Add(link);
        var byEmail = new MenuItem { Header = "Zdielat e-mailom..." };
        // An empty or cancelled prompt returns before Run; the address is trimmed for the call and
        // the message.
        byEmail.Click += async (_, _) => { var email = Prompt("E-mail cloud uctu, s ktorym zdielat", ""); if (string.IsNullOrWhiteSpace(email)) return; await Run("Zdielam...", async () => { await C.ShareAsync(p.Id, email.Trim()); _status.Text = "Zdielane s " + email.Trim(); }); };
        menu.Items.Add(byEmail);
        // Removing a link is offered only when one exists.
        if (p.Link != null) { var rem = new MenuItem { Header = "Zrusit odkaz" }; rem.Click += (_, _) => Run("Rusim odkaz...", () => C.UnshareAsync(p.Id)); menu.Items.Add(rem); }
        // One entry per address in SharedWith, each unsharing just that address.
        foreach (var who in p.SharedWith) { var m = new MenuItem { Header = "Prestat zdielat s " + who }; m.Click += (_, _) => Run("Rusim zdielanie...", () => C.UnshareAsync(p.Id, who)); menu.Items.Add(m); }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Reads a share link, prefilled from the clipboard, and downloads through its token.
    /// </summary>
    private void OpenLink()
    {
        string? v = Prompt("Vloz odkaz na zdielany dokument", Clipboard.ContainsText() ? Clipboard.GetText() : "");
        if (string.IsNullOrWhiteSpace(v)) return;
        var token = Cloud.ShareTokenFrom(v);
        // ShareTokenFrom returns null when no token can be found in the text.
        if (token == null) { _status.Text = "V odkaze nie je kod zdielania."; return; }
        // Not awaited; Download handles its own status and errors through Run.
        _ = Download(null, token);
    }

    /// <summary>
    /// Modal one-line input; returns the text on OK or Enter, otherwise null.
    /// </summary>
    private string? Prompt(string title, string value)
    {
        var w = new Window { Title = title, Width = 460, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Background = Ui.Brush("Surface"), ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
        var p = new StackPanel { Margin = new Thickness(14) };
        var t = new TextBlock { Text = title, Style = Ui.Style("Dim"), Margin = new Thickness(0, 0, 0, 6) };
        p.Children.Add(t);
        var tb = new TextBox { Text = value };
        var ok = new Button { Content = "OK", Style = Ui.Style("Primary"), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(14, 5, 14, 5) };
        ok.Click += (_, _) => w.DialogResult = true;
        // Enter confirms as OK does; setting DialogResult closes the modal window.
        tb.KeyDown += (_, e) => { if (e.Key == Key.Return) w.DialogResult = true; };
        p.Children.Add(tb); p.Children.Add(ok);
        w.Content = p;
        tb.SelectAll(); tb.Focus();
        // The text is returned untrimmed and may be blank; callers check for that themselves.
        return w.ShowDialog() == true ? tb.Text : null;
    }
}
