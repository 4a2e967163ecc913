/*
 * Wraps the game server's character endpoints in three async calls: list, create and delete. Each
 * sends through WebRequests with the session access token and returns an Answer whose error is
 * filled from the failed response. Success bodies are parsed with JsonUtility into small wrapper
 * classes that mirror the JSON envelope.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace MeldeMex.Net
{
    // The HTTP face of the game server: list, create and delete characters.
    // Errors carry the server's message through WebRequests.Error.
    public static class GameApi
    {
        // GET /api/characters. JsonUtility wants [Serializable] classes.
        [Serializable]
        class CharacterList { public CharacterRecord[] characters; }

        /// <summary>
        /// Envelope for the body of a successful create, whose record sits under "character".
        /// </summary>
        [Serializable]
        class CharacterOne { public CharacterRecord character; }

        /// <summary>
        /// Result of one call: on failure only error is set; on success error stays null and value
        /// holds the payload.
        /// </summary>
        public struct Answer<T>
        {
            public T value;
            public string error;
            /// <summary>
            /// ok depends only on error, so a success whose value is null or default still counts
            /// as ok.
            /// </summary>
            public bool ok => error == null;
        }

        public static async Task<Answer<CharacterRecord[]>> ListCharacters()
        {
            var r = await WebRequests.Send("GET",
                NetConfig.ApiUrl + "/api/characters", null, NetSession.AccessToken);
            if (!r.ok) return new Answer<CharacterRecord[]> { error = WebRequests.Error(r) };
            var list = JsonUtility.FromJson<CharacterList>(r.body);
            // A body that parses to null, or has no characters array, yields an empty array rather
            // than null.
            return new Answer<CharacterRecord[]> { value = list?.characters ?? new CharacterRecord[0] };
        }

        public static async Task<Answer<CharacterRecord>> CreateCharacter(string name)
        {
            // The JSON body is built by hand: the trimmed name is escaped, and the vocation is
            // always sent as "Knight".
            var r = await WebRequests.Send("POST",
                NetConfig.ApiUrl + "/api/characters",
                "{\"name\":\"" + WebRequests.Escape(name.Trim()) + "\",\"vocation\":\"Knight\"}",
                NetSession.AccessToken);
            if (!r.ok) return new Answer<CharacterRecord> { error = WebRequests.Error(r) };
            // value is null when the body parses to null or lacks a "character" field, even though
            // ok is true.
            return new Answer<CharacterRecord>
            {
                value = JsonUtility.FromJson<CharacterOne>(r.body)?.character
            };
        }

        public static async Task<Answer<bool>> DeleteCharacter(string id)
        {
            // The id is percent-escaped so it stays a single path segment.
            var r = await WebRequests.Send("DELETE",
                NetConfig.ApiUrl + "/api/characters/" + Uri.EscapeDataString(id),
                null, NetSession.AccessToken);
            return r.ok ? new Answer<bool> { value = true }
                        : new Answer<bool> { error = WebRequests.Error(r) };
        }
    }
}
