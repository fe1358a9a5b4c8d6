/*
 * Talks to a set of Ups REST endpoints configured in Program.Config. Each public entry point first
 * gets a bearer token through Authenticate, then sends GET or POST requests with that token
 * through the two HTTP helpers. GetZenrovexData copies status, output and power-bank readings into
 * the given dto and reports failures there rather than throwing. UpsShutdown and the two reset
 * methods find supplier ids by walking suppliers.members and matching each supplier's
 * identification.name against configured names, then post a powerDown or powerCycle action to
 * them. Every helper logs a failure and rethrows it as an ApplicationException carrying the
 * original message.
 */
using App.Dto;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Text;

namespace App.Services
{
    internal class UpsService
    {
        /// <summary>
        /// One logger shared by all static methods; Debug output is further gated by
        /// Program.Config.DebugMode in most places.
        /// </summary>
        static readonly ILog _log = LogManager.GetLogger("UpsService");

        /// <summary>
        /// Posts a password-grant JSON body with no Authorization header (a null token is passed)
        /// and returns the access_token field of the reply. A missing or empty token, non-JSON
        /// content or an HTTP failure all end as an ApplicationException prefixed "Ups
        /// authentication failed:".
        /// </summary>
        static async Task<string> Authenticate()
        {
            if (Program.Config.DebugMode) {
                _log.Debug($"Authenticate [{Program.Config.UpsAuthUrl}] user [{Program.Config.UpsUsername}]");
            }
            try 
            {
                var payload = new { username = Program.Config.UpsUsername, password = Program.Config.UpsPassword, grant_type = "password", scope = "GUIAccess" };
                var json = JsonConvert.SerializeObject(payload);
                var result = await DoJsonPostRequest(Program.Config.UpsAuthUrl, null, json);
                // JObject.Parse throws on a body that is not a JSON object; SelectToken yields
                // null when the field is absent, which the empty check below turns into an error.
                string? access_token = JObject.Parse(result)?.SelectToken("access_token")?.Value<string>();
                if (string.IsNullOrEmpty(access_token)) 
                {
                    throw new ApplicationException("Failed to get access token");
                }
                if (Program.Config.DebugMode) {
                    _log.Debug($"Authenticate [{Program.Config.UpsAuthUrl}] success");
                }
                return access_token;
            }
            catch (Exception ex)
            {
               _log.Error($"Ups authentication failed for username [{Program.Config.UpsUsername}]: {ex.Message}");
                // Only the message is kept; the caught exception is not attached as the inner
                // exception.
                throw new ApplicationException($"Ups authentication failed: {ex.Message}");
            }
        }

