/*
 * Embeds WebView2 views in a WinForms panel for two uses: playing a local video page served from a
 * folder, and showing an external checkout page whose navigations stay on one host. Both paths
 * create an environment on the profile folder and wait for the core. They then apply
 * SecureTransport and the same restricted settings before the first Navigate, so every request
 * passes the filters. OpenFilm waits until the view is disposed or the browser fails. Open returns
 * once navigation is issued and reports the return through its callback.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Eltavan.Payment
{
    public static class HostedPayment
    {
        private static void SecureTransport(CoreWebView2 core, CoreWebView2Environment environment)
        {
            core.ServerCertificateErrorDetected += (sender, e) => e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            core.LaunchingExternalUriScheme += (sender, e) => e.Cancel = true;
            string[] networkFilters = { "http://*", "ws://*" };
            foreach (string filter in networkFilters) core.AddWebResourceRequestedFilter(filter, CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            core.WebResourceRequested += (sender, e) => e.Response = environment.CreateWebResourceResponse(null, 403, "HTTPS required", "Cache-Control: no-store");
        }

        private static bool IsSecureAddress(Uri uri)
        {
            return uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0;
        }

        /// <summary>
        /// The version query throws when no WebView2 Runtime is found from the given loader folder,
        /// so callers can fail before creating any view.
        /// </summary>
        public static void Check(string loaderDirectory)
        {
            CoreWebView2Environment.SetLoaderDllFolderPath(loaderDirectory);
            CoreWebView2Environment.GetAvailableBrowserVersionString(null);
        }

        public static async Task OpenFilm(Panel container, string folder, string profile)
        {
            var view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = System.Drawing.Color.Black };
            container.Controls.Add(view);
            try
            {
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile);
                // The view can be disposed during the await, so this returns quietly instead of
                // initializing a dead control.
                if (view.IsDisposed) return;
                await view.EnsureCoreWebView2Async(environment);
                if (view.IsDisposed) return;
                CoreWebView2 core = view.CoreWebView2;
                // Ends with false when the view is disposed (normal close), and with true when a
                // render or browser process exits or a navigation fails; TrySetResult keeps only
                // the first outcome.
                TaskCompletionSource<bool> ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                EventHandler disposed = (sender, e) => ended.TrySetResult(false);
                view.Disposed += disposed;
                core.ProcessFailed += (sender, e) => { if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) ended.TrySetResult(true); };
                core.NavigationCompleted += (sender, e) => { if (!e.IsSuccess) ended.TrySetResult(true); };
                SecureTransport(core, environment);
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = false;
                core.NewWindowRequested += (sender, e) => e.Handled = true;
                core.DownloadStarting += (sender, e) => e.Cancel = true;
                // The page is rewritten on each call; its policy allows only inline styles and
                // media from its own origin, so the video must sit in the same folder.
                File.WriteAllText(Path.Combine(folder, "index.html"), "<!doctype html><html lang='pt-BR'><meta charset='utf-8'>\r\n" + "<meta http-equiv='Content-Security-Policy' content=\"default-src 'none'; style-src 'unsafe-inline'; media-src 'self'\">\r\n" + "<style>html,body,video{width:100%;height:100%;margin:0;background:#080808;display:block;object-fit:contain}</style>\r\n" + "<video controls autoplay muted playsinline controlslist='nodownload' aria-label='Exploração do corredor de HOSPZU'\r\n" + "src='corredor.mp4'></video></html>", new System.Text.UTF8Encoding(false));
                // Deny stops pages from other origins loading these mapped files.
                core.SetVirtualHostNameToFolderMapping("galeria.invalid", folder, CoreWebView2HostResourceAccessKind.Deny);
                core.NavigationStarting += (sender, e) => { if (e.Uri != "https://galeria.invalid/index.html") e.Cancel = true; };
                core.Navigate("https://galeria.invalid/index.html");
                // Disposal yields false and returns; a failure throws, and the catch disposes the
                // view before rethrowing.
                bool failed = await ended.Task;
                if (failed) throw new InvalidOperationException("O navegador não conseguiu reproduzir o vídeo.");
            }
            catch { view.Dispose(); throw; }
        }

        public static async Task Open(Panel container, string destination, string profile, Action returned)
        {
            Uri entry;
            // Anything but the one https host and path throws before a control is created.
            if (!Uri.TryCreate(destination, UriKind.Absolute, out entry) || !IsSecureAddress(entry) || entry.Host != "asaas.com" || entry.AbsolutePath != "/checkoutSession/show") throw new InvalidDataException("Endereço de pagamento inválido.");
            WebView2 view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = System.Drawing.Color.White };
            container.Controls.Add(view);
            try
            {
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile);
                if (container.IsDisposed || view.IsDisposed) return;
                CoreWebView2ControllerOptions options = environment.CreateCoreWebView2ControllerOptions();
                // InPrivate mode keeps cookies and form data out of the profile folder.
                options.IsInPrivateModeEnabled = true;
                await view.EnsureCoreWebView2Async(environment, options);
                if (view.IsDisposed) return;
                CoreWebView2 core = view.CoreWebView2;
                SecureTransport(core, environment);
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.NewWindowRequested += (sender, e) => e.Handled = true;
                core.DownloadStarting += (sender, e) => e.Cancel = true;
                core.NavigationStarting += delegate (object sender, CoreWebView2NavigationStartingEventArgs e)
                {
                    Uri address;
                    // Unparseable or non-secure targets are cancelled first, so the host checks
                    // below only see https on the default port.
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out address) || !IsSecureAddress(address)) {
                        e.Cancel = true;
                        return;
                    }
                    // Either return path ends checkout: the load is cancelled and the callback is
                    // posted with BeginInvoke, so it runs on the container's thread after this
                    // handler finishes.
                    if (address.Host == "loja-retorno.example" && (address.AbsolutePath == "/conta/" || address.AbsolutePath == "/teste-pagamento/"))
                    {
                        e.Cancel = true;
                        if (!container.IsDisposed) container.BeginInvoke(returned);
                    }
                    else if (address.Host != entry.Host && address.Host != "www." + entry.Host) e.Cancel = true;
                };
                core.Navigate(entry.AbsoluteUri);
            }
            catch { view.Dispose(); throw; }
        }
    }
}
