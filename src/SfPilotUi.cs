using System.Text.RegularExpressions;
using System.Text.Json;

namespace PelraRix;

/// <summary>
/// One reply from SFPilot's pages, parsed out of `chrome.webview.postMessage`.
/// </summary>
internal sealed record SfPilotReply(string Op, string Nonce, int Code, string Key, string Error);

/// <summary>
/// One status label in the card. A label with empty texts means there is nothing to show.
/// </summary>
internal readonly record struct SfPilotLabel(string Kind, string Text, string Tip);

/// <summary>
/// Everything between the SFPilot page and this PC that is logic rather than widget: building
/// the two scripts the page runs, parsing what comes back, and turning a failure into
/// something a person can act on.
///
/// Nothing here touches the network or a file; it only builds and reads strings.
/// </summary>
internal static class SfPilotUi
{
    internal const string StateUrl = "https://api.dormedor-ai.com/api/dashboard/sfpilot/state";
    internal const string PairUrl = "https://api.dormedor-ai.com/api/dashboard/sfpilot/runner/pair";
    internal const string PageUrl = "https://dashboard.dormedor-ai.com/sfpilot";

    internal const string StateOp = "sfpilot_state";
    internal const string PairOp = "sfpilot_pair";

    internal static string NewNonce() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// A name reduced to something the pairing endpoint accepts: letters, digits,
    /// space, dot, underscore, dash, at most 40. Never empty.
    /// </summary>
    internal static string SafeRunnerName(string name)
    {
        // Only ASCII letters and digits pass, because char.IsLetterOrDigit alone would accept
        // accented and other non-ASCII letters that NameFormat rejects.
        var text = new string((name ?? "")
            .Where(c => c < 128 && (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '.' || c == '_'))
            .ToArray()).Trim();
        // The cut to 40 can leave a trailing space, so it is trimmed again. For example, 39
        // letters, a space and more text end up as the 39 letters.
        if (text.Length > 40) text = text[..40].Trim();
        return text.Length == 0 ? "PC" : text;
    }