        /// <summary>
        /// With group null both slots are searched; 1 or 2 limits the search to that slot. Each
        /// member costs one extra GET per name test through IsGroupSupplier. Slots with no match
        /// are returned as null, and the callers decide whether that is an error.
        /// </summary>
        static async Task<GroupSuppliers> GetGroupSuppliers(string accessToken, int? group = null) {
            var groupSuppliers = new GroupSuppliers();
            JObject? result = null;
            try
            {
                result = await DoJsonGetRequest(Program.Config.UpsPowerService, accessToken);
                var members = result.SelectToken("suppliers.members");
                if (members == null)
                {
                    throw new ApplicationException("suppliers.members not found in json");
                }
                foreach(var member in members) 
                {
                    // The id is the last path segment of @id, e.g. "/api/suppliers/7" gives "7". A
                    // trailing slash, as in "/api/suppliers/7/", gives an empty segment, so that
                    // member is logged and skipped.
                    var id = member.SelectToken("@id")?.Value<string>()?.Split('/')?.Last();
                    if (string.IsNullOrEmpty(id)) 
                    {
                        _log.Debug($"GetGroupSuppliers suppliers.members token [{JsonConvert.SerializeObject(member)}] @id is null or empty ");
                        continue;
                    }
                    // The first matching member fills a slot, and the continue keeps that member
                    // from also being tested against group 2.
                    if (string.IsNullOrEmpty(groupSuppliers.Group1Id) && (group == null || group == 1)) {
                        if (await IsGroupSupplier(accessToken, id, Program.Config.UpsGroup1SupplierName)) {
                            groupSuppliers.Group1Id = id;
                            continue;
                        }
                    }
                    if (string.IsNullOrEmpty(groupSuppliers.Group2Id) && (group == null || group == 2)) {
                        if (await IsGroupSupplier(accessToken, id, Program.Config.UpsGroup2SupplierName)) {
                            groupSuppliers.Group2Id = id;
                            continue;
                        }
                    }
                    // Only members that did not just fill a slot reach this check, so the earliest
                    // stop is at the next member, or the loop ends and the return below is used.
                    // With group null both ids are needed; with 1 or 2 only that id is needed.
                    if ((!string.IsNullOrEmpty(groupSuppliers.Group1Id) && !string.IsNullOrEmpty(groupSuppliers.Group2Id))
                        || (!string.IsNullOrEmpty(groupSuppliers.Group1Id) && group == 1)
                        || (!string.IsNullOrEmpty(groupSuppliers.Group2Id) && group == 2))
                    {
                        return groupSuppliers;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"GetGroupSuppliers([{group}]) error: {ex.Message}");
                // result is still null if the first GET failed, in which case the log line shows
                // "null".
                _log.Debug("GetGroupSuppliers error result : " + JsonConvert.SerializeObject(result));
                throw new ApplicationException($"GetGroupSuppliers failed: {ex.Message}");
            }
            return groupSuppliers;
        }

        /// <summary>
        /// Builds the supplier URL by plain concatenation, so UpsPowerService has to end with a
        /// slash for "suppliers/{id}" to form a path. The name match is exact and case-sensitive; a
        /// missing identification.name gives null and counts as no match.
        /// </summary>
        static async Task<bool> IsGroupSupplier(string accessToken, string id, string supplierName) {
            JObject? result = null;
            string url = "";
            try
            {
                url = Program.Config.UpsPowerService + "suppliers/" + id;
                result = await DoJsonGetRequest(url, accessToken);
                return result?.SelectToken("identification.name")?.Value<string>() == supplierName;
            }
            catch (Exception ex)
            {
                _log.Error($"IsGroupSupplier([{id}], [{supplierName}]) [{url}] error: {ex.Message}");
                _log.Debug("IsGroupSupplier error result : " + JsonConvert.SerializeObject(result));
                throw new ApplicationException($"IsGroupSupplier failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Synchronous: it blocks on .Result, so task failures arrive wrapped in an
        /// AggregateException. The three reads each have their own try, so one failing endpoint
        /// leaves the other fields filled. The outer catch is reached only by the configuration
        /// check or by a failed Authenticate, and turns those into a dto error prefixed "Ups - ".
        /// </summary>
        public static void GetZenrovexData(ZenrovexAllDataDto dto)
        {
            try
            {
                // Only the auth URL is checked here; an empty status, output or power-bank URL
                // fails inside its own try and is only logged.
                if (string.IsNullOrEmpty(Program.Config.UpsAuthUrl)) 
                {
                    throw new ApplicationException("UpsAuthUrl not configured");
                }
                string accessToken = Authenticate().Result;

                try {
                    var upsStatus = DoJsonGetRequest(Program.Config.UpsStatusUrl, accessToken).Result;
                    // A missing mode field stores null, overwriting any earlier value in the dto.
                    dto.UStatus = upsStatus?.SelectToken("mode")?.Value<string>();
                } catch (Exception ex) {
                    _log.Error($"GetZenrovexData [status] error: {ex.Message}");
                }

                try {
                    var upsOutput = DoJsonGetRequest(Program.Config.UpsOutputUrl, accessToken).Result;
                    dto.UOuputPower = upsOutput?.SelectToken("measures.activePower")?.Value<int?>();
                    // The voltage is read from the same output document as the power.
                    var inputVoltage = upsOutput?.SelectToken("measures.voltage")?.Value<decimal?>();
                    if (inputVoltage != null) {
                        // Math.Round on a decimal rounds half to even, so 229.5 becomes 230 and
                        // 230.5 also becomes 230. Unlike the other fields, UInputVoltage is left
                        // untouched when the value is absent.
                        dto.UInputVoltage = Convert.ToInt32(Math.Round(inputVoltage.Value));
                    }
                } catch (Exception ex) {
                    _log.Error($"GetZenrovexData [{Program.Config.UpsOutputUrl}] error: {ex.Message}");
                }
                
                try {
                    var upsPowerBank = DoJsonGetRequest(Program.Config.UpsPowerBankUrl, accessToken).Result;
                    dto.UBatteryStatus = upsPowerBank?.SelectToken("status.health")?.Value<string>();
                    dto.UBatteryRemaining = upsPowerBank?.SelectToken("measures.remainingTime")?.Value<int?>();
                } catch (Exception ex) {
                    _log.Error($"GetZenrovexData [{Program.Config.UpsPowerBankUrl}] error: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                dto.AddError($"Ups - {ex.Message}");
            }
        }

        /// <summary>
        /// Searches both groups and posts powerDown with an empty body to each id found. If neither
        /// supplier is found it still returns "OK" without sending anything. A failed group 1 post
        /// throws before group 2 is tried.
        /// </summary>
        public static async Task<string> UpsShutdown() 
        {
            string accessToken = await Authenticate();
            var groupSuppliers = await GetGroupSuppliers(accessToken);
            if (!string.IsNullOrEmpty(groupSuppliers.Group1Id)) {
                await DoJsonPostRequest(Program.Config.UpsPowerService + $"suppliers/{groupSuppliers.Group1Id}/actions/powerDown", accessToken, "");
            }
            if (!string.IsNullOrEmpty(groupSuppliers.Group2Id)) {
                await DoJsonPostRequest(Program.Config.UpsPowerService + $"suppliers/{groupSuppliers.Group2Id}/actions/powerDown", accessToken, "");
            }
            return "OK";
        }

        /// <summary>
        /// Limits the supplier search to group 1 and throws when no supplier matches
        /// UpsGroup1SupplierName, then posts powerCycle with the default empty body.
        /// </summary>
        public static async Task<string> UpsGroup1Reset() 
        {
            _log.Info($"UpsGroup1Reset");
            string accessToken = await Authenticate();
            var groupSuppliers = await GetGroupSuppliers(accessToken, 1);
            if (string.IsNullOrEmpty(groupSuppliers.Group1Id)) {
                throw new ApplicationException($"Could not find group 1 [{Program.Config.UpsGroup1SupplierName}] suppier");
            }
            await DoJsonPostRequest(Program.Config.UpsPowerService + $"suppliers/{groupSuppliers.Group1Id}/actions/powerCycle", accessToken);
            return "OK";
        }

        /// <summary>
        /// Same sequence as the group 1 reset, using group 2 and UpsGroup2SupplierName.
        /// </summary>
        public static async Task<string> UpsGroup2Reset()
        {
            _log.Info($"UpsGroup2Reset");
            string accessToken = await Authenticate();
            var groupSuppliers = await GetGroupSuppliers(accessToken, 2);
            if (string.IsNullOrEmpty(groupSuppliers.Group2Id)) {
                throw new ApplicationException($"Could not find group 2 [{Program.Config.UpsGroup2SupplierName}] suppier");
            }
            await DoJsonPostRequest(Program.Config.UpsPowerService + $"suppliers/{groupSuppliers.Group2Id}/actions/powerCycle", accessToken);
            return "OK";
        }

        /// <summary>
        /// GetStringAsync throws on a non-success status, and JObject.Parse throws if the body is
        /// not a JSON object (an array, for example). Both are logged and rethrown as "Ups api call
        /// error:".
        /// </summary>
        static async Task<JObject> DoJsonGetRequest(string url, string accessToken)
        {
            if (Program.Config.DebugMode) {
                _log.Debug($"DoJsonGetRequest [{url}]");
            }
            try
            {
                // A new handler and client are created for each call and disposed when it returns.
                using (var httpClientHandler = new HttpClientHandler())
                {
                    using (var client = new HttpClient(httpClientHandler))
                    {
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                        var response = await client.GetStringAsync(url);
                        if (Program.Config.DebugMode) {
                            _log.Debug($"DoJsonGetRequest [{url}] response: {response}");
                        }
                        return JObject.Parse(response);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"DoJsonGetRequest [{url}] error: {ex.Message}");
                throw new ApplicationException($"Ups api call error: {ex.Message}");
            }
        }

        /// <summary>
        /// The token is optional because Authenticate calls this before a token exists. The body is
        /// always sent as application/json, even when empty.
        /// </summary>
        static async Task<string> DoJsonPostRequest(string url, string? accessToken, string data = "")
        {
            if (Program.Config.DebugMode) {
                _log.Debug($"DoJsonPostRequest [{url}]");
            }
            try
            {
                using (var httpClientHandler = new HttpClientHandler())
                {
                    using (var client = new HttpClient(httpClientHandler))
                    {
                        if (!string.IsNullOrEmpty(accessToken)) {
                            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                        }
                        using (var response = await client.PostAsync(url, new StringContent(data, Encoding.UTF8, "application/json")))
                        {
                            // The body is read before EnsureSuccessStatusCode so the debug log can
                            // show the server's error reply. The status check then throws for any
                            // non-2xx code, and the catch below handles it.
                            var content = await response.Content.ReadAsStringAsync();
                            if (Program.Config.DebugMode) {
                                _log.Debug($"DoJsonPostRequest [{url}] response ({response.StatusCode}): {content}");
                            }
                            response.EnsureSuccessStatusCode();
                            return content;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception object is passed to the logger, so its stack trace is logged, only
                // when it is not an ApplicationException.
                _log.Error($"DoJsonPostRequest [{url}] error: {ex.Message}", ex is ApplicationException ? null : ex);
                if (Program.Config.DebugMode && ex.InnerException != null) {
                    _log.Debug($"DoJsonPostRequest [{url}]", ex.InnerException);
                }
                throw new ApplicationException($"Ups api call error: {ex.Message}");
            }
        }

        /// <summary>
        /// Holds the ids found by GetGroupSuppliers; null or empty means that group's supplier was
        /// not found.
        /// </summary>
        class GroupSuppliers 
        {
            public string? Group1Id { get; set; }
            public string? Group2Id { get; set; }
        }
    }
}
