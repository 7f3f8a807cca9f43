/*
 * Activates and checks purchase keys against a remote license-key HTTP API and binds each
 * activation to a hashed machine identifier. The result is kept in static fields that are mirrored
 * to a per-user registry subkey. Callers run Load first to fill the fields, then Activate,
 * Validate, Deactivate or Forget; each state change happens under the Sync lock and ends with
 * Save. Validate and Deactivate copy Key and ActivationId under the lock before sending a request,
 * and Validate checks them again once the answer arrives. Post and Read turn every HTTP exchange
 * into a Resp holding a status (0 when there was no response), parsed JSON and a detail text;
 * ErrorCode maps that to a short code, and Message turns the code into user text. IsLicensed and
 * IsStale derive access from Status, ActivationId and the age of LastValidated, while a separate
 * counter tracks free-use files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace RatownikDanych.Core {

// === Klucz licencyjny (Polar.sh) ==========================
public static class License
{
    /// <summary>
    /// Sent as organization_id in every request body.
    /// </summary>
    private const string OrgId = "00000000-0000-0000-0000-000000000000";
    /// <summary>
    /// Sent with each validate request and compared case-insensitively with the benefit_id the
    /// server returns. A key tied to another benefit ends as not_found in Activate and as
    /// not_permitted in Validate.
    /// </summary>
    public static readonly string BenefitId = "00000000-0000-0000-0000-000000000001";

    public const int FreeFiles = 5;
    /// <summary>
    /// How long after the last successful server check IsLicensed stays true.
    /// </summary>
    public const int GraceDays = 30;
    /// <summary>
    /// Applied to both Timeout and ReadWriteTimeout of each request made by Post.
    /// </summary>
    private const int TimeoutMs = 15000;
    /// <summary>
    /// The environment variable LIFEBOAT_LICENSE_API points the requests at another server, such
    /// as the stand-in on this machine; without it the address below is used.
    /// </summary>
    private static string ApiBase = Environment.GetEnvironmentVariable("LIFEBOAT_LICENSE_API") ?? "https://api.polar.sh";
    private static string RegPath = @"Software\Solbetro\Lifeboat";

    // stan (chroniony zamkiem Sync); dostep przez Load()/Save()
    public static string Key = "", ActivationId = "", DisplayKey = "", Label = "",
                         Status = "", LastError = "";
    /// <summary>
    /// UTC tick counts, where 0 means never. They are stored in the registry as decimal strings
    /// rather than DWORDs because tick values exceed 32 bits.
    /// </summary>
    public static long   LastValidated = 0, LastCheck = 0;
    public static int    LimitActivations = 0;
    /// <summary>
    /// Written only by AddFreeUsed. Save and ClearLicense leave it alone, so removing a license
    /// does not give back used free files.
    /// </summary>
    public static int    FreeUsed = 0;
    /// <summary>
    /// Monitor locks are re-entrant, so IsStale can read IsLicensed and Activate can call Validate
    /// while the lock is already held.
    /// </summary>
    private static readonly object Sync = new object();

    static License()
    {
        // OR-ing keeps the protocols already enabled and adds TLS 1.2, which .NET Framework 4.5
        // does not enable by default, so the HTTPS requests in Post can negotiate it.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    }

    public static bool Configured
    {
        get
        {
            Guid dummy;
            // Activate and Validate return not_configured when this is false, before any network
            // call is made.
            return Guid.TryParse(BenefitId, out dummy);
        }
     }

    // ---------------- stan (rejestr HKCU) -----------------
 
    public static void Load()
    {
        // A missing subkey returns early and leaves the current field values untouched. Registry
        // errors are swallowed, possibly after some fields were already updated. A value of the
        // wrong registry kind falls back to "" or 0; for example, a LimitActivations stored as
        // text is not an int, so it becomes 0.
        lock (Sync)
        {
        try
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RegPath))
            {
                if (rk == null) return;
                Key              = rk.GetValue("LicenseKey")       as string ?? "";
                ActivationId     = rk.GetValue("ActivationId")     as string ?? "";
                DisplayKey       = rk.GetValue("DisplayKey")       as string ?? "";
                Label            = rk.GetValue("ActivationLabel")  as string ?? "";
                Status           = rk.GetValue("LicenseStatus")    as string ?? "";
                LastError        = rk.GetValue("LicenseError")     as string ?? "";
                // Unparsable text sets LastValidated to 0, which makes IsLicensed false.
                long.TryParse(rk.GetValue("LastValidated") as string ?? "0", out LastValidated);
                long.TryParse(rk.GetValue("LastCheck")     as string ?? "0", out LastCheck);
                object la = rk.GetValue("LimitActivations");
                LimitActivations = (la is int) ? (int)la : 0;
                object fu = rk.GetValue("FreeUsed");
                FreeUsed = (fu is int) ? (int)fu : 0;
            }
        }
        catch {}
        }
    }

    /// <summary>
    /// Does not take Sync itself; every caller in this class calls it while holding the lock.
    /// CreateSubKey creates the path if it is missing. Write errors are swallowed, so the fields
    /// can end up ahead of the stored values.
    /// </summary>
    private static void Save()
    {
        try
        {
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegPath))
            {
                rk.SetValue("LicenseKey",     Key           ?? "");
                rk.SetValue("ActivationId",   ActivationId  ?? "");
                rk.SetValue("DisplayKey",     DisplayKey    ?? "");
                rk.SetValue("ActivationLabel",Label         ?? "");
                rk.SetValue("LicenseStatus",  Status        ?? "");
                rk.SetValue("LicenseError",   LastError     ?? "");
                rk.SetValue("LastValidated",  LastValidated.ToString());
                rk.SetValue("LastCheck",      LastCheck.ToString());
                rk.SetValue("LimitActivations", LimitActivations, RegistryValueKind.DWord);
            }
        }
        catch {}
    }

    /// <summary>
    /// Resets every license field and persists the result; callers hold Sync.
    /// </summary>
    private static void ClearLicense()
    {
        Status = LastError = Label = DisplayKey = ActivationId = Key = "";
        LastValidated = LastCheck = 0L;
        LimitActivations = 0;
        Save();
    }

    // ---------------- logika licencji -----------------

    // Program odblokowany na pelno: klucz przyznany, aktywacja i weryfikacja
    // nie starsza niz GraceDays (po tym czasie wymagane ponowne sprawdzenie - patrz Validate).
    public static bool IsLicensed
    {
        get
        {
            lock (Sync)
            {
                // The window is 30 × 864,000,000,000 = 25,920,000,000,000 ticks. A LastValidated
                // of 0 gives a difference far above that, so the property is false.
                return Status == "granted"
                    && ActivationId.Length > 0
                    && (DateTime.UtcNow.Ticks - LastValidated) < TimeSpan.FromDays(GraceDays).Ticks;
            }
        }
    }

    // Odblokowany, ale 30-dniowe okno minelo: blokuj do czasu ponownej weryfikacji
    public static bool IsStale
    {
        get
        {
            lock (Sync)
            {
                // True only when the license is granted and activated but the grace window has
                // passed. Both this and IsLicensed are false when Status is not granted or
                // ActivationId is empty, as after Validate marks the license invalid.
                return Status == "granted"
                    && ActivationId.Length > 0
                    && !IsLicensed;
            }
        }
    }

    public static int FreeLeft
    {
        // Example: FreeUsed 2 gives 3 files left; FreeUsed 7 gives Max(0, -2) = 0.
        get { return Math.Max(0, FreeFiles - FreeUsed); }
    }

    public static void AddFreeUsed(int n)
    {
        // Zero or negative counts are ignored, so the counter never goes down. Only the FreeUsed
        // value is written, as a DWORD.
        if (n <= 0) return;
        lock (Sync)
        {
            FreeUsed += n;
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegPath))
                    rk.SetValue("FreeUsed", FreeUsed, RegistryValueKind.DWord);
            }
            catch {}
        }
    }

    // maskowany klucz do wyswietlania: DisplayKey albo ****-CDEF
    public static string MaskedKey
    {
        get
        {
            // Example: with no display key, "ABCD1234" becomes "****-1234". A key of four
            // characters or fewer is returned unmasked.
            if (DisplayKey.Length > 0) return DisplayKey;
            if (Key.Length <= 4) return Key;
            return "****-" + Key.Substring(Key.Length - 4);
        }
    }

    // wyczysc znaki niewidoczne (spacje, nowe wiersza, tabulatory) z wklejonego klucza
    public static string Normalize(string raw)
    {
        StringBuilder sb = new StringBuilder();
        // Example: a pasted value of quote, AB CD, newline, quote loses the outer whitespace, then
        // the quotes, then the inner whitespace, leaving "ABCD".
        string t = (raw ?? "").Trim().Trim('\"', '\'', '\u201C', '\u201D', '\u2018', '\u2019', '\u201E');
        foreach (char c in t)
            if (!char.IsWhiteSpace(c)) sb.Append(c);
        return sb.ToString();
    }

    // identyfikator maszyny - hasz MachineGuid, nie leci w clear-text
    public static string MachineId()
    {
        string guid = null;
        try
        {
            // Opening the 64-bit view means a 32-bit process reads the same MachineGuid value
            // instead of a redirected location.
            using (RegistryKey bk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey ck = bk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                if (ck != null) guid = ck.GetValue("MachineGuid") as string;
            }
        }
        catch {}
        // Falls back to the machine name when the GUID cannot be read. Lower-casing makes the hash
        // ignore letter case.
        if (string.IsNullOrEmpty(guid)) guid = Environment.MachineName;
        using (SHA256 sha = SHA256.Create())
        {
            byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("solbetro-lifeboat|" + guid.ToLowerInvariant()));
            // Keeps the first 16 of the 32 SHA-256 bytes, giving 32 lowercase hex characters.
            // Because the fixed prefix is part of the hashed input, the result differs from a
            // plain hash of the GUID.
            return BitConverter.ToString(h, 0, 16).Replace("-", "").ToLowerInvariant();
        }
    }

    private static string MachineLabel()
    {
        string n = Environment.MachineName;
        // Names longer than 40 characters are cut to their first 40. Activate prefers the label
        // the server sends back over this one.
        if (n.Length > 40) n = n.Substring(0, 40);
        return "Windows PC – " + n;
    }

    // ---------------- wyniki -----------------

    public class Result
    {
        /// <summary>
        /// Set to true only by Ok(). Code is the key that Message switches on. Http stays 0 when no
        /// HTTP response was received.
        /// </summary>
        public bool Ok;
        public string Code = "";
        public int Http = 0;
        public string Detail = "";
        /// <summary>
        /// Validate keeps the local activation for these codes and only records the cause.
        /// </summary>
        public bool Transient { get { return Code == "network" || Code == "server" || Code == "unexpected"; } }
    }

    private static Result Ok() { return new Result { Ok = true, Code = "ok" }; }

    private static Result Fail(string code, Resp r)
    {
        // A null Resp gives Http 0 and an empty Detail.
        return new Result { Code = code, Http = r != null ? r.Status : 0, Detail = r != null ? r.Detail : "" };
    }

    public static string Message(Result r)
    {
        // Codes without their own case, such as no_license, changed or unexpected, fall to the
        // default text. For Http 403 with Detail "x", that text ends in " (HTTP 403): x"; with
        // neither, it ends in ".".
        switch (r.Code)
        {
            case "ok":
                return L.S("Gotowe.", "Done.");
            case "empty_key":
                return L.S("Wklej klucz licencyjny z e-maila z zakupu.", "Paste the license key from your purchase e-mail.");
            case "not_configured":
                return L.S("Ta kopia programu nie ma konfiguracji licencji. Pobierz program ze strony solbetro.com.", "This copy of the program has no license configuration. Download it again from solbetro.com.");
            case "not_found":
                return L.S("Nie znaleziono takiego klucza Lifeboat. Sprawdź, czy skopiowano cały klucz z e-maila (albo z portalu klienta) – klucz do innego programu Solbetro tu nie zadziała.", "This Lifeboat license key was not found. Check that you copied the whole key from the e-mail (or the customer portal) – a key for another Solbetro product will not work here.");
            case "limit":
                return L.F("Ten klucz jest już aktywny na maksymalnej liczbie komputerów ({0}). Usuń go z nieużywanego komputera (przycisk „Usuń z tego komputera” albo portal klienta) i spróbuj ponownie.", "This key is already active on the maximum number of computers ({0}). Remove it from a computer you no longer use (the “Remove from this PC” button or the customer portal) and try again.",
                    LimitActivations > 0 ? LimitActivations : 3);
            case "not_permitted":
                return L.S("Ten klucz jest wyłączony (np. po zwrocie pieniędzy). Napisz do nas, jeśli to pomyłka.", "This key is disabled (for example after a refund). Contact us if you think this is a mistake.");
            case "already_active":
                return L.S("Na tym komputerze jest już aktywny inny klucz. Najpierw kliknij „Usuń z tego komputera”.", "Another key is already active on this computer. Click “Remove from this PC” first.");
            case "network":
                return L.S("Brak połączenia z serwerem licencji. Sprawdź internet i spróbuj ponownie.", "Cannot reach the license server. Check your internet connection and try again.");
            case "server":
                return L.S("Serwer licencji chwilowo nie odpowiada. Spróbuj za kilka minut.", "The license server is temporarily unavailable. Try again in a few minutes.");
            default:
                return L.S("Nieoczekiwana odpowiedź serwera licencji", "Unexpected response from the license server")
                    + (r.Http > 0 ? " (HTTP " + r.Http + ")" : "")
                    + (r.Detail.Length > 0 ? ": " + r.Detail : ".");
        }
    }

    // ---------------- operacje API -----------------

    public static Result Activate(string raw)
    {
        string key = Normalize(raw);
        // An empty key is reported before a missing configuration.
        if (key.Length == 0) return new Result { Code = "empty_key" };
        if (!Configured) return new Result { Code = "not_configured" };

        // maszyna juz ma aktywny INNY klucz - najpierw Deactivate, nie cichy trade
        lock (Sync)
        {
            // An existing granted activation for a different key is refused. For the same key, the
            // existing activation is re-checked through Validate while Sync is held.
            if (ActivationId.Length > 0 && Status == "granted")
            {
                if (!string.Equals(Key, key, StringComparison.Ordinal))
                    return new Result { Code = "already_active" };
                return Validate();
            }
        }

        // Validate sends the same value as conditions.machine, so the server can match the
        // activation to this computer.
        string mid = MachineId();

        // krok 1: walidacja BEZ id aktywacji sprawdza, czy klucz istnieje i nalezy do instancji
        Resp v = Post("validate", new Dictionary<string, object> {
            {"key", key}, {"organization_id", OrgId}, {"benefit_id", BenefitId} });
        // The op "validate" means a 403 here maps to not_permitted, never to limit.
        if (v.Status != 200) return Fail(ErrorCode(v, "validate"), v);
        if (Str(v.Data, "status") != "granted") return Fail("not_permitted", v);
        if (!string.Equals(Str(v.Data, "benefit_id"), BenefitId, StringComparison.OrdinalIgnoreCase))
            return Fail("not_found", v);   // nie nasz przedmiot (inny produkt Solbetro)

        // krok 2: aktywacja zwiazuje klucz z tym komputerem
        string label = MachineLabel();
        // Step 2 runs only after step 1 has confirmed the key exists, is granted and carries the
        // expected benefit.
        Resp a = Post("activate", new Dictionary<string, object> {
            {"key", key}, {"organization_id", OrgId}, {"label", label},
            {"conditions", new Dictionary<string, object> { {"machine", mid} }},
            {"meta", new Dictionary<string, object> { {"app", "Lifeboat"}, {"version", "1.3.0"} }}
        });

        // Success needs both a 200 status and a non-empty activation id; a 200 without an id ends
        // as unexpected below.
        if (a.Status == 200 && Str(a.Data, "id").Length > 0)
        {
            // krok 3: sprawdz benefit w odpowiedzi aktywacji; niezgodnosc -> wycofanie (dezaktywacja).
            Dictionary<string, object> keyInfo = Obj(a.Data, "license_key");
            // The benefit is checked only when the response has a license_key object with a
            // non-empty benefit_id. Otherwise the check from step 1 stands.
            if (keyInfo != null && Str(keyInfo, "benefit_id").Length > 0
                && !string.Equals(Str(keyInfo, "benefit_id"), BenefitId, StringComparison.OrdinalIgnoreCase))
            {
                // nie nasz przedmiot: wycofaj swieza aktywacje, by nie zostawiala miejsca licznika
                Post("deactivate", new Dictionary<string, object> {
                    {"key", key}, {"organization_id", OrgId}, {"activation_id", Str(a.Data, "id")} });
                return Fail("not_found", a);   // klucz innego produktu
            }
            lock (Sync)
            {
                Key = key;
                ActivationId = Str(a.Data, "id");
                Label = Str(a.Data, "label").Length > 0 ? Str(a.Data, "label") : label;
                DisplayKey = keyInfo != null ? Str(keyInfo, "display_key") : "";
                // Stays 0 when the server sends no limit, and Message then shows its default.
                LimitActivations = keyInfo != null ? Int(keyInfo, "limit_activations") : 0;
                Status = "granted";
                LastError = "";
                // Both timestamps get the same value, so IsLicensed starts a new grace window.
                LastValidated = LastCheck = DateTime.UtcNow.Ticks;
                Save();
            }
            return Ok();
        }

        if (a.Status == 403)  // limit aktywacji
        {
            // Any 403 from activate becomes limit, whatever its detail says. The count is taken
            // from the step-1 response and kept only if it is positive.
            int limit = Int(v.Data, "limit_activations");
            if (limit > 0) LimitActivations = limit;
            return Fail("limit", a);
        }
        // Any other status goes through ErrorCode with op "activate", where a 403 detail
        // mentioning limit or activations would also give limit.
        return Fail(a.Status == 200 ? "unexpected" : ErrorCode(a, "activate"), a);
    }

    public static Result Validate()
    {
        string key, act;
        lock (Sync) { key = Key; act = ActivationId; }
        if (key.Length == 0 || act.Length == 0) return new Result { Code = "no_license" };
        if (!Configured) return new Result { Code = "not_configured" };

        // Unlike step 1 of Activate, this request includes the activation id and the machine
        // condition.
        Resp r = Post("validate", new Dictionary<string, object> {
            {"key", key}, {"organization_id", OrgId}, {"activation_id", act},
            {"benefit_id", BenefitId},   // benefit-binding: klucz innego produktu = nie ta instancja
            {"conditions", new Dictionary<string, object> { {"machine", MachineId()} }}
        });

        lock (Sync)
        {
            // jesli klucz/aktywacja zmienily sie w trakcie (deactivate rownolegly), odpowiedz na stary klucz jest nieaktualna - ignoruj
            if (key != Key || act != ActivationId)
                return new Result { Code = "changed" };

            // czas ostatniej proby weryfikacji
            LastCheck = DateTime.UtcNow.Ticks;

            // Acceptance needs all three: HTTP 200, status granted and a matching benefit.
            if (r.Status == 200 && Str(r.Data, "status") == "granted" &&
                string.Equals(Str(r.Data, "benefit_id"), BenefitId, StringComparison.OrdinalIgnoreCase))
            {
                Status = "granted";
                LastError = "";
                // serwer potwierdza, ze klucz jest aktywny na tej maszynie: reset 30-dniowego okna
                LastValidated = LastCheck;
                // The display key and limit are replaced only by non-empty or positive values;
                // otherwise the previous values stay.
                if (Str(r.Data, "display_key").Length > 0) DisplayKey = Str(r.Data, "display_key");
                int lim = Int(r.Data, "limit_activations");
                if (lim > 0) LimitActivations = lim;
                Save();
                return Ok();
            }

            // A 200 answer that fails the checks above becomes not_permitted. Otherwise ErrorCode
            // decides; for example, a 404 gives not_found, which is not transient and so
            // invalidates the activation.
            string code = (r.Status == 200) ? "not_permitted" : ErrorCode(r, "validate");
            Result res = Fail(code, r);
            // bledy przejsciowe (siec, serwer): zachowaj aktywacje, zapisz tylko przyczyne;
            // inaczej uniewaznij aktywacje lokalnie.
            if (res.Transient)
            {
                LastError = code;
                Save();
                return res;
            }
            // Key is kept but ActivationId is cleared, so later Validate calls return no_license.
            // A new Activate then takes the full path, because the granted check at its start no
            // longer matches.
            Status = "invalid";
            ActivationId = "";
            LastError = code;
            Save();
            return res;
        }
    }

    public static Result Deactivate()
    {
        string key, act;
        lock (Sync) { key = Key; act = ActivationId; }
        // bez aktywacji / bez klucza nie ma z czego dezaktywowac - i tak sciagnij lokalna licencje
        if (key.Length == 0 || act.Length == 0)
        {
            // There is nothing to send to the server, but local state is still cleared and the
            // result reported as success.
            lock (Sync) ClearLicense();
            return Ok();
        }

        Resp r = Post("deactivate", new Dictionary<string, object> {
            {"key", key}, {"organization_id", OrgId}, {"activation_id", act} });
        // A 404 counts as success because the server holds no such activation, so clearing locally
        // matches the server.
        if (r.Status == 204 || r.Status == 200 || r.Status == 404)
        {
            lock (Sync) ClearLicense();
            return Ok();
        }
        // Any other failure leaves the local license in place, so the user can retry.
        return Fail(ErrorCode(r, "deactivate"), r);
    }

    // sciaga lokalna aktywacje bez dotykania serwera
    public static void Forget()
    {
        // The server-side activation is left as it was, so it still counts toward the key's limit.
        lock (Sync) ClearLicense();
    }

    private static string ErrorCode(Resp r, string op)
    {
        // Mapping examples: status 0 gives network; 429 or 503 gives server; a 403 from validate
        // gives not_permitted; a 400 gives unexpected.
        if (r.Status == 0) return "network";
        if (r.Status == 429 || r.Status >= 500) return "server";
        if (r.Status == 404) return "not_found";
        if (r.Status == 403)
            return (op == "activate" && (r.Detail.IndexOf("limit", StringComparison.OrdinalIgnoreCase) >= 0
                                      || r.Detail.IndexOf("activations", StringComparison.OrdinalIgnoreCase) >= 0))
                   ? "limit" : "not_permitted";
        return "unexpected";
    }

    // ---------------- HTTP / JSON -----------------

    private class Resp
    {
        public int Status = 0;
        public Dictionary<string, object> Data = null;
        public string Detail = "";
    }

    private static Resp Post(string op, Dictionary<string, object> body)
    {
        Resp res = new Resp();
        try
        {
            // The op name is the last path segment, for example "validate" or "deactivate".
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ApiBase + "/v1/customer-portal/license-keys/" + op);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Accept = "application/json";
            req.UserAgent = "Lifeboat/1.3.0 (Windows)";
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            // Nested dictionaries serialize as nested JSON objects, as used for conditions and
            // meta.
            byte[] body_b = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            req.ContentLength = body_b.Length;
            using (Stream s = req.GetRequestStream()) s.Write(body_b, 0, body_b.Length);

            // GetResponse throws a WebException for non-success statuses, and the handler below
            // reads that error response so Status still holds the real HTTP code.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                Read(resp, res);
        }
        catch (WebException wex)
        {
            HttpWebResponse er = wex.Response as HttpWebResponse;
            // With no response, such as a DNS failure or a timeout, Status stays 0 and ErrorCode
            // reports network.
            if (er != null) { using (er) Read(er, res); }
            else { res.Status = 0; res.Detail = wex.Message; }
        }
        catch (Exception ex)
        {
            // Any other exception is also reported as status 0.
            res.Status = 0; res.Detail = ex.Message;
        }
        return res;
    }

    private static void Read(HttpWebResponse resp, Resp res)
    {
        // The status is recorded even when the body turns out empty or is not JSON.
        res.Status = (int)resp.StatusCode;
        string txt;
        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            txt = sr.ReadToEnd();
        if (txt.Length == 0) return;
        // A JSON array or scalar at the top level is not a dictionary, so Data stays null.
        try { res.Data = new JavaScriptSerializer().DeserializeObject(txt) as Dictionary<string, object>; }
        catch { res.Data = null; }
        object det;
        if (res.Data != null && res.Data.TryGetValue("detail", out det))
        {
            // Example: a detail of [{"msg":"a"},{"msg":"b"}] becomes "a; b". Entries without a msg
            // are skipped.
            if (det is string) res.Detail = (string)det;
            else if (det is object[])
            {
                List<string> pieces = new List<string>();
                foreach (object d in (object[])det)
                {
                    Dictionary<string, object> dd = d as Dictionary<string, object>;
                    if (dd != null && dd.ContainsKey("msg")) pieces.Add(Convert.ToString(dd["msg"]));
                }
                res.Detail = string.Join("; ", pieces);
            }
        }
    }

    private static string Str(Dictionary<string, object> d, string k)
    {
        object v;
        // A missing or null value gives "". Numbers and booleans are turned into their text form.
        return (d != null && d.TryGetValue(k, out v) && v != null) ? Convert.ToString(v) : "";
    }

    private static int Int(Dictionary<string, object> d, string k)
    {
        object v;
        if (d != null && d.TryGetValue(k, out v) && v != null)
        {
            // Values that cannot be converted give 0, which callers treat as unknown.
            try { return Convert.ToInt32(v); } catch {}
        }
        return 0;
    }

    // zagniezdzony obiekt JSON (np. license_key) albo null
    private static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
    {
        object v;
        // Returns null when the key is absent or its value is not a JSON object.
        return (d != null && d.TryGetValue(k, out v)) ? v as Dictionary<string, object> : null;
    }
}

}
