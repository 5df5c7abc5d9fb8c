/*
 * Turns one EA status JSON document into a single localized message. It checks, in order, the
 * session, the age of the timestamp and a series of boolean flags, and the first failing check
 * decides the message. Parse throws on malformed JSON, and GetProperty throws if "session" or
 * "updated_at" is missing.
 */
using System.Text.Json;

namespace PelraRix;

internal static class SetupStatus
{
    internal static string Describe(string json, string session, DateTimeOffset now)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A status from another setup session reports a wait instead of that session's state.
        if (root.GetProperty("session").GetString() != session)
        {
            return L.T("Esperando al asesor de esta instalacion.", "Waiting for the EA from this installation.");
        }
        var updated = root.GetProperty("updated_at");
        DateTimeOffset parsed;
        // A number is read as Unix seconds; a string is parsed as a date, and an unparseable one
        // means waiting.
        if (updated.ValueKind == JsonValueKind.Number)
        {
            parsed = DateTimeOffset.FromUnixTimeSeconds(updated.GetInt64());
        }
        else if (!DateTimeOffset.TryParse(updated.GetString(), out parsed))
        {
            return L.T("Esperando un estado reciente del asesor.", "Waiting for a recent EA status.");
        }

        // The window is 30 seconds either way. With now at 12:00:00 and a status at 11:59:20 the
        // skew is 40, which is stale. A status 40 seconds in the future gives -40, also stale.
        var skew = (now - parsed).TotalSeconds;
        if (skew is > 30 or < (-30))
        {
            return L.T("El estado del asesor no es reciente. Comprueba el reloj del equipo.", "The EA status is not recent. Check the computer clock.");
        }

        // A key that is missing, false or not a boolean counts as not satisfied.
        bool Check(string key) => root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
        if (!Check("terminal_connected"))
        {
            return L.T("Inicia sesion con tu broker dentro de MT5.", "Sign in to your broker inside MT5.");
        }
        if (!Check("license_valid"))
        {
            return L.T("Falta autorizar https://api.dormedor-ai.com en MT5. Ve a Herramientas > Opciones > Asesores Expertos, activa WebRequest y pega la URL. Si ya esta autorizada, comprueba el token y la cuenta.", "Authorize https://api.dormedor-ai.com in MT5. Go to Tools > Options > Expert Advisors, enable WebRequest and paste the URL. If it is already authorized, check the token and account.");
        }
        // Both the terminal-wide and the EA-level trading permission must be true.
        if (!Check("terminal_trade_allowed") || !Check("ea_trade_allowed"))
        {
            return L.T("Activa Algo Trading y el permiso del asesor en MT5.", "Enable Algo Trading and the EA permission in MT5.");
        }
        if (!Check("remote_config_ready"))
        {
            return L.T("Esperando la configuracion de tu cuenta.", "Waiting for your account configuration.");
        }
        if (!Check("delivery_ready"))
        {
            return L.T("Esperando la confirmacion segura del canal de senales.", "Waiting for secure signal-channel confirmation.");
        }
        // Reached only when every check above has passed.
        return L.T("Conectado y autorizado. No se ha enviado ninguna operacion de prueba.", "Connected and authorized. No test trade was sent.");
    }
}
