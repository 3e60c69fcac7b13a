/*
 * Gates the app on a license key checked against Polar's customer-portal license-key endpoints,
 * and keeps the current activation as a LicenseRecord that is loaded from and saved to
 * ILicenseStorage. activate posts the key, checks the returned benefit against benefitIDs and
 * stores a new record. deactivate returns the activation and clears the record, and
 * revalidateIfDue re-validates once LicenseConfig.revalidateEvery has passed since the last check.
 * A fixed demo key works only while organizationID is empty, and dropStaleDemo discards a stored
 * demo record once it is not. All requests go through call, and the callers turn network
 * exceptions and status codes into message or revokedNote, raising onChange and stateChanged.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace DeskPet
{
    // Polar license keys (https://polar.sh/docs/features/benefits/license-keys).
    // The customer-portal endpoints are public — authenticated by the key
    // itself — so no access token ships in the app.
    public sealed class LicenseService
    {
        private readonly ILicenseStorage storage;
        /// <summary>
        /// Shared by every request. The constructor sets a 20-second timeout, and a timeout
        /// surfaces as an exception that the callers' catch blocks handle like a lost connection.
        /// </summary>
        private readonly HttpClient http;
        /// <summary>
        /// Sent as the activation label. It is also the instance name for the demo record and
        /// whenever the server returns no label.
        /// </summary>
        public readonly string deviceName;

        /// <summary>
        /// Shared with explain, which returns it for 404 and 422 responses. It is also shown when
        /// the demo key is entered once the store is configured.
        /// </summary>
        public const string notFoundMessage = "That key wasn't found. Check it and try again — copy it from your Polar account (the link is in your order email).";

        /// <summary>
        /// Null means no license. Activation, deactivation, a stale demo or a ResourceNotFound
        /// revalidation replace it, and each change is written through to storage.
        /// </summary>
        public LicenseRecord record { get; private set; }

        // Changes worth persisting the preferences file for.
        public event Action onChange;
        // Changes worth the window redrawing.
        public event Action stateChanged;
        /// <summary>
        /// True while an activate or deactivate request is in flight. It is set only through
        /// setBusy, so every change also raises stateChanged.
        /// </summary>
        public bool busy { get; private set; }
        public string message { get; set; }
        /// <summary>
        /// Set when a license is removed without the user asking, and cleared by a successful
        /// activation.
        /// </summary>
        public string revokedNote { get; private set; }

        /// <summary>
        /// Supplies activatedAt, lastCheck and the revalidation due time. It can be replaced so
        /// elapsed time can be controlled.
        /// </summary>
        public Func<DateTime> clock = () => DateTime.UtcNow;
        public string organizationID = "YOUR_POLAR_ORGANIZATION_ID";
        public string[] benefitIDs = LicenseConfig.benefitIDs;

        // Test override: null = real gate.
        public bool? previewUnlocked = null;

        /// <summary>
        /// A supplied handler replaces the HttpClient's default network stack. The stored record is
        /// loaded once here and becomes the starting state.
        /// </summary>
        public LicenseService(ILicenseStorage storage, string deviceName, HttpMessageHandler handler = null)
        {
            this.storage = storage;
            this.deviceName = deviceName;
            this.http = handler == null ? new HttpClient() : new HttpClient(handler);
            this.http.Timeout = TimeSpan.FromSeconds(20);
            this.record = storage.load();
        }

        /// <summary>
        /// True for any non-empty organization ID, and it decides whether the demo key or real keys
        /// are accepted.
        /// </summary>
        public bool storeConfigured => organizationID.Length > 0;

        public bool enforced => true;

        /// <summary>
        /// A demo record counts only while the store is not configured. Any other record counts as
        /// soon as it exists, and nothing here checks expiry.
        /// </summary>
        public bool isActivated =>
            record != null && !(record.isDemo && storeConfigured);

        /// <summary>
        /// enforced is always true, so unless previewUnlocked is set this equals isActivated.
        /// </summary>
        public bool isUnlocked => previewUnlocked ?? (!enforced || isActivated);

        private void setBusy(bool b)
        {
            busy = b;
            stateChanged?.Invoke();
        }

        /// <summary>
        /// Returns true only when a record was stored. Every return inside the try block still
        /// reaches setBusy(false) in finally, which raises stateChanged, so those paths set message
        /// without raising it themselves.
        /// </summary>
        public async Task<bool> activate(string raw)
        {
            string entered = raw.Trim();
            if (entered.Length == 0)
            {
                message = "Paste your license key.";
                stateChanged?.Invoke();
                return false;
            }
            // The demo key comparison ignores case and the surrounding whitespace trimmed above.
            if (entered.ToUpperInvariant() == "1111-2222-3333-4444")
            {
                // Once the store is configured, the demo key is answered exactly like an unknown
                // key.
                if (storeConfigured)
                {
                    message = notFoundMessage;
                    stateChanged?.Invoke();
                    return false;
                }
                var now = clock();
                record = new LicenseRecord
                {
                    key = "1111-2222-3333-4444",
                    instanceID = "demo",
                    instanceName = deviceName,
                    activatedAt = now,
                    lastCheck = now,
                    variantName = "Demo",
                };
                storage.save(record);
                message = null;
                revokedNote = null;
                onChange?.Invoke();
                stateChanged?.Invoke();
                return true;
            }
            // Real keys need an organization ID, so with an empty one only the demo key activates.
            if (!storeConfigured)
            {
                message = "License keys aren't available yet. Use the demo key for now.";
                stateChanged?.Invoke();
                return false;
            }
            // Clears any earlier error so it isn't shown while the request runs.
            message = null;
            setBusy(true);
            try
            {
                int code;
                string resp;
                try
                {
                    (code, resp) = await call("activate", new JsonObject
                    {
                        ["key"] = entered,
                        ["organization_id"] = organizationID,
                        ["label"] = deviceName,
                        ["meta"] = new JsonObject { ["platform"] = "windows" },
                    });
                }
                catch
                {
                    message = "Couldn't reach the license server. Check your internet connection and try again.";
                    return false;
                }
                // Only a 200 response is read as an activation. Any other status, or a body
                // without an id, falls through to the error below.
                var body = code == 200 ? parse(resp) : null;
                string instanceID = body?["id"]?.GetValue<string>();
                if (instanceID == null)
                {
                    // The body is parsed again so the server's string detail can choose between
                    // explain's 403 messages. A missing or non-string detail passes null.
                    message = explain(code, parse(resp)?["detail"] is JsonValue v && v.TryGetValue<string>(out string d) ? d : null);
                    return false;
                }

                // The product the activation was confirmed with must be one
                // Deskfloof sells — another product in the same Polar
                // organization shares the same right to mint keys for
                // organization_id.
                var licenseKey = body["license_key"];
                // A missing benefit becomes an empty string, which fails the check below whenever
                // benefitIDs is non-empty. An empty benefitIDs array accepts any benefit.
                string benefitID = str(licenseKey?["benefit_id"]) ?? "";
                if (benefitIDs.Length > 0 && !Array.Exists(benefitIDs, id => id == benefitID))
                {
                    // Return the activation so the user isn't left holding a
                    // spent slot with no right to use this key either.
                    try
                    {
                        // The outcome of this clean-up call, including any exception, is ignored,
                        // and the rejection message is shown either way.
                        await call("deactivate", new JsonObject
                        {
                            ["key"] = entered,
                            ["organization_id"] = organizationID,
                            ["activation_id"] = instanceID,
                        });
                    }
                    catch { }
                    message = "This key isn't for Deskfloof. Check that you copied your Deskfloof key.";
                    return false;
                }

                var now = clock();
                // limit_activations is kept only when it reads as an int; otherwise the limit
                // stays unknown.
                int? limit = licenseKey?["limit_activations"] is JsonValue lv && lv.TryGetValue<int>(out int l)
                    ? l : (int?)null;
                record = new LicenseRecord
                {
                    key = entered,
                    instanceID = instanceID,
                    instanceName = str(body["label"]) ?? deviceName,
                    activatedAt = now,
                    lastCheck = now,
                    variantName = limit is int n ? n == 1 ? "1 computer" : $"{n} computers" : null,
                    activationLimit = limit,
                };
                storage.save(record);
                // A fresh activation supersedes any earlier revocation notice.
                revokedNote = null;
                onChange?.Invoke();
                return true;
            }
            finally
            {
                setBusy(false);
            }
        }

        public async Task<bool> deactivate()
        {
            // Nothing is activated, so there is nothing to return and this counts as success.
            if (record == null)
                return true;
            // The demo key never activated with Polar — nothing server-side
            // to return.
            if (record.isDemo)
            {
                record = null;
                storage.save(null);
                onChange?.Invoke();
                // The demo path never goes through setBusy, so it raises stateChanged itself.
                stateChanged?.Invoke();
                return true;
            }
            message = null;
            setBusy(true);
            try
            {
                try
                {
                    int code = (await call("deactivate", new JsonObject
                    {
                        ["key"] = record.key,
                        ["organization_id"] = organizationID,
                        ["activation_id"] = record.instanceID,
                    })).code;
                    // A 404 counts as success because the activation is already gone on the
                    // server, so the local record can still be cleared. Any other status keeps the
                    // record.
                    if (code != 204 && code != 200 && code != 404)
                    {
                        message = "Couldn't deactivate. Try again in a moment.";
                        return false;
                    }
                }
                catch
                {
                    message = "Couldn't reach the license server. Connect to the internet to deactivate this computer.";
                    return false;
                }
                record = null;
                storage.save(null);
                onChange?.Invoke();
                return true;
            }
            finally
            {
                setBusy(false);
            }
        }

        // The demo key only exists while the gate isn't deployed. Once
        // the real store is live, a record still holding it is killed
        // right there — not in the background, which on an idle machine
        // might be next week.
        public void dropStaleDemo()
        {
            if (record == null || !record.isDemo || !storeConfigured)
                return;
            record = null;
            storage.save(null);
            revokedNote = "The demo key no longer works. Enter your license key.";
            onChange?.Invoke();
            stateChanged?.Invoke();
        }

        /// <summary>
        /// Sends at most one validate request and never touches busy or message. An unreachable
        /// server or an unexpected status leaves record and lastCheck unchanged, so the next call
        /// tries again.
        /// </summary>
        public async Task revalidateIfDue()
        {
            // A demo record never reaches the server. dropStaleDemo removes it only when the store
            // is configured and otherwise leaves it as it is.
            if (record != null && record.isDemo)
            {
                dropStaleDemo();
                return;
            }
            if (!storeConfigured || record == null)
                return;
            if (clock() - record.lastCheck < LicenseConfig.revalidateEvery)
                return;
            // Captured before the await so the renewed copy is built from the record that was
            // validated.
            var current = record;
            int code;
            string resp;
            try
            {
                (code, resp) = await call("validate", new JsonObject
                {
                    ["key"] = current.key,
                    ["organization_id"] = organizationID,
                    ["activation_id"] = current.instanceID,
                });
            }
            catch
            {
                return;
            }
            // 404/ResourceNotFound = this activation is gone from Polar's
            // side (a refund after the buyer had Deskfloof open, a manual
            // removal) — that drops the license. But a demand fault can
            // also wear a 404 shape, so the verdict has to be the typed
            // body's `error`, not the status line.
            if (code == 404)
            {
                if (str(parse(resp)?["error"]) == "ResourceNotFound")
                {
                    record = null;
                    storage.save(null);
                    revokedNote = "Your Deskfloof license is no longer active on this computer — for example, after a refund, or if this computer was removed in your Polar account. Enter your key to activate it again.";
                    onChange?.Invoke();
                    stateChanged?.Invoke();
                }
                return;
            }
            // Other statuses, including 403, leave the license in place.
            if (code != 200)
                return;
            var obj = parse(resp);
            // Only a "granted" status renews lastCheck. Any other status or an unparsable body
            // leaves the record as it is, so the check repeats.
            if (obj == null || str(obj["status"]) != "granted")
                return;
            int? limit = obj["limit_activations"] is JsonValue lv && lv.TryGetValue<int>(out int l)
                ? l : (int?)null;
            // The copy keeps the key and instance. A response without a limit keeps the previously
            // stored one.
            record = current with
            {
                lastCheck = clock(),
                activationLimit = limit ?? current.activationLimit,
            };
            storage.save(record);
        }

        /// <summary>
        /// Maps a failed activation to a user message. For example, 403 with the detail "Activation
        /// limit reached" lowercases to contain "limit" and gets the limit message. A 403 with any
        /// other detail gets the turned-off message, and a 500 gets the generic retry message.
        /// </summary>
        public static string explain(int code, string detail)
        {
            string lower = (detail ?? "").ToLowerInvariant();
            return code switch
            {
                403 when lower.Contains("limit")
                    => "This key is already used on as many computers as it allows. Deactivate it on the other computer first (Pet Settings → Deactivate), remove a computer in your Polar account, or buy another license.",
                403 => "This key has been turned off (for example, after a refund).",
                404 or 422 => notFoundMessage,
                _ => "Couldn't activate the key. Try again in a moment.",
            };
        }

        // ---- HTTP ----

        private static JsonNode parse(string text)
        {
            // Returns null for text that is not valid JSON, so callers can chain ?. instead of
            // catching.
            try { return JsonNode.Parse(text); } catch { return null; }
        }

        /// <summary>
        /// Yields null for a missing node or any non-string value, such as a numeric field.
        /// </summary>
        private static string str(JsonNode n)
            => n is JsonValue v && v.TryGetValue<string>(out string s) ? s : null;

        /// <summary>
        /// Posts the JSON body to the named endpoint and returns the status and raw body for every
        /// status, errors included. Only transport failures and timeouts throw, and every caller
        /// catches them.
        /// </summary>
        private async Task<(int code, string body)> call(string endpoint, JsonObject body)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                "https://api.polar.sh/v1/customer-portal/license-keys/" + endpoint);
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            req.Headers.Accept.ParseAdd("application/json");
            using var resp = await http.SendAsync(req);
            // The body is read before the response is disposed, so callers get plain text to parse
            // later.
            string text = await resp.Content.ReadAsStringAsync();
            return ((int)resp.StatusCode, text);
        }
    }
}
