// What net48 and Mono lack and Polyfill doesn't give, as C# 14 extension members doing the real
// thing, so the program's calling lines stay as they were written for .NET 8.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using PelraRix;

namespace Polyfills
{
    static partial class Polyfill
    {
        // Under Mono the process is the mono binary, which Polyfill's ProcessPath would name; the
        // program's own exe is the assembly this is compiled into. Only the cached value is set.
        static Polyfill()
        {
            if (Type.GetType("Mono.Runtime") is not null) processPath = typeof(Polyfill).Assembly.Location;
        }
    }
}

internal static class MonoGaps
{
    extension(Path)
    {
        /// <summary>.NET's rule: rooted with nothing left to the current drive or folder.</summary>
        public static bool IsPathFullyQualified(string path)
        {
            static bool Separator(char c) => c == '\\' || c == '/';
            if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
            return (path.Length >= 2 && Separator(path[0]) && Separator(path[1]))
                || (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && Separator(path[2]));
        }
    }

    extension(Process)
    {
        /// <summary>
        /// Opens an address in the user's browser, as Windows' shell does for a shell-executed URL.
        /// Mono 6.8 would run the address itself as a program and throw, so there xdg-open opens it.
        /// </summary>
        public static void OpenAddress(string address)
        {
            var info = new ProcessStartInfo(address) { UseShellExecute = true };
            if (Type.GetType("Mono.Runtime") is not null)
            {
                info = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
                info.ArgumentList.Add(address);
            }
            Process.Start(info)?.Dispose();
        }
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }

    extension(TcpListener listener)
    {
        /// <summary>Gives up the wait when cancelled, as .NET's overload does.</summary>
        public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken cancellationToken) =>
            await listener.AcceptTcpClientAsync().WaitAsync(cancellationToken);
    }

    extension(TextBox box)
    {
        /// <summary>Mono's TextBox neither holds nor paints a cue text; the hint is the field's tooltip.</summary>
        public string PlaceholderText
        {
            get => Theme.Tips.GetToolTip(box);
            set => Theme.Tips.SetToolTip(box, value);
        }
    }
}
