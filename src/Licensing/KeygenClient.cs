using System;
using System.IO;
using System.Net;
using System.Text;

namespace Obsaria.Licensing
{
    /// <summary>
    /// Speaks the licence service's HTTP JSON:API for one account: validating a key, registering,
    /// finding and releasing this computer, and checking out its machine file.
    ///
    /// <para>Calls are synchronous and made from worker threads. None throws: a call that got no
    /// answer comes back with <see cref="KeygenResult.Reached"/> false.</para>
    /// </summary>
    internal sealed class KeygenClient
    {
        private const string MediaType = "application/vnd.api+json";

        /// <summary>How long a call may wait for its connection, and then for each read or write.</summary>
        private const int TimeoutMilliseconds = 20000;

        /// <summary><c>{server}/v1/accounts/{account}</c>, without a trailing slash.</summary>
        private readonly string _accountAddress;

        /// <summary>
        /// The server address is read from <see cref="KeygenConfig.ServerVariable"/> here, once;
        /// unset, it is the vendor's service.
        /// </summary>
        public KeygenClient()
        {
            _accountAddress = KeygenConfig.ServerAddress() + "/v1/accounts/" + Uri.EscapeDataString(KeygenConfig.AccountId);
        }

        /// <summary>
        /// Asks for the service's ruling on <paramref name="key"/>, scoped to
        /// <paramref name="fingerprint"/> when one is given.
        /// </summary>
        public KeygenValidation ValidateKey(string key, string fingerprint)
        {
            var result = new KeygenValidation();
            string scope = string.IsNullOrEmpty(fingerprint) ? "" : ",\"scope\":{\"fingerprint\":" + Quote(fingerprint) + "}";
            JsonValue document;
            if (!Send(result, "POST", "/licenses/actions/validate-key", "{\"meta\":{\"key\":" + Quote(key) + scope + "}}",
                    null, out document) || result.StatusCode != 200)
            {
                return result;
            }

            JsonValue meta = document["meta"];
            if (meta["valid"].Kind != JsonKind.Bool)
            {
                return NotADocument(result);
            }

            JsonValue license = document["data"];
            result.Succeeded = true;
            result.Valid = meta["valid"].AsBool(false);
            result.Code = meta["code"].AsString();
            result.Detail = meta["detail"].AsString();
            result.LicenseId = license["id"].AsString();
            result.LicenseStatus = license["attributes"]["status"].AsString();
            result.MaxMachines = AsCount(license["attributes"]["maxMachines"]);
            result.MachinesInUse = AsCount(license["relationships"]["machines"]["meta"]["count"]);
            return result;
        }