    private static readonly Regex NonceFormat = new(@"\A[a-f0-9]{32}\z", RegexOptions.CultureInvariant);
    private static readonly Regex NameFormat = new(@"\A[A-Za-z0-9 ._-]{1,40}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// JSON string encoding also yields a valid JavaScript string literal, with quotes and escapes,
    /// so values cannot end the string early.
    /// </summary>
    private static string Literal(string value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// GETs the state endpoint with the signed-in user's token and posts the status code back.
    /// </summary>
    internal static string BuildStateScript(string nonce)
    {
        // Validating the nonce before it is spliced in keeps the script text fixed in shape. A
        // 32-char lowercase hex string is what NewNonce produces.
        if (!NonceFormat.IsMatch(nonce)) throw new ArgumentException("Invalid nonce.");
        return
            $"void(async()=>{{" +
            $"if(location.origin!=={Literal(DashboardApp.Origin)})return;" +
            $"const t=localStorage.getItem('sf_token');" +
            $"let code=0;" +
            $"if(t){{" +
            $"try{{const r=await fetch({Literal(StateUrl)},{{headers:{{'Authorization':'Bearer '+t}},cache:'no-store'}});code=r.status;}}catch{{}}" +
            $"}}" +
            $"chrome.webview.postMessage({{op:{Literal(StateOp)},nonce:{Literal(nonce)},code}});" +
            $"}})()";
    }

    /// <summary>
    /// POSTs to the pairing endpoint with the same token and posts back the status code, the
    /// key if there is one and a short error code. Nothing is stored here.
    /// </summary>
    internal static string BuildPairScript(string nonce, string runnerId, string runnerName)
    {
        if (!NonceFormat.IsMatch(nonce)) throw new ArgumentException("Invalid nonce.");
        if (!SfPilotRunnerId.IsValid(runnerId)) throw new ArgumentException("Invalid runner id.");
        // These checks mirror what SafeRunnerName produces, so a name that has passed through it
        // is accepted here.
        if (!NameFormat.IsMatch(runnerName)) throw new ArgumentException("Invalid runner name.");

        // The body is serialized once here and then embedded as a string literal, so the page
        // sends these exact bytes.
        var body = JsonSerializer.Serialize(new Dictionary<string, string?>
        {
            ["runner_id"] = runnerId,
            ["runner_name"] = runnerName,
        });
        return
            $"void(async()=>{{" +
            $"if(location.origin!=={Literal(DashboardApp.Origin)})return;" +
            $"const t=localStorage.getItem('sf_token');" +
            $"let code=0,key=null,error=null;" +
            $"if(!t){{error='no_session';}}" +
            $"else{{" +
            $"try{{" +
            $"const r=await fetch({Literal(PairUrl)},{{method:'POST',cache:'no-store',headers:{{'Content-Type':'application/json','Authorization':'Bearer '+t}},body:{Literal(body)}}});" +
            $"code=r.status;" +
            $"let j=null;" +
            $"try{{j=await r.json();}}catch{{}}" +
            $"if(j&&typeof j==='object'){{" +
            $"if(r.ok&&typeof j.key==='string')key=j.key;" +
            $"if(typeof j.error==='string')error=j.error.slice(0,64);" +
            $"}}" +
            $"}}catch{{error='network';}}" +
            $"}}" +
            $"chrome.webview.postMessage({{op:{Literal(PairOp)},nonce:{Literal(nonce)},code,key,error}});" +
            $"}})()";
    }

    /// <summary>
    /// Null on anything that is not a reply of one of the two scripts built above. The nonce is
    /// returned as it came; comparing it is up to the caller.
    /// </summary>
    internal static SfPilotReply? ParseReply(string webMessageAsJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(webMessageAsJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("op", out var opValue) || opValue.ValueKind != JsonValueKind.String) return null;
            var op = opValue.GetString();
            if (op != StateOp && op != PairOp) return null;

            if (!root.TryGetProperty("nonce", out var nonceValue) || nonceValue.ValueKind != JsonValueKind.String) return null;

            // TryGetInt32 rejects fractional or out-of-range numbers, and returns null through
            // this path rather than throwing.
            if (!root.TryGetProperty("code", out var codeValue) || !codeValue.TryGetInt32(out var code)) return null;

            string? key = null;
            if (root.TryGetProperty("key", out var keyValue) && keyValue.ValueKind == JsonValueKind.String) key = keyValue.GetString();
            string? error = null;
            if (root.TryGetProperty("error", out var errValue) && errValue.ValueKind == JsonValueKind.String) error = errValue.GetString();

            return new SfPilotReply(op, nonceValue.GetString() ?? "", code, key, error);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A failed pairing, turned into one sentence: 401 no session, 403 plan, 404 pilot not
    /// enabled, 409 seat cap, 0 unreachable, 2xx without a valid key.
    /// </summary>
    internal static string PairFailure(int code, string? error)
    {
        // no_session is checked before the status code because the script sets it while code is
        // still 0, which would otherwise read as unreachable.
        if (error == "no_session" || code == 401)
            return L.T("Inicia sesion en el dashboard y vuelve a pulsar SFPilot.",
                       "Sign in to the dashboard and press SFPilot again.");

        return code switch
        {
            403 => L.T("Tu plan no incluye SFPilot.", "Your plan does not include SFPilot."),
            404 => L.T("SFPilot todavia no esta abierto para tu cuenta.", "SFPilot is not open for your account yet."),
            409 => L.T("Ya tienes el maximo de PCs vinculados a SFPilot. Desvincula uno desde el panel de SFPilot y vuelve a pulsar.",
                       "You already have the maximum number of PCs linked to SFPilot. Unlink one from the SFPilot page and press again."),
            0 => L.T("No se pudo contactar con DormeDor. Comprueba tu conexion y vuelve a pulsar SFPilot.",
                     "DormeDor could not be reached. Check your connection and press SFPilot again."),
            >= 200 and < 300 => L.T("La respuesta de DormeDor no traia una clave valida. Vuelve a pulsar SFPilot.",
                                    "DormeDor's reply did not contain a valid key. Press SFPilot again."),
            _ => L.T("No se pudo vincular este PC (codigo ", "This PC could not be linked (code ") + code +
                 L.T("). Vuelve a intentarlo en unos minutos.", "). Try again in a few minutes."),
        };
    }

    /// <summary>
    /// The runner's state condensed to one label for the card and its tooltip.
    /// </summary>
    internal static SfPilotLabel DescribeStatus(SfPilotStatus? status, SfPilotRunnerStatus? runner,
                                                bool alive, bool keyPresent)
    {
        var message = status?.Message ?? "";

        // The standby branch runs only while alive and running. A standby flag is ignored in every
        // other state.
        if (alive && status?.State == "running")
        {
            if (runner?.Standby == true)
            {
                return new("standby",
                    L.T("En espera (otro PC)", "Standby (other PC)"),
                    L.T("Otro PC tuyo lleva ahora tus scripts. Este entra si aquel se para.",
                        "Another PC of yours is running your scripts now. This one takes over if that one stops."));
            }
            var tip = message;
            // runner! is safe here because a non-empty Error implies runner is not null.
            if (!string.IsNullOrEmpty(runner?.Error)) tip = tip + " " + runner!.Error;
            return new("running", L.T("Corriendo", "Running"), tip.Trim());
        }
        // When alive, any state other than running or error shows as starting, including plan or
        // login.
        if (alive) return new(status?.State == "error" ? "error" : "starting",
                              status?.State == "error" ? L.T("Error", "Error") : L.T("Arrancando...", "Starting..."),
                              message);

        switch (status?.State)
        {
            case "plan": return new("plan", L.T("Plan sin SFPilot", "Plan without SFPilot"), message);
            case "login": return new("login", L.T("Vincula de nuevo", "Pair again"), message);
            case "error":
            case "duplicate": return new("error", L.T("Error", "Error"), message);
        }

        // Nothing is shown when there is no key and no status at all.
        if (!keyPresent && status is null) return new("", "", "");
        if (!keyPresent) return new("login", L.T("Vincula de nuevo", "Pair again"),
            L.T("Este PC no esta vinculado. Pulsa SFPilot para vincularlo.", "This PC is not paired. Press SFPilot to pair it."));
        // The status message is shown only when the state really is stopped, because any other
        // unknown state's message could mislead under a Stopped label.
        return new("stopped", L.T("Parado", "Stopped"), status?.State == "stopped" ? message : "");
    }
}
