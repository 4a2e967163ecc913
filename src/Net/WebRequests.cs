/*
 * Wraps UnityWebRequest in a Task that completes with the status code and response body. It also
 * turns error bodies into short Portuguese messages for display.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace MeldeMex.Net
{
    public static class WebRequests
    {
        public struct Result
        {
            public long status;
            public string body;
            /// <summary>
            /// Only 2xx counts as success; status 0 from a network failure reads as false.
            /// </summary>
            public bool ok => status >= 200 && status < 300;
        }

        [Serializable] class ErrorBody
        {
            public string error;
            public string error_description;
            public string msg;
            public string message;
            public string error_code;
        }

        /// <summary>
        /// A body sets the JSON content type, and the apikey and Authorization headers are added
        /// only for non-empty values. The request times out after 15 s.
        /// </summary>
        public static Task<Result> Send(string method, string url, string json = null, string bearer = null, string apiKey = null)
        {
            var request = new UnityWebRequest(url, method);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = 15;
            if (json != null)
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                request.SetRequestHeader("Content-Type", "application/json");
            }
            if (!string.IsNullOrEmpty(apiKey))
                request.SetRequestHeader("apikey", apiKey);
            if (!string.IsNullOrEmpty(bearer))
                request.SetRequestHeader("Authorization", "Bearer " + bearer);

            var done = new TaskCompletionSource<Result>();
            // The callback copies the code and text before disposing the request, so the returned
            // Task never touches a disposed request.
            request.SendWebRequest().completed += _ =>
            {
                Result result = new Result
                {
                    status = request.responseCode,
                    body = request.downloadHandler != null ? request.downloadHandler.text : ""
                };
                // Status 0 é falha de rede, não resposta do servidor.
                if (result.status == 0)
                    result.body = "{\"error\":\"Sem conexão com o servidor\"}";
                request.Dispose();
                done.SetResult(result);
            };
            return done.Task;
        }

        public static string Error(Result result)
        {
            ErrorBody parsed = null;
            try { parsed = JsonUtility.FromJson<ErrorBody>(result.body); } catch { }

            // Picks the first non-empty of error_description, msg, message, then error; a body
            // that fails to parse yields an empty string.
            string raw = parsed == null ? string.Empty
                : (!string.IsNullOrEmpty(parsed.error_description) ? parsed.error_description
                : !string.IsNullOrEmpty(parsed.msg) ? parsed.msg
                : !string.IsNullOrEmpty(parsed.message) ? parsed.message
                : parsed.error) ?? string.Empty;

            // Known English server phrases are matched case-insensitively and mapped to fixed
            // messages; e.g. any text containing "Invalid Login" returns "E-mail ou senha
            // incorretos".
            string lower = raw.ToLowerInvariant();
            if (lower.Contains("invalid login")) return "E-mail ou senha incorretos";
            if (lower.Contains("already registered") || lower.Contains("already been registered"))
                return "Esse e-mail já tem conta — use Entrar";
            if (lower.Contains("email not confirmed")) return "Confirme seu e-mail antes de entrar";
            if (lower.Contains("password should be")) return "Senha fraca: use pelo menos 6 caracteres";
            if (lower.Contains("unable to validate email") || lower.Contains("invalid email")) return "E-mail inválido";
            if (lower.Contains("rate limit")) return "Muitas tentativas — espere um pouco";
            // Unmatched text is returned as it is; with no text at all, a 503 reads "Erro 503".
            return raw.Length > 0 ? raw : "Erro " + result.status;
        }

        /// <summary>
        /// Escapes only backslashes, then quotes, for splicing into hand-built JSON strings;
        /// backslashes go first so the added ones are not doubled.
        /// </summary>
        public static string Escape(string value) => value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
