/*
 * Downloads the MT5 setup program into a fresh temporary folder, checking both the requested
 * address and the final address after redirects against one fixed host and path. The download is
 * refused under 1,000,000 bytes or without the expected Authenticode publisher. The program then
 * runs with /auto, and any nonzero exit code is reported as an error. The installer and its folder
 * are removed in finally, whatever the outcome.
 */
using System.IO;
using System.Diagnostics;
using System.Net.Http;

namespace PelraRix;

internal static class Mt5Bootstrap
{
    internal const string DownloadUrl = "https://download.terminal.free/cdn/web/metaquotes.ltd/mt5/mt5setup.exe";

    internal static async Task InstallAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var official = new Uri(DownloadUrl);
        EnsureOfficialUri(official);
        // A new GUID folder per call, so parallel or repeated runs never share a file.
        var downloadFolder = Path.Combine(Path.GetTempPath(), "PelraRix", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(downloadFolder);
        var installer = Path.Combine(downloadFolder, "mt5setup.exe");
        try
        {
            progress?.Report("Descargando MetaTrader 5 desde MetaQuotes...");
            // Redirects are allowed, but the address they end at is checked again at 608.
            using var handler = new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 3 };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("PelraRix/1.1");
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in
            // memory.
            using var response = await client.GetAsync(official, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            if (response.RequestMessage?.RequestUri is not { } finalUri)
            {
                throw new IOException("La descarga de MT5 no tiene un origen verificable.");
            }
            EnsureOfficialUri(finalUri);
            // CreateNew fails rather than overwriting an existing file.
            using (var output = new FileStream(installer, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            {
                await input.CopyToAsync(output, cancellationToken);
                await output.FlushAsync(cancellationToken);
            }
            var bytes = new FileInfo(installer).Length;
            // A file of 999,999 bytes or fewer is rejected as a truncated download.
            if (bytes < 1_000_000)
            {
                throw new IOException("La descarga de MT5 esta incompleta.");
            }
            // Authenticode.RequireTrustedPublisher runs with the expected publisher before
            // anything is executed.
            Authenticode.RequireTrustedPublisher(installer, "MetaQuotes Ltd.");

            progress?.Report("Instalando MetaTrader 5 en modo automatico...");
            var info = new ProcessStartInfo(installer)
            {
                UseShellExecute = true,
                Arguments = "/auto"
            };
            using var process = Process.Start(info) ?? throw new IOException("Windows no pudo iniciar el instalador de MetaTrader 5.");
            await process.WaitForExitAsync(cancellationToken);
            if (process.ExitCode != 0)
            {
                throw new IOException("La instalacion de MetaTrader 5 termino con el codigo " + process.ExitCode + ".");
            }
            progress?.Report(L.T("MetaTrader 5 esta instalado. Inicia sesion con tu broker y vuelve a DormeDor.", "MetaTrader 5 is installed. Sign in with your broker and come back to DormeDor."));
        }
        finally
        {
            // Cleanup is best effort: an IOException here never hides the outcome of the
            // installation.
            try
            {
                if (File.Exists(installer))
                {
                    File.Delete(installer);
                }
            }
            catch (IOException)
            {
            }
            try
            {
                if (Directory.Exists(downloadFolder))
                {
                    // Directory.Delete without recursion removes the folder only when it is empty.
                    Directory.Delete(downloadFolder);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    internal static void EnsureOfficialUri(Uri uri)
    {
        // The scheme, port, host (ignoring case) and exact path must all match; the query string
        // is not part of AbsolutePath.
        if (uri.Scheme != Uri.UriSchemeHttps ||
            uri.Port != 443 ||
            !uri.Host.Equals("download.terminal.free", StringComparison.OrdinalIgnoreCase) ||
            !uri.AbsolutePath.Equals("/cdn/web/metaquotes.ltd/mt5/mt5setup.exe", StringComparison.Ordinal))
        {
            throw new IOException("La direccion de descarga de MT5 no es la oficial esperada.");
        }
    }
}