        /// <summary>
        /// Registers this computer on the licence. A refusal for want of a seat sets
        /// <see cref="KeygenMachine.NoSeatAvailable"/>.
        /// </summary>
        public KeygenMachine ActivateMachine(string key, string licenseId, string fingerprint, string name)
        {
            var result = new KeygenMachine();
            string body = "{\"data\":{\"type\":\"machines\",\"attributes\":{\"fingerprint\":" + Quote(fingerprint)
                + ",\"name\":" + Quote(name) + "},\"relationships\":{\"license\":{\"data\":{\"type\":\"licenses\",\"id\":"
                + Quote(licenseId) + "}}}}}";
            JsonValue document;
            if (!Send(result, "POST", "/machines", body, key, out document))
            {
                return result;
            }

            if (result.StatusCode == 200 || result.StatusCode == 201)
            {
                return ReadMachine(result, document["data"]);
            }

            result.NoSeatAvailable = result.StatusCode == 422
                && string.Equals(result.Code, "MACHINE_LIMIT_EXCEEDED", StringComparison.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// Finds the registration of <paramref name="fingerprint"/> among the key's machines. None
        /// found gives a failed result with the code <c>NOT_FOUND</c>.
        /// </summary>
        public KeygenMachine FindMachine(string key, string fingerprint)
        {
            var result = new KeygenMachine();
            JsonValue document;
            if (!Send(result, "GET", "/machines?fingerprint=" + Uri.EscapeDataString(fingerprint ?? string.Empty), null,
                    key, out document) || result.StatusCode != 200)
            {
                return result;
            }

            JsonValue machines = document["data"];
            if (machines.Kind != JsonKind.Array)
            {
                return NotADocument(result);
            }

            if (machines.Count == 0)
            {
                result.Code = "NOT_FOUND";
                result.Detail = "this computer is not registered on that licence.";
                return result;
            }

            return ReadMachine(result, machines[0]);
        }

        /// <summary>Releases the registration <paramref name="machineId"/>, freeing its seat.</summary>
        public KeygenResult DeactivateMachine(string key, string machineId)
        {
            var result = new KeygenResult();
            JsonValue document;
            if (Send(result, "DELETE", "/machines/" + Uri.EscapeDataString(machineId ?? string.Empty), null, key,
                    out document))
            {
                result.Succeeded = result.StatusCode == 200 || result.StatusCode == 204;
            }

            return result;
        }

        /// <summary>
        /// Checks out the machine file of <paramref name="machineId"/>, with its licence included,
        /// valid for <paramref name="ttlSeconds"/>.
        /// </summary>
        public KeygenCheckOut CheckOutMachineFile(string key, string machineId, int ttlSeconds)
        {
            var result = new KeygenCheckOut();
            string path = "/machines/" + Uri.EscapeDataString(machineId ?? string.Empty) + "/actions/check-out?ttl="
                + ttlSeconds + "&include=license";
            JsonValue document;
            if (!Send(result, "POST", path, null, key, out document) || result.StatusCode != 200)
            {
                return result;
            }

            string certificate = document["data"]["attributes"]["certificate"].AsString();
            if (string.IsNullOrEmpty(certificate))
            {
                return NotADocument(result);
            }

            result.Certificate = certificate;
            result.Succeeded = true;
            return result;
        }

        private static KeygenMachine ReadMachine(KeygenMachine result, JsonValue machine)
        {
            string id = machine["id"].AsString();
            if (string.IsNullOrEmpty(id))
            {
                return NotADocument(result);
            }

            result.MachineId = id;
            result.Succeeded = true;
            return result;
        }

        private static T NotADocument<T>(T result) where T : KeygenResult
        {
            result.Code = "BAD_RESPONSE";
            result.Detail = "the answer (HTTP " + result.StatusCode + ") was not one the licensing server gives.";
            return result;
        }

        private static int? AsCount(JsonValue value)
        {
            return value.Kind == JsonKind.Number ? (int)value.AsNumber(0.0) : (int?)null;
        }

        /// <summary>
        /// Makes one call and records on <paramref name="result"/> whether it was answered, its
        /// status and, for an error document, the first error's code and detail. Returns true with
        /// the document when a licence-service document (or an empty 204) came back; false when
        /// nothing came back or the body was something else, which is then coded
        /// <c>BAD_RESPONSE</c>.
        /// </summary>
        private bool Send(KeygenResult result, string method, string path, string body, string key,
            out JsonValue document)
        {
            document = JsonValue.Null;
            string text;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(_accountAddress + path);
                request.Method = method;
                request.Accept = MediaType;
                request.Timeout = TimeoutMilliseconds;
                request.ReadWriteTimeout = TimeoutMilliseconds;
                if (key != null)
                {
                    request.Headers[HttpRequestHeader.Authorization] = "License " + key;
                }

                if (body != null || method == "POST")
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                    request.ContentType = MediaType;
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }

                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    // A status outside 2xx is an answer all the same.
                    response = (HttpWebResponse)e.Response;
                }

                using (response)
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    result.StatusCode = (int)response.StatusCode;
                    text = reader.ReadToEnd();
                }

                result.Reached = true;
            }
            catch (Exception e)
            {
                // Name resolution, connection, TLS, time-out or a broken answer: the service was
                // not reached, and the caller keeps its state.
                result.Reached = false;
                result.StatusCode = 0;
                result.Detail = e.Message;
                return false;
            }

            if (string.IsNullOrWhiteSpace(text) && result.StatusCode == 204)
            {
                return true;
            }

            string ignored;
            if (!JsonValue.TryParse(text, out document, out ignored)
                || (document["data"].Kind == JsonKind.Null && document["meta"].Kind == JsonKind.Null
                    && document["errors"].Kind == JsonKind.Null))
            {
                document = JsonValue.Null;
                NotADocument(result);
                return false;
            }

            JsonValue error = document["errors"][0];
            if (error.Kind == JsonKind.Object)
            {
                result.Code = error["code"].AsString();
                result.Detail = error["detail"].AsString() ?? error["title"].AsString();
            }

            if (result.Detail == null && result.StatusCode >= 400)
            {
                result.Detail = "HTTP " + result.StatusCode;
            }

            return true;
        }

        /// <summary>A JSON string literal for <paramref name="value"/>; null becomes JSON null.</summary>
        private static string Quote(string value)
        {
            if (value == null)
            {
                return "null";
            }

            var sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }

                        break;
                }
            }

            return sb.Append('"').ToString();
        }
    }
}
